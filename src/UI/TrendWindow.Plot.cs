/*
 * Builds and drives an interactive ScottPlot chart of several tag series, each drawn on its own
 * right-hand Y axis, with a shared 0–100 axis for normalized mode, two dashed cursor lines and WPF
 * badge overlays. BuildPlot creates one SeriesView per series in _views, then RebuildParts,
 * ApplyStyle, ApplyVisibility and SyncPlotMembership keep each view's plottables and axis in step
 * with its flags and the window-wide modes. View changes go through SetX, which clamps the X
 * window to the data range and lets AutoScaleY and FitAxis refit the Y axes. PushHistory and
 * GoBack keep snapshots of every axis limit, and overlays are re-raised whenever plottables are
 * added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenvoNo.Detection;

namespace FenvoNo.UI
{
    // ───────────────────────────────────────────────────────────
    //  TrendWindow — 交互式多位号趋势图
    // ═══════════════════════════════════════════════════════════
    public partial class TrendWindow
    {
        // ───────────────────────────────────────────────────────
        //  绘图
        // ───────────────────────────────────────────────────────
        private void BuildPlot()
        {
            ScottPlot.Plot plt = Plt;
            // 鼠标交互全部接管 → 自定义 InputProcessor
            PlotCtl.UserInputProcessor.Disable();

            // The WPF host behind the control is painted with the same theme background as the
            // figure.
            plt.FigureBackground.Color = P(PlotTheme.Background);
            plt.DataBackground.Color = P(PlotTheme.DataBackground);
            PlotHost.Background = Palette.ToBrush(PlotTheme.Background);

            // ── 时间轴：数据步长决定粒度；ScottPlot 按步长把刻度对齐到整洁边界 ──
            if (_res.HasTime)
                plt.Axes.Bottom.TickGenerator = _timeTicks;
            // This colours only the axes that exist now; each series axis gets its own colour
            // later in ApplyStyle.
            plt.Axes.Color(P(PlotTheme.AxisText));
            plt.Grid.MajorLineColor = P(PlotTheme.Grid);
            // 微软雅黑 —— 图上所有中文字（面板、轴、刻度）同一字体，字号逐块自定。
            plt.Font.Set("Microsoft YaHei");
            // 左轴必须是光杆：只给值 + 一条刻度线，序号/标签/单位/量程都不放这里
            // （那些在左侧固定面板里）。把文字塞进刻度标签既容易和别的轴撞字，
            // 也无法独立控制样式（最大最小值要大字号、单位要单独一行）。
            // 布局引擎收掉 ScottPlot 塞进刻度标签旁边的字符边距。
            plt.Layout.LayoutEngine = new LeftPadLayout();
            // Only the first MaxInitiallyVisible series start visible and have their axes added to
            // the plot; the rest get detached axes that SyncPlotMembership attaches when they are
            // included.
            for (int i = 0; i < _res.Series.Count; i++)
            {
                CreateView(_res.Series[i], i, i < MaxInitiallyVisible);
            }

            // 左轴隐藏：值 / 单位 / 序号 / 标签 全在固定左侧面板里
            plt.Axes.Left.IsVisible = false;

            // ── 归一化用的右侧 0–100% 轴（归一模式下只显示这一条）──
            _normAxis = plt.Axes.AddRightAxis();
            // The -5..105 limits leave a 5% margin around the 0–100 normalized values; AutoScaleY
            // restores these same limits whenever normalized mode is on.
            _normAxis.Label.Text = "%";
            _normAxis.TickGenerator = MakeYTicks();
            _normAxis.Label.FontName = "Microsoft YaHei";
            plt.Axes.Color(_normAxis, P(PlotTheme.NormAxis));
            _normAxis.IsVisible = false;
            _normAxis.Min = -5;
            _normAxis.Max = 105;

            // ── 先把所有系列的曲线、样式与可见性定好 ──
            foreach (var v in _views)
            {
                // For a series not in the plot, RebuildParts only applies visibility and returns,
                // so the explicit ApplyStyle call here is what sets its tag line colour and axis
                // style.
                RebuildParts(v);
                ApplyStyle(v);
                ApplyVisibility(v);
            }
            // Set again now that all series axes and the normalized axis exist, so they use the
            // same font family.
            plt.Font.Set("Microsoft YaHei");
            UpdateGridAxis();

            // ── 游标：两条 + 游标间相对读数 ──
            // 范围：所有数据的时间轴并集（左最小 → 右最大）
            if (_res.Series.Count == 0)
            {
                // With no series at all, the plot gets a placeholder 0..1 range so that the
                // cursors and SetX still have something to work on.
                _xMin = 0; _xMax = 1; // 一条数据都没有：给绘图区一个临时范围
            }
            else
            {
                // The range runs from the earliest first X to the latest last X over all series.
                // Empty series return MaxValue or MinValue so that they never decide either end.
                _xMin = _res.Series.Min(s => s.X.Length > 0 ? s.X[0] : double.MaxValue);
                _xMax = _res.Series.Max(s => s.X.Length > 0 ? s.X[s.X.Length - 1] : double.MinValue);
            }
            // The negated test also catches NaN. A zero-width range is widened to one hour (X is
            // in days) or to 1 unit; for example, a single sample at 45000.5 gives
            // 45000.5..45000.5417.
            if (!(_xMax > _xMin)) _xMax = _xMin + (_res.HasTime ? 1.0 / 24 : 1);
            // This must run after every view exists, because it reads each view's X array.
            ComputeDataStep();

            // Autoscale is switched off below so that cursor positions never stretch the axis
            // limits. Only the first cursor's colour is passed through PlotTheme.Adapt.
            _c1 = plt.Add.VerticalLine(_xMin, 1.5f, P(PlotTheme.Adapt(C1Hex)), ScottPlot.LinePattern.Dashed);
            _c2 = plt.Add.VerticalLine(_xMax, 1.5f, P(C2Hex), ScottPlot.LinePattern.Dashed);
            foreach (var ln in new ScottPlot.Plottables.VerticalLine[] { _c1, _c2 })
            {
                // Line labels stay empty because the cursor values are shown in the WPF badges
                // instead.
                ln.LabelText = "";
                ln.EnableAutoscale = false;
            }

            // The badges live in TagLayer, outside ScottPlot, and LayoutOverlay positions them
            // after each render.
            _c1Badge = MakeBadge(Palette.ToBrush(C1Hex), DarkText);
            _c2Badge = MakeBadge(Palette.ToBrush(C2Hex), DarkText);
            TagLayer.Children.Add(_c1Badge);
            TagLayer.Children.Add(_c2Badge);
            // Raises the tag lines and the cursors above all the curve plottables added so far.
            RestackOverlays();

            // 渲染管线事件每次渲染都会触发：
            //   - RenderStarting：刻度求解前把填充基线对准各自坐标轴
            //   - RenderFinished：出图后再排一次覆盖层版面
            plt.RenderManager.RenderStarting += (s, rp) => UpdateFillBaselines();
            // BeginInvoke at Render priority runs LayoutOverlay after the render callback has
            // returned, so it reads the axis layout that has just been drawn.
            plt.RenderManager.RenderFinished += (s, rd) => Dispatcher.BeginInvoke(
                new System.Action(LayoutOverlay), System.Windows.Threading.DispatcherPriority.Render);
            // The first series starts selected, which gives it the highlighted width and bold axis
            // in ApplyStyle.
            if (_views.Count > 0) Select(_views[0]);
        }

        // ───────────────────────────────────────────────────────
        //  系列视图构建
        // ───────────────────────────────────────────────────────
        private SeriesView CreateView(TagSeries s, int i, bool initial)
        {
            ScottPlot.Plot plt = Plt;
            // OrigDecimals below records this forced value, not whatever the series held before.
            s.Decimals = DefaultDecimals; // 固定两位小数

            // Hex is the theme-adapted colour used for drawing, while BaseHex keeps the palette
            // pick.
            var bhex = Palette.Pick(s, _paletteUsed);
            // Series 0 reuses the plot's built-in right axis, which SyncPlotMembership never
            // detaches. The other initial series add a new right axis, and later ones get a
            // detached RightAxis. AxisName numbers R1, R2, … follow creation order.
            var v = new SeriesView
            {
                Data = s,
                BaseHex = bhex,
                Hex = PlotTheme.Adapt(bhex),
                Visible = initial,
                OrigDecimals = s.Decimals,
                InPlot = initial,
                Axis = i == 0 ? plt.Axes.Right : (initial ? plt.Axes.AddRightAxis() : new ScottPlot.AxisPanels.RightAxis()),
                RightSide = true,
                AxisName = "R" + (++_rightCount),
            };
            v.Axis.Label.Text = "";
            v.Axis.Label.FontName = "Microsoft YaHei";
            v.Axis.TickGenerator = MakeYTicks();

            // 个性化量程（Lrv/Urv）优先，否则用数据极值外扩 5%
            if (!double.IsNaN(s.Lrv) && !double.IsNaN(s.Urv) && s.Urv > s.Lrv)
            {
                // A configured Lrv/Urv range is used only when both values are numbers and Urv is
                // above Lrv.
                v.NormLo = s.Lrv; v.NormHi = s.Urv;
            }
            else
            {
                // For example, data from 10 to 30 gives a pad of 1, so the range is 9..31. Flat
                // data at 200 gives a pad of 2, and flat data at 50 gives max(0.5, 0.5) = 0.5, so
                // the range is 49.5..50.5.
                double pad = (s.DataMax - s.DataMin) * 0.05;
                if (!(pad > 0)) pad = Math.Max(Math.Abs(s.DataMax) * 0.01, 0.5);
                v.NormLo = s.DataMin - pad;
                v.NormHi = s.DataMax + pad;
            }

            // The tag line starts hidden at y = 0 and is kept out of autoscaling like the cursors.
            v.TagLine = plt.Add.HorizontalLine(0, 1, P(v.Hex), ScottPlot.LinePattern.Dotted);
            v.TagLine.EnableAutoscale = false;
            v.TagLine.LabelText = "";
            v.TagLine.IsVisible = false;
            // Removed again right away, and SyncPlotMembership adds it back when the series is
            // included.
            if (!initial) plt.Remove(v.TagLine); // 未入图的系列先不占绘图区

            // Index i and Included mirror the view's position and membership for the left-hand
            // panel item.
            v.Item = new SeriesItem
            {
                Tag = s.Tag,
                SubText = v.AxisName + " · " + SubText(s),
                UnitText = string.IsNullOrEmpty(s.Unit) ? "—" : s.Unit,
                DescText = s.Description ?? "",
                RangeText = FmtRange(v.NormLo, v.NormHi, s.Decimals),
                Tip = s.Tag + (string.IsNullOrEmpty(s.Description) ? "" : "\n" + s.Description) +
                      "\n" + v.AxisName + (string.IsNullOrEmpty(s.Unit) ? "" : " · " + s.Unit),
                Index = i,
                ColorBrush = Palette.ToBrush(v.Hex),
                IsVisible = v.Visible,
                Included = initial,
            };
            // _views and _items are appended together, so the same index refers to the same series
            // in both lists.
            _views.Add(v);
            _items.Add(v.Item);
            return v;
        }

        /// <summary>
        /// Y 轴刻度：高密度 + 明确标签格式。
        /// 这里按量级给小数位（不追求固定两位，太大的数少量小数更易读）。
        /// </summary>
        private static ScottPlot.ITickGenerator MakeYTicks() =>
            new ScottPlot.TickGenerators.NumericAutomatic
            {
                TargetTickCount = 6,
                MinorTickGenerator = new ScottPlot.TickGenerators.EvenlySpacedMinorTickGenerator(2),
                LabelFormatter = v =>
                {
                    // 浮点残差（绝对值 < 1e-9）一律显示 0
                    double a = Math.Abs(v);
                    // For example, 1234.5 shows as "1,234.5", 12.34567 as "12.346" and 0.00123 as
                    // "0.00123". CurrentCulture decides the separators, and each axis gets its own
                    // generator instance.
                    if (a < 1e-9) return "0";
                    // 按量级选小数位：大数带千分位
                    string f = a >= 1000 ? "#,##0.##" :
                               a >= 100 ? "0.##" :
                               a >= 1 ? "0.###" :
                               a >= 0.01 ? "0.####" : "0.######";
                    return v.ToString(f, CultureInfo.CurrentCulture);
                }
            };

        /// <summary>数据步长（中位数），同时定时间显示格式。</summary>
        private void ComputeDataStep()
        {
            var diffs = new List<double>();
            foreach (var v in _views)
            {
                double[] x = v.Data.X;
                // At most 2000 intervals per series are sampled. For an empty array lim is -1, so
                // the loop is skipped.
                int lim = Math.Min(x.Length - 1, 2000);
                for (int i = 1; i <= lim; i++)
                {
                    double d = x[i] - x[i - 1];
                    // Zero or negative gaps (repeated or out-of-order X) are ignored so that they
                    // cannot pull the median down.
                    if (d > 0) diffs.Add(d);
                }
            }
            if (diffs.Count > 0)
            {
                diffs.Sort();
                // Takes the upper median: sorted gaps [1, 1, 2, 60] give index 2, so the step is
                // 2. With no gaps, _dataStep keeps its earlier value.
                _dataStep = diffs[diffs.Count / 2];
            }

            // X is in days, so multiplying by 86400 gives seconds; a step below one second adds
            // milliseconds.
            bool fine = _res.HasTime && _dataStep * 86400.0 < 1.0; // 步长 < 1 秒 → 带毫秒
            _timeFmt = fine ? "HH:mm:ss.fff" : "HH:mm:ss";
            EventItem.TimeFormat = "MM-dd " + _timeFmt; // 事件列表紧凑格式
            // 短格式：步长到小时级就必须带日期，否则跨天的时刻无法区分
            _shortFmt = !_res.HasTime ? _timeFmt
                      : _dataStep >= 0.99 ? "yyyy-MM-dd"
                      : _dataStep >= 1.0 / 24 - 1e-9 ? "yyyy-MM-dd HH:mm" : _timeFmt;
            // With daily data the event list switches to a date-and-minute format instead of the
            // month-day one set above.
            if (_dataStep >= 0.99) EventItem.TimeFormat = "yyyy-MM-dd HH:mm";
        }

        /// <summary>完整时间格式（带日期）。</summary>
        private string FullFmt => _shortFmt.StartsWith("yyyy") ? _shortFmt : "yyyy-MM-dd " + _timeFmt;

        /// <summary>游标值胶囊。</summary>
        private static Border MakeBadge(Brush bg, Brush fg) => new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Child = new TextBlock { FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold, Foreground = fg },
        };

        // ───────────────────────────────────────────────────────
        //  系列显示：归一化 + 独立坐标
        // ───────────────────────────────────────────────────────
        private ScottPlot.IYAxis AxisOf(SeriesView v)
        {
            // In normalized mode every series shares _normAxis; otherwise the axis comes from
            // OwnAxis.
            if (!_normalized) return OwnAxis(v);
            return _normAxis;
        }

        /// <summary>数据值 → 绘图坐标（归一化：值映到 0–100；对数：取 log10）</summary>
        private double ToPlotY(SeriesView v, double y)
        {
            // For example, with NormLo 0 and NormHi 200, a value of 50 maps to 25.
            if (_normalized)
                return (y - v.NormLo) / (v.NormHi - v.NormLo) * 100.0;
            if (v.Log)
            {
                // 非正值没有对数，不画
                if (!(y > 0)) return double.NaN;
                // For example, 1000 maps to 3. The NaN returned for non-positive values becomes a
                // gap when RebuildParts splits the curve into segments.
                return Math.Log10(y);
            }
            return y;
        }

        /// <summary>
        /// Inverse of ToPlotY: normalized 25 with a 0..200 range gives 50, and log 3 gives 1000.
        /// </summary>
        private double FromPlotY(SeriesView v, double py)
        {
            if (_normalized)
                return v.NormLo + py / 100.0 * (v.NormHi - v.NormLo);
            if (v.Log)
                return Math.Pow(10, py);
            return py;
        }

        private void FitAxis(SeriesView v, double x0, double x1)
        {
            // 同单位组共轴时由组统一定范围
            if (FitUnitGroup(v, x0, x1)) return;
            // 对数轴：设定量程优先，否则按窗内正值的对数范围留白
            if (v.Log)
            {
                // Precedence is: unit group, then the manual log range, then the data's positive
                // log range, then the manual linear range, then the data range with padding.
                if (v.ManualRange && v.NormLo > 0 && v.NormHi > v.NormLo)
                {
                    v.Axis.Min = Math.Log10(v.NormLo);
                    v.Axis.Max = Math.Log10(v.NormHi);
                    return;
                }
                if (MinMaxPositive(v.Data, x0, x1, out double plo, out double phi))
                {
                    double mlo = Math.Log10(plo), mhi = Math.Log10(phi);
                    // The log padding is 8% of the decade span, with at least 0.05 decade: values
                    // from 1 to 1000 give 0..3 padded to -0.24..3.24. If the window holds no
                    // positive values, the axis limits stay as they are.
                    double mpad = Math.Max((mhi - mlo) * 0.08, 0.05);
                    v.Axis.Min = mlo - mpad;
                    v.Axis.Max = mhi + mpad;
                }
                return;
            }
            // 设定量程且不在对比模式：钉死在设定值上
            if (v.ManualRange && v.NormHi > v.NormLo && _cmpMode == 0)
            {
                v.Axis.Min = v.NormLo;
                v.Axis.Max = v.NormHi;
                return;
            }
            // 聚合视图：按聚合带的包络放宽范围，尖峰不出轴
            if (MinMax(v.Data, x0, x1, out double lo, out double hi))
            {
                // When the aggregated band is drawn, the range is widened to cover it.
                if (Aggregated && _lineStyle > 0 && v.AggLo != null)
                    WidenByBand(v, x0, x1, ref lo, ref hi);
                SetAxisPadded(v.Axis, lo, hi);
            }
        }

        /// <summary>窗内正值的极值（对数轴用；零与负值没有对数）；空窗返回 false。</summary>
        private static bool MinMaxPositive(TagSeries d, double x0, double x1,
                                           out double lo, out double hi)
        {
            lo = double.PositiveInfinity; hi = double.NegativeInfinity;
            var x = d.X; var y = d.Y;
            // One point before the window and the first point at or past its right edge are
            // included, so a line running off-screen still counts. For an empty array i1 is -1,
            // the loop is skipped and lo > hi makes the result false.
            int i0 = Math.Max(0, LowerBound(x, x0) - 1);
            int i1 = Math.Min(x.Length - 1, LowerBound(x, x1));
            for (int i = i0; i <= i1; i++)
            {
                double yv = y[i];
                if (yv > 0) { if (yv < lo) lo = yv; if (yv > hi) hi = yv; }
            }
            return lo <= hi;
        }

        /// <summary>
        /// 当前可见的轴。归一化模式下只有 0–100 这一根 Y 轴；否则为入图系列
        /// 各自的轴（共轴的系列去重）。
        /// </summary>
        private List<ScottPlot.IYAxis> VisibleAxes()
        {
            if (_normalized)
                return new List<ScottPlot.IYAxis> { _normAxis };
            // Distinct keeps one entry per axis when several series share an axis.
            return _views.Where(v => v.AxisOn).Select(OwnAxis).Distinct().ToList();
        }

        private IEnumerable<ScottPlot.IYAxis> AllAxes()
        {
            // Covers every view, whether in the plot or not, plus the normalized axis, so that
            // Capture can snapshot all limits.
            foreach (var v in _views) yield return v.Axis;
            yield return _normAxis;
        }

        /// <summary>网格跟随第一个入图系列的轴（归一化时跟随 0–100 轴）。</summary>
        private void UpdateGridAxis()
        {
            // 单位轴重绑放在这里，累积的变更只重绑一次
            if (_unitAxis && _unitDirty)
            {
                // ApplyVisibility marks the unit axes dirty on every call, so a batch of changes
                // leads to a single rebind here.
                _unitDirty = false;
                RebindUnitAxes();
            }
            // 网格画在第一个入图系列的坐标系上（归一化时为 0–100 轴）
            var last = _views.FirstOrDefault(v => v.AxisOn);
            // Falls back to the built-in right axis when no series is in the plot.
            Plt.Grid.YAxis = _normalized ? _normAxis :
                             last != null ? OwnAxis(last) : Plt.Axes.Right;
        }

        /// <summary>按当前显示设置（归一化 + 对数 + 聚合）重建一条曲线的绘图组件</summary>
        private void RebuildParts(SeriesView v)
        {
            // Old plottables are removed first so that repeated rebuilds do not stack duplicate
            // curves.
            foreach (var p in v.Parts) Plt.Remove(p);
            v.Parts.Clear();
            if (!v.AxisOn) { ApplyVisibility(v); return; } // 不入图 → 哪条 Y 轴都不占

            EnsureProcessed(v);

            // 聚合视图由 AddAggParts 画出；否则按原始数据逐段画线
            if (AddAggParts(v)) { ApplyStyle(v); ApplyVisibility(v); return; }

            double[] x = v.Data.X;
            double[] y = v.Data.Y;
            if (_normalized || v.Log)
            {
                // Works on a copy, so the series' own Y data is never changed by normalizing or
                // taking logs.
                double[] yp = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                    yp[i] = double.IsNaN(y[i]) ? double.NaN : ToPlotY(v, y[i]);
                y = yp;
            }

            // 按 NaN 断开成片段：
            //   - 空洞处不画一条穿过去的直线（位号断档期间本就没有这条曲线）
            //   - 每个片段都是一个图元，段数过多就合成一段，只保留有效点
            // MaxSegments：真实断档很少；超过这个量级只可能是源数据本身每点都断

            var segs = new List<int[]>();
            int segStart = -1;
            // For example, y = [1, NaN, 2, 3] gives the segments [0, 0] and [2, 3]. A segment that
            // is still open at the last index is closed there.
            for (int i = 0; i < y.Length; i++)
            {
                bool valid = !double.IsNaN(y[i]);
                if (valid && segStart < 0) segStart = i;
                if (!valid || i == y.Length - 1)
                {
                    if (segStart >= 0) { segs.Add(new[] { segStart, valid ? i : i - 1 }); segStart = -1; }
                }
            }
            // Above MaxSegments, all valid points are joined into one part, so the gaps are
            // bridged by straight lines rather than drawn as breaks.
            if (segs.Count > MaxSegments)
            {
                var ex = new List<double>(x.Length);
                var ey = new List<double>(x.Length);
                for (int i = 0; i < y.Length; i++)
                    if (!double.IsNaN(y[i])) { ex.Add(x[i]); ey.Add(y[i]); }
                AddPart(v, ex.ToArray(), ey.ToArray());
            }
            else
            {
                foreach (var sg in segs)
                {
                    int len = sg[1] - sg[0] + 1;
                    var xs = new double[len]; var ys = new double[len];
                    // Each part gets its own copied slice of the X and Y arrays.
                    Array.Copy(x, sg[0], xs, 0, len);
                    Array.Copy(y, sg[0], ys, 0, len);
                    AddPart(v, xs, ys);
                }
            }
            ApplyStyle(v);
            ApplyVisibility(v);
        }

        /// <summary>
        /// 添加一段曲线：填充模式用 Scatter + FillY，否则用 SignalXY。
        /// </summary>
        private void AddPart(SeriesView v, double[] xs, double[] ys)
        {
            // An empty input (for example, an all-NaN series that was collapsed into one part)
            // adds nothing.
            if (xs.Length == 0) return;
            if (v.Fill)
            {
                // The fill baseline for this scatter is reset before every render by
                // UpdateFillBaselines.
                var sc = Plt.Add.Scatter(xs, ys, P(v.Hex));
                sc.MarkerSize = 0;
                sc.FillY = true;
                sc.Axes.YAxis = AxisOf(v);
                v.Parts.Add(sc);
            }
            else
            {
                var sig = Plt.Add.SignalXY(xs, ys, P(v.Hex));
                // The part binds to AxisOf, so in normalized mode it sits on the shared 0–100
                // axis.
                sig.Axes.YAxis = AxisOf(v);
                v.Parts.Add(sig);
            }
        }
        /// <summary>
        /// A Dash value of 0 or any unknown value draws a solid line.
        /// </summary>
        private static ScottPlot.LinePattern DashPattern(int d) => d switch
        {
            3 => ScottPlot.LinePattern.DenselyDashed,
            2 => ScottPlot.LinePattern.Dotted,
            1 => ScottPlot.LinePattern.Dashed,
            _ => ScottPlot.LinePattern.Solid,
        };

        /// <summary>按选中态/悬停态淡化（选中高亮 · 其他淡化）</summary>
        private void ApplyStyle(SeriesView v)
        {
            var color = P(v.Hex);
            bool sel = v == _selected;
            // While another curve is hovered, this one fades to 18% alpha; the selected curve is
            // drawn 1.2 wider.
            if (_hoverCurve != null && v != _hoverCurve) color = color.WithAlpha(0.18);

            float w = sel ? v.Width + 1.2f : v.Width;
            foreach (var p in v.Parts)
            {
                var pat = DashPattern(v.Dash);
                switch (p)
                {
                    case ScottPlot.Plottables.SignalXY sig:
                        sig.Color = color; sig.LineWidth = w; sig.LinePattern = pat;
                        break;
                    case ScottPlot.Plottables.Scatter sc:
                        sc.Color = color; sc.LineWidth = w; sc.LinePattern = pat;
                        sc.MarkerSize = 0; sc.FillYColor = color.WithAlpha(FillAlpha);
                        break;
                    case ScottPlot.Plottables.FillY fy:
                        // Band fills use a lower alpha (0.05) when faded and 0.16 otherwise.
                        fy.FillColor = color.WithAlpha(_hoverCurve != null && v != _hoverCurve ? 0.05 : 0.16);
                        break;
                    case ScottPlot.Plottables.CandlestickPlot cp:
                        StyleCandles(cp, color);
                        cp.RisingLineStyle.Width = cp.FallingLineStyle.Width = sel ? 2 : 1;
                        break;
                }
            }

            v.TagLine.LineColor = color.WithAlpha(0.55);
            // The axis is re-read each time because normalized mode moves the tag line onto
            // _normAxis.
            v.TagLine.Axes.YAxis = AxisOf(v); // 坐标系/归一化变了要跟着换轴

            // 多系列同轴时共用轴刻度用中性色
            Plt.Axes.Color(v.Axis, v.GroupN > 1 ? P(PlotTheme.NormAxis) : P(v.Hex));
            // The selected series' axis gets bold tick labels, a font 1.5 larger and a 2.5-wide
            // frame.
            v.Axis.TickLabelStyle.Bold = sel;
            v.Axis.TickLabelStyle.FontSize = (float)(_fontSize + (sel ? 1.5 : 0));
            v.Axis.FrameLineStyle.Width = sel ? 2.5f : 1f;
        }

        /// <summary>可见性变化后刷新各部件与所在轴的显示。</summary>
        private void ApplyVisibility(SeriesView v)
        {
            // _leaders is reset to null here before Leader(v) is consulted below.
            foreach (var p in v.Parts) p.IsVisible = v.Shown;
            _leaders = null;
            _unitDirty = true; // 单位轴重绑改到 UpdateGridAxis 里做

            // 同轴多系列只由领头者显示坐标轴
            v.Axis.IsVisible = v.AxisOn && !_normalized && Leader(v) == v;
            if (!v.Shown) v.TagLine.IsVisible = false;
            // Kept last, because inclusion depends on the AxisOn state that the lines above have
            // just reflected.
            SyncPlotMembership(v);
        }

        /// <summary>
        /// 同步「这条曲线是否入绘图区」。入图的系列各占一根右侧坐标轴，按系列
        /// 顺序排列：重新入图时先把它后面已入图的轴拆下，接上它的轴后再按顺序补回。
        /// 移出时曲线图元、位号线与坐标轴一起拆下。
        /// </summary>
        private void SyncPlotMembership(SeriesView v)
        {
            // For example, with B and D in the plot, including C detaches D's axis, adds C's axis
            // and re-adds D's, so the axes keep series order.
            bool want = v.AxisOn;
            if (want == v.InPlot) return;
            bool isBase = v.Axis == Plt.Axes.Right;
            if (want)
            {
                if (!isBase)
                {
                    int i = _views.IndexOf(v);
                    var after = new List<SeriesView>();
                    for (int k = i + 1; k < _views.Count; k++)
                        if (_views[k].InPlot && _views[k].Axis != Plt.Axes.Right) after.Add(_views[k]);
                    foreach (var o in after) Plt.Axes.Remove(o.Axis);
                    Plt.Axes.AddRightAxis(v.Axis);
                    foreach (var o in after) Plt.Axes.AddRightAxis(o.Axis);
                }
                Plt.Add.Plottable(v.TagLine);
                // InPlot is set before RebuildParts because RebuildParts calls back into this
                // method, which then returns early instead of re-adding.
                v.InPlot = true;
                RebuildParts(v); // 入图后重建曲线图元
                QueueRestack(); // 新增的轴/图元要落到游标线之下并刷新布局（批量变更只排一次版）
            }
            else
            {
                foreach (var p in v.Parts) Plt.Remove(p);
                v.Parts.Clear();
                Plt.Remove(v.TagLine);
                // The built-in right axis is never removed; only its visibility changes.
                if (!isBase) Plt.Axes.Remove(v.Axis);
                v.InPlot = false;
            }
        }

        /// <summary>
        /// 每次渲染前刷新填充图的基线，把所有填充系列的基线对准各自坐标轴的下界。
        /// </summary>
        private void UpdateFillBaselines()
        {
            foreach (var view in _views)
            {
                if (!view.Fill) continue;
                var ax = AxisOf(view);
                // 基线取坐标轴下界：填充从曲线铺到轴底，对任何量程都合理
                double baseLine = Math.Min(ax.Min, ax.Max);
                foreach (ScottPlot.IPlottable p in view.Parts)
                    if (p is ScottPlot.Plottables.Scatter s) s.FillYValue = baseLine;
            }
        }

        // ───────────────────────────────────────────────────────
        //  图层顺序 — 游标覆盖层
        // ───────────────────────────────────────────────────────
        /// <summary>把一个图元提到绘图顺序最后（最上层）：ScottPlot 按加入顺序渲染。</summary>
        private void BringToFront(ScottPlot.IPlottable p)
        {
            // Removing and re-adding moves the plottable to the end of the render order.
            Plt.Remove(p);
            Plt.Add.Plottable(p);
        }

        /// <summary>同一轮消息内反复请求重排只排一次版。</summary>
        private void QueueRestack()
        {
            // The flag merges several requests made before the dispatcher runs into one restack
            // and one refresh.
            if (_restackQueued) return;
            _restackQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _restackQueued = false;
                RestackOverlays();
                PlotCtl.Refresh();
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>把位号线 / 事件线 / 游标线提到最上层。</summary>
        private void RestackOverlays()
        {
            foreach (var v in _views)
                if (v.InPlot) BringToFront(v.TagLine);
            foreach (var l in _eventLines) BringToFront(l);
            // The cursors are raised last, with the second cursor on top of the first, so they
            // stay above both the tag lines and the event lines.
            BringToFront(_c1);
            BringToFront(_c2);
        }

        /// <summary>位号短名 + 单位。</summary>
        private static string AxisLabel(TagSeries s)
        {
            // Tags longer than 16 characters are cut to 16 characters followed by an ellipsis.
            string t = s.Tag.Length > 16 ? s.Tag.Substring(0, 16) + "…" : s.Tag;
            return string.IsNullOrEmpty(s.Unit) ? t : t + "  " + s.Unit;
        }

        /// <summary>左侧固定面板第二行：描述 · 单位 · 质量提示。</summary>
        private static string SubText(TagSeries s)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(s.Description)) parts.Add(s.Description);
            parts.Add(string.IsNullOrEmpty(s.Unit) ? L("nounit") : s.Unit);
            // The bad-sample count is formatted with N0, for example 12,345.
            if (s.BadCount > 0) parts.Add(L("badcount", s.BadCount.ToString("N0")));
            return string.Join(" · ", parts);
        }

        // ───────────────────────────────────────────────────────
        //  色板
        // ───────────────────────────────────────────────────────
        private void BuildPalette()
        {
            var style = (System.Windows.Style)FindResource("SwatchStyle");
            foreach (string hex in Palette.Swatches)
            {
                // Each button's Tag carries its hex string.
                var b = new System.Windows.Controls.Button
                {
                    Style = style,
                    Background = Palette.ToBrush(hex),
                    // 选中态改成色板外圈描边（见 HighlightSwatch）；边框设透明
                    BorderBrush = System.Windows.Media.Brushes.Transparent,
                    Tag = hex,
                    ToolTip = hex,
                };
                b.Click += Swatch_Click;
                PalettePanel.Children.Add(b);
            }
            HighlightSwatch();
        }

        // ───────────────────────────────────────────────────────
        //  事件 tab
        // ───────────────────────────────────────────────────────
        /// <summary>事件分类下拉（下标与 <see cref="EventItem.Categories"/> 同序）。</summary>
        private void BuildEventCategories()
        {
            // The list is cleared first so it can be rebuilt, keeping item indices aligned with
            // EventItem.Categories.
            EventCategory.Items.Clear();
            foreach (string key in EventItem.Categories)
                EventCategory.Items.Add(EventItem.CategoryLabel(key));
            EventCategory.SelectedIndex = 0;
        }

        // ═══════════════════════════════════════════════════════
        //  视图 / 平移 / 缩放
        // ═══════════════════════════════════════════════════════
        private double ViewMin => Plt.Axes.Bottom.Min;
        private double ViewMax => Plt.Axes.Bottom.Max;

        private void ResetView()
        {
            // Resetting empties the undo history and turns auto-Y back on before showing the full
            // data range.
            _history.Clear();
            UpdateBackButton();
            _autoY = true;
            AutoYToggle.IsChecked = true;
            SetX(_xMin, _xMax);
            PlaceCursors();
            UpdateReadouts();
            PlotCtl.Refresh();
        }

        /// <summary>设定 X 视图范围（并保持在数据范围内，自动调整 Y）。</summary>
        private void SetX(double x0, double x1)
        {
            LiveViewChanged();
            // A reversed request is swapped back into order.
            if (x1 < x0) (x0, x1) = (x1, x0);
            double total = _xMax - _xMin;
            // The minimum span is 1/8640000 day, which is 0.01 s on time axes, or 2 units
            // otherwise; a narrower request is widened around its centre.
            double min = _res.HasTime ? 1.0 / 8640000 : 2; // 时间轴：最小窗口 0.01 秒
            double span = x1 - x0;
            if (span < min) { double c = (x0 + x1) / 2; x0 = c - min / 2; x1 = c + min / 2; span = min; }
            // A span that is too wide shows the full range. Otherwise the window is shifted inside
            // the data while keeping its width: with data 0..100, a request for -10..20 becomes
            // 0..30.
            if (span >= total) { x0 = _xMin; x1 = _xMax; }
            else
            {
                if (x0 < _xMin) { x1 += _xMin - x0; x0 = _xMin; }
                if (x1 > _xMax) { x0 -= x1 - _xMax; x1 = _xMax; }
            }
            Plt.Axes.Bottom.Min = x0;
            Plt.Axes.Bottom.Max = x1;
            if (_autoY) AutoScaleY();
            UpdateReadouts();
            UpdateRangeBoxes();
            UpdateStatusRight();
            RefreshAltView();
            if (_allEvents.Count > 0 && !_inEventRebuild)
            {
                // 事件线随视图范围重建（防重入）
                _inEventRebuild = true;
                RebuildEventLines();
                _inEventRebuild = false;
            }
            // 事件列表「跟随显示区间」时区间一变就重筛（带防抖）
            if (_allEvents.Count > 0 && EvRange != null && EvRange.SelectedIndex == 1)
                QueueEventFilter();
            PlotCtl.Refresh();
        }

        private void PlaceCursors()
        {
            double a = ViewMin, b = ViewMax;
            // With a 0..100 view, the cursors go to 38 and 66 before Snap is applied.
            _c1.X = Snap(a + (b - a) * 0.38);
            _c2.X = Snap(a + (b - a) * 0.66);
        }

        /// <summary>视图改变时自动调整 Y 轴（量纲差异大，各自适配：按值域分组共轴）。</summary>
        private void AutoScaleY()
        {
            double x0 = ViewMin, x1 = ViewMax;
            // In normalized mode the fixed limits always apply, whatever data is in view.
            if (_normalized) { _normAxis.Min = -5; _normAxis.Max = 105; return; }
            foreach (var v in _views)
                if (v.AxisOn && Leader(v) == v) // 同轴只由领头者定范围
                    FitAxis(v, x0, x1);
        }

        /// <summary>给值域加 8% 上下留白（值域平直时按量级留白）。</summary>
        private static void SetAxisPadded(ScottPlot.IYAxis axis, double lo, double hi)
        {
            double pad = (hi - lo) * 0.08;
            // For example, lo 10 and hi 60 give a pad of 4, so the axis is 6..64. A flat range at
            // 200 gets a pad of 20, and a flat range at 0 gets a pad of 0.5.
            if (hi - lo < Math.Max(Math.Abs(hi), Math.Abs(lo)) * 1e-6 + 1e-9)
                pad = Math.Max(Math.Abs(hi) * 0.1, 0.5);
            axis.Min = lo - pad;
            axis.Max = hi + pad;
        }

        // ───────────────────────────────────────────────────────
        //  返回（撤销最近一次平移 / 缩放）
        // ───────────────────────────────────────────────────────
        private void PushHistory(ViewState state = null)
        {
            // Called without an argument, it snapshots the current view.
            _history.Push(state ?? Capture());
            UpdateBackButton();
        }

        private ViewState Capture()
        {
            var s = new ViewState { X0 = ViewMin, X1 = ViewMax, AutoY = _autoY };
            // Axes of series that are not in the plot are saved too, so restoring them later
            // brings back their old limits.
            foreach (var a in AllAxes()) s.Y[a] = new[] { a.Min, a.Max };
            return s;
        }

        private void GoBack()
        {
            if (_history.Count == 0) return;
            var s = _history.Pop();
            _autoY = s.AutoY;
            AutoYToggle.IsChecked = _autoY;
            // The Y limits are restored before SetX. If the restored state has auto-Y on, SetX
            // refits the Y axes and replaces these values.
            foreach (var kv in s.Y) { kv.Key.Min = kv.Value[0]; kv.Key.Max = kv.Value[1]; }
            SetX(s.X0, s.X1);
            UpdateBackButton();
        }

        private void UpdateBackButton()
        {
            BackButton.IsEnabled = _history.Count > 0;
            // The button text shows how many undo steps are left.
            BackButtonText.Text = _history.Count > 0
                ? L("back") + " " + _history.Count
                : L("back");
        }
    }
}
