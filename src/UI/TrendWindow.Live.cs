/*
 * Partial class of the trend window that drives live mode and the data-processing pipeline. A
 * one-second dispatcher timer queues reads of the live source range onto the Excel thread. Each
 * result is marshalled back to the UI thread and appended as one point per series, trimmed to a
 * rolling live window and broken at collection gaps. When follow is on, the X axis is kept pinned
 * around the current time. The same-unit shared-axis grouping, its alarm-line helpers and the
 * single ApplyProcessing entry point decide which axis each series binds to and how processed data
 * is rebuilt.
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
using System.Windows.Threading;
using ExcelDna.Integration;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using SkiaSharp;
using FenvoNo.Detection;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        /// <summary>在 Excel 线程上读取区域原始值。Excel 调用须在 Excel 线程上执行(设 Value2 会抛 0x800AC472)。</summary>
        static void ReadRangeRaw(string wb, string sh, string addr, Action<object[,]> callback)
        {
            // The work runs inside Xl.Queue, so the callback also runs on that queued thread, not
            // the WPF thread; callers must marshal to the Dispatcher themselves.
            Xl.Queue(() =>
            {
                object[,] arr = null;
                try
                {
                    dynamic a = ExcelDnaUtil.Application;
                    dynamic r = a.Workbooks[wb].Worksheets[sh].Range[addr];
                    arr = ToZeroBased(r.Value2);
                }
                catch (Exception ex) { Log.Error("读取实时数据 " + wb + "!" + sh + "!" + addr, ex); }
                // The callback is called whether or not the read succeeded; a null array is how
                // failure is reported.
                callback(arr);
            });
        }

        void LiveToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is unchecked first and only becomes checked again inside StartLive, so
            // cancelling source selection leaves it off; with no configured cells the picker runs
            // and StartLive is its continuation.
            if (LiveToggle.IsChecked == true) { LiveToggle.IsChecked = false; if (_live == null || _live.Cells.Count == 0) PickLiveSource(StartLive); else StartLive(); }
            else StopLive();
        }

        void StartLive()
        {
            // Guards the continuation path too: if the picker produced no cells, live mode does
            // not start.
            if (_live == null || _live.Cells.Count == 0) return;
            StopPlay();
            ResetLongTerm();
            _liveOn = true; _liveFollow = true;
            LiveToggle.IsChecked = true;
            LiveResume.Visibility = Visibility.Collapsed;
            LiveOpts.Visibility = Visibility.Visible;
            if (_liveTimer == null)
            {
                // Background priority lets rendering and input run before ticks; the timer and its
                // Closed handler are created once and reused across start/stop cycles.
                _liveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                _liveTimer.Tick += (s, e) => LiveTick();
                Closed += (s, e) => _liveTimer?.Stop();
            }
            _liveTimer.Start();
            // Ticks once immediately so the first reading does not wait a full interval.
            LiveTick();
        }

        void StopLive()
        {
            _liveOn = false;
            _liveTimer?.Stop();
            LiveToggle.IsChecked = false;
            LiveResume.Visibility = Visibility.Collapsed;
            LiveOpts.Visibility = Visibility.Collapsed;
            LiveInfo.Text = _live != null ? L("live.info", _live.Cells.Count) : "";
        }

        void LiveResume_Click(object sender, RoutedEventArgs e)
        {
            _liveFollow = true;
            LiveResume.Visibility = Visibility.Collapsed;
            LiveFollowView();
        }

        /// <summary>实时模式下用户手动改了视图:暂停跟随,出现「回到现在」。</summary>
        void LiveViewChanged()
        {
            // _liveSetting is true while LiveFollowView moves the axis itself, so programmatic
            // moves never pause following; only user changes do.
            if (!_liveOn || _liveSetting || !_liveFollow) return;
            _liveFollow = false;
            LiveResume.Visibility = Visibility.Visible;
        }

        double LiveWindow()
        {
            // The item Tag holds hours; dividing by 24 converts to OADate days, e.g. "6" gives
            // 0.25. Falls back to one hour when missing or unparsable.
            if (LiveSpan.SelectedItem is ComboBoxItem it && it.Tag is string t
                && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) return h / 24.0;
            return 1.0 / 24.0;
        }
        double LivePos()
        {
            // Tag is the fraction of the window placed before "now"; 0.5 centres the current time.
            if (LivePosBox.SelectedItem is ComboBoxItem it && it.Tag is string t
                && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) return p;
            return 0.5;
        }
        void LiveSpan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 调窗口是用户的明确操作:均视作「跳回现在」。
            if (_liveOn) { _liveFollow = true; if (LiveResume != null) LiveResume.Visibility = Visibility.Collapsed; LiveFollowView(); }
        }

        /// <summary>按窗口长度与位置把坐标轴定到「此刻」附近,坐标轴范围不主动回退。</summary>
        void LiveFollowView()
        {
            // Example: window 1 h, position 0.5 → left = now − 1/48 day, right = now + 1/48 day.
            if (!_liveOn || !_liveFollow) return;
            double now = DateTime.Now.ToOADate();
            double w = LiveWindow(), p = LivePos();
            double left = now - w * p, right = now + w * (1 - p);
            // _xMax only grows, so following never shrinks the known data extent.
            _xMax = Math.Max(_xMax, right);
            _liveSetting = true;
            try { SetX(left, right); } finally { _liveSetting = false; }
        }

        void LiveTick()
        {
            // _liveReading blocks overlapping reads when Excel is slower than the one-second
            // timer.
            if (!_liveOn || _live == null || _liveReading) return;
            _liveReading = true;
            // Snapshot of the source so a reply is decoded with the same cell list it was read
            // for, even if _live is replaced meanwhile.
            var src = _live;
            ReadRangeRaw(src.Workbook, src.Sheet, src.Address, (arr) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared on the UI thread before any early return, so a failed or
                    // cancelled read never blocks later ticks.
                    _liveReading = false;
                    if (!_liveOn) return;
                    if (arr == null)
                    {
                        LiveInfo.Text = L("live.readfail");
                        // After at least one success, failures that persist beyond 30 seconds stop
                        // live mode; if no read has ever succeeded, it keeps retrying.
                        if ((DateTime.Now - _liveLastOk).TotalSeconds > 30 && _liveLastOk != default) StopLive();
                        return;
                    }
                    _liveLastOk = DateTime.Now;
                    var vals = new Dictionary<SeriesView, double>();
                    foreach (var c in src.Cells)
                    {
                        // Cells outside the returned array's bounds are skipped, so their series
                        // get no entry in vals.
                        if (c.Row >= arr.GetLength(0) || c.Col >= arr.GetLength(1)) continue;
                        object x = arr[c.Row, c.Col];
                        // Numbers are used directly, numeric text is parsed with the invariant
                        // culture, and anything else such as empty cells or errors becomes NaN.
                        double d = x is double dv ? dv
                                 : (x is string sv && double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out double dd) ? dd : double.NaN);
                        vals[c.V] = d;
                    }
                    double t = DateTime.Now.ToOADate();
                    LiveAppend(t, vals);
                }), null);
            });
        }

        /// <summary>把本秒各系列读数追加到被动曲线(按共享 X 数组分组重建;墙钟间断处补 NaN 断点)。</summary>
        void LiveAppend(double t, Dictionary<SeriesView, double> vals)
        {
            // Series sharing one X array are rebuilt together so they keep a common new X array
            // afterwards.
            var groups = new Dictionary<double[], List<SeriesView>>(new RefEq());
            foreach (var v in _views)
            {
                if (!groups.TryGetValue(v.Data.X, out var g)) groups[v.Data.X] = g = new List<SeriesView>();
                g.Add(v);
            }
            // 10 seconds expressed as a fraction of a day, the OADate unit.
            const double gapFrac = 10.0 / 86400.0;         // 两次读数间隔 > 10 秒即视为采集中断
            bool any = false;
            foreach (var kv in groups)
            {
                var oldX = kv.Key;
                // Groups with no series in this reading are left untouched.
                if (!kv.Value.Any(v => vals.ContainsKey(v))) continue;
                int n = oldX.Length;
                if (n > 0 && t <= oldX[n - 1]) continue;   // 时间非递增:丢弃重复/回退的读数
                // _liveHistLen records, per X array, how many leading points are loaded history
                // that trimming must never touch.
                if (!_liveHistLen.TryGetValue(oldX, out int okn)) okn = n;   // 旧 X 数组从未被截尾 → 用完整长度
                bool gap = n > 0 && t - oldX[n - 1] > gapFrac;
                int extras = gap ? 2 : 1;
                // 整批截尾:保留历史部分,裁掉最老的实时读数。
                int trim = Math.Max(0, n + extras - okn - LiveMaxPoints);
                int np = n + extras - trim;
                var nx = new double[np];
                Array.Copy(oldX, 0, nx, 0, okn);
                Array.Copy(oldX, okn + trim, nx, okn, n - okn - trim);
                // gi is where new points start after the kept history and surviving live points.
                int gi = n - trim;
                // The midpoint X paired with a NaN Y splits the line, so the plot does not draw a
                // segment across the outage.
                if (gap) nx[gi++] = oldX[n - 1] + (t - oldX[n - 1]) * 0.5;   // 中点断点 → 断线
                nx[gi] = t;
                foreach (var v in kv.Value)
                {
                    var oldY = v.Data.Y;
                    var ny = new double[np];
                    Array.Copy(oldY, 0, ny, 0, okn);
                    Array.Copy(oldY, okn + trim, ny, okn, n - okn - trim);
                    int gyi = n - trim;
                    if (gap) ny[gyi++] = double.NaN;
                    // Series in the group without a reading this tick still get a point, as NaN,
                    // so X and Y lengths stay equal.
                    double rawV = vals.TryGetValue(v, out var hv) ? hv : double.NaN;
                    ny[gyi] = rawV;
                    v.Data.X = nx;                                    // 先换 X 后换 Y
                    v.Data.Y = ny;
                    if (!double.IsNaN(rawV))
                    {
                        // DataMin/DataMax only widen with real readings and are never narrowed by
                        // trimming.
                        if (double.IsNaN(v.Data.DataMin) || rawV < v.Data.DataMin) v.Data.DataMin = rawV;
                        if (double.IsNaN(v.Data.DataMax) || rawV > v.Data.DataMax) v.Data.DataMax = rawV;
                    }
                }
                // The rebuilt array replaces the old key, carrying the same history length forward
                // to the next tick.
                _liveHistLen.Remove(oldX);
                _liveHistLen[nx] = okn;
                any = true;
            }
            if (!any) return;
            _xMax = Math.Max(_xMax, t);
            // 重算各曲线:缓存须随数据重建。
            foreach (var v in _views) RebuildParts(v);
            RebuildLagShadow();
            RebuildAlarmLines();
            RestackOverlays();
            if (_liveFollow)
            {
                // While following, cursor 1 jumps to the newest sample; LiveFollowView then moves
                // the view, otherwise only Y is rescaled and the plot redrawn.
                _c1.X = t;
                LiveFollowView();
            }
            else
            {
                if (_autoY) AutoScaleY();
                PlotCtl.Refresh();
            }
            UpdateReadouts();
            // The status shows how many cells were decoded this tick and the reading's wall-clock
            // time.
            LiveInfo.Text = L("live.status", vals.Count, DateTime.FromOADate(t).ToString("HH:mm:ss"));
        }

        // 数据加工:聚合展示 + 数据筛选 + 比较。
        bool ProcOn => _period != 0 || _filterMode != 0 || _cmpMode != 0;
        /// <summary>
        /// Aggregation only counts when a period is chosen and the loaded result has a time axis.
        /// </summary>
        bool Aggregated => _period != 0 && _res != null && _res.HasTime;

        /// <summary>显示单位的规范键(trim+小写,对数序列另加后缀);无单位→null。</summary>
        static string UnitKey(SeriesView v)
        {
            // Example: " °C " on a log series gives "°c|log", so log and linear series of one unit
            // never share an axis.
            string key = (v.Data.Unit ?? "").Trim().ToLowerInvariant();
            return key.Length == 0 ? null : key + (v.Log ? "|log" : "");
        }
        // ── 同单位共轴:可见(AxisOn)且单位键相同的序列共用一根坐标轴;
        // 组由列表顺序中首个可见成员(leader)「拥有」。归一化状态下逐条独立。
        SeriesView Leader(SeriesView v)
        {
            // With sharing off or normalized view every series is its own leader.
            if (!_unitAxis || _normalized) return v;
            // The leader map is built lazily and cached; RebindUnitAxes clears it whenever
            // visibility, units or mode may have changed.
            if (_leaders == null)
            {
                _leaders = new Dictionary<SeriesView, SeriesView>();
                var first = new Dictionary<string, SeriesView>();
                foreach (var w in _views)
                {
                    // Hidden series and series without units are not mapped and fall back to
                    // leading themselves.
                    if (!w.AxisOn) continue;
                    string key = UnitKey(w);
                    if (key == null) continue;
                    if (!first.TryGetValue(key, out var lead)) first[key] = lead = w;
                    _leaders[w] = lead;
                }
            }
            return _leaders.TryGetValue(v, out var l) ? l : v;
        }

        /// <summary>实际绑本曲线 Y 转换的坐标轴 = 组长的轴(归一化/无单位时就是自己的)。</summary>
        IYAxis OwnAxis(SeriesView v) => Leader(v).Axis;

        /// <summary>组长所在组:自身 + 共用本轴的可见同单位序列(按列表顺序)。</summary>
        List<SeriesView> GroupOf(SeriesView leader)
        {
            if (!_unitAxis || _normalized) return new List<SeriesView> { leader };
            // The fallback keeps a one-member group when the leader itself is hidden and so
            // matches no AxisOn filter.
            var g = _views.Where(w => w.AxisOn && Leader(w) == leader).ToList();
            return g.Count > 0 ? g : new List<SeriesView> { leader };
        }

        /// <summary>同单位共轴——把每条曲线连接到「它的」Y 轴,
        /// 共用轴只由组长显示并加标签,再重建阈值虚线。</summary>
        void RebindUnitAxes()
        {
            // Drops the cached leader map so Leader recomputes from the current visibility and
            // units.
            _leaders = null;
            foreach (var v in _views)
            {
                var own = AxisOf(v);
                foreach (var p in v.Parts) p.Axes.YAxis = own;
                v.TagLine.Axes.YAxis = own;
                bool isLead = Leader(v) == v;
                v.Axis.IsVisible = v.AxisOn && !_normalized && isLead;   // 共用轴:仅组长显示
                // GroupN is the member count only for a sharing leader; followers and unshared
                // series get 1.
                int n = (isLead && _unitAxis && !_normalized) ? GroupOf(v).Count : 1;
                v.GroupN = n;
                // Example: three visible "bar" series give the leader's axis label "bar ×3" and
                // the shared-axis colour; single axes keep an empty label and the series colour.
                v.Axis.Label.Text = n > 1 ? (v.Data.Unit ?? "").Trim() + " ×" + n : "";
                Plt.Axes.Color(v.Axis, n > 1 ? P(PlotTheme.NormAxis) : P(v.Hex));
            }
            RebuildAlarmLines();     // 阈值虚线按(共用)轴着色
        }

        void UnitAxis_Click(object sender, RoutedEventArgs e)
        {
            _unitAxis = UnitAxisToggle.IsChecked == true;
            RebindUnitAxes();
            // Axis bindings changed, so the stored view history is discarded and auto Y is forced
            // back on.
            UpdateGridAxis(); _history.Clear(); UpdateBackButton();
            _autoY = true; AutoYToggle.IsChecked = true; AutoScaleY(); UpdateReadouts(); PlotCtl.Refresh();
        }

        /// <summary>可见范围 [x0,x1] 内把「组长轴」适配为组内成员并集的低高区间
        /// (对数序列按正值定界)。返回是否处理了(组员 ≥ 2)。</summary>
        bool FitUnitGroup(SeriesView v, double x0, double x1)
        {
            if (!_unitAxis || _normalized) return false;
            var lead = Leader(v);
            var group = GroupOf(lead);
            // Single-member groups are left to the caller's normal per-series fitting.
            if (group.Count < 2) return false;
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (var w in group)
            {
                double a, b;
                if (w.Log)                                      // 对数序列按正值定界
                {
                    // Log members contribute the log10 of their positive min/max, matching the log
                    // axis scale.
                    if (!MinMaxPositive(w.Data, x0, x1, out a, out b)) continue;
                    a = Math.Log10(a); b = Math.Log10(b);
                }
                else if (!MinMax(w.Data, x0, x1, out a, out b)) continue;
                if (Aggregated && _lineStyle > 0 && w.AggLo != null) WidenByBand(w, x0, x1, ref a, ref b);   // 聚合带
                lo = Math.Min(lo, a); hi = Math.Max(hi, b);
            }
            // If no member had data in range, the axis is left unchanged but the group still
            // counts as handled.
            if (!(lo <= hi)) return true;
            // Log axes pad 8% of the span but at least 0.05 decades; e.g. lo 0, hi 2 → pad 0.16,
            // axis −0.16 to 2.16.
            if (lead.Log) { double pad = Math.Max((hi - lo) * 0.08, 0.05); lead.Axis.Min = lo - pad; lead.Axis.Max = hi + pad; }
            else SetAxisPadded(lead.Axis, lo, hi);
            return true;
        }
        /// <summary>把聚合包络带按该曲线自己的 Y 尺度并入低高区间(带 min/max 与均值同单位)。</summary>
        void WidenByBand(SeriesView w, double x0, double x1, ref double lo, ref double hi)
        {
            var xs = w.Data.X;
            // The scan starts one point before x0 and ends at the first point at or after x1, so
            // band values just outside the view still bound the axis.
            int i0 = Math.Max(0, LowerBound(xs, x0) - 1), i1 = Math.Min(xs.Length - 1, LowerBound(xs, x1));
            for (int i = i0; i <= i1; i++)
            {
                // Band values go through ToPlotY so they are compared on the same scale as the
                // curve.
                double a = ToPlotY(w, w.AggLo[i]), b = ToPlotY(w, w.AggHi[i]);
                if (!double.IsNaN(a)) lo = Math.Min(lo, a);
                if (!double.IsNaN(b)) hi = Math.Max(hi, b);
            }
        }

        /// <summary>共轴后同一轴上同级同值的阈值只画一条虚线,避免叠成双线。</summary>
        bool AlarmLineDuplicate(HashSet<string> seen, SeriesView v, int k, double val)
        {
            if (!_unitAxis || _normalized) return false;
            // Keys combine the axis hash code, alarm level and round-trip value text, so only
            // equal values on the same axis collide.
            string key = OwnAxis(v).GetHashCode() + "|" + k + "|" + val.ToString("R", CultureInfo.InvariantCulture);
            return !seen.Add(key);
        }

        /// <summary>共用同一阈值虚线的成员编号(排序后逗号连接)。</summary>
        string SharerNos(List<SeriesView> sharers)
            => string.Join(",", sharers.Select(w => w.Item.No).OrderBy(n => n));

        /// <summary>灰显:选中的序列不在共享者之列、却与本序列共用同一轴时,本虚线变灰。</summary>
        bool AlarmDimmed(SeriesView v, List<SeriesView> sharers)
            => _unitAxis && !_normalized && _selected != null && !sharers.Contains(_selected)
               && OwnAxis(_selected) == OwnAxis(v);

        /// <summary>与 v 共轴、第 k 级阈值同值且该级有效的成员(含 v 自身)。</summary>
        List<SeriesView> AlarmSharers(SeriesView v, int k)
        {
            // The series itself is always first; with sharing off it is the only member.
            var res = new List<SeriesView> { v };
            if (!_unitAxis || _normalized) return res;
            // Equals is used so two NaN thresholds also count as equal.
            double val = v.Lim.Al[k];
            var own = OwnAxis(v);
            foreach (var w in _views)
                if (w != v && w.AxisOn && OwnAxis(w) == own                    // 只比真正共轴的组
                    && w.Lim.Al[k].Equals(val) && AlarmMatrix.ClassOf(w.Lim.Level, k) != AlarmMatrix.None)
                    res.Add(w);
            return res;
        }

        /// <summary>数据加工统一入口:逐条加工/还原 → 比较 → 重建曲线与共轴 → 时间轴 →
        /// 自动 Y → 加工提示、表格与状态。</summary>
        void ApplyProcessing()
        {
            // _inProc blocks re-entry, including from EnsureProcessed calls triggered during the
            // rebuild.
            if (_inProc || _views == null) return;
            _inProc = true;
            try
            {
                // Bumping the stamp marks every series' processed data as stale for
                // EnsureProcessed.
                _procStamp++;                            // 加工标记递增:逐条缓存随之失效
                int filtered = 0, totalValid = 0;
                foreach (var v in _views)
                {
                    // With processing off or the series hidden, raw data is restored and the
                    // series is left out of the filter counts.
                    if (!ProcOn) { RestoreRaw(v); continue; }
                    if (!v.AxisOn) { RestoreRaw(v); continue; }
                    ProcessOne(v);
                    filtered += v.Filtered; totalValid += v.RawValid;
                }
                // Comparison runs after all series are processed because it reads across series.
                ApplyCompare();
                foreach (var v in _views) RebuildParts(v);
                RebindUnitAxes();                        // 共轴成员经 Leader(v).Axis 取当前轴
                RestackOverlays();
                UpdateGridAxis();
                _history.Clear(); UpdateBackButton();    // 范围换了,历史的「左边界值」已错:清空
                _autoY = true; AutoYToggle.IsChecked = true; AutoScaleY(); UpdateReadouts();
                UpdateProcInfo(filtered, totalValid);
                UpdateTagsAndLegend();                   // 表格值/单位、统计说明随加工即改
                UpdateStatusRight();
                RefreshAltView();
                BuildRefPick();                          // 参考值池变化即重建
                PlotCtl.Refresh();
            }
            finally { _inProc = false; }
        }

        /// <summary>
        /// Builds the status summary of active aggregation, filter and comparison settings, joined
        /// with " · ".
        /// </summary>
        string ProcStateText()
        {
            if (!ProcOn) return "";
            var parts = new List<string>();
            if (Aggregated)
            {
                // _period and _lineStyle index these key arrays directly, so their values must
                // stay within the array lengths.
                parts.Add(L(new[] { "lt.raw", "lt.hour", "lt.day", "lt.week", "lt.month" }[(int)_period]));
                parts.Add(L(new[] { "lt.mean", "lt.band", "lt.k" }[_lineStyle]));
            }
            if (_filterMode == 1) parts.Add(L("lt.s.auto", double.IsNaN(_filteredPct) ? "?" : _filteredPct.ToString("0.#")));
            else if (_filterMode == 2 && !double.IsNaN(_filterBelow)) parts.Add(L("lt.s.below", _filterBelow.ToString("G")));
            if (_cmpMode == 1) parts.Add(_refFixed ? L("lt.s.difffix", double.IsNaN(_refValue) ? "?" : _refValue.ToString("G")) : L("lt.s.diff", _cmpRef == null ? "?" : _cmpRef.Item.No + " " + _cmpRef.Data.Tag));
            else if (_cmpMode == 2) parts.Add(L("lt.c.dev"));
            return string.Join(" · ", parts);
        }

        // 用户窗口内点的原始值:atEnd=从 x 向前找最近的非空值(最多 5000 步),否则取最近邻点。
        double RawAt(SeriesView v, double x, bool atEnd)
        {
            if (v.RawX == null || v.RawX.Length == 0) return double.NaN;
            if (atEnd)
            {
                // The tiny offset includes a sample lying exactly at x; the walk goes backwards
                // over NaN gaps for at most 5000 samples.
                int idx = LowerBound(v.RawX, x + 1e-12) - 1;        // 往前找最近的有值点
                for (int k = 0; idx >= 0 && k < 5000; idx--, k++)
                    if (!double.IsNaN(v.RawY[idx])) return v.RawY[idx];
                return double.NaN;                                  // 步数上限内无有效值
            }
            // Outside atEnd mode the nearest sample is returned even if it is NaN.
            return v.RawY[NearestIndex(v.RawX, x)];
        }
        // 筛选提示:显示被过滤掉的点占比。
        void UpdateProcInfo(int filtered, int total)
        {
            // The percentage is stored before the null check because ProcStateText also reads it.
            _filteredPct = total > 0 ? 100.0 * filtered / total : double.NaN;
            if (ProcInfo == null) return;
            var parts = new List<string>();
            if (_filterMode != 0 && total > 0)
                parts.Add(L("lt.filtered", (100.0 * filtered / total).ToString("0.#")));
            ProcInfo.Text = string.Join(" · ", parts);
            ProcInfo.ToolTip = string.Join("\n", parts);
            ProcInfo.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 加工标记已过期时逐条补做数据加工;比较模式依赖全体序列,故另行延后调用 ApplyProcessing。
        /// </summary>
        void EnsureProcessed(SeriesView v)
        {
            // Skips when a full pass is running, processing is off, the series is hidden or its
            // data is already current for this stamp.
            if (_inProc || !ProcOn || !v.AxisOn || v.ProcStamp == _procStamp) return;
            ProcessOne(v);
            // Comparison depends on every series, so a full ApplyProcessing is queued on the
            // dispatcher rather than run inside the current call.
            if (_cmpMode != 0) Dispatcher.BeginInvoke(new Action(ApplyProcessing));
        }
    }
}
