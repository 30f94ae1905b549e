/*
 * Supports the trend window's cursors, crosshair, status bar and event list. Binary-search helpers
 * find samples in ascending X arrays; nearest-sample and interpolated lookups then feed cursor
 * snapping and stepping, the hover tooltip and the delta and rate readouts. The legend offset is
 * saved to UiPrefs as "x,y" and read back from there, and the range text boxes parse into new view
 * limits for SetX. Events come from a background folder scan and from the workbook's event sheet,
 * are handed back to the UI thread with Dispatcher.BeginInvoke, and are merged by SetEvents, which
 * dedups, sorts, optionally trims and then refreshes the event view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        /// <summary>
        /// Binary search over the half-open range [lo, hi). An empty array returns 0, and a target
        /// above every element returns xs.Length. Example: xs = {1, 3, 5}, x = 4 gives m = 1 (3
        /// &lt; 4, so lo = 2), then m = 2 (5 ≥ 4, so hi = 2), and the result is 2.
        /// </summary>
        private static int LowerBound(double[] xs, double x)      // xs 升序，返回第一个 ≥x 的下标
        {
            int lo = 0, hi = xs.Length;
            while (lo < hi) { int m = (lo + hi) >> 1; if (xs[m] < x) lo = m + 1; else hi = m; }
            return lo;
        }
        /// <summary>
        /// Callers check for an empty array first, because with no elements this would return -1.
        /// On a tie the earlier sample wins: for xs = {1, 3, 5} and x = 4, LowerBound gives 2, but
        /// |3-4| ≤ |5-4|, so the result is 1.
        /// </summary>
        private static int NearestIndex(double[] xs, double x)
        {
            int i = LowerBound(xs, x);
            // A target past the last sample clamps to the last index.
            if (i >= xs.Length) i = xs.Length - 1;
            if (i > 0 && Math.Abs(xs[i - 1] - x) <= Math.Abs(xs[i] - x)) i--;
            return i;
        }

        /// <summary>两点之间的线性插值。相邻两点是同一时刻或有空值时退化为按位置取最近点。</summary>
        private static double InterpAt(TagSeries d, double x)
        {
            // Outside the sampled range the end values are held, with no extrapolation. Example:
            // (x0, y0) = (10, 2), (x1, y1) = (20, 6) and x = 15 give 2 + 4 × 5/10 = 4.
            int n = d.X.Length;
            if (n == 0) return double.NaN;
            int i = LowerBound(d.X, x);
            if (i <= 0) return d.Y[0];
            if (i >= n) return d.Y[n - 1];
            double x0 = d.X[i - 1], x1 = d.X[i];
            double y0 = d.Y[i - 1], y1 = d.Y[i];
            // The !(x1 > x0) test catches equal timestamps, which would otherwise divide by zero.
            if (double.IsNaN(y0) || double.IsNaN(y1) || !(x1 > x0)) return ValueAt(d, x);
            return y0 + (y1 - y0) * (x - x0) / (x1 - x0);
        }
        /// <summary>
        /// Nearest sample with no distance limit, so a NaN stored at that sample is returned as is.
        /// </summary>
        private static double ValueAt(TagSeries d, double x)
        {
            if (d.X.Length == 0) return double.NaN;
            return d.Y[NearestIndex(d.X, x)];
        }
        /// <summary>x 处的值：最近的采样离 x 不超过 tol 才算有值，否则为 null。</summary>
        private static double? SeriesAt(SeriesView v, double x, double tol)
        {
            // Example: xs = {0, 10}, x = 4, tol = 3. The nearest sample is 0, which is 4 away,
            // more than 3, so the result is null.
            double[] xs = v.Data.X;
            if (xs.Length == 0) return null;
            int i = NearestIndex(xs, x);
            return Math.Abs(xs[i] - x) <= tol ? v.Data.Y[i] : (double?)null;
        }

        /// <summary>
        /// NaN becomes the localized "bad" text. Decimals are clamped to 0..6, so dec = -2 formats
        /// with "N0" and dec = 9 with "N6", using the current culture's separators.
        /// </summary>
        private static string Fmt(double v, int dec)
        {
            if (double.IsNaN(v)) return L("bad");
            return v.ToString("N" + Math.Max(0, Math.Min(6, dec)).ToString(), CultureInfo.CurrentCulture);
        }

        // ========== 图例框位置：加载 / 拖动 / 保存 ==========
        private static Point LoadLegendOff()
        {
            // Stored as "x,y" in invariant culture. A null or missing value, the wrong number of
            // parts, or an unparsable number all fall back to (8, 8).
            var s = (UiPrefs.GetString("legend_pos", "") ?? "").Split(',');
            double a, b;
            return s.Length == 2 && double.TryParse(s[0], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out a) &&
                   double.TryParse(s[1], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out b) ? new Point(a, b) : new Point(8, 8);
        }

        /// <summary>按住空白部分拖动图例框。双击复位到左上角。</summary>
        private void LegendDrag_Down(object sender, MouseButtonEventArgs e)
        {
            // A double-click resets the offset and saves it at once, without starting a drag.
            if (e.ClickCount == 2) { _legendOff = new Point(8, 8); SaveLegendOff(); LayoutOverlay(); e.Handled = true; return; }
            // The anchor is kept in LegendLayer coordinates. Capturing the mouse keeps Move and Up
            // arriving even when the pointer leaves the box.
            _legendDrag = e.GetPosition(LegendLayer);
            ((UIElement)sender).CaptureMouse(); e.Handled = true;
        }
        private void LegendDrag_Move(object sender, MouseEventArgs e)
        {
            if (_legendDrag == null) return;
            var p = e.GetPosition(LegendLayer);
            // The offset grows by the movement since the last event. Example: anchor (50, 20) and
            // pointer (55, 18) add (+5, -2).
            _legendOff = new Point(_legendOff.X + p.X - _legendDrag.Value.X,
                                   _legendOff.Y + p.Y - _legendDrag.Value.Y);
            // The anchor moves to the current point, so the next event adds only its own movement
            // and none is counted twice.
            _legendDrag = p;
            LayoutOverlay(); e.Handled = true;
        }
        private void LegendDrag_Up(object sender, MouseButtonEventArgs e)
        {
            if (_legendDrag == null) return;
            _legendDrag = null;
            ((UIElement)sender).ReleaseMouseCapture();
            // 写回实际生效的位置（相对数据区左上角）
            var rect = Plt.LastRender.DataRect; double sc = Scale;
            // The data rectangle is in render pixels, so dividing by Scale converts it to the same
            // units as Canvas.GetLeft/GetTop before the difference is taken.
            _legendOff = new Point(Canvas.GetLeft(LegendBox) - rect.Left / sc,
                                   Canvas.GetTop(LegendBox) - rect.Top / sc);
            SaveLegendOff(); e.Handled = true;
        }
        private void SaveLegendOff()
        {
            // Rounded to whole units in invariant culture, which matches the format LoadLegendOff
            // parses.
            UiPrefs.SetString("legend_pos",
                _legendOff.X.ToString("0", CultureInfo.InvariantCulture) + "," +
                _legendOff.Y.ToString("0", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Zero and positive values get "+". Negatives already carry "-" from Fmt, and NaN fails v
        /// &gt;= 0, so it shows only the "bad" text.
        /// </summary>
        private static string Signed(double v, int dec) { return (v >= 0 ? "+" : "") + Fmt(v, dec); }

        private string FormatX(double x)
        {
            // Without a time axis, X is a row position and is rounded. With one, X is an OLE
            // Automation date in days.
            if (!_res.HasTime)
                return L("row") + " " + Math.Round(x).ToString("N0");
            try
            {
                // FromOADate throws for out-of-range values; the catch shows the raw number with
                // up to three decimals.
                var d = DateTime.FromOADate(x);
                return d.ToString(FullFmt);
            }
            catch { return x.ToString("0.###"); }
        }
        private string TimeOnly(double x)   // 刻度用
        {
            // Axis ticks use the short format; without time this is the same as the row label.
            if (!_res.HasTime)
                return FormatX(x);
            try
            {
                var d = DateTime.FromOADate(x);
                return d.ToString(_shortFmt);
            }
            catch { return x.ToString("0.###"); }
        }
        private string FormatSpan(double dx)
        {
            // dx is in days on a time axis. The sign is split off and the magnitude is formatted.
            string sign = dx < 0 ? "-" : "";
            dx = Math.Abs(dx);
            if (!_res.HasTime) return sign + Math.Round(dx).ToString("N0") + " " + L("rows");
            var ts = TimeSpan.FromDays(dx);
            // Colons and dot are escaped because TimeSpan custom formats need literals escaped.
            // Milliseconds show when the time format ends in "fff" or the span is under 10 s: dx =
            // 0.00005 days is 4.32 s and gives "00:00:04.320".
            string tOnly = _timeFmt.EndsWith("fff") || ts.TotalSeconds < 10 ? "hh\\:mm\\:ss\\.fff" : "hh\\:mm\\:ss";
            // 变化量：数据间隔是真正的一天且满 24 小时才折合成天，否则按小时展开
            if (_dataStep >= 0.99 && ts.TotalDays >= 1)
                return sign + Math.Round(ts.TotalDays, 1).ToString("0.#") + L("day");
            if (ts.TotalDays >= 1)
                return sign + ((int)ts.TotalDays) + L("day") + " " + ts.ToString(tOnly);
            return sign + ts.ToString(tOnly);
        }

        /// <summary>状态栏左：只保留第 1 条识别说明；悬停看全部，并改成状态点颜色表达置信度。</summary>
        private void UpdateStatusLeft()
        {
            // With no notes the first note is empty. The full note list goes to the tooltip below.
            string first = _res.Notes.Count > 0 ? _res.Notes[0] : "";
            string extra = L("st.detect") + "：" + first +
                           " · " + L("st.conf") + " " + _res.Confidence.ToString("P0");
            // Adds a notice when there are more series than MaxInitiallyVisible.
            if (_res.Series.Count > MaxInitiallyVisible) extra += L("st.first", MaxInitiallyVisible);
            StatusLeft.Text = extra;
            StatusLeft.ToolTip = string.Join(Environment.NewLine, _res.Notes);
            // Three confidence tiers: ≥ 0.8, ≥ 0.6, and everything below. A confidence of 0.75
            // falls in the middle tier.
            string hex = _res.Confidence >= 0.8 ? "#3FD8A8" : (_res.Confidence >= 0.6 ? "#F4CF4E" : "#FF6B8B");
            StatusDot.Fill = Palette.ToBrush(hex);
        }

        /// <summary>状态栏右：视图范围 + 跨度，有过程状态时加在前面。</summary>
        private void UpdateStatusRight()
        {
            StatusRight.Text = L("st.view") + " " + FormatX(ViewMin) + " → " + FormatX(ViewMax) +
                               " · " + L("st.span") + " " + FormatSpan(ViewMax - ViewMin);
            // The process state is prefixed in brackets only when ProcStateText returns non-empty
            // text.
            string proc = ProcStateText();
            if (proc.Length > 0) StatusRight.Text = "【" + proc + "】  " + StatusRight.Text;
        }

        private void UpdateDetectText()
        {
            // Builds the detection report: source, confidence, each note, then one line per view
            // with axis, tag, unit, kind, optional description, ranges and bad-sample count.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(L("detect.source") + _res.Source);
            sb.AppendLine(L("detect.conf") + _res.Confidence.ToString("P0"));
            sb.AppendLine();
            foreach (var n in _res.Notes) sb.AppendLine("· " + n);
            sb.AppendLine();
            sb.AppendLine(L("detect.tags"));
            foreach (var v in _views)
            {
                var tag = v.Data;
                // The range part appears only when Lrv is not NaN, and the header range only when
                // HeaderMin is not NaN. The numbers use default ToString and so follow the current
                // culture.
                string range = double.IsNaN(tag.Lrv) ? "" : "  " + L("detect.range") + " " + tag.Lrv + "–" + tag.Urv;
                if (!double.IsNaN(tag.HeaderMin)) range += "  " + L("detect.hrange") + " " +
                                                          tag.HeaderMin + "~" + tag.HeaderMax;
                sb.AppendLine("  " + v.AxisName + "  " + tag.Tag + "  [" + (string.IsNullOrEmpty(tag.Unit) ? L("nounit") : tag.Unit) + "]  " +
                              tag.Kind + (string.IsNullOrEmpty(tag.Description) ? "" : "  " + tag.Description) + range +
                              (tag.BadCount > 0 ? "  " + L("badcount", tag.BadCount) : ""));
            }
            DetectText.Text = sb.ToString();
        }

        // 矩形框可编辑：两个文本框显示 X 范围，回车应用，Esc 恢复
        private string FormatBox(double x)
        {
            // Rows use an invariant whole number and times use a date plus _timeFmt, the forms
            // TryParseBox reads back. An out-of-range date gives an empty box, which then fails to
            // parse.
            if (!_res.HasTime) return Math.Round(x).ToString(CultureInfo.InvariantCulture);
            try { var d = DateTime.FromOADate(x); return d.ToString("yyyy-MM-dd " + _timeFmt); }
            catch { return ""; }
        }
        private void UpdateRangeBoxes()
        {
            // A focused box is skipped, so view changes don't overwrite text the user is typing.
            if (!StartBox.IsKeyboardFocused) StartBox.Text = FormatBox(ViewMin);
            if (!EndBox.IsKeyboardFocused) EndBox.Text = FormatBox(ViewMax);
        }

        /// <summary>解析框里的文本：无时间轴时按行号，否则只认日期时间 / 纯日期。</summary>
        private bool TryParseBox(string text, out double x)
        {
            x = double.NaN;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Without time, only invariant Float-style numbers are accepted. Thousands separators
            // are not allowed, so "1,5" fails.
            if (!_res.HasTime)
                return double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture, out x);
            // Only results classed as DateTime or DateOnly count; any other TimeKind is rejected,
            // and x keeps whatever TimeParser wrote.
            switch (TimeParser.TryParse(text.Trim(), null, out x))
            {
                case TimeKind.DateTime:
                case TimeKind.DateOnly: return true;
                default: return false;
            }
        }

        private void ApplyRange()
        {
            double a, b;
            // Both boxes must parse and the end must be strictly after the start. Otherwise an
            // error is shown and both boxes are rewritten from the current view.
            if (!TryParseBox(StartBox.Text, out a) || !TryParseBox(EndBox.Text, out b) || !(b > a))
            {
                StatusHover.Text = L("st.badtime");
                UpdateRangeBoxes();
                return;
            }
            // History is pushed before SetX, so the entry is taken while the old view is still
            // current.
            PushHistory(null);
            SetX(a, b);
            // Moving focus off the boxes lets later UpdateRangeBoxes calls rewrite them.
            PlotHost.Focus();
        }
        private void ApplyRange_Click(object sender, RoutedEventArgs e) { ApplyRange(); }
        private void RangeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { ApplyRange(); e.Handled = true; return; }
            // Focus moves first, so UpdateRangeBoxes no longer skips the focused box and Escape
            // reverts its text.
            if (e.Key == Key.Escape) { PlotHost.Focus(); UpdateRangeBoxes(); e.Handled = true; }
        }

        // ========== 光标 ==========
        private ScottPlot.Plottables.VerticalLine CursorLine(int n) { return n == 1 ? _c1 : _c2; }

        /// <summary>吸附开启时，把 x 落到选中系列最近的数据点上。</summary>
        private double Snap(double x)
        {
            // Returns x unchanged when SnapToggle is null or unchecked or no series is selected;
            // otherwise it returns the selected series' nearest sample X.
            if (SnapToggle == null || SnapToggle.IsChecked != true || _selected == null) return x;
            var xs = _selected.Data.X;
            return xs.Length != 0 ? xs[NearestIndex(xs, x)] : x;
        }
        private void SetActive(int n)
        {
            _active = n;
            ActiveC1.IsChecked = n == 1;
            ActiveC2.IsChecked = n == 2;
        }
        private void PlaceCursor(int n, double x)
        {
            // The value is clamped to [_xMin, _xMax] before snapping, and the line that is placed
            // becomes the active cursor.
            x = Math.Max(_xMin, Math.Min(_xMax, x));
            CursorLine(n).X = Snap(x);
            SetActive(n);
            UpdateReadouts();
            PlotCtl.Refresh();
        }
        /// <summary>←→ 步进当前光标：有选中系列按数据点走，否则按视图宽度的 1/200；走出视图时平移视图。</summary>
        private void StepCursor(int step)
        {
            var line = CursorLine(_active);
            double x;
            // With a selected series, the cursor moves step samples from the sample nearest the
            // line, clamped to the array ends. Otherwise it moves by 1/200 of the view, so a
            // 0..400 view with step = 1 moves it by 2.
            if (_selected != null && _selected.Data.X.Length != 0)
            {
                var xs = _selected.Data.X;
                int i = Math.Max(0, Math.Min(xs.Length - 1, NearestIndex(xs, line.X) + step));
                x = xs[i];
            }
            else x = line.X + step * (ViewMax - ViewMin) / 200;
            x = Math.Max(_xMin, Math.Min(_xMax, x));
            line.X = x;
            double span = ViewMax - ViewMin;
            // A cursor that leaves the view shifts the window so it sits 10% in from the edge it
            // crossed. Example: span 100 and x = 250 past ViewMax give the view 160..260.
            if (x < ViewMin) { SetX(x - span * 0.1, x + span * 0.9); return; }
            if (x > ViewMax) { SetX(x - span * 0.9, x + span * 0.1); return; }
            UpdateReadouts();
            PlotCtl.Refresh();
        }
        private void ActiveCursor_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is the cursor number as text, parsed in invariant culture; a
            // non-numeric Tag throws.
            SetActive(int.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture));
            UpdateReadouts();
            PlotHost.Focus();
        }
        private void CenterCursors_Click(object sender, RoutedEventArgs e)
        {
            PlaceCursors();
            UpdateReadouts();
            PlotCtl.Refresh();
        }

        // ========== 十字线 / 悬停提示 ==========
        private void Crosshair_Click(object sender, RoutedEventArgs e)
        {
            if (CrosshairToggle.IsChecked != true) HideCrosshair();
        }
        private void TipMode_Click(object sender, RoutedEventArgs e)
        {
            // C1 is checked before C2, and Value applies when neither is checked.
            _tipMode = TipC1.IsChecked == true ? TipMode.DeltaC1 : (TipC2.IsChecked == true ? TipMode.DeltaC2 : TipMode.Value);
            PlotHost.Focus();
        }
        private void CycleTipMode()
        {
            // Advances the mode's integer value by one, wraps after 2, then syncs the three radio
            // buttons to it.
            _tipMode = (TipMode)(((int)_tipMode + 1) % 3);
            TipVal.IsChecked = _tipMode == TipMode.Value;
            TipC1.IsChecked = _tipMode == TipMode.DeltaC1;
            TipC2.IsChecked = _tipMode == TipMode.DeltaC2;
        }
        private void SetHover(bool on, double x)
        {
            // The hover state is always stored, but while _tagSrc is non-default the tag, legend
            // and redraw updates are skipped.
            bool changed = on != _hovering;
            _hovering = on;
            _hoverX = on ? x : double.NaN;
            if (_tagSrc != default(TagSource)) return;
            UpdateTagsAndLegend();
            LayoutOverlay();
            // 悬停刷新限流约 30 帧/秒
            if (changed || (DateTime.Now - _lastHoverRefresh).TotalMilliseconds > 33)
            {
                _lastHoverRefresh = DateTime.Now;
                PlotCtl.Refresh();
            }
        }
        /// <summary>悬停曲线变了才重画：其余曲线淡化（ApplyStyle），值标签随之变淡。</summary>
        private void SetHoverCurve(SeriesView v)
        {
            // The same curve is a no-op. Otherwise every view is restyled, so the others fade
            // against the new hover curve.
            if (v == _hoverCurve) return;
            _hoverCurve = v;
            foreach (var w in _views) ApplyStyle(w);
            LayoutOverlay();
            PlotCtl.Refresh();
        }
        private void ToggleTipPin()
        {
            // Pinning needs a visible tip, but unpinning is always allowed.
            if (!_tipPinned && HoverTip.Visibility != Visibility.Visible)
            {
                StatusHover.Text = L("tip.pin.none");
                return;
            }
            _tipPinned = !_tipPinned;
            // A pinned tip becomes hit-testable and gets a thicker accent border; unpinning also
            // hides the crosshair.
            HoverTip.IsHitTestVisible = _tipPinned;
            HoverTip.BorderBrush = _tipPinned ? Palette.ToBrush("#5AA9FF") : UiTheme.B("Ui.Border");
            HoverTip.BorderThickness = new Thickness(_tipPinned ? 2 : 1);
            StatusHover.Text = _tipPinned ? L("tip.pinned") : "";
            if (!_tipPinned) HideCrosshair();
        }

        private void UpdateCrosshair(ScottPlot.Pixel px, Point dip)
        {
            // While the tip is pinned the crosshair and tip stay frozen.
            if (_tipPinned) return;
            if (CrosshairToggle.IsChecked != true || _views.Count == 0) { HideCrosshair(); return; }
            var rect = Plt.LastRender.DataRect;
            if (!rect.Contains(px)) { HideCrosshair(); return; }
            double sc = Scale;
            // px and the data rect are in render pixels and dip is in DIPs; dividing by Scale puts
            // the rect edges in DIPs.
            double left = rect.Left / sc, top = rect.Top / sc, right = rect.Right / sc, bottom = rect.Bottom / sc;

            CrossV.X1 = CrossV.X2 = dip.X; CrossV.Y1 = top; CrossV.Y2 = bottom;
            CrossH.X1 = left; CrossH.X2 = right; CrossH.Y1 = CrossH.Y2 = dip.Y;
            CrossV.Visibility = Visibility.Visible;
            CrossH.Visibility = Visibility.Visible;

            double x = Plt.GetCoordinates(px).X;
            string time = TimeOnly(x);
            CrossTimeText.Text = time;
            CrossTimeTag.Visibility = Visibility.Visible;
            CrossTimeTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tagW = CrossTimeTag.DesiredSize.Width;
            // Centres the time label on the pointer, clamped to the data rect. Example: left 50,
            // right 500, width 80, dip.X 480 give min(420, 440) = 420.
            Canvas.SetLeft(CrossTimeTag, Math.Max(left, Math.Min(right - tagW, dip.X - tagW / 2)));
            Canvas.SetTop(CrossTimeTag, bottom + 2);

            // 相对光标的变化量；变化率有时间轴时按分钟，否则按行
            double refX = _tipMode == TipMode.DeltaC1 ? _c1.X : (_tipMode == TipMode.DeltaC2 ? _c2.X : double.NaN);
            // refName is "C2" in Value mode too, but it is only shown when refX is set.
            string refName = _tipMode == TipMode.DeltaC1 ? "C1" : "C2";
            // With time, the X difference in days times 1440 gives minutes: 0.5 days is 720. The
            // rate is dy / per, so dy = 36 over 720 minutes shows +0.05 per minute.
            double per = double.IsNaN(refX) ? 0 : (x - refX) * (_res.HasTime ? 1440 : 1);

            var rows = new List<HoverRow>();
            foreach (var v in _views)
            {
                if (!v.Shown) continue;
                // Uses the nearest sample, not interpolation, so the tip shows real stored values.
                double y = ValueAt(v.Data, x);
                var row = new HoverRow
                {
                    Brush = v.Item.ColorBrush,
                    Tag = v.Data.Tag.Length > 18 ? v.Data.Tag.Substring(0, 17) + "…" : v.Data.Tag,
                    Value = Fmt(y, v.Data.Decimals),
                    ValueBrush = ValueBrush(v, y, SeriesItem.ValueNormal),
                    Unit = v.Data.Unit,
                    Delta = "",
                    Rate = "",
                    DeltaBrush = Brushes.Transparent
                };
                if (!double.IsNaN(refX))
                {
                    double yRef = ValueAt(v.Data, refX);
                    // A delta needs both values to be non-NaN; otherwise the row shows a dash.
                    if (!double.IsNaN(y) && !double.IsNaN(yRef))
                    {
                        double dy = y - yRef;
                        row.Delta = Signed(dy, v.Data.Decimals);
                        row.DeltaBrush = dy >= 0 ? UpBrush : DownBrush;
                        // The rate is skipped when the pointer is effectively on the reference,
                        // which avoids dividing by zero.
                        if (Math.Abs(per) > 1e-9)
                            row.Rate = Signed(dy / per, v.Data.Decimals + 1) +
                                       (_res.HasTime ? L("rate.min") : "/" + L("row"));
                    }
                    else row.Delta = "—";
                }
                rows.Add(row);
            }

            string evText = "";
            // The nearest event is found from the pixel position; its text is added to the sub
            // line and the event is highlighted below.
            var ev = NearestEvent(px);
            if (ev != null) evText = L("ev.near") + "：" + ev.Text;

            HoverTime.Text = time;
            if (!double.IsNaN(refX))
                HoverSub.Text = "Δ " + L("rel") + " " + refName + "  " + FormatSpan(x - refX) + (evText.Length > 0 ? "\n" + evText : "");
            else
                HoverSub.Text = evText;
            HoverSub.Visibility = HoverSub.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            HoverRows.ItemsSource = rows;

            if (HoverTipToggle.IsChecked == true)
            {
                HoverTip.Visibility = Visibility.Visible;
                HoverTime.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                HoverSub.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // head is the height of the time line plus the optional sub line and spacing, used
                // to cap the rows area.
                double head = HoverTime.DesiredSize.Height +
                              (HoverSub.Visibility == Visibility.Visible ? HoverSub.DesiredSize.Height + 4 : 0) + 2;
                // 提示框不超出数据区：行区限高、整体限宽
                HoverRows.MaxHeight = Math.Max(40, bottom - top - 8 - 14 - head - 18);
                HoverScroll.MaxWidth = Math.Max(120, right - left - 8 - 18);
                HoverTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = HoverTip.DesiredSize.Width, h = HoverTip.DesiredSize.Height;
                // Placed 16 right of the pointer when it fits, else 16 to the left but not past
                // the left edge. Vertically it sits 24 above the pointer, kept 4 inside the rect;
                // if the tip is too tall, the top edge wins.
                double tipX = dip.X + 16 + w <= right ? dip.X + 16 : Math.Max(left, dip.X - 16 - w);
                double tipY = Math.Max(top + 4, Math.Min(bottom - h - 4, dip.Y - 24));
                Canvas.SetLeft(HoverTip, tipX);
                Canvas.SetTop(HoverTip, tipY);
            }
            else HoverTip.Visibility = Visibility.Collapsed;
            HighlightEvent(ev);
        }
        private void HideCrosshair()
        {
            // Returns when CrossV is null. A pinned tip stays visible, while the lines, time tag
            // and event highlight are cleared.
            if (CrossV == null) return;
            CrossV.Visibility = Visibility.Collapsed;
            CrossH.Visibility = Visibility.Collapsed;
            CrossTimeTag.Visibility = Visibility.Collapsed;
            if (!_tipPinned) HoverTip.Visibility = Visibility.Collapsed;
            HighlightEvent(null);
        }

        // ========== 事件：同目录扫描 / 工作簿事件表 / 合并去重 ==========
        private void StartFolderScan()
        {
            // Folder, file and range are copied on the UI thread so the worker never reads window
            // fields. The result is applied back through the Dispatcher.
            if (AutoFolderToggle.IsChecked != true || string.IsNullOrEmpty(WorkbookFolder)) return;
            string folder = WorkbookFolder;
            string file = WorkbookFile;
            double x0 = _xMin, x1 = _xMax;
            Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var r = EventFolderScan.Scan(folder, file, x0, x1);
                Log.Write("同目录事件文件：加载 " + string.Join("，", r.Loaded.Select(f => f.Name + " " + f.Count + " 条")) +
                          "；跳过 " + string.Join("，", r.Skipped.Select(f => f.Name + "（" + f.Reason + "）")) +
                          "；" + sw.ElapsedMilliseconds + " ms");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var bad = r.Skipped.Where(f => f.Bad).ToList();
                    string badText = bad.Count == 0 ? "" :
                        L("ev.scan.bad", string.Join("；", bad.Select(f => f.Name + "：" + f.Reason)));
                    // If no file loaded, only the skipped-as-bad message is shown; TrimStart
                    // strips its leading separator when it stands alone.
                    if (r.Loaded.Count == 0)
                    {
                        if (bad.Count > 0) StatusHover.Text = badText.TrimStart('；', ';', ' ');
                        return;
                    }
                    // Appends without switching tabs and trims to the trend range. total - dup is
                    // the number of new events shown.
                    int dup = SetEvents(r.Events, true, false, true);
                    int total = r.Loaded.Sum(f => f.Count);
                    StatusHover.Text = L("ev.auto", r.Loaded.Count, total - dup, dup) +
                                       (_trimmedEvents > 0 ? L("ev.trimmed", _trimmedEvents, EventMargin) : "") + badText;
                    var sb = new System.Text.StringBuilder();
                    foreach (var f in r.Loaded)
                        sb.AppendLine("✓ " + f.Name + "  " + f.Count + "  " + FormatX(f.Min) + " ~ " + FormatX(f.Max));
                    foreach (var f in r.Skipped)
                        sb.AppendLine("· " + f.Name + "  (" + f.Reason + ")");
                    StatusHover.ToolTip = sb.ToString().TrimEnd();
                }));
            });
        }
        private void AutoFolder_Click(object sender, RoutedEventArgs e)
        {
            // The preference is saved either way; loading only happens when the toggle is on and
            // the data has a time axis.
            UiPrefs.SetBool("ev_autofolder", AutoFolderToggle.IsChecked == true);
            if (AutoFolderToggle.IsChecked == true && _res.HasTime)
            {
                LoadWorkbookEvents();
                StartFolderScan();
            }
        }
        private void LoadWorkbookEvents()
        {
            // The table callback's work is marshalled onto the UI thread. An empty or null table
            // is ignored.
            EventSheet.ReadAutoSheet(t =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (t == null || t.Rows == 0) return;
                    // A saved template matched by the table signature is used first, falling back
                    // to automatic detection.
                    var map = EventImport.LoadTemplate(EventImport.Signature(t)) ?? EventImport.Detect(t);
                    var list = EventImport.Parse(t, map);
                    // 已有的注释优先，不被工作簿里的覆盖
                    foreach (var kv in EventSheet.NotesFromTable(t))
                        if (!_notes.ContainsKey(kv.Key)) _notes[kv.Key] = kv.Value;
                    // Events are merged only when the parse produced any.
                    if (list.Count > 0) SetEvents(list, true, false, true);
                }));
            });
        }
        /// <summary>去重键：时刻（毫秒）+ 位号 + 文本 + 是否复归。</summary>
        private static string DedupKey(EventItem ev)
        {
            return Math.Round(ev.X * 8.64e7).ToString(CultureInfo.InvariantCulture) + "\u0001" + ev.Tag +
                   "\u0001" + ev.Text + "\u0001" + (ev.IsReturn ? "1" : "0");
        }
        /// <summary>只保留趋势时间范围内及前后各 EventMargin 条事件（手工事件全留），返回删掉的条数。</summary>
        private int TrimEventsToTrend()
        {
            // Relies on _allEvents being sorted by X, which SetEvents does first. Example: 10
            // events, in-range indices 3..6 and EventMargin 2 keep indices 1..8.
            if (!_res.HasTime || _allEvents.Count == 0) return 0;
            int first = _allEvents.FindIndex(e => e.X >= _xMin);
            int last = _allEvents.FindLastIndex(e => e.X <= _xMax);
            // If every event is before the range, first becomes Count and the last EventMargin
            // events are kept. If every event is after it, last is -1 and the first EventMargin
            // events are kept.
            if (first < 0) first = _allEvents.Count;
            int from = Math.Max(0, Math.Min(first, last + 1) - EventMargin);
            int to = Math.Min(_allEvents.Count - 1, Math.Max(last, first - 1) + EventMargin);
            int before = _allEvents.Count;
            var keep = new List<EventItem>();
            for (int i = 0; i < _allEvents.Count; i++)
                if ((i >= from && i <= to) || _allEvents[i].Source == "manual") keep.Add(_allEvents[i]);
            _allEvents.Clear();
            _allEvents.AddRange(keep);
            return before - keep.Count;
        }
        /// <summary>合并事件（去重、按时间排序），返回被去重的条数。</summary>
        private int SetEvents(List<EventItem> list, bool append, bool switchTab = true, bool trim = false)
        {
            // Keys come from the existing events, so duplicates already stored and repeats inside
            // the incoming list are both counted in dup.
            if (!append) _allEvents.Clear();
            var keys = new HashSet<string>();
            foreach (var ev in _allEvents) keys.Add(DedupKey(ev));
            int dup = 0;
            foreach (var ev in list)
            {
                if (keys.Add(DedupKey(ev))) _allEvents.Add(ev);
                else dup++;
            }
            // List.Sort is not stable, so events with equal X may change their relative order.
            _allEvents.Sort((a, b) => a.X.CompareTo(b.X));
            // Trimming runs after sorting, because TrimEventsToTrend needs index order to match
            // time order.
            _trimmedEvents = trim ? TrimEventsToTrend() : 0;
            ResolveSoeColors(false);
            ApplyNotes();
            ApplyEventView();
            StatusHover.Text = L("st.events", _allEvents.Count) +
                               (_trimmedEvents > 0 ? L("ev.trimmed", _trimmedEvents, EventMargin) : "");
            if (switchTab && _allEvents.Count > 0) SideTabs.SelectedIndex = 2;
            return dup;
        }
    }
}
