/*
 * Handles the alarm limits of each plotted series in the trend window. It draws the limits as
 * horizontal lines, edge marks and labels, and lets the user drag a line to preview a new value,
 * then confirm or discard it in a message box. Limits, display range and level can also be edited
 * in text boxes, stored through LimitStore, and matched from an alarm library. Drag state lives in
 * _alDragV, _alDragK and _alDragOrig: AlarmDragMove writes preview values into v.Lim.Al, and
 * AlarmDragUp or AlarmDragCancel ends the drag. Every committed change runs through
 * AfterLimitsChanged, which redraws and, when asked, schedules a debounced save. Store and library
 * callbacks are sent back to the UI thread with Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using ScottPlot;
using ScottPlot.Plottables;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow
    {
        #region 报警 -- 拖动报警线（界面内）

        /// <summary>拖动中：更新预览值（不弹窗、不存）</summary>
        private bool AlarmDragMove(MouseEventArgs e)
        {
            // A null _alDragV means no drag is in progress; returning false lets the caller handle
            // the mouse event as ordinary plot interaction.
            if (_alDragV == null) return false;
            SeriesView v = _alDragV;
            Pixel px = PlotCtl.GetPlotPixelPosition(e);
            // The pixel is converted on the dragged series' own Y axis, not the default left axis,
            // so the value matches the line the user grabbed.
            IYAxis axN = AxisOf(v);                      // 坐标 pt → 原始值
            double yn = Plt.GetCoordinates(px, Plt.Axes.Bottom, axN).Y;
            // FromPlotY turns the plot coordinate back into a raw value, which is what is stored
            // in the limit slot.
            double dv = FromPlotY(v, yn);
            // 按住 shift 才吸附到整数刻度
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Worked example: an axis showing 0 to 120 gives 120 / 6 = 20, NiceStep(20) = 20,
                // and dividing by 10 gives 2, so the value snaps to multiples of 2.
                double unit = NiceStep((axN.Max - axN.Min) / 6) / 10;   // 可见范围的 6 等份取整区间
                // In the normalized view the axis step is a percentage, so it is rescaled to raw
                // units: a step of 2 % on a 0–500 range becomes 10.
                if (_normalized) unit = unit / 100 * (v.NormHi - v.NormLo);   // 归一化视图坐标是 0~100
                else if (v.Log && dv > 0) unit = Math.Pow(10, Math.Floor(Math.Log10(dv))) / 10;   // 对数轴：按数量级吸附
                // The unit > 0 guard avoids dividing by zero when NiceStep returns 0 for an empty
                // or invalid span.
                if (unit > 0) dv = Math.Round(dv / unit) * unit;
            }
            // The decimals are clamped to 0..6, the same clamp FmtNum uses, which also keeps
            // Math.Round within its accepted digit range.
            dv = Math.Round(dv, Math.Max(0, Math.Min(6, v.Data.Decimals)));   // 吸附后再按小数位数取整
            // The preview is written straight into the live limit slot; _alDragOrig keeps the
            // pre-drag value so it can be restored.
            v.Lim.Al[_alDragK] = dv;
            // The lines must be rebuilt before the overlay is laid out, because the marks and
            // labels read the updated value.
            RebuildAlarmLines();
            LayoutOverlay();
            PlotCtl.Refresh();
            ShowDragTip(e.GetPosition(AlarmMarkLayer));
            e.Handled = true;
            return true;
        }

        /// <summary>松开鼠标 = 把这条线读成数：弹窗 → 确认则写库、否则恢复原值</summary>
        private bool AlarmDragUp(MouseButtonEventArgs e)
        {
            if (_alDragV == null) return false;
            e.Handled = true;
            // The drag state is copied into locals because _alDragV is cleared below, before the
            // modal message box runs.
            SeriesView v = _alDragV; int k = _alDragK; double orig = _alDragOrig;
            double nv = v.Lim.Al[k];
            // While this flag is set, AlarmDragCancel returns at once, so nothing that runs during
            // the dialog can restore or clear the value underneath it.
            _alConfirming = true;
            PlotHost.ReleaseMouseCapture();
            HideDragTip();
            _alDragV = null;
            // The cursor goes back to the hand in pan mode and the cross otherwise.
            PlotCtl.Cursor = PanModeRadio.IsChecked == true ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Cross;
            // NaN never equals NaN, so two empty values are checked explicitly; an unchanged value
            // needs no confirmation and is not saved.
            if ((double.IsNaN(orig) && double.IsNaN(nv)) || orig == nv) { _alConfirming = false; return true; }
            int dec = v.Data.Decimals;
            string unit = string.IsNullOrEmpty(v.Data.Unit) ? "" : " " + v.Data.Unit;
            // The message shows the tag, the limit kind, old → new with unit, and in the
            // normalized view the new value as a percentage.
            string msg = $"{v.Data.Tag} · {TagLimit.Kinds[k]}\n\n{FmtNum(orig, dec)}  →  {FmtNum(nv, dec)}{unit}"
                       + (_normalized ? $"  ({ToPlotY(v, nv).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} %)" : "")
                       + $"\n\n{L("al.drag.note")}";
            // Breaking the HH ≥ H ≥ L ≥ LL order only adds a warning and switches the icon; the
            // user can still confirm.
            bool ordered = OrderOk(v);
            if (!ordered) msg += $"\n\n⚠ {L("al.drag.order")}";
            bool ok = MessageBox.Show(this, msg, L("al.drag.title"), MessageBoxButton.OKCancel,
                ordered ? MessageBoxImage.Question : MessageBoxImage.Warning) == MessageBoxResult.OK;
            _alConfirming = false;
            if (ok)
            {
                // Manual = true makes ApplyLibrary count this series as hand-edited and leave its
                // limits alone.
                v.Lim.Manual = true;
                v.Lim.Source = L("al.src.manual");
                // Passing true redraws everything and schedules a store write.
                AfterLimitsChanged(true);
                StatusHover.Text = L("al.drag.done", v.Data.Tag, TagLimit.Kinds[k], FmtNum(nv, dec) + unit);
            }
            else
            {
                // On cancel the original value is put back and everything is redrawn without
                // saving.
                v.Lim.Al[k] = orig;
                AfterLimitsChanged(false);
            }
            return true;
        }

        /// <summary>松开以外的方式结束拖动（如窗口失焦）= 按原值恢复且不提示。
        /// 若确认框正在等待，就不在这里收尾。</summary>
        private void AlarmDragCancel()
        {
            // If the confirmation box is waiting, AlarmDragUp owns the cleanup, so this call does
            // nothing.
            if (_alDragV == null || _alConfirming) return;
            _alDragV.Lim.Al[_alDragK] = _alDragOrig;
            _alDragV = null;
            HideDragTip();
            // Capture is released only if the host still holds it.
            if (PlotHost.IsMouseCaptured) PlotHost.ReleaseMouseCapture();
            PlotCtl.Cursor = PanModeRadio.IsChecked == true ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Cross;
            RebuildAlarmLines();
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        /// <summary>
        /// Walks the slots in order 0..3 (HH, H, L, LL) and checks they never increase, starting
        /// from +∞. Example: HH = 100, H = 80, L = 90 fails at L. Empty slots and limits at a range
        /// end are skipped, so prev is always the last value actually checked.
        /// </summary>
        private static bool OrderOk(SeriesView v)
        {
            // 顺序检查：HH≥H≥L≥LL（空值与量程端点上的限值跳过）
            double prev = double.PositiveInfinity;
            for (int i = 0; i < 4; i++)
            {
                double v2 = v.Lim.Al[i];
                if (double.IsNaN(v2) || AtRangeEnd(v, i)) continue;
                if (v2 > prev) return false;
                prev = v2;
            }
            return true;
        }

        /// <summary>1·2·5×10ⁿ 就近取整（用于拖动线的吸附步长）</summary>
        private static double NiceStep(double raw)
        {
            // The negated comparison also catches NaN and zero or negative spans, returning 0;
            // callers treat 0 as "no snapping".
            if (!(raw > 0)) return 0;
            double exp10 = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double f = raw / exp10;
            // Example: raw = 0.034 gives exp10 = 0.01 and f = 3.4, which rounds to the 5 step, so
            // the result is 0.05. The thresholds 1.5, 3 and 7 pick the nearest of 1, 2, 5 and 10.
            return (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10) * exp10;
        }

        /// <summary>拖动预览的小标签：跟着鼠标，实时显示"项 原值 → 新值"</summary>
        private void ShowDragTip(Point at)
        {
            if (_alDragV == null) return;
            // The tip is created once and then reused. IsHitTestVisible = false keeps it from
            // taking mouse events under the cursor during the drag.
            if (_alDragTip == null)
            {
                _alDragTip = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 21, 26, 34)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2), IsHitTestVisible = false,
                    Child = new TextBlock { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontWeight = FontWeights.Bold, FontSize = 12 }
                };
                AlarmMarkLayer.Children.Add(_alDragTip);
            }
            SeriesView v = _alDragV; int k = _alDragK;
            int dec = v.Data.Decimals;
            // The text and border take the class colour of the dragged slot at the series' current
            // level.
            int cls = AlarmMatrix.ClassOf(v.Lim.Level, k);
            string unit = string.IsNullOrEmpty(v.Data.Unit) ? "" : " " + v.Data.Unit;
            TextBlock tb = (TextBlock)_alDragTip.Child;
            tb.Text = TagLimit.Kinds[k] + "  " + FmtNum(_alDragOrig, dec) + " → " + FmtNum(v.Lim.Al[k], dec) + unit
                    + (_normalized ? "  (" + ToPlotY(v, v.Lim.Al[k]).ToString("0.#", CultureInfo.InvariantCulture) + "%)" : "");
            tb.Foreground = AlarmMatrix.BrushOf(cls); _alDragTip.BorderBrush = AlarmMatrix.BrushOf(cls);
            _alDragTip.Visibility = System.Windows.Visibility.Visible;
            // The tip is measured with unlimited space so DesiredSize is valid before it is placed
            // in the same pass.
            _alDragTip.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = _alDragTip.DesiredSize.Width, h = _alDragTip.DesiredSize.Height;
            // The tip sits 14 units left of the cursor and is clamped to the layer. Example: a
            // 120-wide tip at cursor x = 50 gives 50 − 134 = −84, clamped to 0.
            Canvas.SetLeft(_alDragTip, Math.Max(0, Math.Min(AlarmMarkLayer.ActualWidth - w - 4, at.X - w - 14)));
            // The tip's bottom sits 8 units above the cursor, and its top never goes above the
            // layer.
            Canvas.SetTop(_alDragTip, Math.Max(0, at.Y - h - 8));
        }

        private void HideDragTip()
        {
            // The tip is collapsed rather than removed, so ShowDragTip can reuse the same element.
            if (_alDragTip != null) _alDragTip.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>选中态：标记放大（视觉反馈"可以拖"）</summary>
        private static ScaleTransform MakeSelScale()
        {
            // Freezing makes the transform read-only, so one instance can be shared by every
            // selected marker.
            var t = new ScaleTransform(1.18, 1.18); t.Freeze(); return t;
        }

        #endregion

        #region 报警设置（编辑 + 落库）

        private bool AlarmScopeAllOn => AlarmScopeAll.IsChecked == true;

        /// <summary>报警线画哪些曲线：开关打开，不在差值 / 偏离平均模式，曲线显示中，范围是「全部」或它就是选中的那条</summary>
        private bool AlarmShownFor(SeriesView v) => AlarmLinesToggle.IsChecked == true && _cmpMode == 0 && v.Shown && (AlarmScopeAllOn || v == _selected);

        /// <summary>报警线开关、范围单选（仅选中 / 全部）</summary>
        private void AlarmLines_Click(object sender, RoutedEventArgs e)
        {
            RebuildAlarmLines();
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        /// <summary>第 k 条报警线画不画、画在哪（图上 y 与分类）：有值、分类非 0、画得上，共轴同值只画第一条</summary>
        private bool AlarmLineAt(HashSet<string> seen, SeriesView v, int k, out double y, out int cls)
        {
            // Lines and marks use the same rule through this method, so a label is never drawn for
            // a line that was skipped.
            double al = v.Lim.Al[k];
            cls = AlarmMatrix.ClassOf(v.Lim.Level, k);
            // Class 0 never alarms, so it gets no line; a negative class (no level) is unclassed.
            y = double.IsNaN(al) || cls == AlarmMatrix.None ? double.NaN : ToPlotY(v, al);
            // Because of short-circuiting, the duplicate check and its seen set are reached only
            // for drawable values. The same seen set must be shared across all series in one pass
            // for duplicate lines to be suppressed.
            return !double.IsNaN(y) && !AlarmLineDuplicate(seen, v, k, al);
        }

        /// <summary>重画报警线：HH / LL 虚线、H / L 点线，按报警等级上色；共轴同值只画一条，选中曲线不在其列时变淡</summary>
        private void RebuildAlarmLines()
        {
            // Only the plottables tracked in _alarmLines are removed, so other plot items stay in
            // place.
            foreach (IPlottable p in _alarmLines) Plt.Remove(p);
            _alarmLines.Clear();
            var seen = new HashSet<string>();
            foreach (SeriesView v in _views)
            {
                if (!AlarmShownFor(v)) continue;
                for (int k = 0; k < 4; k++)
                {
                    if (!AlarmLineAt(seen, v, k, out double y, out int cls)) continue;
                    // A positive class uses its matrix colour; other drawable classes fall back to
                    // a fixed yellow. Both pass through PlotTheme.Adapt.
                    ScottPlot.Color c = P(PlotTheme.Adapt(cls > 0 ? AlarmMatrix.Hex(cls) : "#F4CF4E"));
                    // The line is drawn at 30 % alpha when AlarmDimmed decides that this series
                    // and the ones sharing the line should fade.
                    if (AlarmDimmed(v, AlarmSharers(v, k))) c = c.WithAlpha(0.3);
                    // Slots 0 and 3 (HH, LL) are dashed and slots 1 and 2 (H, L) are dotted, all
                    // 1.5 wide.
                    HorizontalLine line = Plt.Add.HorizontalLine(y, 1.5f, c, k == 0 || k == 3 ? LinePattern.Dashed : LinePattern.Dotted);
                    // The line is bound to the series' own Y axis, because y is in that axis's
                    // coordinates.
                    line.Axes.YAxis = AxisOf(v);
                    // The line is kept out of ScottPlot's own autoscaling.
                    line.EnableAutoscale = false;
                    line.LabelText = "";
                    _alarmLines.Add(line);
                }
            }
            RestackOverlays();   // 游标、位号线仍在报警线之上
        }

        /// <summary>报警线左端的数值标签，和曲线标尺上的报警小标（悬停看数值与等级，可拖动改值）。
        /// 元素按序复用，悬停提示才不会被每次重排打断。</summary>
        private void LayoutAlarmMarks(RenderDetails plot, PixelRect r, double s)
        {
            // nm and nl count the pooled marks and labels used in this pass; elements past them
            // are hidden at the end.
            int nm = 0, nl = 0;
            // The dedup rule from RebuildAlarmLines is repeated with a fresh set, so marks
            // correspond one-to-one with drawn lines.
            var seen = new HashSet<string>();
            foreach (SeriesView v in _views)
            {
                if (_tableMode || !AlarmShownFor(v)) continue;
                IYAxis ax = AxisOf(v);
                float off = 0f;
                // Marks sit at the inner edge of the curve's own axis panel, as the axis badges do.
                bool hasAxis = ax.IsVisible && plot.Layout.PanelOffsets != null && plot.Layout.PanelOffsets.TryGetValue(ax, out off);
                string unit = string.IsNullOrEmpty(v.Data.Unit) ? "" : " " + v.Data.Unit;
                for (int k = 0; k < 4; k++)
                {
                    if (!AlarmLineAt(seen, v, k, out double y, out int cls)) continue;
                    // The y pixel is taken at the left edge of the view, on the series' own axis.
                    double py = Plt.GetPixel(new Coordinates(ViewMin, y), Plt.Axes.Bottom, ax).Y;
                    // A limit beyond the axis range is marked at the top or bottom end.
                    bool outside = py < r.Top || py > r.Bottom;
                    // Example: a line above the visible area (py < r.Top) is pinned to r.Top and
                    // flagged as outside.
                    py = Math.Max(r.Top, Math.Min(r.Bottom, py));
                    Brush brush = cls > 0 ? AlarmMatrix.BrushOf(cls) : UnclassedAlarm;
                    if (hasAxis)
                    {
                        // The pool grows only when every existing mark is in use.
                        if (nm == _alarmMarks.Count)
                        {
                            var nb = new Border { Width = 9, Height = 5, CornerRadius = new CornerRadius(1), Cursor = System.Windows.Input.Cursors.SizeNS };
                            AlarmMarkLayer.Children.Add(nb); _alarmMarks.Add(nb);
                        }
                        Border m = _alarmMarks[nm++];
                        List<SeriesView> sharers = AlarmSharers(v, k);
                        m.Background = brush;
                        m.Tag = Tuple.Create(v, k);   // AlarmDragTarget reads the series and slot from here
                        m.ToolTip = AlarmTip(v, k) + (sharers.Count > 1 ? "\n" + L("lt.alshared", SharerNos(sharers)) : "")
                                  + (outside ? "\n" + L("al.outside") : "") + "\n" + L("al.drag.hint");
                        m.Visibility = System.Windows.Visibility.Visible;
                        // Pixel coordinates are divided by s before being set on the layer; the
                        // mark sits at the axis panel's inner edge.
                        Canvas.SetLeft(m, (r.Right + off) / s);
                        // The mark is centred vertically on the line (height 5, so it is raised by
                        // 2.5).
                        Canvas.SetTop(m, py / s - m.Height / 2);
                    }
                    // A limit outside the visible range gets only the edge mark, not a label.
                    if (outside) continue;
                    if (nl == _alarmLabels.Count)
                    {
                        var nb = MakeBadge(Brushes.Transparent, brush);
                        nb.IsHitTestVisible = false; ((TextBlock)nb.Child).FontSize = 11;
                        AlarmMarkLayer.Children.Add(nb); _alarmLabels.Add(nb);
                    }
                    Border lb = _alarmLabels[nl++];
                    TextBlock tb = (TextBlock)lb.Child;
                    tb.Foreground = brush;
                    tb.Text = TagLimit.Kinds[k] + " " + FmtNum(v.Lim.Al[k], v.Data.Decimals) + unit
                            + (_normalized ? " (" + y.ToString("0.#", CultureInfo.InvariantCulture) + " %)" : "");
                    lb.Visibility = System.Windows.Visibility.Visible;
                    lb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    // The label sits 2 units in from the plot's left edge, with its bottom on the
                    // line.
                    Canvas.SetLeft(lb, r.Left / s + 2);
                    Canvas.SetTop(lb, py / s - lb.DesiredSize.Height);
                }
            }
            // Unused pooled elements are collapsed instead of removed, so tooltips on reused
            // elements survive the next layout.
            for (int i = nm; i < _alarmMarks.Count; i++) _alarmMarks[i].Visibility = System.Windows.Visibility.Collapsed;
            for (int i = nl; i < _alarmLabels.Count; i++) _alarmLabels[i].Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion

        #region 报警 -- 报警设置（编辑·落库·全部序列联动）
        #region -- 初始化：注册修改事件，加载报警配置


        private void InitLimits()
        {
            foreach (SeriesView v in _views)
            {
                // Lim.Tag is kept equal to the series' tag, because saving and matching go by that
                // tag.
                v.Lim.Tag = v.Data.Tag;
                RefreshLimitTexts(v);
            }
            AlarmMatrix.Changed += OnMatrixChanged;      // 级别表/颜色表被库页改了
            // The handler is removed when the window closes, so the event no longer refers to a
            // closed window.
            Closed += (s, e) => AlarmMatrix.Changed -= OnMatrixChanged;
            // 后台读取已存的报警配置，读完回界面线程套用
            LimitStore.Load(dict => Dispatcher.BeginInvoke(new Action(() => ApplyStoredLimits(dict)), null));
        }

        /// <summary>库页改了某级别的颜色/名称 → 界面二次上色</summary>
        private void OnMatrixChanged() => Dispatcher.BeginInvoke(new Action(() => AfterLimitsChanged(false)), null);

        /// <summary>库里的报警注入到已导入的序列 + 给未导入的标签也保留一份</summary>
        private void ApplyStoredLimits(Dictionary<string, TagLimit> dict)
        {
            // _limitExtra keeps stored entries for tags that are not loaded, so a later save does
            // not drop them.
            _limitExtra.Clear();
            foreach (var kv in dict)
            {
                // Tags are matched case-insensitively, and only the first matching series takes
                // the stored entry.
                SeriesView v = _views.FirstOrDefault(w => string.Equals(w.Data.Tag, kv.Key, StringComparison.OrdinalIgnoreCase));
                if (v == null) { _limitExtra[kv.Key] = kv.Value; continue; }
                // The stored object replaces the series' limits entirely; its tag is then
                // rewritten in the series' own casing.
                v.Lim = kv.Value;
                v.Lim.Tag = v.Data.Tag;
                // A stored range becomes a manual display range, so the series' NormLo/NormHi
                // follow it.
                if (v.Lim.HasRange)                       // 上/下限是填进去的显示区间
                {
                    v.NormLo = v.Lim.Lrl; v.NormHi = v.Lim.Url; v.ManualRange = true;
                }
            }
            // SaveLimitsNow checks this flag, so no save can run before the store has been read
            // and overwrite stored limits with defaults.
            _limLoaded = true;
            AfterLimitsChanged(false);
            MatchLibrary(false, false);                   // 后台匹配报警库
        }

        private void ScheduleLimitSave()
        {
            if (_limSaveTimer == null)
            {
                // Debounce: every call restarts the 800 ms timer. Example: edits at 0, 300 and 600
                // ms lead to one save at about 1400 ms.
                _limSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };   // 连续修改只写最后一次
                // The tick stops the timer first, so each burst of edits leads to exactly one
                // save.
                _limSaveTimer.Tick += (s, e) => { _limSaveTimer.Stop(); SaveLimitsNow(); };
            }
            _limSaveTimer.Stop();
            _limSaveTimer.Start();
        }

        private void SaveLimitsNow()
        {
            if (!_limLoaded) return;
            var list = new List<TagLimit>();
            // Each series' entry is saved with its current tag and with LogScale cleared.
            foreach (SeriesView v in _views) { v.Lim.Tag = v.Data.Tag; v.Lim.LogScale = false; list.Add(v.Lim); }
            foreach (var kv in _limitExtra)
                if (!_views.Any(w => string.Equals(w.Data.Tag, kv.Key, StringComparison.OrdinalIgnoreCase))) list.Add(kv.Value);
            LimitStore.Save(list, ok =>
            {
                // The save callback's thread is not assumed; a failure message is posted to the UI
                // thread.
                if (!ok) Dispatcher.BeginInvoke(new Action(() => StatusHover.Text = L("al.save.fail")), null);
                // 成功不弹框；失败在状态栏提示
            });
        }

        #endregion

        /// <summary>限值/级别变了 → 刷文字、重建报警线/上色/网格、（归一化）重叠排布；save=写库</summary>
        private void AfterLimitsChanged(bool save)
        {
            foreach (SeriesView v in _views) RefreshLimitTexts(v);
            if (_normalized)
            {
                // In the normalized view the curves are scaled from NormLo/NormHi, so their parts,
                // style and visibility are rebuilt after any range change.
                foreach (SeriesView v in _views) { RebuildParts(v); ApplyStyle(v); ApplyVisibility(v); }
                RebuildLagShadow(); RestackOverlays();
            }
            UpdateGridAxis();
            if (_autoY) AutoScaleY();        // 自动量程要把报警线也顶进画面 → 必须在标线之前
            RebuildAlarmLines();
            ResolveSoeColors(true);
            ShowLimitEditor();
            LayoutOverlay();
            PlotCtl.Refresh();
            // Saving is scheduled last, after the display already shows the new values.
            if (save) ScheduleLimitSave();
        }

        private static string FmtNum(double v, int dec)
        {
            // NaN formats as empty text, so a cleared limit shows an empty box; saving that blank
            // box clears it again in SetLimitField.
            if (double.IsNaN(v)) return "";
            // The pattern always has at least one '#'. Example: dec = 2 turns 3.14159 into "3.14"
            // and 5.0 into "5"; dec = 0 still shows 2.5 as "2.5".
            return v.ToString("0." + new string('#', Math.Max(1, Math.Min(6, dec))),
                CultureInfo.InvariantCulture);
        }

        private void RefreshLimitTexts(SeriesView v)
        {
            int dec = v.Data.Decimals;
            v.Item.RangeText = FmtRange(v.NormLo, v.NormHi, dec);   // 卡片"量程"栏
            v.Item.LrlText = FmtNum(v.NormLo, dec);
            v.Item.UrlText = FmtNum(v.NormHi, dec);
            v.Item.RangeAuto = !v.ManualRange;                       // 量程没填 → 上下限输入框按"自动"样式显示
            v.Item.RangeTip = v.ManualRange ? L("tip.range.manual") : L("tip.range.auto");
            for (int i = 0; i < 4; i++)
            {
                int cls = AlarmMatrix.ClassOf(v.Lim.Level, i);
                v.Item.SetAlarm(i, FmtNum(v.Lim.Al[i], dec), AlarmMatrix.BrushOf(cls));   // 文字色 = 该项的报警色
            }
            // A level outside 1..AlarmMatrix.Levels is shown as index 0.
            v.Item.LevelIndex = v.Lim.Level >= 1 && v.Lim.Level <= AlarmMatrix.Levels ? v.Lim.Level : 0;   // 级别 1~16，否则 0
        }
        /// <summary>报警值落在手填量程的端点上（HH/H 在上端、L/LL 在下端）→ 视为量程端点，不按有效门限处理</summary>
        private static bool AtRangeEnd(SeriesView v, int k)
        {
            double al = v.Lim.Al[k];
            // Without a hand-entered range the ends are not meaningful, so no limit counts as
            // being at a range end.
            if (double.IsNaN(al) || !v.ManualRange) return false;   // 量程未手填：不判端点
            double tol = Math.Abs(v.NormHi - v.NormLo) * 1e-6;      // 容差：量程宽度的百万分之一
            // Slots 2 and 3 (L, LL) are compared with the low end and slots 0 and 1 with the high
            // end. Example: range 0–200 gives tol = 0.0002, so H = 200 and LL = 0 both count as
            // range ends.
            return k > 1 ? al <= v.NormLo + tol : al >= v.NormHi - tol;
        }
        /// <summary>某条报警线的提示文字：标签、限值+单位、（归一化百分比）、分类与级别</summary>
        private string AlarmTip(SeriesView v, int k)
        {
            double al = v.Lim.Al[k];
            int cls = AlarmMatrix.ClassOf(v.Lim.Level, k);
            string name = AlarmMatrix.NameOf(v.Lim.Level, k);
            string unit = string.IsNullOrEmpty(v.Data.Unit) ? "" : " " + v.Data.Unit;
            string tip = v.Data.Tag + "\n" + TagLimit.Kinds[k] + " = " + FmtNum(al, v.Data.Decimals) + unit;
            if (_normalized) tip += "  (" + ToPlotY(v, al).ToString("0.#", CultureInfo.InvariantCulture) + " %)";
            // The class text is followed by the matrix name for this slot at the series' level,
            // when there is one.
            tip += "\n" + AlarmMatrix.ClassText(cls) + (name.Length > 0 ? " · " + name : "");
            if (v.Lim.Level > 0) tip += "  ·  " + L("al.level.n", v.Lim.Level);
            if (AtRangeEnd(v, k)) tip += "\n" + L("al.atend");
            return tip;
        }

        /// <summary>y 越过某条报警线 → 该线的分类；量程端点上的限值（见 AtRangeEnd）不参与。</summary>
        private static int AlarmClassAt(SeriesView v, double y)
        {
            // Returns 0 both when there is no value and when no limit is set, so callers get "no
            // alarm".
            if (double.IsNaN(y) || !v.Lim.HasAlarm) return 0;
            // 按 HH→LL→H→L 优先（严重的先取）
            int[] prio = { 0, 3, 1, 2 };
            foreach (int k in prio)
            {
                double al = v.Lim.Al[k]; if (double.IsNaN(al)) continue;
                if (AtRangeEnd(v, k)) continue;
                // High limits (slots 0, 1) trip at y ≥ limit, low limits at y ≤ limit. Example: HH
                // = 100, H = 80, y = 90 skips HH and returns H's class.
                if (k <= 1 ? y >= al : y <= al)
                {
                    int cls = AlarmMatrix.ClassOf(v.Lim.Level, k);
                    // A crossed limit whose class is None or Log does not stop the search;
                    // lower-priority limits are still checked.
                    if (cls == AlarmMatrix.None) continue;
                    if (cls == AlarmMatrix.Log) continue;
                    return cls;
                }
            }
            return 0;
        }

        private static Brush AlarmBrushAt(SeriesView v, double y)
        {
            int cls = AlarmClassAt(v, y);
            // A class equal to None yields null, so ValueBrush falls back to the normal brush.
            if (cls == AlarmMatrix.None) return null;
            return cls > 0 ? AlarmMatrix.BrushOf(cls) : UnclassedAlarm;   // 负分类 = 未分类色
        }

        /// <summary>越限点用报警色，否则用常规色</summary>
        private static Brush ValueBrush(SeriesView v, double y, Brush normal)
        {
            return AlarmBrushAt(v, y) ?? normal;
        }

        /// <summary>手填量程套到该序列的 Y 轴；同单位组共用一轴时按组联合量程处理</summary>
        private void ApplyRangeToAxis(SeriesView v)
        {
            // Nothing is done in the normalized view, with an automatic range, or for an invalid
            // range; NaN ends also fail the hi > lo test.
            if (_normalized || !v.ManualRange || !(v.NormHi > v.NormLo)) return;
            if (FitUnitGroup(v, ViewMin, ViewMax)) return;   // 同单位组：已按联合量程设好
            if (v.Log)                                // 对数轴只能用正的下限
            {
                // A log axis stores log10 values, e.g. range 1–1000 becomes 0–3. A non-positive
                // low end leaves the axis unchanged.
                if (v.NormLo > 0) { v.Axis.Min = Math.Log10(v.NormLo); v.Axis.Max = Math.Log10(v.NormHi); }
                return;
            }
            v.Axis.Min = v.NormLo; v.Axis.Max = v.NormHi;   // 区间可以超出数据范围
        }

        /// <summary>上限/下限输入框：回车确认、Esc 放弃、失焦=确认（每条序列独立）</summary>
        private void LimListEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { LimListCommit(sender as TextBox); PlotHost.Focus(); e.Handled = true; }   // 回车确认
            else if (e.Key == Key.Escape)
            {
                // Esc rewrites the box from the current data, discarding the typed text.
                if ((sender as TextBox)?.DataContext is SeriesItem it)   // Esc = 按当前值回显
                {
                    SeriesView v = _views.FirstOrDefault(w => w.Item == it);
                    if (v != null) RefreshLimitTexts(v);
                    PlotHost.Focus();
                }
            }
        }
        private void LimListEdit_LostFocus(object sender, RoutedEventArgs e) { LimListCommit(sender as TextBox); }   // 失焦=确认
        private void LimListCommit(TextBox tb)
        {
            SeriesItem it = (tb?.DataContext as SeriesItem);
            // The list box is matched to its series by comparing its DataContext with each series'
            // Item.
            SeriesView v = _views.FirstOrDefault(w => w.Item == it);   // 输入框的绑定上下文 = 所属序列
            if (v == null) return;
            SetLimitField(v, tb.Tag as string, tb.Text);   // 只写这一条（Tag=字段名）
        }

        /// <summary>编辑面板输入框：回车确认、Esc 回显</summary>
        private void LimEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && _selected != null)   // 回车赋值
            {
                if (sender is TextBox tb) { SetLimitField(_selected, tb.Tag as string, tb.Text); e.Handled = true; }
            }
            else if (e.Key == Key.Escape) ShowLimitEditor();
        }
        private void LimEdit_LostFocus(object sender, RoutedEventArgs e)   // 输入框失焦=等同回车
        {
            if (_selected != null && sender is TextBox tb) SetLimitField(_selected, tb.Tag as string, tb.Text);
        }

        /// <summary>
        /// Values count as the same if both are NaN, exactly equal, or equal after formatting.
        /// Example: with 2 decimals, 1.004 and 1.0 both print "1", so retyping a displayed value is
        /// not a change.
        /// </summary>
        private static bool SameNum(double a, double b, int dec) { return (double.IsNaN(a) && double.IsNaN(b)) || a == b || (!double.IsNaN(a) && !double.IsNaN(b) && FmtNum(a, dec) == FmtNum(b, dec)); }
        /// <summary>输入框一条：解析+校验+写库。空=解除（区间=恢复自动；级别=未设置）</summary>
        /// <summary>field = "lrl" | "url" | "level" | "hh" | "h" | "l" | "ll"（= 输入框的 Tag）</summary>
        private void SetLimitField(SeriesView v, string field, string text)
        {
            if (v == null || string.IsNullOrEmpty(field)) return;
            // Example: "1,234.5" becomes "1234.5" and "3，5" becomes "3.5".
            string s = (text ?? "").Trim().Replace("，", ".").Replace(",", "");   // 中文/千分位都认
            bool blank = s.Length == 0;
            double num = double.NaN;
            // The level is not parsed as a number here; AlarmImport.ParseLevel handles it below.
            if (!blank && field != "level" && !double.TryParse(s, System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out num))
            {
                RefreshLimitTexts(v); ShowLimitEditor();   // 输错形状 = 回显
                return;
            }
            bool changed = false;
            if (field == "lrl" || field == "url")          // 上限/下限 → 显示区间（手填；任一端变了才更）
            {
                if (blank)                                 // 留空 = 解除（恢复自动）
                {
                    // Clearing the range recomputes it with AutoRange and empties the stored
                    // Lrl/Url.
                    if (v.ManualRange) { AutoRange(v.Data, out double a1, out double b1); v.NormLo = a1; v.NormHi = b1; v.ManualRange = false; v.Lim.Lrl = v.Lim.Url = double.NaN; changed = true; }
                }
                else
                {
                    double lo = field == "lrl" ? num : v.NormLo;   // 另一端保留旧值（改一端）
                    double hi = field == "url" ? num : v.NormHi;
                    // Example: range 0–100 with lrl set to 150 gives hi = 100, which is not > 150,
                    // so a status message appears and nothing changes.
                    if (!(hi > lo)) StatusHover.Text = L("al.badrange");   // 区间无效 = 回显
                    else if (!SameNum(lo, v.NormLo, v.Data.Decimals) || !SameNum(hi, v.NormHi, v.Data.Decimals)) { v.NormLo = lo; v.NormHi = hi; v.ManualRange = true; v.Lim.Lrl = lo; v.Lim.Url = hi; changed = true; }
                }
            }
            else if (field == "level")
            {
                int lv = blank ? 0 : AlarmImport.ParseLevel(s);
                // A non-blank entry that parses to 0 is rejected; a blank entry sets the level to
                // 0.
                if (!blank && lv == 0) StatusHover.Text = L("al.badlevel");
                else if (lv != v.Lim.Level) { v.Lim.Level = lv; changed = true; }
            }
            else                                           // 报警值（HH/H/L/LL）
            {
                // The field name picks slot 0..3. An unknown name gives −1 and changes nothing; a
                // blank entry keeps num as NaN, which clears that limit.
                int k = Array.IndexOf(new[] { "hh", "h", "l", "ll" }, field);
                if (k >= 0 && !SameNum(v.Lim.Al[k], num, v.Data.Decimals))
                { v.Lim.Al[k] = num; changed = true; }
            }
            if (!changed) { RefreshLimitTexts(v); ShowLimitEditor(); return; }   // 没变 / 无效 = 显回界面值
            // Only range edits move the axis.
            if (field == "lrl" || field == "url") ApplyRangeToAxis(v);           // 改了量程 → 坐标也动
            v.Lim.Manual = true; v.Lim.Source = L("al.src.manual");
            AfterLimitsChanged(true);
        }

        /// <summary>一键清空 → 恢复"自动"，存盘</summary>
        private void LimClear_Click(object sender, RoutedEventArgs e)
        {
            SeriesView v = _selected;
            if (v == null) return;
            // Clearing first drops a manual range back to the automatic one, then replaces the
            // limit object with an empty entry carrying only the tag.
            if (v.ManualRange) { AutoRange(v.Data, out double lo, out double hi); v.NormLo = lo; v.NormHi = hi; v.ManualRange = false; }
            v.Lim = new TagLimit { Tag = v.Data.Tag };
            AfterLimitsChanged(true);
        }

        /// <summary>编辑面板：量程、四个报警值及其分类、级别、来源</summary>
        private void ShowLimitEditor()
        {
            SeriesView v = _selected;
            // Returns early when there is no selection or the LimUrl box does not exist.
            if (v == null || LimUrl == null) return;
            int dec = v.Data.Decimals;
            LimUrl.Text = FmtNum(v.NormHi, dec);   // 上下限输入框
            LimLrl.Text = FmtNum(v.NormLo, dec);
            // An alarm value with no hand-entered range gets a warning note in the unclassed alarm
            // colour.
            bool autoBad = !v.ManualRange && v.Lim.HasAlarm;                 // 量程没填但已有报警值 -> 提示
            LimRangeNote.Text = v.ManualRange ? (string.IsNullOrEmpty(v.Data.Unit) ? "" : v.Data.Unit)
                                              : (autoBad ? L("al.range.warn") : L("al.range.auto"));
            LimRangeNote.Foreground = autoBad ? UnclassedAlarm : UiTheme.B("Ui.Muted");
            LimUrl.FontStyle = LimLrl.FontStyle = v.ManualRange ? FontStyles.Normal : FontStyles.Italic;  // 未填 = 斜体
            // 上下限文字色 = 卡片量程色
            Brush rg = v.Item.RangeBrush; LimUrl.Foreground = LimLrl.Foreground = rg;
            // The three arrays are indexed like the Al slots: 0 = HH through 3 = LL.
            TextBox[] als = { LimHH, LimH, LimL, LimLL };
            System.Windows.Shapes.Rectangle[] sws = { LimSw0, LimSw1, LimSw2, LimSw3 };   // 每个报警值旁的色条 = 该项的分类色
            TextBlock[] clss = { LimCls0, LimCls1, LimCls2, LimCls3 };
            for (int i = 0; i < 4; i++)
            {
                int cls = AlarmMatrix.ClassOf(v.Lim.Level, i);
                als[i].Text = FmtNum(v.Lim.Al[i], dec);
                sws[i].Fill = AlarmMatrix.BrushOf(cls);          // 色条 = 分类色
                string name = AlarmMatrix.NameOf(v.Lim.Level, i);   // 右边标签：分类 · 级别对应的名称
                clss[i].Text = AlarmMatrix.ClassText(cls) + (name.Length > 0 ? " · " + name : "") + (AtRangeEnd(v, i) ? "  " + L("al.atend.short") : "");
                clss[i].ToolTip = double.IsNaN(v.Lim.Al[i]) ? null : AlarmTip(v, i);   // 无值不显示提示
            }
            LimLevel.Text = v.Lim.Level > 0 ? v.Lim.Level.ToString(CultureInfo.InvariantCulture) : "";
            LimLevelNote.Text = v.Lim.Level > 0 ? "" : L("al.level.none");
            LimSource.Text = string.IsNullOrEmpty(v.Lim.Source) ? "" : L("al.src", v.Lim.Source);
        }

        /// <summary>报警库对话框；库有改动则重新匹配</summary>
        private void AlarmLibrary_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AlarmLibraryDialog { Owner = this };
            dlg.ShowDialog();
            if (dlg.Changed) MatchLibrary(false, true);   // 库已改 → 重算
        }

        /// <summary>位号匹配对话框；改了对照则重新匹配报警库</summary>
        private void TagMatch_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TagMatchDialog(_views.Select(v => v.Data.Tag).ToList()) { Owner = this };
            // The library is matched again only when the dialog returns true and reports saved
            // entries.
            if (dlg.ShowDialog() == true && dlg.Saved > 0) MatchLibrary(false, true);
        }

        /// <summary>报警刷新 = 强制重新匹配报警库（可询问是否恢复手填值）</summary>
        private void AlarmRefresh_Click(object sender, RoutedEventArgs e) { MatchLibrary(true, true, true); }

        /// <summary>后台刷新报警库，完成后回界面线程套用匹配结果</summary>
        private void MatchLibrary(bool force, bool verbose, bool askManual = false)
        {
            // With no library sources there is nothing to match; verbose only decides whether to
            // say so.
            if (!AlarmLibrary.HasSources) { if (verbose) StatusHover.Text = L("lib.none"); return; }
            StatusHover.Text = L("lib.reading.short");
            // Progress messages and the completion callback are each posted to the UI thread.
            AlarmLibrary.Refresh(force,
                msg => Dispatcher.BeginInvoke(new Action(() => StatusHover.Text = msg), null),
                () => Dispatcher.BeginInvoke(new Action(() => {
                    // If the user declines the restore question, the refresh stops without
                    // applying anything.
                    if (askManual && !AskRestoreManual()) { StatusHover.Text = ""; return; }
                    ApplyLibrary(askManual); }), null));   // 后台线程完成，转回界面线程套结果
        }

        /// <summary>报警库匹配结果套到各曲线：手填过的保留，其余按库覆盖；状态栏报匹配数与待确认数。
        /// save：刷新时已询问过手填值（可能已恢复成库值），无论有无差异都落库。</summary>
        private void ApplyLibrary(bool save)
        {
            int matched = 0, manual = 0, pending = 0;
            bool applied = false;
            foreach (SeriesView v in _views)
            {
                LimTarget t = TargetOf(v);
                if (t.InLib)
                {
                    matched++;
                    // Hand-edited series are counted as matched but keep their own limits.
                    if (v.Lim.Manual) { manual++; continue; }
                    // Only a real difference is applied, so an unchanged library does not rewrite the store.
                    if (DiffText(v, t, false).Length == 0) continue;
                    ApplyTarget(v, t, false);
                    applied = true;
                }
                else
                {
                    // Found in the library but not accepted: the user confirms it under Tag matching.
                    MatchResult m = AlarmLibrary.Resolve(v.Data.Tag);
                    // Counts tags with a library match kind other than None that are not yet
                    // accepted.
                    if (!m.Accepted && m.Kind != MatchKind.None) pending++;
                }
            }
            // The store is written only if something was applied or the caller asked for a save.
            AfterLimitsChanged(applied || save);
            StatusHover.Text = L("lib.matched", matched, _views.Count)
                             + (manual > 0 ? L("lib.matched.manual", manual) : "")
                             + (pending > 0 ? L("tm.pending", pending) : "");
        }
        #endregion

    }
}
