/*
 * Computes and draws two analyses of the displayed series, a pairwise correlation grid and a lag
 * scan, and handles the chart annotations. BuildCorr fills CorrGrid with one coloured cell per
 * pair of series. BuildLag shifts one series against another, plots Pearson r for each shift, and
 * stores the strongest shift in _lagBestDx. AnaShadow_Click can then draw a dashed, time-shifted
 * copy on the main plot through ApplyLagShadow. Annotations live in _anns and are loaded from and
 * saved to the workbook. Saving does nothing until the first load has set _annLoaded. AnnDown,
 * AnnMove and LayoutOverlay share the selection and drag fields while annotations are drawn and
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using ExcelDna.Integration;
using ScottPlot.Plottables;
using Rectangle = System.Windows.Shapes.Rectangle;
using FenvoNo.Detection;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        private void BuildCorr()
        {
            // Rows, columns and children are all cleared, so each rebuild starts from an empty
            // grid rather than adding to the previous one.
            CorrGrid.Children.Clear();
            CorrGrid.RowDefinitions.Clear();
            CorrGrid.ColumnDefinitions.Clear();
            CorrSummary.Text = "";
            // Only shown series count, capped at CorrMaxTags; the summary mentions the cap when
            // more series are shown.
            var vs = _views.Where(v => v.Shown).Take(CorrMaxTags).ToList();
            // A matrix needs at least two series, so fewer shows the empty-state message instead.
            if (vs.Count < 2) { ShowAnaEmpty(L("ana.empty.corr")); return; }
            AnaRange(out var s0, out var e1);
            // 每个量程最多取 2 万行来算
            var rows = GetRows(vs, s0, e1, CorrMaxRows, out var tms, out var decim);
            var n = vs.Count;
            // mat holds r for each pair and cnt the number of points each r was computed from;
            // both are filled symmetrically.
            var mat = new double[n, n];
            var cnt = new int[n, n];
            var top = new List<Tuple<int, int, double>>();  // 最相关的几对
            for (int i = 0; i < n; i++)
            {
                mat[i, i] = 1;
                for (int j = i + 1; j < n; j++)
                {
                    // Each unordered pair is computed once at lag 0, then mirrored, so n series
                    // cost n(n-1)/2 Pearson calls.
                    mat[j, i] = mat[i, j] = Pearson(rows[i], rows[j], 0, out var c);
                    cnt[j, i] = cnt[i, j] = c;
                    // Pairs with undefined r still get a cell, but they are kept out of the
                    // strongest-pairs list.
                    if (double.IsNaN(mat[i, j])) continue;
                    top.Add(Tuple.Create(i, j, mat[i, j]));
                }
            }
            // Column 0 and row 0 are auto-sized for the name and header labels; the 46×26 cells
            // follow at index k+1.
            CorrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            CorrGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int k = 0; k < n; k++)
            {
                CorrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                CorrGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
            }
            for (int i = 0; i < n; i++)
            {
                var v = vs[i];
                var col = Palette.ToBrush(v.Hex);
                var h = new TextBlock { Text = v.Item.No, Foreground = col, FontWeight = FontWeights.Bold,
                                        FontFamily = new FontFamily("Consolas"), HorizontalAlignment = HorizontalAlignment.Center,
                                        Margin = new Thickness(0, 0, 0, 4), ToolTip = v.Item.Tip };
                Grid.SetRow(h, 0); Grid.SetColumn(h, i + 1);
                CorrGrid.Children.Add(h);
                var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                                            Margin = new Thickness(0, 0, 8, 0), ToolTip = v.Item.Tip };
                name.Children.Add(new Rectangle { Width = 8, Height = 8, Fill = col, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                name.Children.Add(new TextBlock { Text = v.Item.No, Foreground = col, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Width = 24 });
                name.Children.Add(new TextBlock { Text = v.Data.Tag, Foreground = UiTheme.B("Ui.Text"), MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetRow(name, i + 1); Grid.SetColumn(name, 0);
                CorrGrid.Children.Add(name);
                for (int j = 0; j < n; j++)
                {
                    var r = mat[i, j];
                    bool diag = i == j;
                    var bg = new Border
                    {
                        Margin = new Thickness(1), CornerRadius = new CornerRadius(2),
                        Background = diag ? UiTheme.B("Ui.Panel2") : CorrBrush(r),
                        Child = new TextBlock
                        {
                            Text = diag ? "1" : (double.IsNaN(r) ? "—" : r.ToString("0.00", CultureInfo.InvariantCulture)),
                            Foreground = !diag && Math.Abs(r) > 0.6 ? Brushes.White : UiTheme.B("Ui.Text2"),
                            FontFamily = new FontFamily("Consolas"), FontSize = 11,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    if (!diag)
                    {
                        // The loop variables are copied because a lambda captures a for-loop
                        // variable itself, so the click handler would otherwise see the final
                        // values of i and j.
                        int a = i, b = j;
                        bg.Cursor = Cursors.Hand;
                        bg.ToolTip = L("ana.cell.tip", vs[a].Data.Tag, vs[b].Data.Tag, R2(r), cnt[i, j].ToString("N0"));
                        bg.MouseLeftButtonUp += (s, e) => OpenScatter(vs[a], vs[b]);
                    }
                    Grid.SetRow(bg, i + 1); Grid.SetColumn(bg, j + 1);
                    CorrGrid.Children.Add(bg);
                }
            }
            // The five pairs with the largest |r| are listed, so a strong negative correlation
            // ranks the same as an equally strong positive one.
            var strong = top.OrderByDescending(p => Math.Abs(p.Item3)).Take(5)
                            .Select(p => vs[p.Item1].Item.No + "↔" + vs[p.Item2].Item.No + " " + R2(p.Item3));
            int shown = _views.Count(v => v.Shown);
            // The sample count comes from tms, the rows actually used, and the thinning note
            // appears only when GetRows reported a decimation factor above 1.
            CorrSummary.Text = L("ana.corr.head", n, tms.Length.ToString("N0"), decim > 1 ? L("ana.thinned", decim) : "")
                             + (shown > n ? "  " + L("ana.corr.cap", CorrMaxTags) : "")
                             + (top.Count > 0 ? "\n" + L("ana.corr.top", string.Join("   ", strong)) : "");
        }

        static Brush CorrBrush(double r)
        {
            // Undefined r gets the plain panel colour, which matches the "—" text in the cell.
            if (double.IsNaN(r)) return UiTheme.B("Ui.Panel");
            // Positive r uses a fixed red, and negative r a fixed blue.
            var c = (Color)ColorConverter.ConvertFromString(r >= 0 ? "#FF6B8B" : "#4C8DFF");
            // Opacity grows with |r|: alpha = 255·(0.1+0.8|r|), so r = 0.5 gives 127, r = 0 gives
            // 25, and |r| = 1 gives 229.
            c.A = (byte)(255 * (0.1 + 0.8 * Math.Abs(r)));
            var b = new SolidColorBrush(c);
            // Freezing makes the brush read-only, so it can be shared without WPF tracking changes
            // to it.
            b.Freeze();
            return b;
        }

        private void BuildLag()
        {
            var pl = AnaPlot.Plot;
            pl.Clear();
            // All lag results are reset first, so a failed run leaves the shadow button disabled
            // and no stale best lag behind.
            _anaC1Marks.Clear();
            _anaPx = null;
            _lagBestDx = double.NaN;
            AnaShadow.IsEnabled = false;
            AnaInfo.Visibility = Visibility.Visible;
            var vx = PickOf(AnaX);
            var vy = PickOf(AnaY);
            _lagX = vx; _lagY = vy;
            // A lag needs two different series; picking the same one for both axes counts as no
            // selection.
            if (vx == null || vy == null || vx == vy)
            {
                ShowAnaEmpty(L("ana.empty.xy")); AnaPlot.Refresh(); return;
            }
            AnaRange(out var t0, out var t1);
            // A limit of 0 requests every row in the range; thinning here is done by Decimate
            // below.
            var rows = GetRows(new[] { vx, vy }, t0, t1, 0, out var t, out _);
            // Fewer than 20 aligned samples is treated as too little to scan.
            if (t.Length < 20)
            {
                ShowAnaEmpty(L("ana.empty.few")); AnaPlot.Refresh(); return;
            }
            // 采样间隔：均匀取至多 5000 个相邻时间差，排序后取中位数
            var d = new double[Math.Min(t.Length - 1, 5000)];
            // The stride keeps j+1 inside t. When d.Length = 5000 < t.Length-1,
            // (d.Length-1)*tdiff stays below t.Length-1. When every difference fits, the stride is
            // 1 and all of them are used.
            var tdiff = Math.Max(1, (t.Length - 1) / d.Length);
            for (int k = 0; k < d.Length; k++) { int j = k * tdiff; d[k] = t[j + 1] - t[j]; }
            Array.Sort(d);
            // The median spacing is the middle sorted entry, for example d[2500] of 5000, so a few
            // large gaps do not inflate dt.
            var dt = d[d.Length / 2];
            // The negated test also rejects a NaN dt, not only zero or negative spacing.
            if (!(dt > 0)) { ShowAnaEmpty(L("ana.empty.few")); AnaPlot.Refresh(); return; }
            // The default span of 30/1440 is 30 minutes, given that times are in days, as the
            // 86400 factor below assumes.
            var maxSpan = (AnaLagMax.SelectedItem as ComboBoxItem)?.Tag is double h ? h : 30.0 / 1440.0;
            // 先把两列压到约 2 万点、扫描档数不超过约 400 档，粗扫一遍；
            // 找到最优滞后后再在其附近用更细的步长精化
            var maxLagK = Math.Max(1, Math.Min((int)Math.Round(maxSpan / dt), t.Length / 3));
            // pre is the coarse decimation factor. It is large enough to bring the rows near
            // LagMaxRows and to keep the 2·maxLagK+1 lag steps near LagMaxSteps. The stricter of
            // the two wins.
            var pre = Math.Max(1, (int)Math.Ceiling(t.Length / (double)LagMaxRows));
            pre = Math.Max(pre, (int)Math.Ceiling(2.0 * maxLagK / LagMaxSteps));
            var x0 = Decimate(rows[0], pre);
            var y0 = Decimate(rows[1], pre);
            // In decimated units the range shrinks by pre; lags are stored back in original
            // samples, for example lag 3 with pre 4 is 12.
            var maxLag = maxLagK / pre;
            var lags = new List<double>();
            var rs = new List<double>();
            int bestSamples = 0;
            double best = double.NaN;
            for (int lag = -maxLag; lag <= maxLag; lag++)
            {
                var r = Pearson(x0, y0, lag, out var nOv);
                if (nOv < 10) r = double.NaN;   // 重叠点太少时相关系数是噪声
                lags.Add(lag * pre);
                rs.Add(r);
                if (double.IsNaN(r)) continue;
                // The best lag is the one with the largest |r|, so an inverse relation can win
                // over a weaker positive one.
                if (double.IsNaN(best) || Math.Abs(r) > Math.Abs(best)) { best = r; bestSamples = lag * pre; }
            }
            // 在最优滞后附近按约 20 万点的精度再扫一遍
            if (pre > 1 && !double.IsNaN(best))
            {
                var fine = Math.Max(1, (int)Math.Ceiling(t.Length / (double)LagFineRows));
                var fx = Decimate(rows[0], fine);
                var fy = Decimate(rows[1], fine);
                // The fine window spans one coarse step either side, in fine units. With
                // bestSamples 40, pre 8 and fine 2, lags 16 to 24 are scanned, which is samples 32
                // to 48.
                var f0 = (bestSamples - pre) / fine;
                var f1 = (bestSamples + pre) / fine;
                for (int fl = f0; fl <= f1; fl++)
                {
                    var s = fl * fine;
                    // Fine lags are kept within the same limit the coarse scan used.
                    if (Math.Abs(s) > maxLagK) continue;
                    var r = Pearson(fx, fy, fl, out var nOv);
                    // 同上：至少 10 个样点对齐才采信
                    if (nOv < 10 || double.IsNaN(r) || Math.Abs(r) <= Math.Abs(best)) continue;
                    best = r; bestSamples = s;
                }
            }
            // The zero-lag r uses the undecimated rows, so the reported n0 is the full overlap
            // count.
            var r0 = Pearson(rows[0], rows[1], 0, out var n0);
            double factor; string unit;
            // Without a time column the axis shows plain row offsets, so the factor is 1.
            if (!_res.HasTime) { factor = 1; unit = L("ana.unit.rows"); }
            else
            {
                // The display unit follows the scanned span in seconds. For example, 30 lags of
                // one minute is 1800 s, which falls in the minutes band with factor 1440.
                var span = maxLagK * dt * 86400;
                if (span <= 120) { factor = 86400; unit = L("ana.unit.s"); }
                else if (span <= 3 * 3600) { factor = 1440; unit = L("ana.unit.min"); }
                else { factor = 24; unit = L("ana.unit.h"); }
            }
            var xs = lags.Select(k => k * dt * factor).ToArray();
            var ys = rs.ToArray();
            pl.Add.HorizontalLine(0, 1, P("#5A6474"), ScottPlot.LinePattern.Dotted);
            pl.Add.VerticalLine(0, 1, P("#5A6474"), ScottPlot.LinePattern.Dotted);
            int s0 = -1;
            // The loop runs one past the end so a final run of valid points is flushed. NaN values
            // split the curve into separate scatters, so gaps are not bridged by lines.
            for (int i = 0; i <= ys.Length; i++)
            {
                bool ok = i < ys.Length && !double.IsNaN(ys[i]);
                if (ok && s0 < 0) s0 = i;
                if (!ok && s0 >= 0)
                {
                    int n = i - s0;
                    var xs2 = new double[n]; var ys2 = new double[n];
                    Array.Copy(xs, s0, xs2, 0, n);
                    Array.Copy(ys, s0, ys2, 0, n);
                    var sc = pl.Add.Scatter(xs2, ys2, P(vy.Hex));
                    // Markers appear only on short segments of 80 points or fewer.
                    sc.LineWidth = 2; sc.MarkerSize = n <= 80 ? 4 : 0;
                    s0 = -1;
                }
            }
            pl.Axes.Bottom.Label.Text = L("ana.lag.axis", unit);
            pl.Axes.Left.Label.Text = L("ana.lag.yaxis");
            pl.Axes.Bottom.Label.FontName = pl.Axes.Left.Label.FontName = "Microsoft YaHei";
            var lines = new List<string> { vy.Item.No + " " + vy.Data.Tag + "  vs  " + vx.Item.No + " " + vx.Data.Tag };
            if (double.IsNaN(best)) lines.Add(L("ana.empty.nodata"));
            else
            {
                // The dashed yellow line marks the best lag, scaled into the same unit as the x
                // axis.
                pl.Add.VerticalLine((bestSamples * dt) * factor, 1.5f, P("#F4CF4E"), ScottPlot.LinePattern.Dashed);
                var span = FormatSpan(Math.Abs(bestSamples) * dt);
                if (bestSamples == 0) lines.Add(L("ana.lag.zero", R2(best)));
                else lines.Add(L(bestSamples > 0 ? "ana.lag.after" : "ana.lag.before", vy.Data.Tag, vx.Data.Tag, span, R2(best)));
                lines.Add(L("ana.lag.r0", R2(r0)) + "   n = " + n0.ToString("N0") + (pre > 1 ? "   " + L("ana.lag.step", FormatSpan(pre * dt)) : ""));
                if (Math.Abs(best) < 0.3) lines.Add(L("ana.lag.weak"));
                // The best lag is stored in days, the unit the main plot's X uses, for the shadow
                // copy.
                _lagBestDx = bestSamples * dt;
                AnaShadow.IsEnabled = bestSamples != 0;
            }
            AnaInfoText.Text = string.Join("\n", lines);
            pl.Axes.AutoScale();
            // The y range is fixed just past ±1 so all plots share the full range r can take.
            pl.Axes.SetLimitsY(-1.05, 1.05);
            AnaPlot.Refresh();
        }

        void AnaShadow_Click(object sender, RoutedEventArgs e)
        {
            if (AnaShadow.IsChecked == true)
            {
                // With no usable lag the check is undone, so the button never stays checked
                // without a shadow.
                if (_lagY == null || double.IsNaN(_lagBestDx) || _lagBestDx == 0) { AnaShadow.IsChecked = false; return; }
                ApplyLagShadow(_lagY, _lagBestDx);
                // The view is switched to line mode so the dashed copy is visible next to its
                // source.
                LineViewRadio.IsChecked = true;
                ViewMode_Click(null, null);
                StatusHover.Text = L(_lagBestDx > 0 ? "st.lagshadow" : "st.lagshadow.back", _lagY.Data.Tag, FormatSpan(Math.Abs(_lagBestDx)));
                return;
            }
            RemoveLagShadow();
            PlotCtl.Refresh();
        }

        /// <summary>把序列按滞后 dx 平移后，以虚线复制体画到主图上。</summary>
        void ApplyLagShadow(SeriesView v, double dx)
        {
            // Any earlier copy is removed first, so at most one shadow exists at a time.
            RemoveLagShadow();
            if (v == null || double.IsNaN(dx) || dx == 0) return;
            // 复制体画在主图里，点数压到约两万以内
            var X = v.Data.X; var Y = v.Data.Y;
            // Integer division picks the stride, for example 50000 points gives step 2 and 19999
            // points gives step 1.
            var step = Math.Max(1, X.Length / 20000);
            var xs = new List<double>();
            var ys = new List<double>();
            for (int i = 0; i < X.Length; i += step)
            {
                var py = ToPlotY(v, Y[i]);
                if (double.IsNaN(Y[i]) || double.IsNaN(py)) continue;
                // Subtracting dx moves the series back by the lag, so with a positive lag its
                // features line up in time with the leading series.
                xs.Add(X[i] - dx);
                ys.Add(py);
            }
            if (xs.Count == 0) return;
            var sh = Plt.Add.Scatter(xs.ToArray(), ys.ToArray(), P(v.Hex).WithAlpha(0.9));
            sh.MarkerSize = 0; sh.LineWidth = Math.Max(1.2f, v.Width); sh.LinePattern = ScottPlot.LinePattern.Dashed;
            sh.Axes.YAxis = AxisOf(v);   // 保持与原序列同一条轴的刻度
            // The series and lag are kept so RebuildLagShadow can redraw the copy after the plot
            // is rebuilt.
            _lagShadow = sh;
            _lagShadowV = v;
            _lagShadowDx = dx;
        }
        void RemoveLagShadow()
        {
            if (_lagShadow != null) Plt.Remove(_lagShadow);
            _lagShadow = null;
        }
        /// <summary>若有平移复制体，按原来的序列和滞后重画。</summary>
        void RebuildLagShadow()
        {
            // The copy is redrawn only when one is currently shown.
            if (_lagShadow != null) ApplyLagShadow(_lagShadowV, _lagShadowDx);
        }

        // ----------------------------------------------------------------- 图上标注
        /// <summary>读工作簿里存的批注。</summary>
        void LoadAnnotationsFromWorkbook()
        {
            // The loaded text is applied through the window's Dispatcher, so _anns and the overlay
            // are updated on the UI thread.
            FenvoNo.ExcelIO.AnnotationStore.Load(text => Dispatcher.BeginInvoke(new Action(() =>
            {
                _anns.Clear();
                _anns.AddRange(Parse(text));
                // Saving is allowed only after this flag is set.
                _annLoaded = true;
                LayoutOverlay();
            })));
        }
        void SaveAnnotations()
        {
            if (!_annLoaded) return;   // 还没从工作簿里读出来就保存会把文件里的批注覆盖掉
            FenvoNo.ExcelIO.AnnotationStore.Save(SerializeAnnotations(), null);
        }
        string SerializeAnnotations()
        {
            // No annotations serialise to an empty string, and Parse reads that back as an empty
            // list.
            if (_anns.Count == 0) return "";
            using (var w = new System.IO.StringWriter(CultureInfo.InvariantCulture))
            {
                AnnSer.Serialize(w, _anns);
                return w.ToString();
            }
        }
        static List<Annotation> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<Annotation>();
            try
            {
                using (var r = new System.IO.StringReader(text)) return (List<Annotation>)AnnSer.Deserialize(r);
            }
            catch (Exception ex) { Log.Error("读取标注", ex); return new List<Annotation>(); }
        }
        void LoadAnnotations(string text)
        {
            _anns.Clear();
            _anns.AddRange(Parse(text));
            _annSel = null;
            // The replaced list is written back at once, but only if the workbook load has already
            // finished.
            SaveAnnotations();
        }
        void AnnTool_Click(object sender, RoutedEventArgs e)
        {
            var b = (ToggleButton)sender;
            var code = (string)b.Tag;
            // The button's Tag names the tool; unchecking the button clears the tool.
            _annTool = b.IsChecked == true ? code : null;
            SyncAnnToolButtons();
            if (_annTool != null) StatusHover.Text = L("ann.hint." + _annTool);
            PlotHost.Focus();
        }
        void SyncAnnToolButtons()
        {
            // Only the button whose Tag matches the active tool stays checked, so the tools behave
            // like a radio group.
            foreach (var e in AnnTools.Children) if (e is ToggleButton t) t.IsChecked = (string)t.Tag == _annTool;
            // The pen cursor shows drawing mode; otherwise the cursor follows pan or select mode.
            PlotCtl.Cursor = _annTool != null ? Cursors.Pen : (PanModeRadio.IsChecked == true ? Cursors.Hand : Cursors.Cross);
        }
        void AnnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_annSel == null) { StatusHover.Text = L("ann.nosel"); return; }
            DeleteAnnotation(_annSel);
        }
        void AnnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_anns.Count == 0) return;
            // Clearing asks for confirmation and stops unless OK is chosen.
            if (MessageBox.Show(this, L("ann.clearask", _anns.Count), "FenvoNo",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            _anns.Clear();
            _annSel = null;
            SaveAnnotations();
            LayoutOverlay();
        }
        void DeleteAnnotation(Annotation a)
        {
            _anns.Remove(a);
            // The selection is dropped if it pointed to the deleted annotation.
            if (_annSel == a) _annSel = null;
            SaveAnnotations();
            LayoutOverlay();
        }
        /// <summary>按 Idx 找回批注挂着的量程；对不上时再按标签找，都找不到就退回当前曲线。</summary>
        SeriesView AnchorView(Annotation a)
        {
            // The stored index is used only while the series at that index still has the same tag,
            // compared case-insensitively.
            if (a != null && a.Idx >= 0 && a.Idx < _views.Count && string.Equals(_views[a.Idx].Data.Tag, a.Tag, StringComparison.OrdinalIgnoreCase))
                return _views[a.Idx];
            // 点标注：同标签的量程里，找恰好有一个采样落在该点上的那条
            if (a != null && a.Kind == "point")
                foreach (var v in _views)
                    if (string.Equals(v.Data.Tag, a.Tag, StringComparison.OrdinalIgnoreCase) && v.Data.X.Length > 0)
                    {
                        var i = NearestIndex(v.Data.X, a.X1);
                        // A series matches only if its nearest sample sits at X1 within 1e-9 and
                        // its Y matches Y1 within a relative 1e-9. The found index is then stored
                        // back in Idx.
                        if (Math.Abs(v.Data.X[i] - a.X1) < 1e-9 && Math.Abs(v.Data.Y[i] - a.Y1) <= 1e-9 * Math.Max(1, Math.Abs(a.Y1)))
                        { a.Idx = _views.IndexOf(v); return v; }
                    }
            return AnchorView(a != null ? a.Tag : null);
        }
        /// <summary>
        /// Fallback order: first series with that tag, then the selected series, then the first
        /// shown series, then any series. The result is null only when no series exist.
        /// </summary>
        SeriesView AnchorView(string tag) =>
            _views.FirstOrDefault(v => string.Equals(v.Data.Tag, tag, StringComparison.OrdinalIgnoreCase))
            ?? _selected ?? _views.FirstOrDefault(v => v.Shown) ?? _views.FirstOrDefault();

        /// <summary>开始绘制一个批注或选中已有的批注（进入拖动）。返回 true 表示事件被批注吃掉了。</summary>
        bool AnnDown(MouseButtonEventArgs e)
        {
            // 绘图像素坐标用 GetPlotPixelPosition，覆盖层坐标用 GetPosition
            var px = PlotCtl.GetPlotPixelPosition(e);
            var sp = e.GetPosition(Overlay);
            var dr = Plt.LastRender.DataRect;
            if (_annTool != null && e.ChangedButton == MouseButton.Left)
            {
                // New annotations can start only inside the data area, so clicks on axes are
                // passed on.
                if (!dr.Contains(px)) return false;
                CreateAnnotation(px);
                e.Handled = true;
                return true;
            }
            // A right click while a tool is active cancels the tool rather than drawing.
            if (_annTool != null && e.ChangedButton == MouseButton.Right) { _annTool = null; SyncAnnToolButtons(); e.Handled = true; return true; }
            // 点中批注
            var hit = HitAnnotation(sp);
            if (hit == null)
            {
                // A left click on empty space clears the selection.
                if (_annSel != null && e.ChangedButton == MouseButton.Left) { _annSel = null; LayoutOverlay(); }
                return false;
            }
            var (a, part, p1, p2, _) = hit;
            _annSel = a;
            if (e.ChangedButton == MouseButton.Right) { ShowAnnMenu(a); e.Handled = true; LayoutOverlay(); return true; }
            if (e.ChangedButton != MouseButton.Left) return false;
            // A double click edits the text instead of starting a drag.
            if (e.ClickCount == 2) { EditAnnText(a); e.Handled = true; return true; }
            _annMoving = a; _annMovePart = part;
            // The starting values are saved so each move is computed from the press point, not
            // from the previous move, and errors do not add up.
            _annDownPx = px; _annX1 = a.X1; _annY1 = a.Y1; _annX2 = a.X2; _annY2 = a.Y2; _annDx = a.Dx; _annDy = a.Dy;
            // Capturing the mouse keeps move events coming when the pointer leaves the plot.
            PlotHost.CaptureMouse();
            PlotCtl.Cursor = Cursors.SizeAll;
            LayoutOverlay();
            e.Handled = true;
            return true;
        }

        /// <summary>拖动中：更新画出来的批注或被移动的批注。返回 true 表示事件被批注吃掉了。</summary>
        bool AnnMove(MouseEventArgs e)
        {
            if (_annCreating == null && _annMoving == null) return false;
            var px = PlotCtl.GetPlotPixelPosition(e);
            if (_annCreating != null)
            {
                var a = _annCreating; var v = AnchorView(a);
                // The pixel is converted with the anchor series' own y axis, then FromPlotY turns
                // it into that series' values, which become the second endpoint.
                var c = Plt.GetCoordinates(px, Plt.Axes.Bottom, AxisOf(v));
                a.X2 = c.X; a.Y2 = FromPlotY(v, c.Y);
            }
            else
            {
                var a = _annMoving;
                // Two-character parts p1, p2 and c1–c4 are single handles that move to the
                // pointer.
                if (_annMovePart != null && _annMovePart.Length == 2 && (_annMovePart[0] == 'p' || _annMovePart[0] == 'c'))
                {
                    var v = AnchorView(a);
                    var c = Plt.GetCoordinates(px, Plt.Axes.Bottom, AxisOf(v));
                    var y = FromPlotY(v, c.Y);
                    switch (_annMovePart)
                    {
                        case "p1": a.X1 = c.X; a.Y1 = y; break;
                        case "p2": a.X2 = c.X; a.Y2 = y; break;
                        case "c1": a.X1 = c.X; a.Y1 = y; break;
                        // Corner handles map c1 to (X1,Y1), c2 to (X2,Y1), c3 to (X2,Y2) and c4 to
                        // (X1,Y2).
                        case "c2": a.X2 = c.X; a.Y1 = y; break;
                        case "c3": a.X2 = c.X; a.Y2 = y; break;
                        case "c4": a.X1 = c.X; a.Y2 = y; break;
                    }
                }
                else if (_annMovePart == "box") { var k = Scale; a.Dx = _annDx + (px.X - _annDownPx.X) / k; a.Dy = _annDy + (px.Y - _annDownPx.Y) / k; }
                else
                {
                    var v = AnchorView(a);
                    var ax = AxisOf(v);
                    // Both the press point and the current point are converted with the same axes,
                    // so dX and dP are data and plot-space deltas.
                    var c0 = Plt.GetCoordinates(_annDownPx, Plt.Axes.Bottom, ax);
                    var c1 = Plt.GetCoordinates(px, Plt.Axes.Bottom, ax);
                    var dX = c1.X - c0.X;
                    var dP = c1.Y - c0.Y;
                    a.X1 = _annX1 + dX; a.X2 = _annX2 + dX;
                    // 竖线和点标注只平移横坐标
                    if (a.Kind != "vline" && a.Kind != "point") { a.Y1 = MoveY(v, _annY1, dP); a.Y2 = MoveY(v, _annY2, dP); }
                    // For point annotations only X2 is shifted; X1 and both Y values stay fixed.
                    if (a.Kind == "point") a.X1 = _annX1;   // 点标注的 X1 保持不动
                }
            }
            LayoutOverlay();
            return true;
        }

        /// <summary>把 y 在绘图坐标上平移 dPlot；换算不了时原样返回。</summary>
        double MoveY(SeriesView v, double y, double dPlot)
        {
            var p = ToPlotY(v, y);
            // The shift is applied in plot coordinates; if y cannot be mapped, it is returned
            // unchanged.
            return double.IsNaN(p) ? y : FromPlotY(v, p + dPlot);
        }
    }
}
