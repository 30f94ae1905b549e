/*
 * Builds chart specifications for a preset and manages the trend window's live data source.
 * MakeChartSpec combines the preset, the current view, cursors C1/C2 and each matched series view
 * into a ChartSpec with one ChartTagSpec per included tag. PickLiveSource reads the current
 * selection asynchronously and runs Analyze to map series views to cells. It then offers the
 * choice between that selection and the last saved source, and calls SetLiveSource, which stores
 * the result in _live and writes it to LiveFile. Read callbacks are marshalled back through
 * Dispatcher.BeginInvoke before any UI is touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        /// <summary>
        /// Slot arrives zero-based and is stored one-based. When rolling, the window is pinned to
        /// the newest data. Otherwise, if both cursors exist, the current view is taken and widened
        /// to include them.
        /// </summary>
        ChartSpec MakeChartSpec(int slot, PresetData p, bool rolling)
        {
            // 初始时间窗：保持预设的时长；发起对比时取趋势窗口添加时的范围。
            double span = Math.Max(p.X1 - p.X0, _res.HasTime ? (1.0 / 1440.0) : 1.0);
            double x0 = p.X0, x1 = p.X1;
            double c1 = _c1?.X ?? double.NaN, c2 = _c2?.X ?? double.NaN;
            // Example: with view 10..20 and cursors at 8 and 15, lo=8 falls below x0. The pad is
            // (20−8)×0.02=0.24, so x0 becomes max(_xMin, 7.76) and x1 stays 20.
            if (!rolling && _c1 != null && _c2 != null)
            {
                x0 = Math.Min(ViewMin, ViewMax);
                x1 = Math.Max(ViewMin, ViewMax);
                double lo = Math.Min(c1, c2), hi = Math.Max(c1, c2);
                if (lo < x0 || hi > x1)
                {
                    double pad = (Math.Max(hi, x1) - Math.Min(lo, x0)) * 0.02;
                    if (lo < x0) x0 = Math.Max(_xMin, lo - pad);
                    if (hi > x1) x1 = Math.Min(_xMax, hi + pad);
                }
                if (x1 > x0) span = x1 - x0;
            }
            // Example: with _xMax=100 and span=5 the window is 95..100; x0 is clamped so it never
            // precedes _xMin.
            if (rolling) { x1 = _xMax; x0 = Math.Max(_xMin, x1 - span); }
            // The time span is shown in hours as span×24. Values under 10 keep one decimal (span
            // 0.3 gives "7.2 h"), larger values are rounded to whole hours, and non-time data is
            // labelled in rows.
            string spanTxt = _res.HasTime
                ? ((span * 24) < 10 ? (span * 24).ToString("0.#") : (span * 24).ToString("0")) +
                  (Strings.English ? " h" : " 小时")
                : span.ToString("0") + (Strings.English ? " rows" : " 行");
            // RowX is null when there is no source sheet, which later forces data snapshots. Log
            // is set only for non-normalized presets with at least one log tag.
            var s = new ChartSpec
            {
                Slot = slot + 1, PresetName = p.Name ?? "", SheetName = p.ChartSheet ?? "",
                Book = _res.Book, SrcSheet = _res.Sheet,
                Row0 = _res.DataStartRow,
                RowX = string.IsNullOrEmpty(_res.Sheet) ? null : _res.RowX,
                TimeCol = _res.TimeColumn >= 0 ? _res.FirstCol + _res.TimeColumn : 0,
                HasTime = _res.HasTime,
                Log = !p.Normalized && p.Tags.Any(t => t.Log),
                X0 = x0, X1 = x1,
                DMin = _xMin, DMax = _xMax,
                WindowNote = Strings.English
                    ? (rolling ? "Initial range: rolled to latest data (keeps the preset span " + spanTxt + ")" : "Initial range: trend window range and C1 / C2 at creation")
                    : (rolling ? "初始时间：滚动到最新数据（保持预设时长 " + spanTxt + "）" : "初始时间：生成时趋势窗口的范围和 C1 / C2"),
                Rolling = rolling, C1 = c1, C2 = c2, FromTrend = !rolling,
                C1Color = PlotTheme.Adapt("#2F80ED"), C2Color = PlotTheme.Adapt("#E8743B"),
                Bg = PlotTheme.Background, PlotBg = PlotTheme.DataBackground,
                AxisText = PlotTheme.AxisText, Grid = PlotTheme.Grid,
                Text = PlotTheme.IsLight ? "#1F2733" : "#DCE3EC",
            };
            // A view is used only if it matched a preset tag that is visible and, when Inc is
            // non-negative, also has Inc equal to 1.
            var byView = MatchPresetTags(p, out _);
            foreach (var v in _views)
            {
                if (!byView.TryGetValue(v, out var t) || !(t.Inc >= 0 ? t.Inc == 1 : t.Visible) || !t.Visible) continue;
                var d = v.Data;
                // 准位色在表里始终取表色（色盲无关）；图里按色盲/反色适配
                var st = new ChartTagSpec
                {
                    No = v.Item.No, Tag = d.Tag ?? "", Desc = d.Description ?? "", Unit = d.Unit ?? "",
                    SrcCol = string.IsNullOrEmpty(_res.Sheet) ? 0 : _res.FirstCol + d.SourceColumn,
                    Color = PlotTheme.Adapt(PlotTheme.IsHex(t.Color) ? t.Color : v.BaseHex),
                    Width = t.Width, Dash = t.Dash, Decimals = t.Decimals,
                    Alarms = v.Lim != null ? (double[])v.Lim.Al.Clone() : new[] { double.NaN, double.NaN, double.NaN, double.NaN },
                };
                // Each of the four alarm slots gets colours only if it holds a value and is
                // neither at the range end nor equal to the upper or lower limit. Otherwise its
                // hex entries stay unset.
                for (int kk = 0; kk < 4 && v.Lim != null; kk++)
                {
                    if (!double.IsNaN(v.Lim.Al[kk]))
                    {
                        int cls = AlarmMatrix.ClassOf(v.Lim.Level, kk);
                        // 顶格准位与该位当前等于上下限的准位：不进表色/图色
                        if (!AtRangeEnd(v, kk) && !AtLimit(v, kk))
                        {
                            // The table colour falls back to grey for class 0 or the Log class.
                            // The plot colour is set for every class except None.
                            st.AlarmTableHex[kk] = cls > 0 && cls != AlarmMatrix.Log ? AlarmMatrix.Hex(cls) : "#6B7788";
                            if (cls != AlarmMatrix.None) st.AlarmHex[kk] = PlotTheme.Adapt(AlarmMatrix.Hex(cls));
                        }
                    }
                }
                // Without a limit range, the data's own Lrv/Urv are used.
                st.Lrl = v.Lim != null && v.Lim.HasRange ? v.Lim.Lrl : d.Lrv;
                st.Url = v.Lim != null && v.Lim.HasRange ? v.Lim.Url : d.Urv;
                st.NormLo = v.NormLo; st.NormHi = v.NormHi;
                // An invalid or NaN normalization band (NormHi not above NormLo) falls back to the
                // observed data min/max.
                if (!(st.NormHi > st.NormLo)) { st.NormLo = d.DataMin; st.NormHi = d.DataMax; }
                // 生成后源在编辑器内被改动时再生表要用生成时的副本
                if (s.RowX == null || d.X.Length != _res.DataRows)
                {
                    st.SnapX = (double[])d.X.Clone();
                    st.SnapY = (double[])d.Y.Clone();
                }
                s.Tags.Add(st);
            }
            return s;
        }

        /// <summary>
        /// The tolerance is a millionth of the range. For Lrl 0 and Url 100 it is 1e-4, so an alarm
        /// at 99.99995 counts as the upper limit. A NaN alarm compares false and returns false.
        /// </summary>
        static bool AtLimit(SeriesView v, int k)
        {
            if (v.Lim == null || !v.Lim.HasRange) return false;
            double x = v.Lim.Al[k], tol = Math.Abs(v.Lim.Url - v.Lim.Lrl) * 1e-6;
            return Math.Abs(x - v.Lim.Url) <= tol || Math.Abs(x - v.Lim.Lrl) <= tol;
        }
        /// <summary>
        /// Holds one line: workbook, sheet and address separated by tabs.
        /// </summary>
        static string LiveFile => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "live_source.txt");

        void LiveSource_Click(object sender, RoutedEventArgs e) { PickLiveSource(null); }

        /// <summary>选/换动态来源。</summary>
        void PickLiveSource(Action afterOk)
        {
            // Live sources require a time axis; without one the user is told and nothing is read.
            if (!_res.HasTime)
            {
                MessageBox.Show(this, L("live.notime"), L("live.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            StatusHover.Text = L("live.readsel");
            ReadSelectionRaw((wb, sh, addr, cells) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    StatusHover.Text = "";
                    string how = "";
                    // Null cells mean the selection could not be read, so there is no current
                    // candidate.
                    var cur = cells != null ? Analyze(wb, sh, addr, cells, out how) : null;
                    string curDesc = cur != null ? L("live.found", cur.ToString(), how, cur.Cells.Count, _views.Count) : L("live.nosel");
                    // At most 20 unmatched tag names are listed to keep the dialog short.
                    if (cur != null && cur.Cells.Count < _views.Count)
                        curDesc += "\n" + L("live.unmatched") + string.Join(", ",
                            _views.Where(v => !cur.Cells.Any(c => c.V == v)).Select(v => v.Data.Tag).Take(20));
                    var last = LoadLastSource();
                    var opts = new List<string>();
                    if (cur != null && cur.Cells.Count > 0) opts.Add(L("live.usesel"));
                    if (last != null) opts.Add(L("live.uselast", last[0] + " ▸ " + last[1] + " ▸ " + last[2]));
                    opts.Add(L("cancel"));
                    int pick = ChoiceDialog.Ask(this, L("live.title"), L("live.howto") + "\n\n" + curDesc, opts.ToArray());
                    // Cancel is always the last option. Because the selection option exists only
                    // for a non-empty match, index 0 means "use selection" only in that case;
                    // otherwise it is the last-source option.
                    if (pick < 0 || pick >= opts.Count - 1) return;
                    if (cur != null && cur.Cells.Count > 0 && pick == 0)
                    {
                        SetLiveSource(cur);
                        afterOk?.Invoke();
                        return;
                    }
                    // Reaching here implies the last-source option was chosen, so last is
                    // non-null. The saved range is reread and analyzed again.
                    ReadRangeRaw(last[0], last[1], last[2], (cells2) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var src = cells2 != null ? Analyze(last[0], last[1], last[2], cells2, out _) : null;
                            if (src == null || src.Cells.Count == 0)
                            { MessageBox.Show(this, L("live.lastfail"), L("live.title"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                            SetLiveSource(src);
                            afterOk?.Invoke();
                        }));
                    });
                }));
            });
        }

        void SetLiveSource(LiveSource src)
        {
            _live = src;
            // _live is assigned first. Failure to persist the file is ignored and does not undo
            // the selection.
            try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LiveFile)); File.WriteAllText(LiveFile, src.Workbook + "\t" + src.Sheet + "\t" + src.Address, Encoding.UTF8); } catch { }
            LiveInfo.Text = L("live.info", src.Cells.Count);
            LiveInfo.ToolTip = src.ToString();
        }

        /// <summary>
        /// Returns null unless the file has exactly three tab-separated fields with a non-empty
        /// address, or if reading throws.
        /// </summary>
        static string[] LoadLastSource()
        {
            try
            {
                if (!File.Exists(LiveFile)) return null;
                var a = File.ReadAllText(LiveFile, Encoding.UTF8).Split('\t');
                return a.Length == 3 && a[2].Length > 0 ? a : null;
            }
            catch { return null; }
        }

        /// <summary>把源区读成的二维表对到各变量（行或列任选）。</summary>
        LiveSource Analyze(string wb, string sh, string addr, object[,] a, out string how)
        {
            // Only non-number cells yield trimmed text; numbers and nulls give null, so numeric
            // values are never treated as tag names.
            string T(object w) => w is double || w == null ? null : Convert.ToString(w, CultureInfo.InvariantCulture).Trim();
            how = "";
            int rows = a.GetLength(0), cols = a.GetLength(1);
            // Counts the double cells along one whole row or column; this is used to pick which
            // neighbour holds the values.
            int Numeric(int r0, int c0, bool row)
            {
                int n = 0;
                for (int q = 0; q < (row ? cols : rows); q++)
                    if ((row ? a[r0, q] : a[q, c0]) is double) n++;
                return n;
            }
            // The first occurrence of each text keeps its index. A view matches only if the
            // matcher accepts its tag and resolves to one of these candidates.
            Dictionary<SeriesView, int> MatchLine(int idx, bool row)
            {
                var cand = new Dictionary<string, int>();
                int n = row ? cols : rows;
                for (int q = 0; q < n; q++)
                {
                    string t = T(row ? a[idx, q] : a[q, idx]);
                    if (!string.IsNullOrEmpty(t) && !cand.ContainsKey(t)) cand[t] = q;
                }
                var m = new Dictionary<SeriesView, int>();
                if (cand.Count == 0) return m;
                var mt = new TagMatch.Matcher(cand.Keys);
                foreach (var v in _views)
                {
                    var r = mt.Resolve(v.Data.Tag);
                    if (r.Accepted && cand.TryGetValue(r.Tag, out var c)) m[v] = c;
                }
                return m;
            }
            var res = new LiveSource { Workbook = wb, Sheet = sh, Address = addr };
            Dictionary<SeriesView, int> rowM = null, colM = null;
            int rowIdx = -1, colIdx = -1;
            // Strict > keeps the earliest row when match counts tie; the column scan below works
            // the same way.
            for (int r = 0; r < rows; r++) { var m = MatchLine(r, true); if (rowM == null || m.Count > rowM.Count) { rowM = m; rowIdx = r; } }
            for (int c = 0; c < cols; c++) { var m = MatchLine(c, false); if (colM == null || m.Count > colM.Count) { colM = m; colIdx = c; } }
            int nr = rowM?.Count ?? 0, nc = colM?.Count ?? 0;
            // With no matches, an empty source is returned and callers treat zero cells as nothing
            // found.
            if (nr == 0 && nc == 0) return res;
            if (nr >= nc)   // 行方向：名称在一行，数值在相邻行 —— 取数值较多的那行（相同时取下一行）
            {
                int up = rowIdx - 1, dn = rowIdx + 1;
                // The row below is preferred when it exists and has at least as many numbers as
                // the row above. Names in row 0 use row 1, and names in the last row use the row
                // above.
                int vr = dn < rows && (up < 0 || Numeric(dn, 0, true) >= Numeric(up, 0, true)) ? dn : up;
                // A one-row table gives vr = −1 and therefore an empty result.
                if (vr < 0 || vr >= rows) return res;
                foreach (var kv in rowM) res.Cells.Add(new LiveCell { V = kv.Key, Row = vr, Col = kv.Value });
                // The indices shown are one-based and relative to the read block, not to sheet
                // rows.
                how = L("live.how.row", rowIdx + 1, vr + 1);
            }
            else            // 列方向
            {
                int le = colIdx - 1, ri = colIdx + 1;
                int vc = ri < cols && (le < 0 || Numeric(0, ri, false) >= Numeric(0, le, false)) ? ri : le;
                if (vc < 0 || vc >= cols) return res;
                foreach (var kv in colM) res.Cells.Add(new LiveCell { V = kv.Key, Row = kv.Value, Col = vc });
                how = L("live.how.col", colIdx + 1, vc + 1);
            }
            return res;
        }

        /// <summary>二维数据的下标可能不从 0 起；转成从 0 起的表，单值包成 1×1。</summary>
        static object[,] ToZeroBased(object value)
        {
            // The array is copied so that indices start at 0. With lower bounds of 1, source cell
            // [1,1] becomes [0,0].
            if (value is object[,] cells)
            {
                int r0 = cells.GetLowerBound(0), c0 = cells.GetLowerBound(1);
                int rows = cells.GetLength(0), cols = cells.GetLength(1);
                var res = new object[rows, cols];
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        res[r, c] = cells[r + r0, c + c0];
                return res;
            }
            // Any non-array value, including null, is wrapped as a 1×1 table so Analyze always
            // receives a 2D array.
            return new object[,] { { value } };
        }
    }
}
