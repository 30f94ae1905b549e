/*
 * Turns mouse, wheel and keyboard input on the trend plot into view changes, and handles the
 * toolbar, font, language and calendar range controls. Mouse-up first offers the release to the
 * background, annotation and alarm-drag handlers, then finishes a pan or box drag using the press
 * state (_drag, _moved, _downPx, _downDip, _pendingState) recorded at mouse-down. Most view
 * changes call PushHistory before SetX or axis edits, so GoBack can restore the previous view;
 * Norm_Click clears that history instead. The calendar popup keeps its own start, end, target and
 * month fields, then writes the chosen range into StartBox/EndBox before ApplyRange. Several menu
 * toggles record when their popup closed, so a reopening click within 250 ms is swallowed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScottPlot;
using ScottPlot.Plottables;

namespace FenvoNo.UI;

public partial class TrendWindow
{
    /// <summary>드래그 중인 박스의 실시간 요약(ΔT, 구간 min/max/avg) 갱신.</summary>
    private void UpdateBox(Pixel px, Point dip)
    {
        // The rectangle's corner is normalized from the press point _downDip and the current
        // point, so dragging left or up still gives a non-negative width and height.
        double x = Math.Min(dip.X, _downDip.X), y = Math.Min(dip.Y, _downDip.Y);
        double w = Math.Abs(dip.X - _downDip.X), h = Math.Abs(dip.Y - _downDip.Y);
        Canvas.SetLeft(BoxRect, x); Canvas.SetTop(BoxRect, y);
        BoxRect.Width = w; BoxRect.Height = h;
        // Boxes narrower than 6 DIPs hide the summary, the same 6-DIP limit FinishBox uses to
        // treat a release as a click.
        if (w < 6) { BoxInfo.Visibility = Visibility.Collapsed; return; }

        double t0 = Plt.GetCoordinates(_downPx, null!, null!).X;
        double t1 = Plt.GetCoordinates(px, null!, null!).X;
        // The times are ordered so the interval runs forward whichever way the drag went.
        double a = Math.Min(t0, t1), b = Math.Max(t0, t1);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(FormatX(a) + " → " + FormatX(b));
        // The hint depends on box height: at least 10 DIPs tall means releasing will also change
        // Y, matching the dy >= 10 check in FinishBox.
        sb.AppendLine($"Δt {FormatSpan(b - a)}   {(h >= 10 ? L("box.release.xy") : L("box.release.x"))}");
        sb.AppendLine();
        // Column layout: the tag is left-aligned in 16 characters and each statistic right-aligned
        // in 11.
        sb.AppendLine($"{L("col.tag"),-16}{L("min"),11}{L("max"),11}{L("avg"),11}");
        foreach (var v in _views)
        {
            if (!v.Shown) continue;
            var ts = v.Data;
            // The indices LowerBound finds in ts.X bound the loop, and the loop also stops at the
            // end of ts.Y so a shorter Y array is not overrun.
            int i0 = LowerBound(ts.X, a), i1 = LowerBound(ts.X, b);
            double mn = double.PositiveInfinity, mx = double.NegativeInfinity, sum = 0;
            int n = 0;
            for (int i = i0; i < i1 && i < ts.Y.Length; i++)
            {
                double yv = ts.Y[i];
                // NaN samples are skipped and not counted, so avg = sum / n covers real values
                // only. Example: 2, NaN, 4 gives n 2, min 2, max 4, avg 3. An empty or all-NaN
                // span leaves n at 0 and prints nodata.
                if (double.IsNaN(yv)) continue;
                n++; sum += yv;
                if (yv < mn) mn = yv;
                if (yv > mx) mx = yv;
            }
            // Tags over 15 characters are cut to 14 plus an ellipsis so they fit the 16-wide
            // column.
            string tag = ts.Tag.Length > 15 ? ts.Tag.Substring(0, 14) + "…" : ts.Tag;
            sb.AppendLine(n == 0 ? $"{tag,-16}{L("nodata"),11}"
                : $"{tag,-16}{Fmt(mn, ts.Decimals),11}{Fmt(mx, ts.Decimals),11}{Fmt(sum / n, ts.Decimals),11}  {ts.Unit}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        BoxInfoText.Text = sb.ToString().TrimEnd();
        BoxInfo.Visibility = Visibility.Visible;

        // A measure pass with unlimited size fills DesiredSize with the panel's natural size
        // before it is positioned.
        BoxInfo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double pw = BoxInfo.DesiredSize.Width, ph = BoxInfo.DesiredSize.Height;
        // The panel goes 10 DIPs right of the box if it fits in the overlay, otherwise left of it,
        // clamped at 4. Its top follows the box but keeps 4 DIPs inside. Example: overlay 800
        // wide, x 600, w 150, pw 100: right is 760, and 860 > 800, so left = max(4, 490) = 490.
        double right = x + w + 10;
        Canvas.SetLeft(BoxInfo, right + pw <= Overlay.ActualWidth ? right : Math.Max(4, x - pw - 10));
        Canvas.SetTop(BoxInfo, Math.Max(4, Math.Min(y, Overlay.ActualHeight - ph - 4)));
    }

    private void PlotHost_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Each handler returns true when it consumed the release, so background, annotations and
        // alarm drags take priority over pan and box.
        if (BgUp(e)) return;
        if (AnnUp(e)) return;
        if (AlarmDragUp(e)) return;
        if (_drag == DragKind.None) return;
        var px = PlotCtl.GetPlotPixelPosition(e);
        // The kind is copied before _drag is reset so the branches below still know which drag
        // ended.
        var kind = _drag;
        _drag = DragKind.None;
        // _drag is already None when capture is released, so the LostMouseCapture handler raised
        // by the release returns early and does not push the pan history a second time.
        PlotHost.ReleaseMouseCapture();
        PlotCtl.Cursor = PanModeRadio.IsChecked == true ? Cursors.Hand : Cursors.Cross;

        // 그래프를 누른 채 움직이지 않고 떼면 → 그 점에서 가장 가까운 태그 선 선택
        if (!_moved && _downButton == MouseButton.Left && _hoverCurve != null && _hoverCurve != _selected)
            Select(_hoverCurve);

        // A box drag finishes in FinishBox. A pan that moved commits the state saved at the press
        // as one history entry. A still left click in pan mode places cursor 1.
        if (kind == DragKind.Box)
            FinishBox(px, e.GetPosition(Overlay));
        else if (kind == DragKind.Pan && _moved && _pendingState != null)
            PushHistory(_pendingState);
        else if (kind == DragKind.Pan && !_moved && _downButton == MouseButton.Left)
        {
            // 움직임 없는 클릭 → 교차선 찍기. 로그 축 포함 실제 좌표.
            var rr = Plt.LastRender;
            // Only clicks inside the last rendered data area place a cursor; clicks on axes or
            // margins do nothing.
            if (rr.DataRect.Contains(px))
                PlaceCursor(1, Plt.GetCoordinates(px).X);
        }
        // _pendingState is cleared on every path so a stale pre-pan state cannot be pushed later.
        _pendingState = null;
        e.Handled = true;
    }

    private void FinishBox(Pixel px, Point dip)
    {
        // Both overlays are hidden first, so a cancelled box leaves nothing drawn.
        BoxRect.Visibility = Visibility.Collapsed;
        BoxInfo.Visibility = Visibility.Collapsed;
        double dx = Math.Abs(dip.X - _downDip.X), dy = Math.Abs(dip.Y - _downDip.Y);
        const double drag = 6;          // 이보다 적게 움직이면 클릭
        // A box under 6 DIPs wide is never a zoom. If it is also under 6 tall, it counts as a
        // click and places cursor 1; a thin tall box is dropped with no history entry.
        if (dx < drag)
        {
            // 작은 X 박스는 무시(취소)
            if (dy < drag)
            {
                // 움직임 없는 클릭 → 교차선 찍기
                var rr = Plt.LastRender;
                if (rr.DataRect.Contains(px))
                    PlaceCursor(1, Plt.GetCoordinates(px).X);
            }
            return;
        }

        // History is pushed only once the box is accepted and before any axis changes, so GoBack
        // returns to the view before the zoom.
        PushHistory();
        // 로그 축 포함 실제 좌표(Plt.GetCoordinates가 축 옵션 기준으로 선형/로그를 모두 처리)
        double x0 = Plt.GetCoordinates(_downPx).X, x1 = Plt.GetCoordinates(px).X;

        // Y는 박스가 실제로 세로로 그려진 경우에만 변경(거의 수평 + X만 드래그는 Y 불변).
        // 보이는 층 각각의 자기 Y축만 갱신.
        if (dy >= 10)
        {
            // Each visible Y axis converts the same two pixel rows through its own scale, so
            // stacked layers each zoom to the box in their own units; Min/Max ordering handles
            // screen Y growing downward.
            foreach (var a in VisibleAxes())
            {
                double pyA = Plt.GetCoordinates(_downPx, Plt.Axes.Bottom, a).Y;
                double pyB = Plt.GetCoordinates(px, Plt.Axes.Bottom, a).Y;
                a.Min = Math.Min(pyA, pyB);
                a.Max = Math.Max(pyA, pyB);
            }
            // A manual Y range would be overwritten by auto-scaling, so auto Y is turned off and
            // its toggle synced.
            _autoY = false;
            AutoYToggle.IsChecked = false;
        }
        // X is applied last, in ascending order, through SetX.
        SetX(Math.Min(x0, x1), Math.Max(x0, x1));
    }

    private void PlotHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (BgWheel(e)) return;
        // The legend and a pinned tooltip keep the wheel for themselves, and the background
        // handler gets it before either.
        if (LegendBox.IsMouseOver) return;   // 태그 범례 위에서는 그래프 확대/이동 안 함
        if (_tipPinned && HoverTip.IsMouseOver) return;   // 고정된 점 정보 위에서도
        var mods = Keyboard.Modifiers;
        var px = PlotCtl.GetPlotPixelPosition(e);

        // 0.8 shrinks the span around the pointer and 1.25 grows it; 0.8 × 1.25 = 1, so one notch
        // up then one down restores the span.
        double factor = e.Delta > 0 ? 0.8 : 1.25;   // 휠 위로 = 확대
        if ((mods & ModifierKeys.Control) != 0)
        {
            // Ctrl+휠 = Y만 확대 — 보이는 모든 층
            if ((DateTime.Now - _lastYWheel).TotalMilliseconds > 600) PushHistory();   // 연속 휠은 묶어서 한 번만 기록
            _lastYWheel = DateTime.Now;
            foreach (var a in VisibleAxes())
            {
                var mp = Plt.GetCoordinates(px, Plt.Axes.Bottom, a);
                double min = a.Min, max = a.Max;
                // Zoom is anchored at the pointer: both distances scale by the factor, so the
                // value under the mouse stays put. Example: 0..100, mouse at 40, factor 0.8 gives
                // 8..88.
                a.Min = mp.Y - (mp.Y - min) * factor;
                a.Max = mp.Y + (max - mp.Y) * factor;
            }
            _autoY = false;
            AutoYToggle.IsChecked = false;
            // Only Y axes changed here, so the plot is refreshed explicitly.
            PlotCtl.Refresh();
        }
        else if ((mods & ModifierKeys.Shift) != 0)
        {
            // Shift+휠 = 빠른 이동
            double d = (ViewMax - ViewMin) * 0.1 * (e.Delta > 0 ? -1 : 1);
            // Shift moves by 10% of the visible span, with wheel up moving earlier. Example: span
            // 10 gives d = -1 for wheel up. No history is pushed on this path or the plain-wheel
            // path.
            SetX(ViewMin + d, ViewMax + d);
        }
        else
        {
            // 휠 = 시간축 포커스 확대/축소 — 실제 좌표(로그 축 포함)
            double mx = Plt.GetCoordinates(px).X;
            // Same anchoring on time: view 0..10, mouse at 4, factor 1.25 gives -1..12.5.
            SetX(mx - (mx - ViewMin) * factor, mx + (ViewMax - mx) * factor);
        }
        e.Handled = true;
    }

    private void PlotHost_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // An alarm-line drag that loses capture is cancelled rather than committed.
        if (_alDragV != null) { AlarmDragCancel(); return; }
        if (_drag == DragKind.None) return;
        // Capture can end without a mouse-up. A pan that moved still commits its saved state,
        // while a box in progress is discarded with no zoom.
        if (_drag == DragKind.Pan && _moved && _pendingState != null) PushHistory(_pendingState);   // 패닝이 끊겨도 기록 유지
        _drag = DragKind.None;
        _pendingState = null;
        BoxRect.Visibility = Visibility.Collapsed;
        BoxInfo.Visibility = Visibility.Collapsed;
        PlotCtl.Cursor = PanModeRadio.IsChecked == true ? Cursors.Hand : Cursors.Cross;
    }

    private void PlotHost_MouseLeave(object sender, MouseEventArgs e)
    {
        // Hover status text is kept during a drag, but hover visuals are always cleared on leave.
        if (_drag == DragKind.None)
        {
            StatusHover.Text = "";
        }
        HideCrosshair();
        SetHover(false, double.NaN);
        SetHoverCurve(null);
        SetEventHover(double.NaN);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // textFocus keeps single-key shortcuts from stealing typing in a TextBox or ComboBox.
        bool textFocus = Keyboard.FocusedElement is System.Windows.Controls.TextBox
                      || Keyboard.FocusedElement is System.Windows.Controls.ComboBox;

        // The checks run in order and each returns, so shortcuts above the textFocus checks work
        // while typing. One Escape undoes only the first match: alarm drag, then annotation tool,
        // pinned tip, box drag.
        if (e.Key == Key.F1) { HelpWindow.ShowHelp(this); e.Handled = true; return; }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        { FocusEventSearch(); e.Handled = true; return; }
        if (e.Key == Key.F3)
        { FindStep(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1); e.Handled = true; return; }
        if (e.Key == Key.Escape && _alDragV != null)
        { AlarmDragCancel(); e.Handled = true; return; }
        // Delete removes the selected annotation first; only without one, and with no modifiers,
        // does it remove the selected series.
        if (!textFocus && e.Key == Key.Delete && _annSel != null)   // 선택된 어노테이션 삭제
        { DeleteAnnotation(_annSel); e.Handled = true; return; }
        if (!textFocus && e.Key == Key.Delete
            && Keyboard.Modifiers == ModifierKeys.None && _selected != null)
        { RemoveSelectedFromList(); e.Handled = true; return; }
        if (e.Key == Key.Escape && _annTool != null)                 // 주석 도구 해제
        { _annTool = null; SyncAnnToolButtons(); e.Handled = true; return; }
        if (e.Key == Key.Escape && _tipPinned)                       // 고정된 점 정보 → 풀기
        { ToggleTipPin(); e.Handled = true; return; }
        // Plain F toggles the tip pin; Ctrl+F was taken above for event search.
        if (!textFocus && e.Key == Key.F
            && Keyboard.Modifiers == ModifierKeys.None)              // F = 점 정보 고정/해제
        { ToggleTipPin(); e.Handled = true; return; }
        if (e.Key == Key.Escape && _drag == DragKind.Box)            // 박스 선택 취소
        {
            // _drag is cleared before releasing capture so the LostMouseCapture handler treats the
            // box as finished and does nothing more.
            _drag = DragKind.None;
            PlotHost.ReleaseMouseCapture();
            BoxRect.Visibility = Visibility.Collapsed;
            BoxInfo.Visibility = Visibility.Collapsed;
            e.Handled = true; return;
        }
        // Ctrl+Z undoes even if other modifiers are also held.
        if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && !textFocus)
        { GoBack(); e.Handled = true; return; }

        // Space, paging, arrows, digits and D are skipped in table mode or when a text box,
        // slider, list item or button has focus, so those controls keep their own keys.
        if (_tableMode || textFocus || Keyboard.FocusedElement is System.Windows.Controls.Slider
            || Keyboard.FocusedElement is ListBoxItem
            || Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
            return;                                             // 버튼에 포커스면 스페이스가 '누른다'로 작동

        if (e.Key == Key.Space)
        {
            TogglePlay();
            e.Handled = true;
        }
        else if (e.Key == Key.Prior || e.Key == Key.Next)
        {
            // Page Up/Down = 다이어그램 한 장씩 앞·뒤로
            StepDiagram(e.Key == Key.Prior ? -1 : 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Left || e.Key == Key.Right)
        {
            // 찍힌 교차선을 검색값으로 이동 — Shift는 누적한 전체 검색값으로 점프
            int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            StepCursor(e.Key == Key.Left ? -step : step);
            e.Handled = true;
        }
        else if (e.Key == Key.D1 || e.Key == Key.NumPad1)
        {
            // 1 and 2 choose the active cursor, then readouts are refreshed for it.
            SetActive(1); UpdateReadouts(); e.Handled = true;
        }
        else if (e.Key == Key.D2 || e.Key == Key.NumPad2)
        {
            SetActive(2); UpdateReadouts(); e.Handled = true;
        }
        else if (e.Key == Key.D)
        {
            // D = 점 정보 표시 방식 순환
            CycleTipMode();
            e.Handled = true;
        }
    }

    // ---------------------------------------------------------------- 툴바 이벤트

    private void Range_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds hours as an invariant-culture string. Zero or less shows the full
        // data range; otherwise the span is centered on the current view, in days. Example: Tag
        // "6" gives 0.25 days, center c to c ± 0.125.
        double hours = double.Parse((string)((FrameworkElement)sender).Tag, System.Globalization.CultureInfo.InvariantCulture);
        PeriodMenuToggle.IsChecked = false;                       // 선택하면 메뉴 닫기
        PushHistory();
        if (hours <= 0) { SetX(_xMin, _xMax); return; }
        double days = hours / 24.0;
        double center = (ViewMin + ViewMax) / 2;
        SetX(center - days / 2, center + days / 2);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomBy(0.5);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomBy(2.0);

    private void ZoomBy(double factor)
    {
        PushHistory();
        // The half-span is scaled around the center. Example: view 10..20 with factor 0.5 gives
        // 12.5..17.5.
        double center = (ViewMin + ViewMax) / 2, half = (ViewMax - ViewMin) / 2 * factor;
        SetX(center - half, center + half);
    }

    private void PanLeft_Click(object sender, RoutedEventArgs e) => PanBy(-0.25);
    private void PanRight_Click(object sender, RoutedEventArgs e) => PanBy(0.25);

    private void PanBy(double fraction)
    {
        PushHistory();
        // Shifts by a quarter of the span, keeping the span. Example: 10..20 with 0.25 gives
        // 12.5..22.5.
        double d = (ViewMax - ViewMin) * fraction;
        SetX(ViewMin + d, ViewMax + d);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();
    private void Reset_Click(object sender, RoutedEventArgs e) => ResetView();

    private void AutoY_Click(object sender, RoutedEventArgs e)
    {
        // Turning auto Y on re-fits at once; turning it off keeps the current Y ranges.
        _autoY = AutoYToggle.IsChecked == true;     // OFF = 수동 줌 유지, 다시 ON으로 즉시 맞춤
        if (_autoY) { AutoScaleY(); UpdateReadouts(); PlotCtl.Refresh(); }
    }

    private void Norm_Click(object sender, RoutedEventArgs e)
    {
        bool wantNorm = NormRangeRadio.IsChecked == true;
        bool wantLog = NormLogRadio.IsChecked == true;
        // An unchanged choice returns early, so a repeated click does not clear history.
        if (wantNorm == _normalized && wantLog == _logScale) return;
        // Log scale is switched before parts are rebuilt so the rebuilt parts use the new scale.
        if (wantLog != _logScale) SetLogScale(wantLog);
        _normalized = wantNorm;
        _normAxis.IsVisible = wantNorm;
        foreach (var v in _views) RebuildParts(v);          // 겹치기·정규화는 생성 시 확정되므로 재그리기
        RebuildLagShadow();
        RebuildAlarmLines();
        RestackOverlays();
        UpdateGridAxis();
        // Saved Y ranges belong to the old transform, so history is cleared and auto Y forced on
        // to fit every layer to the new values.
        _history.Clear();
        UpdateBackButton();
        _autoY = true;
        AutoYToggle.IsChecked = true;
        AutoScaleY();                                       // 변환·재그리기 후 모든 층 자동 스케일
        UpdateReadouts();
        PlotCtl.Refresh();
    }

    private void LegendTags_Click(object sender, RoutedEventArgs e)
    {
        UpdateTagsAndLegend();
        LayoutOverlay();
        PlotCtl.Refresh();
    }

    private void TagSource_Click(object sender, RoutedEventArgs e)
    {
        // Radios are tested C1, C2, End; Mouse is the fallback when none is checked.
        _tagSrc = TagSrcC1.IsChecked == true ? TagSource.C1
                : TagSrcC2.IsChecked == true ? TagSource.C2
                : TagSrcEnd.IsChecked == true ? TagSource.End
                : TagSource.Mouse;
        UpdateTagsAndLegend();
        LayoutOverlay();
        PlotCtl.Refresh();
    }

    /// <summary>큰글씨/작은글씨 — 그래프 축·태그·범례·헤더의 글자 크기.</summary>
    private void FontSize_Click(object sender, RoutedEventArgs e)
        => ApplyFontSize(double.Parse((string)((FrameworkElement)sender).Tag, System.Globalization.CultureInfo.InvariantCulture));

    private void ApplyFontSize(double size)
    {
        _fontSize = size;
        float f = (float)size;
        // Every value axis plus the shared bottom time axis gets the same size.
        var axes = AllAxes().Cast<IAxis>().ToList();
        axes.Add(Plt.Axes.Bottom);
        foreach (var a in axes)
        {
            a.TickLabelStyle.FontSize = f;
            a.Label.FontSize = f;
        }
        // The selected series is restyled because its fixed label values were overwritten by the
        // loop.
        if (_selected != null) ApplyStyle(_selected);       // 굵은 축 라벨 등 고정값 재적용
        // Overlay sizes derive from the base: overlay size−2 (at least 10), tags size−1, cursor
        // band size−3 (at least 10). Example: 12 gives 10, 11, 10.
        Overlay.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, Math.Max(10, size - 2));
        TagLayer.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, size - 1);
        CursorBand.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, Math.Max(10, size - 3));
        UpdateTagsAndLegend();
        LayoutOverlay();
        PlotCtl.Refresh();
    }

    /// <summary>KR/EN 언어 전환 — 코드로 세우는 화면 글자를 다시 그린다.</summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // Resources are passed so resource-bound text switches; the calls below rebuild text that
        // code sets directly.
        Strings.SetLanguage(!Strings.English, Resources);
        BuildQat();
        _timeTicks.English = Strings.English;
        foreach (var v in _views)
            v.Item.SubText = v.AxisName + " · " + SubText(v.Data);
        ApplySeriesFilter();
        // The category index is saved and restored after the rebuild; -1 (none) falls back to 0.
        int cat = EventCategory.SelectedIndex;
        BuildEventCategories();
        EventCategory.SelectedIndex = Math.Max(0, cat);
        BuildCalendarWeekdays();
        BuildFlagChoices();
        // The event view is reapplied only when events are loaded.
        if (_allEvents.Count > 0) ApplyEventView();
        UpdateBackButton();
        UpdateStatusLeft();
        UpdateStatusRight();
        UpdateDetectText();
        UpdateEventsCount();
        UpdateReadouts();
        RefreshAltView();
        PlotCtl.Refresh();
    }

    // 기간 메뉴 토글 — 선택으로 닫힌 직후의 재클릭은 막아 '깜박임' 방지
    private void PeriodPopup_Closed(object sender, EventArgs e) => _periodClosedAt = DateTime.Now;
    private void PeriodMenuToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click within 250 ms of the popup closing is the one that closed it on the toggle, so
        // it is swallowed and the toggle forced off instead of reopening.
        if ((DateTime.Now - _periodClosedAt).TotalMilliseconds < 250)
        {
            // 닫히는 중인 토글 — ToggleButton 내부가 다시 열지 못하게 이벤트를 완전히 차단한다.
            PeriodMenuToggle.IsChecked = false;
            e.Handled = true;
        }
    }

    /// <summary>하단 저작권 표시 클릭 → 웹사이트 열기.</summary>
    private void Copyright_Click(object sender, MouseButtonEventArgs e)
    {
        // A URL opens through the shell, which .NET leaves off by default.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.trendvendor.example") { UseShellExecute = true }); }
        catch { }
    }

    private void BuildCalendarWeekdays()
    {
        CalWeekdays.Children.Clear();
        // One localized string is split on spaces into weekday headers; its order must match the
        // Monday-first grid in BuildCalendar.
        foreach (string w in L("cal.weekdays").Split(' '))
            CalWeekdays.Children.Add(new TextBlock { Text = w, Foreground = UiTheme.B("Ui.Muted"), FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
    }

    /// <summary>달력 — 시작/끝 입력칸(해석되지 않으면 보이는 구간)으로 초기화.</summary>
    private void Calendar_Click(object sender, RoutedEventArgs e)
    {
        // Only data with a time axis opens the calendar, since X values are read as OLE Automation
        // dates.
        if (!_res.HasTime) return;
        double s = ViewMin, en = ViewMax;
        // Start/end boxes override the visible range only if they parse; end is kept no earlier
        // than start.
        if (TryParseBox(StartBox.Text, out double pv1)) s = pv1;
        if (TryParseBox(EndBox.Text, out double pv2)) en = pv2;
        _calStart = DateTime.FromOADate(s);
        _calEnd = DateTime.FromOADate(Math.Max(s, en));
        CalStartTime.Text = _calStart.ToString(_timeFmt);
        CalEndTime.Text = _calEnd.ToString(_timeFmt);
        CalTimeLabel.Text = L("cal.timefmt", _timeFmt);
        // The popup always opens editing the start, showing the start's month.
        SetCalTarget("start");
        _calMonth = new DateTime(_calStart.Year, _calStart.Month, 1);
        BuildCalendar();
        CalPopup.PlacementTarget = (UIElement)sender;
        CalPopup.IsOpen = true;
    }

    private void SetCalTarget(string target)
    {
        _calTarget = target;
        CalPickStart.IsChecked = target == "start";
        CalPickEnd.IsChecked = target == "end";
        // Date labels are refreshed here because SetCalTarget is called after every date change.
        CalStartDate.Text = _calStart.ToString("yyyy-MM-dd");
        CalEndDate.Text = _calEnd.ToString("yyyy-MM-dd");
    }

    private void CalPick_Click(object sender, RoutedEventArgs e)
    {
        SetCalTarget((string)((FrameworkElement)sender).Tag);
        var d = _calTarget == "start" ? _calStart : _calEnd;
        // Picking start or end also jumps the grid to that endpoint's month.
        _calMonth = new DateTime(d.Year, d.Month, 1);
        BuildCalendar();
    }

    /// <summary>시간 입력칸 클릭 → 그 시간을 조정 대상으로 선택(달력 월은 유지).</summary>
    private void CalTime_GotFocus(object sender, RoutedEventArgs e)
    {
        SetCalTarget((string)((FrameworkElement)sender).Tag);
        // Unlike CalPick_Click, the displayed month is left unchanged.
        BuildCalendar();
    }

    /// <summary>달력을 그린다 — 달력에서 고른 날짜는 <b>시간도 그대로 유지</b>된다.</summary>
    private void BuildCalendar()
    {
        CalMonth.Text = _calMonth.ToString("yyyy-MM");
        CalDays.Children.Clear();
        // Only days within the data's date range are enabled, by the date part of _xMin/_xMax.
        var dataMin = DateTime.FromOADate(_xMin).Date;
        var dataMax = DateTime.FromOADate(_xMax).Date;
        var cs = _calStart.Date;
        var ce = _calEnd.Date;
        // DayOfWeek has Sunday 0; adding 6 mod 7 makes Monday 0. Example: a month starting
        // Wednesday (3) gives 2, so the grid starts two days earlier.
        int dow = ((int)_calMonth.DayOfWeek + 6) % 7;                 // 월요일 시작
        var cur = _calMonth.AddDays(-dow);
        // 42 cells are 6 weeks of 7, enough for any month plus leading days.
        for (int i = 0; i < 42; i++)
        {
            bool inMonth = cur.Month == _calMonth.Month;
            bool inData = cur >= dataMin && cur <= dataMax;
            bool selected = cur == cs || cur == ce;
            // Start and end days are marked selected and days strictly between them in range; when
            // both fall on one day nothing is in range.
            bool inRange = !selected && cur > cs && cur < ce;
            var btn = new Button
            {
                Content = cur.Day.ToString(), Tag = cur,
                Padding = new Thickness(0), MinWidth = 0, Width = 32, Height = 26, Margin = new Thickness(1),
                IsEnabled = inData,
                FontFamily = new FontFamily("Consolas"),
                Background = selected ? Palette.ToBrush("#2E6BD6")
                           : inRange ? Palette.ToBrush("#24365A") : inData ? UiTheme.B("Ui.Panel2") : Brushes.Transparent,
                Foreground = selected ? Brushes.White : inMonth ? UiTheme.B("Ui.Text") : UiTheme.B("Ui.Faint"),
                BorderBrush = Brushes.Transparent,
            };
            // The cell's date travels in Tag to CalDay_Click.
            btn.Click += CalDay_Click;
            CalDays.Children.Add(btn);
            cur = cur.AddDays(1);
        }
    }

    private void CalDay_Click(object sender, RoutedEventArgs e)
    {
        var picked = ((DateTime)((Button)sender).Tag).Date;
        if (_calTarget == "start")
        {
            // 시작일을 고르면 지정된 시작시간과 함께 적용된다.
            _calStart = picked + _calStart.TimeOfDay;             // 시간은 그대로 유지
            // If the new start passes the end, the end moves to the same day with its own time; if
            // that is still earlier, the end equals the start.
            if (_calEnd < _calStart) _calEnd = picked + _calEnd.TimeOfDay;
            if (_calEnd < _calStart) _calEnd = _calStart;
            // Picking a start moves the target to the end, so the next click sets the end.
            SetCalTarget("end");                                  // 끝 지정으로 넘어간다
        }
        else
        {
            _calEnd = picked + _calEnd.TimeOfDay;                 // 시간은 지정된 끝시간 유지
            // An end before the start swaps them so start ≤ end.
            if (_calEnd < _calStart) (_calStart, _calEnd) = (_calEnd, _calStart);
            SetCalTarget("end");
        }
        BuildCalendar();
    }

    private void CalPrev_Click(object sender, RoutedEventArgs e)
    { _calMonth = _calMonth.AddMonths(-1); BuildCalendar(); }

    private void CalNext_Click(object sender, RoutedEventArgs e)
    { _calMonth = _calMonth.AddMonths(1); BuildCalendar(); }

    private void CalTime_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in a time box acts like OK.
        if (e.Key == Key.Return) { CalOk_Click(sender, e); e.Handled = true; }
    }

    /// <summary>date를 유지하고 text(시간)만 반영한다.</summary>
    private static DateTime WithTime(DateTime date, string text)
    {
        double tod;
        // Only a TimeOnly parse is used; the fractional part of tod is read as days. Example:
        // 0.5625 adds 13.5 hours to the date.
        if (Detection.TimeParser.TryParse((text ?? "").Trim(), null, out tod) != Detection.TimeKind.TimeOnly)
            return date;                                          // 시간이 아니면 날짜를 그대로 둔다
        return date.Date + TimeSpan.FromDays(tod - Math.Floor(tod));
    }

    private void CalOk_Click(object sender, RoutedEventArgs e)
    {
        var s = WithTime(_calStart, CalStartTime.Text);
        var en = WithTime(_calEnd, CalEndTime.Text);
        // Times may reverse the order, so the endpoints are swapped again here.
        if (en < s) (s, en) = (en, s);
        // Both boxes are written in date plus _timeFmt form because ApplyRange reads the range
        // from them.
        StartBox.Text = s.ToString("yyyy-MM-dd " + _timeFmt);
        EndBox.Text = en.ToString("yyyy-MM-dd " + _timeFmt);
        CalPopup.IsOpen = false;
        ApplyRange();
    }

    private void CalQuick_Click(object sender, RoutedEventArgs e)
    {
        string q = (string)((FrameworkElement)sender).Tag;
        // The span is the visible span capped at the full data span. "start" anchors at data
        // start, "end" at data end, and any other Tag counts hours back from data end. Example:
        // "24" shows the last day.
        double span = Math.Min(ViewMax - ViewMin, _xMax - _xMin);
        double s, en;
        if (q == "start") { s = _xMin; en = _xMin + span; }
        else if (q == "end") { en = _xMax; s = _xMax - span; }
        else
        {
            double hours = double.Parse(q, System.Globalization.CultureInfo.InvariantCulture) / 24.0;
            en = _xMax; s = _xMax - hours;
        }
        StartBox.Text = FormatBox(s);
        EndBox.Text = FormatBox(en);
        CalPopup.IsOpen = false;
        ApplyRange();
    }
    // 표시 메뉴 토글 — 선택으로 닫힌 직후의 재클릭으로 열림 방지
    private void DisplayPopup_Closed(object sender, EventArgs e) => _popupClosedAt = DateTime.Now;

    private void Numbers_Click(object sender, RoutedEventArgs e)
    {
        // The choice is saved so it persists.
        UiPrefs.SetBool("numbers", NumberToggle.IsChecked == true);   // 선호 저장 → 다음에 그대로 유지
        LayoutOverlay();
    }

    private void HelpOpen_Click(object sender, RoutedEventArgs e) => HelpWindow.ShowHelp(this);

    /// <summary>그룹바 스크롤 바가 없어도 휠로 좌우 이동(Shift 불필요).
    /// 콤보박스 위에서는 목록 선택을 방해하지 않도록 건드리지 않는다.</summary>
    private void ToolbarScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        // With nothing to scroll, the wheel is left for default handling.
        if (sv.ScrollableWidth <= 0) return;
        DependencyObject? d = e.OriginalSource as DependencyObject;
        // Walks up from the wheel source to the ScrollViewer, using visual parents for Visuals and
        // logical parents otherwise, and gives up on a ComboBox so its list keeps the wheel.
        while (d != null && d != sv)
        {
            if (d is ComboBox) return;
            d = d is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        // A positive Delta (wheel up) scrolls left; a notch of 120 moves 120 DIPs.
        sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void HelpPopup_Closed(object sender, EventArgs e) => _helpClosedAt = DateTime.Now;
    private void HelpToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Same 250 ms close guard as the period menu, for the help popup.
        if ((DateTime.Now - _helpClosedAt).TotalMilliseconds < 250)
        {
            HelpToggle.IsChecked = false;
            e.Handled = true;
        }
    }
    private void DisplayMenuToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Same 250 ms close guard, for the display menu popup.
        if ((DateTime.Now - _popupClosedAt).TotalMilliseconds < 250)
        {
            DisplayMenuToggle.IsChecked = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Requests are only marked handled; nothing is opened here.
    /// </summary>
    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        => e.Handled = true;
}
