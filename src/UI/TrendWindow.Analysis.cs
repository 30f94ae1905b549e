/*
 * Builds the analysis view of the trend window and draws its scatter plot, which compares sensor
 * series against each other. InitAnaPlot fills the option combo boxes once and sets _anaInit.
 * FillAnaPickers refills the X/Y/Z pickers from the series list. While either one runs,
 * _anaFilling is raised so that selection events do not trigger redraws. Option and selection
 * changes go through RebuildAna, which picks a builder by _viewKind. BuildScatter samples aligned
 * values with GetRows over the range from AnaRange and drops NaN pairs. It colors the points, adds
 * a fit and a Pearson r, and keeps flattened point arrays that the click handler uses to move
 * cursor C1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ScottPlot;
using ScottPlot.Plottables;
using FenvoNo.Detection;
using WC = System.Windows.Controls;

namespace FenvoNo.UI
{
    // ───────── Analysis (Correlation matrix / Scatter / Lag) ─────────
    public partial class TrendWindow
    {
        // ── 视图构建 ──

        private void InitAnaPlot()
        {
            Plot plt = AnaPlot.Plot;
            // RenderFinished fires after each render, and the watermark update is queued on the
            // window's dispatcher at Render priority rather than run inside the render callback.
            plt.RenderManager.RenderFinished += (s, rd) =>
                Dispatcher.BeginInvoke(new Action(UpdateAnaWatermarkArea),
                    DispatcherPriority.Render);
            InitAnaPlotColors();
            plt.Font.Set("Microsoft YaHei");

            plt.Axes.Bottom.TickGenerator = MakeYTicks();
            plt.Axes.Left.TickGenerator = MakeYTicks();

            // Raised while the combo boxes are filled, so selection events raised by Items changes
            // and SelectedIndex assignments are ignored by AnaOpt_Changed.
            _anaFilling = true;

            AnaColor.Items.Clear();
            AnaColor.Items.Add(L("ana.color.single"));
            AnaColor.Items.Add(L("ana.color.time"));
            AnaColor.Items.Add(L("ana.color.tag"));
            // Index order matters: 0 single color, 1 color by time, 2 color by a third tag;
            // RebuildAna and BuildScatter test these indices directly.
            AnaColor.SelectedIndex = 0;

            AnaFit.Items.Clear();
            AnaFit.Items.Add(L("ana.fit.none"));
            AnaFit.Items.Add(L("ana.fit.lin"));
            AnaFit.Items.Add(L("ana.fit.quad"));
            // The index doubles as the polynomial order (0 none, 1 linear, 2 quadratic), since
            // BuildScatter passes SelectedIndex straight to AddFit.
            AnaFit.SelectedIndex = 1;

            AnaLagMax.Items.Clear();
            if (_res.HasTime)
            {
                // 预设半窗 1 min–24 h
                foreach (int s in new[] { 60, 300, 900, 1800, 3600, 7200, 28800, 86400 })
                {
                    // Integer division builds the label, e.g. 900 gives "±15 min" and 7200 gives
                    // "±2 h"; Tag stores the half-window in days, e.g. 1800/86400 ≈ 0.0208.
                    string label = s < 3600 ? "±" + (s / 60) + " min" : "±" + (s / 3600) + " h";
                    AnaLagMax.Items.Add(new WC.ComboBoxItem { Content = label, Tag = s / 86400.0 });
                }
                // Index 3 is the 1800 s entry.
                AnaLagMax.SelectedIndex = 3;   // ≈ ±30 min
            }
            else
            {
                // .asc: 用样本数做偏移上限
                foreach (int n in new[] { 30, 70, 200, 1000, 3500 })
                    AnaLagMax.Items.Add(new WC.ComboBoxItem { Content = L("ana.lag.rows", n), Tag = (double)n });
                AnaLagMax.SelectedIndex = 2;    // ±200 行
            }
            _anaFilling = false;

            // Stops are evenly spaced so the first GradHex color sits at 0 and the last at 1,
            // matching the interpolation in Grad so the color bar agrees with the point colors.
            GradientStopCollection gc = new GradientStopCollection();
            for (int i = 0; i < GradHex.Length; i++)
                gc.Add(new GradientStop((System.Windows.Media.Color)ColorConverter.ConvertFromString(GradHex[i]),
                    (double)i / (GradHex.Length - 1)));
            AnaColorRect.Fill = new LinearGradientBrush(gc, 0.0);

            // Until this is set, AnaOpt_Changed and RebuildAna do nothing.
            _anaInit = true;
        }

        private static SeriesView PickOf(ComboBox c)
        {
            // Returns null both when nothing is selected and when the "all Y" entry, whose V is
            // null, is selected.
            return (c.SelectedItem as AnaPick)?.V;
        }
        private static void SelectPick(ComboBox c, SeriesView v)
        {
            foreach (object it in c.Items)
            {
                AnaPick p = it as AnaPick;
                // Matches by reference on V, not on the AnaPick instance; a null v never matches,
                // so the fallback below applies.
                if (p != null && ReferenceEquals(p.V, v) && v != null) { c.SelectedItem = it; return; }
            }
            // Picks the first item only when nothing is selected, leaving any existing selection
            // alone.
            if (c.Items.Count > 0 && c.SelectedIndex < 0) c.SelectedIndex = 0;
        }
        private void FillAnaPickers()
        {
            // Candidate series are those without an Item or whose Item is included; if none
            // qualify, every view is offered.
            List<SeriesView> pool = _views.Where(v => v.Item == null || v.Item.Included).ToList();
            if (pool.Count == 0) pool = _views.ToList();
            bool scat = _viewKind == ViewKind.Scatter;
            // Series requested by OpenScatter take priority over the current selection; they are
            // cleared just below so they apply to a single refill.
            SeriesView curX = _anaWantX ?? PickOf(AnaX);
            SeriesView curY = _anaWantY ?? PickOf(AnaY);
            // Remembers whether the scatter Y picker was on the "all" entry so that choice
            // survives the refill.
            bool multiY = scat && _anaWantY == null && AnaY.SelectedItem is AnaPick && ((AnaPick)AnaY.SelectedItem).V == null;
            SeriesView curZ = PickOf(AnaZ);
            _anaWantX = _anaWantY = null;

            _anaFilling = true;
            AnaX.Items.Clear(); AnaY.Items.Clear(); AnaZ.Items.Clear();
            // The "all Y" entry exists only in scatter view and always sits at index 0, which the
            // multi-Y branch below relies on.
            if (scat) AnaY.Items.Add(new AnaPick { V = null, Text = L("ana.y.all") });
            foreach (SeriesView v in pool)
            {
                // The same AnaPick object goes into all three pickers; SelectPick compares V, so
                // this sharing does not matter for selection.
                AnaPick p = new AnaPick { V = v, Text = v.Item?.No + "  " + v.Data.Tag };
                AnaX.Items.Add(p); AnaY.Items.Add(p); AnaZ.Items.Add(p);
            }
            if (curX == null || !pool.Contains(curX))
                curX = (_selected != null && pool.Contains(_selected) ? _selected : pool.FirstOrDefault(v => v.Shown)) ?? pool.FirstOrDefault();
            // Y must differ from X: with pool [A, B], curX = A and curY = A, Y becomes B.
            if (!(scat && multiY) && (curY == null || !pool.Contains(curY) || ReferenceEquals(curY, curX)))
                curY = pool.FirstOrDefault(v => v.Shown && !ReferenceEquals(v, curX)) ?? pool.FirstOrDefault(v => !ReferenceEquals(v, curX));
            if (curZ == null || !pool.Contains(curZ))
                curZ = pool.FirstOrDefault(v => v.Shown && !ReferenceEquals(v, curX) && !ReferenceEquals(v, curY)) ?? pool.FirstOrDefault();
            SelectPick(AnaX, curX);
            if (scat && multiY) AnaY.SelectedIndex = 0; else SelectPick(AnaY, curY);
            SelectPick(AnaZ, curZ);
            _anaFilling = false;
        }
        private void AnaOpt_Changed(object sender, RoutedEventArgs e)
        {
            // Skipped before initialisation, while pickers are being filled, or when no analysis
            // view is active.
            if (!_anaInit || _anaFilling || !IsAnaView) return;
            RebuildAna();
        }
        private void AnaSel_Changed(object sender, SelectionChangedEventArgs e) { AnaOpt_Changed(sender, e); }
        private void AnaSwap_Click(object sender, RoutedEventArgs e)
        {
            SeriesView a = PickOf(AnaX), b = PickOf(AnaY);
            if (a == null || b == null) return;
            // Suppresses the two selection-change events so only the single explicit RebuildAna
            // below runs.
            _anaFilling = true;
            SelectPick(AnaX, b); SelectPick(AnaY, a);
            _anaFilling = false;
            RebuildAna();
        }

        /// <summary>带选定的 X/Y 测点进散点视图。</summary>
        private void OpenScatter(SeriesView x, SeriesView y)
        {
            // These requests are consumed by the next FillAnaPickers call.
            _anaWantX = x; _anaWantY = y;
            ScatterViewRadio.IsChecked = true;
            ViewMode_Click(null, null);
        }

        /// <summary>分析取样范围："Use cursors" 勾上且两光标有效时用光标跨度，否则当前视口。</summary>
        private void AnaRange(out double t0, out double t1)
        {
            // The viewport is the default; the cursor span is used only when the box is checked,
            // both cursors exist and their X differs, with the order normalised by Min/Max.
            t0 = ViewMin; t1 = ViewMax;
            if (AnaRangeC.IsChecked == true && _c1 != null && _c2 != null && _c1.X != _c2.X)
            {
                t0 = Math.Min(_c1.X, _c2.X);
                t1 = Math.Max(_c1.X, _c2.X);
            }
        }

        // 多测点按第一个 series 的时间网格对齐:tt 为时间戳,rows[i] 为第 i 个 series 的值列
        // stride 是抽稀步长;rows[i][k] 是第 i 个 series 在 tt[k] 时刻的值
        private double[][] GetRows(IList<SeriesView> vs, double t0, double t1, int maxRows,
            out double[] tt, out int stride)
        {
            // The first series supplies the time grid; the window is widened by XTol on both sides
            // before the indices are looked up.
            double[] refX = vs[0].Data.X;
            int i0 = LowerBound(refX, t0 - XTol), i1 = LowerBound(refX, t1 + XTol);
            int cnt = Math.Max(0, i1 - i0);
            // Thinning example: 25 000 samples with maxRows 10 000 give stride 3 and n = 8334;
            // maxRows ≤ 0 disables thinning.
            stride = maxRows > 0 ? Math.Max(1, (int)Math.Ceiling(cnt / (double)maxRows)) : 1;
            int n = cnt == 0 ? 0 : (cnt + stride - 1) / stride;
            tt = new double[n];
            // Every stride-th reference timestamp from i0 on; the last index used is i0 +
            // (n−1)·stride, which stays below i1.
            for (int k = 0, idx = i0; k < n; k++, idx += stride) tt[k] = refX[idx];
            double[][] rows = new double[vs.Count][];
            for (int i = 0; i < vs.Count; i++)
            {
                TagSeries d = vs[i].Data;
                // A series is read by index when it shares the reference array, or has the same
                // length and equal first and last timestamps; otherwise ValueAt is called at each
                // reference time.
                bool direct = ReferenceEquals(d.X, refX) || (d.X.Length == refX.Length &&
                              refX.Length > 0 && d.X[0] == refX[0] && d.X[refX.Length - 1] == refX[refX.Length - 1]);
                double[] r = new double[n];
                for (int k = 0, idx = i0; k < n; k++, idx += stride)
                    r[k] = direct ? d.Y[idx] : ValueAt(d, refX[idx]);
                rows[i] = r;
            }
            return rows;
        }

        /// <summary>两两 Pearson：lag>0 表示 B 比 A 滞后 lag 步（A[i] 对 B[i+lag]）。</summary>
        private static double Pearson(double[] a, double[] b, int lag, out int n)
        {
            // Single pass accumulating sums, sums of squares and cross products over usable pairs.
            double sa = 0, sb = 0, va = 0, vb = 0, cab = 0; n = 0;
            // Keeps both indices in range: lengths 10 and lag 3 give i = 0..6, pairing a[0..6]
            // with b[3..9]; lag −2 gives i = 2..9 with b[i−2].
            int lo = Math.Max(0, -lag), hi = Math.Min(a.Length, b.Length - lag);
            for (int i = lo; i < hi; i++)
            {
                double x = a[i], y = b[i + lag];
                // Pairs with a NaN on either side are skipped, and n counts only pairs used.
                if (double.IsNaN(x) || double.IsNaN(y)) continue;
                n++; sa += x; sb += y; va += x * x; vb += y * y; cab += x * y;
            }
            if (n < 3) return double.NaN;
            // Shortcut formulas give n times the covariance and variances; the factor n cancels in
            // the ratio.
            double cov = cab - sa * sb / n, da = va - sa * sa / n, db = vb - sb * sb / n;
            // Fewer than three pairs or a constant side yields NaN, shown as a dash by R2.
            if (da <= 0 || db <= 0) return double.NaN;
            // Clamped because rounding can push the ratio slightly past ±1.
            return Math.Max(-1.0, Math.Min(1.0, cov / Math.Sqrt(da * db)));
        }
        private static double[] Decimate(double[] a, int stride)
        {
            // Returns the same array when no thinning is needed; length 10 with stride 3 gives
            // a[0], a[3], a[6], a[9].
            if (stride <= 1) return a;
            double[] r = new double[(a.Length + stride - 1) / stride];
            for (int i = 0, k = 0; i < r.Length; i++, k += stride) r[i] = a[k];
            return r;
        }

        /// <summary>
        /// R2 prints three decimals or a dash for NaN; it is used for both r and R².
        /// </summary>
        private static string R2(double v) { return double.IsNaN(v) ? "—" : v.ToString("0.000", CultureInfo.InvariantCulture); }
        private static string G(double v) { return v.ToString("G4", CultureInfo.InvariantCulture); }
        private static ScottPlot.Color Grad(double f)
        {
            if (double.IsNaN(f)) return ScottPlot.Color.FromHex("#5A6474");
            // NaN gets a fixed grey; otherwise f is clamped to [0,1] and scaled to a segment, e.g.
            // with five entries f = 0.6 gives 2.4, so 40 % of the way from color 2 to color 3.
            f = Math.Max(0, Math.Min(1, f)) * (GradHex.Length - 1);
            // The index is capped so f = 1 lands on the last segment with t = 1, yielding exactly
            // the last color.
            int i = Math.Min(GradHex.Length - 2, (int)Math.Floor(f)); double t = f - i;
            System.Windows.Media.Color a = (System.Windows.Media.Color)ColorConverter.ConvertFromString(GradHex[i]), b = (System.Windows.Media.Color)ColorConverter.ConvertFromString(GradHex[i + 1]);
            return new ScottPlot.Color((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
                                       (byte)(a.B + (b.B - a.B) * t), 255);
        }

        // ── 散点视图 ──

        private string TagLabel(SeriesView v) { return v.Item.No + "  " + v.Data.Tag + (string.IsNullOrEmpty(v.Data.Unit) ? "" : " (" + v.Data.Unit + ")"); }

        /// <summary>显示空提示文字并隐藏结果信息。</summary>
        private void ShowAnaEmpty(string msg)
        {
            AnaEmpty.Text = msg;
            AnaEmpty.Visibility = Visibility.Visible;
            AnaInfo.Visibility = Visibility.Collapsed;
        }

        /// <summary>按当前视图类型重建分析图；出错时显示错误信息。</summary>
        private void RebuildAna()
        {
            // Cleared first so a pending rebuild request is dropped even when this call returns
            // early.
            _anaPending = false;
            if (!IsAnaView || !_anaInit) return;
            // The Z picker is shown only in color-by-tag mode.
            AnaZ.Visibility = AnaColor.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            AnaEmpty.Visibility = Visibility.Collapsed;
            AnaColorBar.Visibility = Visibility.Collapsed;
            try
            {
                if (_viewKind == ViewKind.Scatter) BuildScatter();
                else if (_viewKind == ViewKind.Lag) BuildLag();
                else BuildCorr();
            }
            catch (Exception ex) { ShowAnaEmpty(ex.Message); }
        }

        private void BuildScatter()
        {
            Plot plt = AnaPlot.Plot;
            // plt.Clear removes the old C1 markers too, so the list is emptied to match; the point
            // arrays are nulled so clicks are ignored until the rebuild completes.
            plt.Clear(); _anaC1Marks.Clear();
            _anaPx = _anaPy = _anaPt = null;
            AnaInfo.Visibility = Visibility.Visible;

            SeriesView xv = PickOf(AnaX);
            List<SeriesView> ys = new List<SeriesView>();
            AnaPick yp = AnaY.SelectedItem as AnaPick;
            if (yp != null)
            {
                if (yp.V == null)
                {
                    // "All Y series" 拿除 X 外所有已显示测点,最多 12 条
                    ys.AddRange(_views.Where(v => v.Shown && !ReferenceEquals(v, xv)).Take(12));
                }
                else if (!ReferenceEquals(yp.V, xv)) ys.Add(yp.V);
            }
            // UpdateAnaC1 reads these to place cursor markers.
            _anaX = xv; _anaYs = ys;
            if (xv == null || ys.Count == 0) { ShowAnaEmpty(L("ana.empty.xy")); AnaPlot.Refresh(); return; }

            double t0, t1; AnaRange(out t0, out t1);
            // Color modes apply only to a single Y; with several, each keeps its own series color.
            int colorMode = ys.Count == 1 ? AnaColor.SelectedIndex : 0;
            SeriesView zv = colorMode == 2 ? PickOf(AnaZ) : null;
            // Color by tag falls back to single color when no Z series is picked.
            if (colorMode == 2 && zv == null) colorMode = 0;

            // Row layout follows this list: rows[0] is X, rows[1+s] is Y number s, and the last
            // row is Z when present.
            List<SeriesView> all = new List<SeriesView> { xv };
            all.AddRange(ys);
            if (zv != null) all.Add(zv);
            double[] tt; int stride;
            double[][] rows = GetRows(all, t0, t1, AnaMaxPoints, out tt, out stride);
            double[] xs = rows[0];
            double[] zs = zv != null ? rows[rows.Length - 1] : null;

            List<string> infoLines = new List<string>();
            List<double> allx = new List<double>(), ally = new List<double>(), allt = new List<double>();
            int fitOrder = AnaFit.SelectedIndex;
            bool line = AnaLine.IsChecked == true;

            for (int s = 0; s < ys.Count; s++)
            {
                double[] row = rows[1 + s];
                // 成对剔NaN
                List<double> px = new List<double>(), py = new List<double>(), pt = new List<double>(), pz = new List<double>();
                for (int i = 0; i < xs.Length; i++)
                    if (!double.IsNaN(xs[i]) && !double.IsNaN(row[i])) { px.Add(xs[i]); py.Add(row[i]); pt.Add(tt[i]); pz.Add(zs != null ? zs[i] : 0); }
                if (px.Count == 0) continue;
                double[] pxa = px.ToArray(), pya = py.ToArray();

                ScottPlot.Color baseC = P(ys[s].Hex);
                if (line)
                {
                    // The connecting line is muted grey for a single Y, or the series color
                    // otherwise, at 45 % alpha; it is added before the points so the points draw
                    // on top.
                    Scatter sl = plt.Add.Scatter(pxa, pya, (ys.Count == 1 ? P("#93A0B2") : baseC).WithAlpha(0.45));
                    sl.MarkerSize = 0; sl.LineWidth = 1.0f;
                }

                if (colorMode == 0) { AddPoints(plt, pxa, pya, baseC); }
                else
                {
                    List<double> cvals = colorMode == 1 ? pt : pz;
                    // If every color value is NaN, lo stays above hi and the color bar below is
                    // not shown.
                    double lo = double.MaxValue, hi = double.MinValue;
                    foreach (double v in cvals) { if (!double.IsNaN(v)) { if (v < lo) lo = v; if (v > hi) hi = v; } }
                    List<double>[] bx = new List<double>[17], by = new List<double>[17];
                    for (int k = 0; k <= 16; k++) { bx[k] = new List<double>(); by[k] = new List<double>(); }
                    for (int i = 0; i < cvals.Count; i++)
                    {
                        double v = cvals[i];
                        // Sixteen equal-width buckets: lo = 0, hi = 100, v = 40 gives 6.4, so
                        // bucket 6, colored Grad(6.5/16); v = hi would give 16 and is capped to
                        // 15; a constant range puts everything in 15, and NaN goes to 16.
                        int b = double.IsNaN(v) ? 16 : (hi > lo ? Math.Min(15, (int)((v - lo) / (hi - lo) * 16)) : 15);
                        bx[b].Add(pxa[i]); by[b].Add(pya[i]);
                    }
                    // NaN points are drawn first so the colored buckets paint over them.
                    if (bx[16].Count > 0) AddPoints(plt, bx[16].ToArray(), by[16].ToArray(), Grad(double.NaN));
                    for (int k = 0; k < 16; k++)
                        if (bx[k].Count > 0) AddPoints(plt, bx[k].ToArray(), by[k].ToArray(), Grad((k + 0.5) / 16.0));
                    if (lo <= hi)
                    {
                        AnaColorBar.Visibility = Visibility.Visible;
                        // Time mode labels the bar ends with FormatX; tag mode uses the Z series
                        // number, its decimals and its unit.
                        if (colorMode == 1)
                        {
                            AnaColorLo.Text = FormatX(lo);
                            AnaColorHi.Text = FormatX(hi);
                        }
                        else
                        {
                            string u = string.IsNullOrEmpty(zv.Data.Unit) ? "" : " " + zv.Data.Unit;
                            AnaColorLo.Text = zv.Item.No + "  " + Fmt(lo, zv.Data.Decimals);
                            AnaColorHi.Text = Fmt(hi, zv.Data.Decimals) + u;
                        }
                    }
                }

                string prefix = ys.Count == 1 ? "" : ys[s].Item.No + "  ";
                // A fit needs at least three points; its line is near-white for a single Y, or the
                // series color otherwise; fitTxt stays null when the fit is skipped or degenerate.
                string fitTxt = (fitOrder > 0 && pxa.Length >= 3)
                    ? AddFit(plt, pxa, pya, fitOrder, ys.Count == 1 ? P("#FFFFFF").WithAlpha(0.85) : baseC) : null;
                // Correlation of the plotted pairs at zero lag.
                double r = Pearson(pxa, pya, 0, out _);
                infoLines.Add(prefix + (fitTxt != null ? fitTxt + "   " : "") + "r = " + R2(r) + "   n = " + px.Count.ToString("N0"));
                // allt holds the timestamps, so _anaPt[i] is the time of point (_anaPx[i],
                // _anaPy[i]). The click handler depends on this alignment.
                allx.AddRange(pxa); ally.AddRange(pya); allt.AddRange(pt);
            }
            // Reached when no Y series had a single valid pair.
            if (allx.Count == 0) { ShowAnaEmpty(L("ana.empty.nodata")); AnaPlot.Refresh(); return; }
            _anaPx = allx.ToArray(); _anaPy = ally.ToArray(); _anaPt = allt.ToArray();

            plt.Axes.Bottom.Label.Text = TagLabel(xv);
            plt.Axes.Left.Label.Text = ys.Count == 1 ? TagLabel(ys[0]) : L("ana.y.multi");
            plt.Axes.Bottom.Label.FontName = plt.Axes.Left.Label.FontName = "Microsoft YaHei";
            plt.Axes.AutoScale();
            // The header line shows the total point count, plus a thinning note when the stride
            // exceeds 1.
            infoLines.Insert(0, L("ana.scatter.head", allx.Count.ToString("N0"), stride > 1 ? L("ana.thinned", stride) : ""));
            AnaInfoText.Text = string.Join("\n", infoLines);
            // C1 markers are re-added because plt.Clear removed them.
            UpdateAnaC1();
            AnaPlot.Refresh();
        }

        private static void AddPoints(Plot plt, double[] xs, double[] ys, ScottPlot.Color c)
        {
            Scatter s = plt.Add.Scatter(xs, ys, c);
            s.LineWidth = 0f; s.MarkerSize = 4f; s.MarkerShape = MarkerShape.FilledCircle;
        }

        /// <summary>最小二乘拟合并把曲线画出来;返回拟合式与 R²。</summary>
        private static string AddFit(Plot plt, double[] xs, double[] ys, int order, ScottPlot.Color c)
        {
            int n = xs.Length;
            // x0 and x1 set the fit curve's span; when all x are equal, or the comparison fails on
            // NaN, no fit is made.
            double mx = xs.Average(), my = ys.Average();
            double x0 = xs.Min(), x1 = xs.Max();
            if (!(x1 > x0)) return null;

            Func<double, double> f;
            string eq;
            if (order == 1)
            {   // 线性回归
                double sxx = 0, sxy = 0;
                for (int i = 0; i < n; i++) { double dx = xs[i] - mx; sxx += dx * dx; sxy += dx * (ys[i] - my); }
                // Least-squares slope from centred sums, b = Sxy/Sxx, with the intercept making
                // the line pass through the means.
                double b = sxy / sxx, a = my - b * mx;
                f = x => a + b * x;
                eq = "y = " + G(b) + "·x " + (a >= 0 ? "+ " : "− ") + G(Math.Abs(a));
            }
            else
            {   // 二次回归: 以 x 均值中心化后解 3×3 正规方程
                // Centring on mx keeps the powers of x small, which helps conditioning; s1 is
                // close to zero.
                double s1 = 0, s2 = 0, s3 = 0, s4 = 0, t0 = 0, t1 = 0, t2 = 0;
                for (int i = 0; i < n; i++)
                {
                    double dx = xs[i] - mx, dx2 = dx * dx;
                    double ysn = ys[i];
                    s1 += dx; s2 += dx2; s3 += dx2 * dx; s4 += dx2 * dx2;
                    t0 += ysn; t1 += dx * ysn; t2 += dx2 * ysn;
                }
                // Normal equations for y ≈ a2·dx² + b2·dx + c2, with unknowns ordered a2, b2, c2
                // to match B.
                double[,] A = { { s4, s3, s2 }, { s3, s2, s1 }, { s2, s1, n } };
                double[] B = { t2, t1, t0 };
                double[] abc = Solve3(A, B);
                if (abc == null) return null;
                double a2 = abc[0], b2 = abc[1], c2 = abc[2];
                // 转回原坐标
                double a = a2, b = b2 - 2 * a2 * mx, cc = a2 * mx * mx - b2 * mx + c2;
                f = x => a * x * x + b * x + cc;
                eq = "y = " + G(a) + "·x² " + (b >= 0 ? "+ " : "− ") + G(Math.Abs(b)) +
                     "·x " + (cc >= 0 ? "+ " : "− ") + G(Math.Abs(cc));
            }
            // R² = 1 − SSres/SStot over the input points; it is NaN when all y are equal.
            double ss = 0, tss = 0;
            for (int i = 0; i < n; i++)
            {
                double ri = ys[i] - f(xs[i]); ss += ri * ri;
                double vi = ys[i] - my;      tss += vi * vi;
            }
            double r2 = tss > 0 ? 1.0 - ss / tss : double.NaN;

            // 曲线取 120 个点
            double[] cxs = new double[120], cys = new double[120];
            // Dividing by 119 makes the 120 points run from x0 to x1 inclusive.
            for (int i = 0; i < 120; i++) { cxs[i] = x0 + (x1 - x0) * i / 119.0; cys[i] = f(cxs[i]); }
            Scatter line = plt.Add.Scatter(cxs, cys, c);
            line.MarkerSize = 0f; line.LineWidth = 2f;
            return eq + "   R² = " + R2(r2);
        }

        private static double[] Solve3(double[,] a, double[] b)
        {
            // Works on copies so the caller's matrix and vector are left unchanged.
            double[,] m = (double[,])a.Clone();
            double[] v = (double[])b.Clone();
            for (int k = 0; k < 3; k++)
            {
                // Partial pivoting takes the row with the largest absolute value in column k; a
                // pivot near zero means a singular system, reported as null.
                int p = k; for (int i = k + 1; i < 3; i++) if (Math.Abs(m[i, k]) > Math.Abs(m[p, k])) p = i;
                if (Math.Abs(m[p, k]) < 1e-300) return null;
                if (p != k)
                {
                    for (int j = 0; j < 3; j++) { double t = m[k, j]; m[k, j] = m[p, j]; m[p, j] = t; }
                    double t2 = v[k]; v[k] = v[p]; v[p] = t2;
                }
                // Eliminates column k below the pivot, applying the same row operation to v.
                for (int i = k + 1; i < 3; i++)
                {
                    double f = m[i, k] / m[k, k];
                    for (int j = k; j < 3; j++) m[i, j] -= f * m[k, j];
                    v[i] -= f * v[k];
                }
            }
            double[] x = new double[3];
            // Back substitution on the resulting upper-triangular matrix.
            for (int i = 2; i >= 0; i--)
            {
                double s = v[i];
                for (int j = i + 1; j < 3; j++) s -= m[i, j] * x[j];
                x[i] = s / m[i, i];
            }
            return x;
        }

        /// <summary>按当前 C1 在散点图上标出各 Y 测点的对应点;仅散点视图生效。</summary>
        private void UpdateAnaC1()
        {
            Plot plt = AnaPlot.Plot;
            // Old markers are removed on every call so repeated cursor moves do not pile them up.
            foreach (IPlottable p in _anaC1Marks) plt.Remove(p);
            _anaC1Marks.Clear();
            if (_viewKind != ViewKind.Scatter || _anaX == null || _c1 == null || _anaPx == null) return;
            // Markers use values interpolated at C1's time via ValueAt, not the nearest plotted
            // sample; series with no value there are skipped.
            double xv = ValueAt(_anaX.Data, _c1.X);
            if (double.IsNaN(xv)) return;
            foreach (SeriesView v in _anaYs)
            {
                double yv = ValueAt(v.Data, _c1.X);
                if (double.IsNaN(yv)) continue;
                Scatter p = plt.Add.Scatter(new[] { xv }, new[] { yv }, P(C1Hex));
                p.LineWidth = 0f; p.MarkerSize = 15f; p.MarkerShape = MarkerShape.OpenCircle;
                _anaC1Marks.Add(p);
            }
        }

        private void AnaPlot_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The press position in device-independent units is kept so the release can tell a
            // click from a drag.
            _anaDown = e.GetPosition(AnaPlot);
        }
        private void AnaPlot_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_viewKind != ViewKind.Scatter || _anaPx == null || _anaPx.Length == 0) return;
            System.Windows.Point p = e.GetPosition(AnaPlot);
            // Movement over 4 units counts as a pan, not a click.
            if ((p - _anaDown).Length > 4) return;                 // 拖拽视为平移,不放置标记

            // Pointer positions are scaled by DisplayScale to match the pixel space returned by
            // GetPixel, with 1 used when the scale is unset.
            float ds = AnaPlot.DisplayScale > 0f ? AnaPlot.DisplayScale : 1f;
            double mx = p.X * ds, my = p.Y * ds;
            Plot plt = AnaPlot.Plot;
            // Search radius is 12 scaled pixels, compared squared; a linear scan over all points
            // keeps the nearest one inside it.
            int best = -1; double bd = (12.0 * ds) * (12.0 * ds);
            for (int i = 0; i < _anaPx.Length; i++)
            {
                Pixel c = plt.GetPixel(new Coordinates(_anaPx[i], _anaPy[i]));
                double dx = c.X - mx, dy = c.Y - my, d = dx * dx + dy * dy;
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) return;
            // _anaPt is aligned index for index with _anaPx and _anaPy, so this moves cursor 1 to
            // the clicked point's timestamp.
            PlaceCursor(1, _anaPt[best]);
            StatusHover.Text = "C1 → " + FormatX(_anaPt[best]);
        }
    }
}
