/*
 * Merges a freshly read DetectionResult into the open trend views. Old views are paired with new
 * series by tag, case-insensitively, and repeated tags are paired in order. A matched view keeps
 * its existing TagSeries object and takes in the new samples and statistics. New series without a
 * partner get new views, and old views left over are hidden. The global X extent, curves,
 * processing, alarm lines and status are then rebuilt, and removed tags are reported in a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow
    {
        /// <summary>重新读取后合并进新结果。以当前视图对账：能对上的数据
        /// 整体替换（原数据、坏点统计、归一化上下限），对不上的旧视图整组成移除项。</summary>
        private void MergeReload(DetectionResult nr)
        {
            // Processing state is read before anything changes; at the end it decides between
            // ApplyProcessing and Y auto-scale.
            bool proc = ProcOn;

            // 先把处理链恢复到原始值，避免旧滤波链叠到新数据上
            foreach (var v in _views)
                RestoreRaw(v);

            double dataSpan = _xMax - _xMin;
            // True when the view showed the whole old X extent, within a millionth of the span (a
            // span of 1000 gives 0.001). Only then is the X axis reset to the new extent, so a
            // zoomed view keeps its window.
            bool fullX = ViewMin <= _xMin + dataSpan * 1e-6 && ViewMax >= _xMax - dataSpan * 1e-6;

            // 应用新数据（按位号顺序，重复位号按顺序配对），并维护“匹配/缺少/新增”
            var pool = new Dictionary<string, Queue<SeriesView>>(StringComparer.OrdinalIgnoreCase);
            // Each tag gets a queue of its views, with null tags keyed as empty. Example: old
            // views A, A, B and new series A, A, A, C give this result: the first two A reuse
            // views, the third A and C become new views, and B stays in the pool as a removed
            // item.
            foreach (var v in _views)
            {
                var k = v.Data.Tag ?? "";
                if (!pool.TryGetValue(k, out var q)) pool[k] = q = new Queue<SeriesView>();
                q.Enqueue(v);
            }
            var kept = new List<TagSeries>();
            var missing = new List<TagSeries>();
            int matched = 0;
            foreach (var s in nr.Series)
            {
                if (pool.TryGetValue(s.Tag ?? "", out var q) && q.Count > 0)
                {
                    var v = q.Dequeue();
                    var ns = v.Data;
                    // Updating the existing object in place keeps the view's references and fields
                    // not copied here, such as Lrv, Urv and Decimals. Unit and description are
                    // only filled when still empty.
                    ns.X = s.X; ns.Y = s.Y; ns.DataMin = s.DataMin; ns.DataMax = s.DataMax;
                    ns.BadCount = s.BadCount; ns.ValidFraction = s.ValidFraction; ns.SourceColumn = s.SourceColumn;
                    if (string.IsNullOrEmpty(ns.Unit)) ns.Unit = s.Unit;
                    if (string.IsNullOrEmpty(ns.Description)) ns.Description = s.Description;
                    if (!v.ManualRange)
                    {
                        // Auto-ranged views take LRV/URV when valid, else the data extent padded
                        // by 5%. Data 10..30 gives a pad of 1 and a range of 9..31.
                        if (!double.IsNaN(ns.Lrv) && !double.IsNaN(ns.Urv) && ns.Urv > ns.Lrv)
                        {
                            v.NormLo = ns.Lrv; v.NormHi = ns.Urv;
                        }
                        // Data with no valid value (DataMin NaN) keeps the range it had.
                        else if (!double.IsNaN(ns.DataMin))
                        {
                            double pad = (ns.DataMax - ns.DataMin) * 0.05;
                            // This also catches flat data. Flat at 200 gives pad 2 (198..202); flat
                            // at 0 gives pad 0.5.
                            if (!(pad > 0)) pad = Math.Max(Math.Abs(ns.DataMax) * 0.01, 0.5);
                            v.NormLo = ns.DataMin - pad; v.NormHi = ns.DataMax + pad;
                        }
                    }
                    kept.Add(ns);
                    matched++;
                }
                else { kept.Add(s); missing.Add(s); }
            }
            // 重复位号：对不上的那几条也整组成移除项
            var extra = pool.Values.SelectMany(q => q).ToList();

            // Series order now follows the new read, with the matched views' objects in place of
            // the fresh ones.
            nr.Series.Clear();
            nr.Series.AddRange(kept);
            _res = nr;
            Title = "FenvoNo — " + nr.Source;

            // 新增的位号：入视图，默认可见，限值匹配
            foreach (var s in missing)
            {
                var v = CreateView(s, _views.Count, false);
                v.Lim.Tag = s.Tag;
                // Limits waiting in _limitExtra for this tag are used once and removed; a stored
                // range makes the view manual.
                if (_limitExtra.TryGetValue(s.Tag ?? "", out var tmp))
                {
                    v.Lim = tmp; v.Lim.Tag = s.Tag; _limitExtra.Remove(s.Tag);
                    if (v.Lim.HasRange) { v.NormLo = v.Lim.Lrl; v.NormHi = v.Lim.Url; v.ManualRange = true; }
                }
                RefreshLimitTexts(v);
                v.Visible = true; v.Item.IsVisible = true; v.Item.Included = true;
            }
            // 没对上的那几条旧位号：整组移除
            foreach (var v in extra) { v.Visible = false; v.Item.IsVisible = false; v.Item.Included = false; }

            // 全局 X 范围与数据步长
            _xMin = kept.Min(s => s.X.Length > 0 ? s.X[0] : double.MaxValue);
            _xMax = kept.Max(s => s.X.Length > 0 ? s.X[s.X.Length - 1] : double.MinValue);
            // When the extent is empty or a single point, a width of 1/24 is used for time data
            // and 1 otherwise.
            if (!(_xMax > _xMin)) _xMax = _xMin + (_res.HasTime ? 1.0 / 24 : 1.0);
            ComputeDataStep();

            foreach (var v in _views)
            {
                if (v.InPlot) RebuildParts(v);   // 不在图内的不进曲线，免得拖慢重读
                ApplyStyle(v);
                ApplyVisibility(v);
            }
            ApplySeriesFilter();
            UpdateFilterCount();
            UpdateGridAxis();
            if (fullX) Plt.Axes.SetLimitsX(_xMin, _xMax);
            if (proc) ApplyProcessing(); else if (_autoY) AutoScaleY();
            RebuildAlarmLines();

            // 有新位号就自动匹配一次库
            if (missing.Count > 0)
                MatchLibrary(false, false, false);

            AfterLimitsChanged(false);
            UpdateReadouts();
            RefreshAltView();
            UpdateStatusLeft();
            UpdateDetectText();
            UpdateStatusRight();
            PlotCtl.Refresh();

            // Reports matched and new counts and the row count. At most 8 new tags are named in
            // the status line, and at most 20 removed tags in the warning.
            string msg = L("rl.done", matched, missing.Count, (nr.RowX?.Length ?? 0).ToString("N0"));
            StatusHover.Text = msg + (missing.Count > 0
                ? "：" + string.Join("、", missing.Take(8).Select(s => s.Tag)) + (missing.Count > 8 ? " …" : "")
                : "");
            Log.Write("重新读取数据：" + msg);
            if (extra.Count > 0)
            MessageBox.Show(this,
                L("rl.missing", extra.Count, string.Join("\n", extra.Take(20).Select(v => "· " + v.Data.Tag))),
                "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
