/*
 * Fills the trend window's readouts and overlay from the two cursors: per-series values and deltas
 * at C1 and C2, min/max/average/deviation and slope of the selected series between them, the
 * legend rows, and badges drawn over the chart. Select stores the new selection in _selected,
 * restyles the series and the side panels, then calls UpdateReadouts, which in turn runs
 * UpdateTagsAndLegend and LayoutOverlay. LayoutOverlay works from Plt.LastRender, so it does
 * nothing until a render has produced a data rectangle wider than zero. Badges are made once per
 * series, cached in dictionaries and only repositioned afterwards. Render pixel positions are
 * divided by Scale before they are placed on the overlay canvases.
 */
using ExcelDna.Integration;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvoNo.Detection;

namespace FenvoNo.UI;

public partial class TrendWindow : Window
{
/// <summary>
/// 시리즈 선택. 이전 것과 새 것의 스타일을 다시 적용하고, 측정 패널·통계를
/// 이 시리즈로 채운다.
/// </summary>
private void Select(SeriesView v)
{
    // _selected is changed before either ApplyStyle call, so both series are restyled against the
    // new selection; the old one is restyled only when it is non-null and differs from v.
    var previous = _selected;
    _selected = v;
    foreach (var other in _views)
        other.Item.IsSelected = other == v;
    if (previous != null && previous != v)
        ApplyStyle(previous);
    ApplyStyle(v);

    var brush = Palette.ToBrush(v.Hex);
    StatsTag.Text = v.Data.Tag;
    StatsTag.Foreground = brush;
    StyleTag.Text = v.Data.Tag;
    StyleTag.Foreground = brush;
    // The flag is true only while the slider is set from the series, so code that checks it can
    // tell this assignment apart from a user drag.
    _suppressSlider = true;
    WidthSlider.Value = v.Width;
    _suppressSlider = false;
    WidthText.Text = v.Width.ToString("0.0") + " px";
    MarkDashButtons();
    DecimalsText.Text = v.Data.Decimals.ToString();
    FillCheck.IsChecked = v.Fill;
    HighlightSwatch();
    // Alarm lines are rebuilt on a selection change only when the alarm scope is not "all" or the
    // unit axis is on; otherwise they stay as they were.
    if (AlarmScopeAllOn == false || _unitAxis)
        RebuildAlarmLines();
    ShowLimitEditor();
    UpdateReadouts();
    if (_allEvents.Count > 0)
        ApplyEventView();
    // One refresh at the end, after every style and readout above has changed.
    PlotCtl.Refresh();
}

void UpdateReadouts()
{
    // Marks the active cursor with ▶ and adds the localized "outside" note when the cursor x lies
    // outside ViewMin..ViewMax.
    string Mark(int cursor, double x) =>
        (cursor == _active ? "▶ " : "  ") + "C" + cursor + "  " + FormatX(x) +
        (x < ViewMin || x > ViewMax ? L("outside") : "");
    // Nothing is updated until cursors exist and at least one series is loaded; AnaCursorMoved is
    // skipped in that case too.
    if (_c1 == null || _views.Count == 0) return;
    double c1 = _c1.X, c2 = _c2.X;
    AnaCursorMoved();

    // Snap off는 마우스가 집은 폴에서가 아니라 선택 시리즈의 '실제 측정
    // 시각'에서의 어긋난 정도다(같은 간격이어도 타임스탬프가 비껴 있으면 생김).
    string off = "";
    // Only shown while snapping is off. A positive offset means the nearest sample lies after the
    // cursor; for example, a cursor at 10.0 with its nearest sample at 10.2 shows "+" and the span
    // 0.2.
    if (_selected != null && _selected.Data.X.Length > 0 && SnapToggle.IsChecked != true)
    {
        var sx = _selected.Data.X;
        double d1 = sx[NearestIndex(sx, c1)] - c1, d2 = sx[NearestIndex(sx, c2)] - c2;
        off = "\n  " + L("st.sampleoff", ((d1 >= 0 ? "+" : "-") + FormatSpan(Math.Abs(d1)))) +
              " / " + L("st.sampleoff", ((d2 >= 0 ? "+" : "-") + FormatSpan(Math.Abs(d2))));
    }
    // Δt is c2 − c1, so it is negative when C2 sits left of C1.
    CursorTimes.Text = Mark(1, c1) + "\n" + Mark(2, c2) + "\n  Δt  " + FormatSpan(c2 - c1) + off;

    foreach (var v in _views)
    {
        // Each series is read at both cursors; the delta shows "—" when either end has no value.
        double y1 = ValueAt(v.Data, c1), y2 = ValueAt(v.Data, c2);
        int dPls = v.Data.Decimals;
        v.Item.C1Text = Fmt(y1, dPls);
        v.Item.C2Text = Fmt(y2, dPls);
        v.Item.C1Brush = ValueBrush(v, y1, SeriesItem.ValueNormal);
        v.Item.C2Brush = ValueBrush(v, y2, SeriesItem.ValueNormal);
        v.Item.DeltaText = (double.IsNaN(y1) || double.IsNaN(y2))
            ? "—" : Signed(y2 - y1, dPls);
    }
    // Legend work runs before the overlay layout because LayoutOverlay positions the legend only
    // if UpdateTagsAndLegend has left it visible.
    UpdateTagsAndLegend();
    LayoutOverlay();
    UpdateDiagram();
    if (_events.Count > 0) UpdateProximity();
    // The event filter is queued only when events exist and the third range option (index 2) is
    // chosen.
    if (_allEvents.Count > 0 && EvRange != null && EvRange.SelectedIndex == 2)
        QueueEventFilter();
    if (EventAddHint != null)
        EventAddHint.Text = "C1: " + FormatX(c1);

    if (_selected == null) return;
    var d = _selected.Data;
    // The index range is widened to the samples nearest each cursor, so even a span shorter than
    // the sample spacing still yields the neighbouring samples.
    RangeIndices(d.X, c1, c2, out int i0, out int i1);
    // Single pass: the sum and sum of squares feed the mean and deviation, and NaN gaps are
    // skipped and not counted in n.
    double sum = 0, sq = 0, mn = double.PositiveInfinity, mx = double.NegativeInfinity;
    int n = 0;
    for (int i = i0; i <= i1 && i < d.Y.Length; i++)
    {
        double y = d.Y[i];
        if (double.IsNaN(y)) continue;
        n++; sum += y; sq += y * y;
        if (y < mn) mn = y;
        if (y > mx) mx = y;
    }
    int dp = d.Decimals;
    if (n == 0)
        StatMin.Text = StatMax.Text = StatAvg.Text = StatStd.Text = "—";
    else
    {
        double avg = sum / n;
        // Population deviation from E[y²] − mean². Values 2 and 4 give mean 3 and E[y²] 10, so sd
        // = √(10 − 9) = 1. The Max(0, …) stops a tiny negative from rounding when all values are
        // equal.
        double sd = Math.Sqrt(Math.Max(0, sq / n - avg * avg));
        StatMin.Text = Fmt(mn, dp);
        StatMax.Text = Fmt(mx, dp);
        StatAvg.Text = Fmt(avg, dp);
        // Deviation and slope get one decimal more than the series' own setting.
        StatStd.Text = Fmt(sd, dp + 1);
    }
    double s1 = ValueAt(d, c1), s2 = ValueAt(d, c2);
    // On a time axis x is in days, so a span over 30 days gives a per-day slope and anything
    // shorter gives per-hour. Cursors half a day apart with values 10 and 22 give dt = 12 h and a
    // slope of +1 per hour; without time the slope is per row.
    bool perDay = _res.HasTime && Math.Abs(c2 - c1) > 30;
    double dt = _res.HasTime ? (c2 - c1) * (perDay ? 1 : 24) : c2 - c1;
    StatSlopeLabel.Text = _res.HasTime
        ? L("slope") + " " + d.Unit + (perDay ? "/d" : "/h")
        : L("slope") + " /" + L("row");
    // "—" when an end value is missing or the span is practically zero, which avoids dividing by
    // zero.
    StatSlope.Text = double.IsNaN(s1) || double.IsNaN(s2) || Math.Abs(dt) < 1e-12
        ? "—" : Signed((s2 - s1) / dt, dp + 1);
    StatDt.Text = FormatSpan(c2 - c1);
}

/// <summary>태그 기준이 붙는 x·표시 이름·끝 여부.</summary>
double TagX(out string what, out bool atEnd)
{
    atEnd = false;
    // Returns the x that value tags and legend values are read at; only the End source sets atEnd.
    switch (_tagSrc)
    {
        case TagSource.C1: what = "C1"; return _c1.X;
        case TagSource.C2: what = "C2"; return _c2.X;
        case TagSource.End: what = L("src.end"); atEnd = true; return ViewMax;
        default:   // mouse
            // The mouse source follows the pointer while hovering with a valid x, and falls back
            // to the active cursor otherwise.
            if (_hovering && !double.IsNaN(_hoverX)) { what = L("src.mouse"); return _hoverX; }
            what = "C" + _active; return CursorLine(_active).X;
    }
}

/// <summary>기준 x보다 앞선 마지막 값 — 끝 태그에서 공백 뒤에 숨지 않도록.</summary>
static double LastValidBefore(TagSeries d, double x)
{
    // The +1e-12 makes a sample exactly at x count as "before". The backward scan is capped at
    // 5000 samples and returns NaN if it finds only gaps.
    int i0 = LowerBound(d.X, x + 1e-12) - 1;
    // When every sample lies after x, the start index is −1 and the loop body never runs.
    for (int i = i0, scan = 0; i >= 0 && scan < 5000; i--, scan++)
        if (!double.IsNaN(d.Y[i])) return d.Y[i];
    return double.NaN;
}

/// <summary>측정선 라벨과 차트 좌상단 범례를 같은 줄로 갱신.</summary>
void UpdateTagsAndLegend()
{
    // Needs the cursors; both tag lines and legend rows use the same reference x from TagX.
    if (_c1 == null) return;
    bool on = TagsToggle.IsChecked == true;
    double x = TagX(out string what, out bool atEnd);
    var rows = new List<LegendRow>();
    foreach (var v in _views)
    {
        // Series that are not shown get NaN, so they show neither a tag line nor a legend value.
        double y = v.Shown
            ? (atEnd ? LastValidBefore(v.Data, x) : ValueAt(v.Data, x)) : double.NaN;
        bool show = v.Shown && on && !double.IsNaN(y);
        v.TagLine.IsVisible = show;
        // 반대쪽 축에 속한 시리즈는 그 축 눈금으로 재지 않는다 — 이 라벨도 그렇다.
        if (show && double.IsNaN(ToPlotY(v, y))) { show = false; v.TagLine.IsVisible = false; }
        if (show) v.TagLine.Y = ToPlotY(v, y);
        // Tag lines are updated for every series, including those that are then left out of the
        // legend.
        if (!InLegend(v)) continue;
        // Tags longer than 22 characters are cut to 21 plus "…", so a 30-character tag shows 22
        // symbols. Rows hidden by the user stay in the list at 0.4 opacity with value, unit and
        // raw value blanked.
        rows.Add(new LegendRow
        {
            Key = v,
            No = (v.Item.Index + 1).ToString(),
            Tip = v.Data.Tag + (string.IsNullOrEmpty(v.Data.Description) ? ""
                : "\n" + v.Data.Description),
            Brush = v.Item.ColorBrush,
            Tag = v.Data.Tag.Length > 22 ? v.Data.Tag.Substring(0, 21) + "…" : v.Data.Tag,
            Axis = _normalized ? "(%)" : "",
            Value = v.LegendHidden ? "" : (double.IsNaN(y) ? "—" : Fmt(y, v.Data.Decimals)),
            ValueBrush = ValueBrush(v, y, SeriesItem.ValueNormal),
            Weight = v == _selected ? FontWeights.Bold : FontWeights.Normal,
            // 선택한 시리즈의 값은 더 굵게.
            ValueWeight = v == _selected ? FontWeights.ExtraBold : FontWeights.SemiBold,
            Unit = v.LegendHidden ? "" : v.Data.Unit,
            // 샘플 자리의 미가공값. 보이는 값이 보정 뒤라서 붙인다.
            Raw = ProcOn && !v.LegendHidden
                ? L("lt.rawval", (Fmt(RawAt(v, x, atEnd), v.Data.Decimals))) : "",
            Dim = v.LegendHidden ? 0.4 : 1
        });
    }
    // If any legend series is hidden, the button offers "show"; otherwise it offers "hide".
    bool anyHidden = _views.Any(v => InLegend(v) && v.LegendHidden);
    LegendTitle.Text = TimeOnly(x) + "  " + what;
    string state = ProcStateText();
    LegendState.Text = state;
    // The processing-state line appears only when it has text and the legend is expanded.
    LegendState.Visibility = state.Length > 0 && !_legendCollapsed
        ? Visibility.Visible : Visibility.Collapsed;
    LegendShowHide.Text = L(anyHidden ? "legend.show" : "legend.hide");
    LegendShowHide.ToolTip = L(anyHidden ? "tip.legend.show" : "tip.legend.hide");
    // A fresh list replaces ItemsSource on every call.
    LegendRows.ItemsSource = rows;
    LegendRows.Visibility = _legendCollapsed ? Visibility.Collapsed : Visibility.Visible;
    LegendAllNone.Visibility = _legendCollapsed ? Visibility.Collapsed : Visibility.Visible;
    LegendCollapseBtn.Text = _legendCollapsed ? "▸" : "▾";
    // The legend box needs the toggle on, at least one row and chart (not table) mode.
    LegendBox.Visibility = LegendToggle.IsChecked == true && rows.Count > 0 && !_tableMode
        ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>태그·범례·커서 이름표를 차트 레이아웃에 맞추고 겹침을 해소.</summary>
void LayoutOverlay()
{
    // Before the first render the data rectangle has no width, so layout waits until then.
    if (_c1 == null || Plt.LastRender.DataRect.Width <= 0) return;

    UpdateScrollBars();
    var r = Plt.LastRender.DataRect;
    double s = Scale;
    WatermarkOverlay.Area = new Rect(r.Left / s, r.Top / s, r.Width / s, r.Height / s);
    // Rounding then adding .5 puts the one-pixel frame line on a pixel centre so it draws sharp.
    LeftFrame.X1 = LeftFrame.X2 = Math.Round(r.Left / s) + .5;
    LeftFrame.Y1 = r.Top / s; LeftFrame.Y2 = r.Bottom / s;

    // 범례는 저장한 자리(차트 안쪽으로 clamp).
    if (LegendBox.Visibility == Visibility.Visible)
    {
        LegendBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // ActualWidth comes from the last arrange and can lag behind changed rows, so the larger
        // of it and the freshly measured size is used.
        double lw = Math.Max(LegendBox.ActualWidth, LegendBox.DesiredSize.Width);
        double lh = Math.Max(LegendBox.ActualHeight, LegendBox.DesiredSize.Height);
        // Horizontally the legend stays fully inside the data area.
        double lx = Math.Max(0, Math.Min(r.Width / s - lw, _legendOff.X));
        // Vertically only the top 60 units must stay inside: with an area 300 high and a legend
        // 200 high, the top can go down to 240.
        double ly = Math.Max(0, Math.Min(r.Height / s - Math.Min(lh, 60), _legendOff.Y));
        Canvas.SetLeft(LegendBox, r.Left / s + lx);
        Canvas.SetTop(LegendBox, r.Top / s + ly);
        // 변수가 많으면 스크롤 — 아래가 잘려도 조절 UI를 잃지 않는다.
        LegendScroll.MaxHeight = Math.Max(40, r.Height / s - 16 - 34);
    }

    LayoutBgDiagram();

    // 값 태그: 기준 x의 값을 시리즈 색 라벨로 데이터 영역 오른쪽 끝에 표시.
    bool on = TagsToggle.IsChecked == true && !_tableMode;
    var plot = Plt.LastRender;
    // Value tags use the same reference x as the legend.
    double tagX = TagX(out _, out bool atEnd);
    foreach (var v in _views)
    {
        var b = GetTagBadge(v);
        double y = v.Shown && on
            ? (atEnd ? LastValidBefore(v.Data, tagX) : ValueAt(v.Data, tagX)) : double.NaN;
        // Hidden when there is no value or the series' axis cannot map it.
        if (double.IsNaN(y) || double.IsNaN(ToPlotY(v, y))) { b.Visibility = Visibility.Hidden; continue; }
        var ax = AxisOf(v);
        // The pixel row comes from the series' own vertical axis, not the primary one.
        float px = Plt.GetPixel(new Coordinates(tagX, ToPlotY(v, y)), Plt.Axes.Bottom, ax).Y;
        if (px < r.Top || px > r.Bottom) { b.Visibility = Visibility.Hidden; continue; }
        var tb = (TextBlock)b.Child;
        tb.Foreground = ValueBrush(v, y, v.Item.ColorBrush);
        b.LayoutTransform = v == _selected ? SelScale : Transform.Identity;
        // While another curve is hovered, every other tag fades to 35%.
        b.Opacity = _hoverCurve != null && v != _hoverCurve ? .35 : 1;
        tb.Text = Fmt(y, v.Data.Decimals);
        b.Visibility = Visibility.Visible;
        b.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        const double edge = 2;
        double lbx = r.Right / s - b.DesiredSize.Width - edge;
        // Right-aligned to the data area, then clamped so the badge stays on the overlay.
        lbx = Math.Max(0, Math.Min(Overlay.ActualWidth - b.DesiredSize.Width, lbx));
        Canvas.SetLeft(b, lbx);
        // Centred vertically on the value's pixel row.
        Canvas.SetTop(b, px / s - b.DesiredSize.Height / 2);
    }

    // 번호 태그: 보이는 구간 오른쪽 끝 근처부터 왼쪽으로 곡선 위 빈 자리를 찾는다.
    // 채워진 원 = 그 곡선의 번호.
    var numPlaced = new List<Rect>();
    bool numOn = NumberToggle.IsChecked == true && !_tableMode;
    foreach (var v in _views)
    {
        var numBadge = GetNumBadge(v);
        if (!numOn || !v.Shown) { numBadge.Visibility = Visibility.Hidden; continue; }
        numBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double bw = numBadge.DesiredSize.Width, bh = numBadge.DesiredSize.Height;
        Rect? first = null, placed = null;
        // Up to ten candidate points from 96% of the visible width leftward in 4% steps, down to
        // 60%; the loop stops at the first one that overlaps no badge already placed.
        for (int i = 0; i < 10 && placed == null; i++)
        {
            double x = ViewMin + (ViewMax - ViewMin) * (0.96 - 0.04 * i);
            double y = InterpAt(v.Data, x);
            if (double.IsNaN(y) || double.IsNaN(ToPlotY(v, y))) continue;
            float py = Plt.GetPixel(new Coordinates(x, ToPlotY(v, y)), Plt.Axes.Bottom, AxisOf(v)).Y;
            if (py < r.Top || py > r.Bottom) continue;
            float px = Plt.GetPixel(new Coordinates(x, 0)).X;
            var rct = new Rect(
                Math.Max(0, Math.Min(Overlay.ActualWidth - bw, px / s - bw / 2)),
                py / s - bh / 2, bw, bh);
            // The first on-screen candidate is kept as a fallback even if it overlaps.
            first ??= rct;
            if (!numPlaced.Any(p => p.IntersectsWith(rct))) placed = rct;
        }
        // No candidate had a value inside the data area, so this series gets no number badge.
        if (first == null) { numBadge.Visibility = Visibility.Hidden; continue; }
        var rr = placed ?? first.Value;
        if (placed == null)
        {
            // 빈 자리가 없으면 위/아래로 번갈아 밀어 겹침을 푼다.
            int step = 1;
            // Odd steps move down and even steps move up, by growing whole badge heights: +1, −1,
            // +2, −2, … times (bh + 1). After 19 tries the last position is kept even if it still
            // overlaps.
            while (step < 20 && numPlaced.Any(p => p.IntersectsWith(rr)))
            {
                var dir = step % 2 == 1 ? 1 : -1;
                rr = new Rect(rr.X, first.Value.Y + dir * ((step + 1) / 2) * (bh + 1), bw, bh);
                step++;
            }
        }
        // Placed rectangles accumulate, so series earlier in _views get first choice of position.
        numPlaced.Add(rr);
        numBadge.Visibility = Visibility.Visible;
        Canvas.SetLeft(numBadge, rr.X);
        Canvas.SetTop(numBadge, rr.Y);
    }

    // 축 이름표: 시리즈 축 패널 레인의 가운데, 커서 띠 위에.
    foreach (var v in _views)
    {
        var ab = GetAxisBadge(v);
        float panelOff = 0f, panelH = 0f;
        // 정규화 때는 축이 하나라 숨긴다. 패널이 없거나 크기가 없어도 숨김.
        bool has = !_normalized && v.AxisOn && !_tableMode
            && plot.Layout.PanelOffsets != null
            && plot.Layout.PanelOffsets.TryGetValue(v.Axis, out panelOff);
        if (has && plot.Layout.PanelSizes != null) plot.Layout.PanelSizes.TryGetValue(v.Axis, out panelH);
        // Also hidden when the series' axis panel has no size.
        if (!has || panelH <= 0) { ab.Visibility = Visibility.Hidden; continue; }
        ab.Visibility = Visibility.Visible;
        ab.Background = v.Item.ColorBrush;
        ((TextBlock)ab.Child).Text = v.Item.No + (v.Log ? " log" : "");
        ab.ToolTip = v.Data.Tag + (string.IsNullOrEmpty(v.Data.Description) ? "" : "  " + v.Data.Description)
            + (string.IsNullOrEmpty(v.Data.Unit) ? "" : "\n" + v.Data.Unit)
            + (v.Log ? "\n" + L("log.axis") : "");
        bool sel = v == _selected;
        ((TextBlock)ab.Child).FontSize = sel ? 13 : 11;
        ab.BorderBrush = sel ? Brushes.White : null;
        ab.BorderThickness = new Thickness(sel ? 1.5 : 0);
        ab.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Axis panels lie to the right of the data rectangle, so the lane centre is its right edge
        // plus the panel offset plus half the panel width.
        Canvas.SetLeft(ab, (r.Right + panelOff + panelH / 2) / s - ab.DesiredSize.Width / 2);   // 그 패널 레인의 가운데
        // Centred vertically in the cursor band, never above its top.
        Canvas.SetTop(ab, Math.Max(0, (CursorBand.ActualHeight - ab.DesiredSize.Height) / 2));
    }

    LayoutAnnotations(r, s);
    double cbTop = r.Top / s + 2;
    StyleCursorBadge(_c1Badge, PlotTheme.Adapt(C1Hex));
    StyleCursorBadge(_c2Badge, PlotTheme.Adapt(C2Hex));
    LayoutCursorBadge(_c1Badge, 1, r, s, cbTop);
    LayoutCursorBadge(_c2Badge, 2, r, s, cbTop);
    // The two cursor labels overlap horizontally.
    if (_c1Badge.Visibility == Visibility.Visible && _c2Badge.Visibility == Visibility.Visible &&
        Canvas.GetLeft(_c1Badge) < Canvas.GetLeft(_c2Badge) + _c2Badge.DesiredSize.Width &&
        Canvas.GetLeft(_c2Badge) < Canvas.GetLeft(_c1Badge) + _c1Badge.DesiredSize.Width)
    {   // 겹치면 날짜를 떼고 짧은 시각만 남긴다.
        ((TextBlock)_c1Badge.Child).Text = "C1 " + ShortTime(_c1.X);
        ((TextBlock)_c2Badge.Child).Text = "C2 " + ShortTime(_c2.X);
        // keepText stops LayoutCursorBadge from writing the long text back over the shortened
        // labels.
        LayoutCursorBadge(_c1Badge, 1, r, s, cbTop, keepText: true);
        LayoutCursorBadge(_c2Badge, 2, r, s, cbTop, keepText: true);
        // 좁아 같은 칸으로 밀리면 C1·C2가 겹친 채 읽힌다 — 그때만 줄을 나눈다.
        double l1 = Canvas.GetLeft(_c1Badge), l2 = Canvas.GetLeft(_c2Badge);
        // Still overlapping after shortening, so C2 moves to a second row under C1.
        if (l1 < l2 + _c2Badge.DesiredSize.Width && l2 < l1 + _c1Badge.DesiredSize.Width)
            Canvas.SetTop(_c2Badge, cbTop + _c1Badge.DesiredSize.Height + 2);
    }
    // Runs after the row split above, so the final cursor label positions are checked against the
    // legend.
    foreach (var b in new[] { _c1Badge, _c2Badge })
    {   // 커서 이름표가 범례와 겹치면 범례 아래로 내린다.
        if (b.Visibility != Visibility.Visible || LegendBox.Visibility != Visibility.Visible) continue;
        double bx = Canvas.GetLeft(b), by = Canvas.GetTop(b);
        double lx = Canvas.GetLeft(LegendBox), ly = Canvas.GetTop(LegendBox);
        double lw = Math.Max(LegendBox.ActualWidth, LegendBox.DesiredSize.Width);
        double lh = Math.Max(LegendBox.ActualHeight, LegendBox.DesiredSize.Height);
        if (bx < lx + lw && lx < bx + b.DesiredSize.Width &&
            by < ly + lh && ly < by + b.DesiredSize.Height)
            Canvas.SetTop(b, ly + lh + 2);
    }
    // Event and alarm marks are laid out last, after the data rectangle and scale are final.
    LayoutEventFlags(r, s);
    LayoutEventMarks(r, s);
    LayoutAlarmMarks(plot, r, s);
}

/// <summary>커서 Time 배지 안 전경 텍스트 표준 스타일.</summary>
void StyleCursorBadge(System.Windows.Controls.Border b, string hex)
{
    // Tag holds the colour string joined with the current background resource, so the styling is
    // redone only when either of them changes.
    if (b.Tag as string == hex + UiTheme.B("Ui.Bg")) return;
    b.Tag = hex + UiTheme.B("Ui.Bg");
    b.Background = System.Windows.Media.Brushes.Transparent;
    b.Padding = new System.Windows.Thickness(2, 0, 2, 0);
    var t = (System.Windows.Controls.TextBlock)b.Child;
    t.Foreground = Palette.ToBrush(hex);
    t.FontWeight = System.Windows.FontWeights.Bold;
    // 어느 아래 레이어 글씨와도 겹쳐지므로 배경색과 같은 헤일로.
    var bgc = UiTheme.B("Ui.Bg") as System.Windows.Media.SolidColorBrush;
    // The halo uses the theme background colour, with black when that resource is not a solid
    // brush.
    b.Effect = new System.Windows.Media.Effects.DropShadowEffect
    {
        Color = bgc != null ? bgc.Color : System.Windows.Media.Colors.Black,
        BlurRadius = 4, ShadowDepth = 0, Opacity = 1
    };
}

void LayoutCursorBadge(Border badge, int n, PixelRect r, double s, double top, bool keepText = false)
{
    double x = CursorLine(n).X;
    // Hidden when the cursor is outside the visible range or the table view is active.
    if (x < ViewMin || x > ViewMax || _tableMode)
    {
        badge.Visibility = Visibility.Hidden;
        return;
    }
    // The month-day prefix is added only on a time axis when the view spans more than one day and
    // the short format does not start with the year.
    if (!keepText)
        // 상태줄 시각은 자정을 넘어도 시각만이라, 구간을 넓히면 날짜가 필요하다.
        // 연도가 앞에 끼는 포맷은 자릿수가 넘쳐 라벨 칸에서 삐져나온다.
        ((TextBlock)badge.Child).Text = "C" + n + " "
            + (ViewMax - ViewMin > 1 && _res.HasTime && !_shortFmt.StartsWith("yyyy")
                ? DateTime.FromOADate(x).ToString("MM-dd ") : "") + ShortTime(x);
    badge.Visibility = Visibility.Visible;
    badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    double px = Plt.GetPixel(new Coordinates(x, 0)).X / s;
    double w = badge.DesiredSize.Width;
    // Centred on the cursor's pixel but clamped to stay inside the data rectangle.
    double left = Math.Max(r.Left / s, Math.Min(r.Right / s - w, px - w / 2));
    Canvas.SetLeft(badge, left);
    Canvas.SetTop(badge, top);
}

/// <summary>짧은 시각 표기. 시간 축이 아니면 반올림한 행 번호.</summary>
string ShortTime(double x)
{
    // Without a time axis x is a row position, shown rounded with group separators.
    if (!_res.HasTime) return Math.Round(x).ToString("N0");
    // Any exception from the date conversion or the format gives an empty string.
    try
    {
        var dt = DateTime.FromOADate(x);
        return dt.ToString(_shortFmt);
    }
    catch { return ""; }
}

Border GetTagBadge(SeriesView v)
{
    // Made on first request and cached per series; added to TagLayer only once.
    if (_tagBadges.TryGetValue(v, out var b)) return b;
    b = MakeBadge(Brushes.Transparent, v.Item.ColorBrush);
    ((TextBlock)b.Child).FontWeight = FontWeights.Bold;
    b.Padding = new Thickness(2, 0, 2, 0);
    b.Effect = new System.Windows.Media.Effects.DropShadowEffect   // 글씨 테두리 헤일로
    { Color = System.Windows.Media.Colors.Black, BlurRadius = 3, ShadowDepth = 0, Opacity = 1 };
    TagLayer.Children.Add(b);
    _tagBadges[v] = b;
    return b;
}

Border GetAxisBadge(SeriesView v)
{
    // Axis badges live in the cursor band rather than the tag layer; they start hidden and
    // LayoutOverlay sets their text, colour and visibility.
    if (_axisBadges.TryGetValue(v, out var b)) return b;
    var t = new TextBlock { Text = v.Item.No, Foreground = DarkText,
        FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, FontSize = 11 };
    b = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 0, 5, 1),
        Child = t, Visibility = Visibility.Hidden };
    CursorBand.Children.Add(b);
    _axisBadges[v] = b;
    return b;
}

Border GetNumBadge(SeriesView v)
{
    // The number and fill colour come from the series when the badge is made; LayoutOverlay only
    // shows and moves it.
    if (_numBadges.TryGetValue(v, out var b)) return b;
    var t = new TextBlock { Text = (v.Item.Index + 1).ToString(), Foreground = DarkText,
        FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, FontSize = 11 };
    // 원 = 두께·색과 무관하게 항상 둥근 번호표.
    b = new Border { Background = v.Item.ColorBrush, CornerRadius = new CornerRadius(8),
        Padding = new Thickness(5, 0, 5, 1), Child = t, Visibility = Visibility.Hidden };
    TagLayer.Children.Add(b);
    _numBadges[v] = b;
    return b;
}

/// <summary>x0~x1 구간(양끝 바깥 한 점 포함)의 최소·최대. 값이 없으면 false.</summary>
static bool MinMax(TagSeries d, double x0, double x1, out double lo, out double hi)
{
    lo = double.PositiveInfinity;
    hi = double.NegativeInfinity;
    // The range includes the sample just before x0 and the first one at or after x1, so lines
    // crossing the edges count. With X = [0,1,2,3], x0 = 1.5 and x1 = 2.5, indices 1 to 3 are
    // scanned.
    int i0 = Math.Max(0, LowerBound(d.X, x0) - 1);
    int i1 = Math.Min(d.X.Length - 1, LowerBound(d.X, x1));
    for (int i = i0; i <= i1; i++)
    {
        double y = d.Y[i];
        if (double.IsNaN(y)) continue;
        if (y < lo) lo = y;
        if (y > hi) hi = y;
    }
    // False when every sample in range is NaN or the series is empty, because lo then stays +∞.
    return lo <= hi;
}

/// <summary>x 비교 허용오차. 시간 축이면 약 0.5ms(일 단위).</summary>
double XTol => _res == null || !_res.HasTime ? 1e-6 : 5.787037037037037e-09;

/// <summary>두 x 사이에 드는 인덱스 범위. 가장 가까운 샘플까지는 넓힌다.</summary>
void RangeIndices(double[] xs, double a, double b, out int i0, out int i1)
{
    // Cursor order does not matter; the tolerance lets samples just outside the edges count.
    double lo = Math.Min(a, b), hi = Math.Max(a, b), tol = XTol;
    i0 = LowerBound(xs, lo - tol);
    i1 = LowerBound(xs, hi + tol) - 1;
    if (xs.Length > 0)
    {
        // With xs = [0,10] and cursors 4 and 6, the bounds are first 1 and 0, an empty range;
        // widening to the nearest samples makes them 0 and 1. An empty array leaves 0 and −1, so
        // callers' loops do nothing.
        i0 = Math.Min(i0, NearestIndex(xs, lo));
        i1 = Math.Max(i1, NearestIndex(xs, hi));
    }
}
}
