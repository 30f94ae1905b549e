/*
 * Long-term analysis for the trend window: per-series outlier removal, binning into hour, day,
 * week or month aggregates, subtraction of a comparison baseline, the period table, and cursor
 * playback. ProcessOne saves each series' raw arrays on first use and always rebuilds from them,
 * while RestoreRaw swaps them back. ApplyCompare works on the already processed Y and shifts the
 * aggregate arrays with it. AddAggParts and RebuildPeriodTable read those processed arrays. The
 * selection and input handlers store settings and hand off to ApplyProcessing. Playback moves
 * cursor _c1 by measured wall-clock time scaled by _playSpeed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DataTable = System.Data.DataTable;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using ScottPlot.TickGenerators.TimeUnits;
using ScottPlot.WPF;
using ScottPlotColor = ScottPlot.Color;
using FenvoNo;
using FenvoNo.Detection;

namespace FenvoNo.UI;

public partial class TrendWindow : Window
{
    // ---------- 가공(처리) 상태 ----------

    // ---------- 재생 ----------
    private bool Playing => _playTimer is { IsEnabled: true };

    /// <summary>
    /// A null RawX means the series was never processed, so there is nothing to restore. Clearing
    /// RawX/RawY afterwards lets the next ProcessOne capture fresh raw arrays, and ProcStamp 0
    /// marks the series as unprocessed.
    /// </summary>
    private void RestoreRaw(SeriesView v)   // 가공 전 원본으로 복원
    {
        if (v.RawX == null) return;
        v.Data.X = v.RawX;
        v.Data.Y = v.RawY!;
        v.Data.DataMin = v.RawMin;
        v.Data.DataMax = v.RawMax;
        v.RawX = v.RawY = null;
        v.AggLo = v.AggHi = v.AggOpen = v.AggClose = null;
        v.ProcStamp = 0;
    }
    private void ProcessOne(SeriesView v)
    {
        // Raw arrays are captured only on the first call, so repeated processing always starts
        // from the original data rather than from an earlier filtered or aggregated result.
        if (v.RawX == null) { v.RawX = v.Data.X; v.RawY = v.Data.Y; v.RawMin = v.Data.DataMin; v.RawMax = v.Data.DataMax; }
        var xs = v.RawX!;
        // Y is cloned because FilterShutdown writes NaN in place; X is shared with the raw array
        // since it is never modified here.
        var ys = (double[])v.RawY!.Clone();
        v.RawValid = ys.Count(y => !double.IsNaN(y));   // 수신 개수 = 보정 전 표본 수
        v.Filtered = FilterShutdown(ys);           // 보정 개수 — 매번 다시 센다
        v.AggLo = v.AggHi = v.AggOpen = v.AggClose = null;
        // When aggregated, xs and ys are replaced by one point per bin, and the four Agg arrays
        // line up index-for-index with the new X.
        if (Aggregated) Aggregate(xs, ys, _period, out xs, out ys, out v.AggLo, out v.AggHi, out v.AggOpen, out v.AggClose);
        v.Data.X = xs; v.Data.Y = ys; SetMinMax(v);
        v.ProcStamp = _procStamp;
    }
    private static void SetMinMax(SeriesView v)
    {
        double mn = double.NaN, mx = double.NaN;
        // NaN samples are skipped. If every value is NaN, both DataMin and DataMax stay NaN.
        foreach (var y in v.Data.Y) if (!double.IsNaN(y)) { if (double.IsNaN(mn) || y < mn) mn = y; if (double.IsNaN(mx) || y > mx) mx = y; }
        v.Data.DataMin = mn; v.Data.DataMax = mx;
    }

    /// <summary>이상치 보정: 중앙값·MAD 기준(자동) 또는 사용자 하한 미만. 제거한 표본 수 반환</summary>
    private int FilterShutdown(double[] ys)
    {
        // Mode 2 clears values strictly below the user's floor. Mode 1 is the automatic median/MAD
        // rule, and any other mode leaves the data untouched.
        int removed = 0;
        if (_filterMode == 2)
        {
            if (double.IsNaN(_filterBelow)) return 0;   // 값을 비우면 미적용
            for (int i = 0; i < ys.Length; i++)
                if (ys[i] < _filterBelow) { ys[i] = double.NaN; removed++; }
            return removed;
        }
        if (_filterMode != 1) return 0;

        // The median and MAD come from a strided sample of about 60000 points at most. For
        // example, 150000 points give step 2, so every second sample is used.
        var sample = new List<double>(Math.Min(ys.Length, 60000));
        int step = Math.Max(1, ys.Length / 60000);
        for (int i = 0; i < ys.Length; i += step) if (!double.IsNaN(ys[i])) sample.Add(ys[i]);
        // Fewer than 10 usable samples is too little to estimate a median, so nothing is removed.
        if (sample.Count < 10) return 0;
        sample.Sort();
        // With an even count, Count/2 picks the upper of the two middle values.
        double med = sample[sample.Count / 2];
        var dev = sample.Select(y => Math.Abs(y - med)).ToList();
        dev.Sort();
        double mad = 1.4826 * dev[dev.Count / 2];
        // Example: median 100 and a middle absolute deviation of 2 give mad 2.9652 and 6×mad
        // 17.79. That beats 10% of 100, so values outside 82.21–117.79 become NaN. For constant
        // data at 50, mad is 0 and tol is 5.
        double tol = Math.Max(6 * mad, 0.1 * Math.Abs(med));   // 상수구간(MAD=0)이면 |중앙값|의 10%
        // The negated comparison also catches a NaN tol. An all-zero median with zero MAD gives
        // tol 0, which would otherwise flag every nonzero value.
        if (!(tol > 0)) return 0;
        for (int i = 0; i < ys.Length; i++)
            if (!double.IsNaN(ys[i]) && Math.Abs(ys[i] - med) > tol) { ys[i] = double.NaN; removed++; }
        return removed;
    }

    // ---------- 집계 (받은 데이터 기준 — 비는 기간은 그리지 않음) ----------
    private static DateTime BinStart(DateTime d, Period p) => p switch
    {
        Period.Hour => new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0),
        Period.Day => d.Date,
        Period.Week => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)),   // 월요일 시작
        _ => new DateTime(d.Year, d.Month, 1),
    };
    /// <summary>
    /// Steps a bin start to the next bin start. Month uses AddMonths, so bin lengths follow the
    /// calendar.
    /// </summary>
    private static DateTime NextBin(DateTime b, Period p) => p switch
    {
        Period.Hour => b.AddHours(1), Period.Day => b.AddDays(1), Period.Week => b.AddDays(7), _ => b.AddMonths(1),
    };

    /// <summary>원시 데이터를 집계 구간별로 집계 — 첫값·마지막값·최소·최대·평균. 비는 기간은 그리지 않음.</summary>
    private static void Aggregate(double[] xs, double[] ys, Period p, out double[] ox, out double[] oy,
        out double[] lo, out double[] hi, out double[] op, out double[] cl)
    {
        // The parallel lists collect bin end X, mean, min, max, first and last values. Only bins
        // with at least one non-NaN sample are emitted.
        var X = new List<double>(); var Y = new List<double>(); var L = new List<double>();
        var H = new List<double>(); var O = new List<double>(); var C = new List<double>();
        var cur = DateTime.MinValue; double sum = 0, mn = 0, mx = 0, first = 0, last = 0; int cnt = 0;
        void Emit()
        {
            // This skips the initial state before any bin has started, and bins whose samples were
            // all NaN.
            if (cur == DateTime.MinValue || cnt == 0) return;
            // The point is placed one second before the next bin starts. An hour bin starting at
            // 10:00 is plotted at 10:59:59.
            X.Add(NextBin(cur, p).AddSeconds(-1).ToOADate());   // 표지 X = 구간 끝 1초 전
            Y.Add(sum / cnt); L.Add(mn); H.Add(mx); O.Add(first); C.Add(last);
        }
        for (int i = 0; i < xs.Length; i++)
        {
            DateTime d;
            // An X that cannot be converted to a DateTime is skipped entirely.
            try { d = DateTime.FromOADate(xs[i] + 5.787037037037037e-9); } catch { continue; }
            var b = BinStart(d, p);
            // Input is assumed to be time-ordered. A change of bin start flushes the running bin
            // before the accumulators are reset.
            if (b != cur)
            {
                Emit();
                if (cur != DateTime.MinValue && NextBin(cur, p) < b)
                { cur = NextBin(cur, p); cnt = 0; Emit(); }   // 비는 구간 1개 처리
                cur = b; sum = 0; cnt = 0;
            }
            var y = ys[i];
            // NaN values still open a new bin but contribute nothing to it.
            if (double.IsNaN(y)) continue;
            // The first valid value seeds min, max and first. Later values only widen min and max.
            if (cnt == 0) mn = mx = first = y; else { if (y < mn) mn = y; if (y > mx) mx = y; }
            last = y; sum += y; cnt++;
        }
        // This flushes the final bin, which no later bin change would trigger.
        Emit();
        ox = X.ToArray(); oy = Y.ToArray(); lo = L.ToArray(); hi = H.ToArray(); op = O.ToArray(); cl = C.ToArray();
    }

    /// <summary>비교 — 계산열(Y-기준)을 별도 복사본에서 만들어 차트에 반영. 가공 전 원본은 안 건드림.
    /// 기준열을 먼저 수정하지 않도록 계산열을 먼저 모두 만든다</summary>
    private void ApplyCompare()
    {
        // Mode 0 means no comparison, so Data.Y keeps its processed values.
        if (_cmpMode == 0) return;
        // Only series with an axis shown and already processed (RawX captured) take part.
        var visible = _views.Where(v => v.AxisOn && v.RawX != null).ToList();
        // In raw mode the lookup tolerance is widened to just over half the data step, so a
        // reference sample at the nearest neighbouring time can still match.
        double tol = Aggregated ? XTol : Math.Max(XTol, _dataStep * 0.51);
        // ① 계산열 맵은 복사본 위에서만 만든다
        var comp = new Dictionary<SeriesView, double[]>();
        if (_cmpMode == 1)   // 기준열에서 빼기 – 원본은 건드리지 않고 복사본 편집, 고정 기준 = 상수선
        {
            if (_refFixed)   // 고정 값 기준선 — X는 각 열의 자기 축 그대로
            {
                // Without a fixed value, nothing is subtracted and the series stay as processed.
                if (double.IsNaN(_refValue)) return;
                // The fixed baseline is a constant array as long as each series' own X, so every
                // point has that value subtracted.
                foreach (var v in visible) { var d = new double[v.Data.X.Length]; for (int i = 0; i < d.Length; i++) d[i] = _refValue; comp[v] = d; }
            }
            else
            {
                // If the remembered reference is gone or hidden, the selected series is used when
                // it is visible, and otherwise the first visible one.
                if (_cmpRef == null || !visible.Contains(_cmpRef))
                    _cmpRef = _selected != null && visible.Contains(_selected) ? _selected : visible.FirstOrDefault();
                if (_cmpRef == null) return;
                // The reference Y is cloned so its lookups keep reading pre-comparison values.
                // This matters because the reference series itself is shifted in step ②.
                var refCopy = new SeriesView { Data = new TagSeries { X = _cmpRef.Data.X, Y = (double[])_cmpRef.Data.Y.Clone() } };
                // Reference points with no match within tol become NaN, so the difference at those
                // X values is NaN too.
                foreach (var v in visible) comp[v] = v.Data.X.Select(x => SeriesAt(refCopy, x, tol) ?? double.NaN).ToArray();
            }
        }
        else                                      // 단위 그룹 평균 기준 편차
        {
            // Series are grouped by unit key, and a null key falls into the "" group. Each series'
            // deviation is measured from its own group's mean.
            foreach (var g in visible.GroupBy(v => UnitKey(v) ?? ""))
            {
                var members = g.ToList();
                var memberCopies = members.Select(m => new SeriesView { Data = new TagSeries { X = m.Data.X, Y = (double[])m.Data.Y.Clone() } }).ToList();
                foreach (var v in members) comp[v] = v.Data.X.Select(x =>
                {
                    var vals = memberCopies.Select(m => SeriesAt(m, x, tol)).Where(z => z != null).Select(z => z!.Value).ToArray();
                    // The mean is used only when every group member has a value at x. For example,
                    // with three members and only two matches, the result is NaN.
                    return vals.Length == g.Count() ? vals.Average() : double.NaN;
                }).ToArray();
            }
        }
        // ② 가시 열에 일괄 적용 — 원본 X는 손대지 않는다(계산은 이미 전부 끝난 뒤)
        foreach (var v in visible)
        {
            // In fixed-value mode with a NaN value the method returned early, so every entry here
            // has a matching computed column.
            if (!comp.TryGetValue(v, out var cy)) continue;   // 계산열이 없는 열 = 원본 그대로
            var ys = v.Data.Y;
            var nys = new double[ys.Length];
            // cy is built from this series' own X, so index i refers to the same time in both
            // arrays.
            for (int i = 0; i < ys.Length; i++) nys[i] = ys[i] - cy[i];
            v.Data.Y = nys;  // 집계면 막대·평균·범위도 계산열 기준 — SetMinMax가 nys로 계산
            // The aggregate arrays are edited in place, so candle and band extents move with the
            // mean.
            void Shift(double[]? u) { if (u != null) for (int i = 0; i < u.Length; i++) u[i] -= cy[i]; }
            Shift(v.AggLo); Shift(v.AggHi); Shift(v.AggOpen); Shift(v.AggClose);   // 범위 밴드·봉
            SetMinMax(v);   // 세로 스케일·범위가 계산열 기준 — 비교 전 범위가 남지 않음
        }
    }

    /// <summary>집계 선 표시에 추가 플롯(범위 밴드 또는 캔들). 캔들을 그렸으면 true(평균선은 생략).</summary>
    private bool AddAggParts(SeriesView v)
    {
        // Extra parts are drawn only for aggregated data with line style 1 (band) or 2+ (candles).
        // Style 0 draws just the mean line.
        if (!Aggregated || v.AggLo == null || _lineStyle == 0) return false;
        var xs = v.Data.X;
        ScottPlotColor color = P(v.Hex);
        if (_lineStyle == 1)   // 범위 밴드 — 개별 바 대신 연속 채움
        {
            // s0 marks the start of the current run of bins whose low and high both plot to real
            // values.
            int s0 = -1;
            // The loop runs one past the end so that the final run is flushed at i == xs.Length.
            for (int i = 0; i <= xs.Length; i++)
            {
                bool ok = i < xs.Length && !double.IsNaN(v.AggLo[i]) && !double.IsNaN(ToPlotY(v, v.AggLo[i])) && !double.IsNaN(ToPlotY(v, v.AggHi[i]));
                if (ok && s0 < 0) s0 = i;
                if (!ok && s0 >= 0)
                {
                    int len = i - s0;
                    // Runs shorter than two bins are dropped, since a fill needs at least two X
                    // values.
                    if (len >= 2)
                    {
                        var bx = new double[len]; var lo = new double[len]; var hi = new double[len];
                        for (int k = 0; k < len; k++) { bx[k] = xs[s0 + k]; lo[k] = ToPlotY(v, v.AggLo[s0 + k]); hi[k] = ToPlotY(v, v.AggHi[s0 + k]); }
                        var fill = Plt.Add.FillY(bx, lo, hi);
                        fill.FillColor = color.WithAlpha(0.16); fill.LineWidth = 0; fill.MarkerSize = 0;
                        fill.Axes.YAxis = AxisOf(v);
                        v.Parts.Add(fill);
                    }
                    s0 = -1;
                }
            }
            // A band does not replace the mean line, so the caller still draws it.
            return false;
        }
        // 캔들 — 구간 폭을 보이는 집계 열 수로 나눠 나란히 배치
        var cviews = _views.Where(w => w.Shown && w.AggLo != null).ToList();   // 실제 겹치는 열 수(안 보이는 열은 제외)
        // n is the count of shown aggregated series, and idx is this series' slot among them. A
        // series not in the list is placed in slot 0.
        int n = Math.Max(1, cviews.Count), idx = Math.Max(0, cviews.IndexOf(v));
        var ohlc = new List<OHLC>();
        for (int i = 0; i < xs.Length; i++)
        {
            if (double.IsNaN(v.AggOpen![i])) continue;
            double o = ToPlotY(v, v.AggOpen[i]), h = ToPlotY(v, v.AggHi[i]), l = ToPlotY(v, v.AggLo[i]), c = ToPlotY(v, v.AggClose[i]);
            if (double.IsNaN(o) || double.IsNaN(h) || double.IsNaN(l) || double.IsNaN(c)) continue;
            // The bin width is the distance to the next X, or to the previous one for the last
            // bin, and 1 day when there is a single bin.
            double span = i + 1 < xs.Length ? xs[i + 1] - xs[i] : (i > 0 ? xs[i] - xs[i - 1] : 1);
            double consume = span / n;
            // The slots are centred on the bin X. With n = 3, idx 0, 1 and 2 sit at −1, 0 and +1
            // times consume. Both consume and center are in OADate days.
            double center = xs[i] + (idx - (n - 1) / 2.0) * consume;
            ohlc.Add(new OHLC(o, h, l, c, DateTime.FromOADate(center), TimeSpan.FromDays(consume)));
        }
        // Returns true even when no candle could be drawn, so the mean line is still skipped in
        // candle mode.
        if (ohlc.Count == 0) return true;
        var cs = Plt.Add.Candlestick(ohlc);
        cs.Sequential = false;           // 순번이 아닌 설정된 X(시각) 사용
        cs.SymbolWidth = 0.8;
        StyleCandles(cs, color);
        cs.Axes.YAxis = AxisOf(v);
        v.Parts.Add(cs);
        return true;
    }

    private static void StyleCandles(ScottPlot.Plottables.CandlestickPlot cs, ScottPlotColor c)
    {
        cs.RisingColor = c; cs.FallingColor = c;
        // Rising and falling candles share the series colour. Falling bodies get a transparent
        // fill, so only their outline shows.
        cs.FallingFillStyle.Color = c.WithAlpha(0);   // 하락 봉은 속이 빈 막대 — 몸통 윤곽으로 구분
        cs.RisingLineStyle.Width = 1; cs.FallingLineStyle.Width = 1;
    }

    /// <summary>
    /// Hour and month labels use the invariant culture. Day labels use the current culture so the
    /// weekday name is localised.
    /// </summary>
    private string PeriodLabel(double x)   // 기간 표 첫 열 라벨
    {
        // x lies at the end of its bin; the label reads the bin's first moment (a week from its Monday).
        var d = BinStart(DateTime.FromOADate(x + 5.787037037037037e-9), _period);
        // The week number comes from the Thursday of that week. A Monday whose Thursday is day 10
        // of the year gives (9/7)+1 = 2, shown as "W02".
        return _period switch
        {
            Period.Hour => d.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture),
            Period.Day => d.ToString("yyyy-MM-dd ddd", CultureInfo.CurrentCulture),
            Period.Week => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " ~ " + d.AddDays(6).ToString("MM-dd", CultureInfo.InvariantCulture)
                + "  W" + (((d.AddDays(3).DayOfYear - 1) / 7) + 1).ToString("00"),
            _ => d.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>기간 표 — 차트의 집계 데이터(시간순). 설비별 "평균" + "증감" 열,
    /// 설비 2개 이상이면 전설비 평균·범위 열, 끝에 합계행(평균의 평균)</summary>
    private void RebuildPeriodTable()
    {
        // Table columns follow the shown series in order. Each gets a mean column "aN" and a
        // change column "dN", with decimals clamped to 0–6.
        var visible = _views.Where(v => v.Shown).ToList();
        var dt = new DataTable();
        _tableHeaders.Clear(); _tableDecimals.Clear();
        dt.Columns.Add("c0", typeof(string));
        _tableHeaders["c0"] = L("lt.col.period", L(new[] { "lt.raw", "lt.hour", "lt.day", "lt.week", "lt.month" }[(int)_period]));
        string diff = _cmpMode == 1 ? " " + L("lt.col.diff") : _cmpMode == 2 ? " " + L("lt.col.dev") : "";
        for (int a = 0; a < visible.Count; a++)
        {
            var ts = visible[a].Data;
            string un = string.IsNullOrEmpty(ts.Unit) ? "" : " (" + ts.Unit + ")";
            int td = Math.Max(0, Math.Min(6, ts.Decimals));
            dt.Columns.Add("a" + a, typeof(double));
            _tableHeaders["a" + a] = ts.Tag + " " + L("lt.col.mean") + diff + un;
            _tableDecimals["a" + a] = td;
            dt.Columns.Add("d" + a, typeof(double));
            _tableHeaders["d" + a] = ts.Tag + " " + L("lt.col.chg");
            _tableDecimals["d" + a] = td;
        }
        bool allLine = visible.Count >= 2;       // 설비 2개 이상 — 전설비 평균·범위 열 추가
        // The cross-series columns borrow the decimals of the first shown series, or 2 when there
        // are none.
        int md = visible.Count > 0 ? Math.Max(0, Math.Min(6, visible[0].Data.Decimals)) : 2;
        if (allLine)
        {
            dt.Columns.Add("m", typeof(double)); _tableHeaders["m"] = L("lt.col.avgall"); _tableDecimals["m"] = md;
            dt.Columns.Add("s", typeof(double)); _tableHeaders["s"] = L("lt.col.spread"); _tableDecimals["s"] = md;
        }
        // Each series is indexed by its exact X value. A duplicate X keeps the last Y.
        var maps = visible.Select(v => { var d = new Dictionary<double, double>(); for (int i = 0; i < v.Data.X.Length; i++) d[v.Data.X[i]] = v.Data.Y[i]; return d; }).ToList();
        var xs = new SortedSet<double>();
        // Rows start 40 days before the view. These lead-in rows are not added to the table but
        // seed prev, so the first visible row already has a change value.
        foreach (var m in maps) foreach (var k in m.Keys) if (k >= ViewMin - 40 && k <= ViewMax) xs.Add(k);
        var prev = new double[visible.Count];
        for (int a = 0; a < prev.Length; a++) prev[a] = double.NaN;
        var sum = new double[visible.Count]; var cnt = new int[visible.Count];
        double allSum = 0; int allN = 0; double allRng = 0; int rngN = 0;
        foreach (double w in xs)
        {
            // A row counts as inside the view from the start of the bin containing ViewMin. This
            // includes a bin whose end-placed X is past ViewMin but which began before it.
            bool inView = w >= BinStart(DateTime.FromOADate(ViewMin), _period).ToOADate() - 1e-9;  // 합계는 창 안만
            var row = dt.NewRow();
            row[0] = PeriodLabel(w);
            double rowMin = double.PositiveInfinity, rowMax = double.NegativeInfinity, rowSum = 0; int rowN = 0;   // 차트 범위식(최소·최대)
            for (int a = 0; a < visible.Count; a++)
            {
                double val = maps[a].TryGetValue(w, out var v) ? v : double.NaN;
                row["a" + a] = double.IsNaN(val) ? (object)DBNull.Value : val;
                // Change is blank when either this or the previous value is missing. prev then
                // takes the current value, NaN included, so a gap also blanks the next change.
                row["d" + a] = double.IsNaN(val) || double.IsNaN(prev[a]) ? (object)DBNull.Value : val - prev[a];
                prev[a] = val;
                if (!double.IsNaN(val))
                {
                    rowMin = Math.Min(rowMin, val); rowMax = Math.Max(rowMax, val); rowSum += val; rowN++;
                    if (inView) { sum[a] += val; cnt[a]++; }
                }
            }
            // 합계·전설비 평균은 창 안의 행만(평균=기간 평균의 평균)
            if (inView)
            {
                if (allLine)
                {
                    // 모든 설비가 있을 때만 평균·범위(일부 설비가 없는 행은 빈칸)
                    bool have = rowN == visible.Count;
                    // Spread is max minus min across series in this row, matching the chart's
                    // range.
                    row["m"] = have ? rowSum / rowN : (object)DBNull.Value;
                    row["s"] = have ? rowMax - rowMin : (object)DBNull.Value;
                    if (have) { allSum += rowSum / rowN; allN++; allRng += rowMax - rowMin; rngN++; }   // 합계 = 모든 설비가 있는 행의 평균
                }
                dt.Rows.Add(row);
            }
        }
        if (dt.Rows.Count > 0)
        {
            var tot = dt.NewRow(); tot[0] = L("lt.col.total");
            // The total row averages each series' period means over in-view rows only.
            for (int a = 0; a < visible.Count; a++) tot["a" + a] = cnt[a] > 0 ? sum[a] / cnt[a] : (object)DBNull.Value;  // 평균의 평균
            if (allLine) { tot["m"] = allN > 0 ? allSum / allN : (object)DBNull.Value; tot["s"] = rngN > 0 ? allRng / rngN : (object)DBNull.Value; }
            dt.Rows.Add(tot);
        }
        // The count shown excludes the total row.
        StatusHover.Text = L("lt.table", Math.Max(0, dt.Rows.Count - 1).ToString("N0")) + L("st.table.copy");
        TableGrid.ItemsSource = dt.DefaultView;
    }

    private void LongTerm_Changed(object sender, RoutedEventArgs e)
    {
        // Events can fire during XAML initialisation before all pickers exist or the window has
        // loaded, so these are ignored.
        if (PeriodPick == null || LineStylePick == null || FilterPick == null || ComparePick == null || !IsLoaded) return;
        var period = (Period)Math.Max(0, PeriodPick.SelectedIndex);
        if (period != Period.Raw && _res != null && !_res.HasTime)
        {
            PeriodPick.SelectedIndex = 0;   // 시간 축이 없는 데이터 — 원시로 되돌림
            MessageBox.Show(this, L("lt.notime"), "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        int cmp = Math.Max(0, ComparePick.SelectedIndex);
        // When switching into difference mode, the selected series becomes the default reference
        // unless a fixed value is in use.
        if (cmp == 1 && _cmpMode != 1 && !_refFixed) _cmpRef = _selected;   // 차이로 바꾸는 순간 선택 열을 기준열 기본값으로(고정값 기준이면 그대로)
        // While live, analysis settings are forced back to raw, no filter and no compare, but
        // processing is still reapplied.
        if (_liveOn)   // 실시간 중 분석 조작 차단 — 원복
        {
            PeriodPick.SelectedIndex = 0; FilterPick.SelectedIndex = 0; ComparePick.SelectedIndex = 0;
            MessageBox.Show(this, L("lt.live"), "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Information);
            period = Period.Raw; cmp = 0;
        }
        _period = period;
        _lineStyle = Math.Max(0, LineStylePick.SelectedIndex);
        _filterMode = Math.Max(0, FilterPick.SelectedIndex);
        _cmpMode = cmp;
        FilterBelowBox.Visibility = _filterMode == 2 ? Visibility.Visible : Visibility.Collapsed;
        // The below-value filter waits for a number, so the box gets focus and processing is not
        // rerun yet.
        if (_filterMode == 2 && double.IsNaN(_filterBelow)) { FilterBelowBox.Focus(); return; }   // 값이 정해질 때까지 적용 보류
        LineStylePick.IsEnabled = _period != Period.Raw;
        ApplyProcessing();
    }

    // 비교 기준열 목록 — 축이 켜진 열 + 고정 값
    private void BuildRefPick()
    {
        if (RefPick == null) return;
        bool comparing = _cmpMode == 1;
        RefPick.Visibility = comparing ? Visibility.Visible : Visibility.Collapsed;
        RefValueBox.Visibility = comparing && _refFixed ? Visibility.Visible : Visibility.Collapsed;
        if (!comparing) return;
        // The flag keeps RefPick_Changed from reacting to the items cleared and selected during
        // the rebuild. finally resets it even if adding items throws.
        _refBuilding = true;
        try
        {
            RefPick.Items.Clear();
            foreach (var v in _views.Where(w => w.AxisOn)) RefPick.Items.Add(new ComboBoxItem { Content = v.Item.No + "  " + v.Data.Tag, Tag = v, ToolTip = v.Data.Description });
            RefPick.Items.Add(new ComboBoxItem { Content = L("lt.ref.fixed"), Tag = "fixed" });   // 고정 값 기준선
            // Reselects the fixed entry or the current reference series so the picker matches the
            // state being compared.
            foreach (ComboBoxItem item in RefPick.Items) if (_refFixed ? "fixed".Equals(item.Tag) : item.Tag == _cmpRef) { RefPick.SelectedItem = item; break; }
        }
        finally { _refBuilding = false; }
    }
    private void RefPick_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_refBuilding || RefPick.SelectedItem is not ComboBoxItem item) return;
        if ("fixed".Equals(item.Tag))
        {
            _refFixed = true;
            RefValueBox.Visibility = Visibility.Visible;
            // Choosing the fixed option with no value yet only shows the box. The comparison is
            // recalculated once a value is committed.
            if (double.IsNaN(_refValue)) { RefValueBox.Focus(); return; }   // 값이 먼저 확정 — 값을 비운 채 계산 전환 안 함
        }
        else { _refFixed = false; _cmpRef = item.Tag as SeriesView; RefValueBox.Visibility = Visibility.Collapsed; }
        ApplyProcessing();
    }
    private void RefValue_Commit(object sender, RoutedEventArgs e)   // 값 칸 확정(Enter·포커스 아웃) — 빈 칸 = 미지정
    {
        var text = (RefValueBox.Text ?? "").Trim();
        double val = double.NaN;
        // Text that parses in neither the current nor the invariant culture becomes NaN, the same
        // as an empty box.
        if (text.Length > 0 && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out val) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out val)) val = double.NaN;   // 현재 문화권 소수점 우선
        // double.Equals treats NaN as equal to NaN, so committing an empty box twice does not
        // reprocess.
        if (val.Equals(_refValue)) return;
        _refValue = val;
        if (_cmpMode == 1 && _refFixed) ApplyProcessing();
    }
    private void RefValue_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key handled stops Enter from being processed further after the commit.
        if (e.Key == Key.Return) { RefValue_Commit(sender, e); e.Handled = true; }
    }
    private void FilterBelow_Commit(object sender, RoutedEventArgs e)   // 숫자 입력 칸 확정 — 빈 칸 = 미적용
    {
        var text = (FilterBelowBox.Text ?? "").Trim();
        double val = double.NaN;
        if (text.Length > 0 && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out val) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out val)) val = double.NaN;   // 현재 문화권 소수점 우선
        if (val.Equals(_filterBelow)) return;
        _filterBelow = val;
        if (_filterMode == 2) ApplyProcessing();
    }
    private void FilterBelow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) { FilterBelow_Commit(sender, e); e.Handled = true; }
    }
    private void ResetLongTerm()
    {
        // ProcOn gates the reset, so nothing is changed or reprocessed when it is false.
        if (!ProcOn) return;
        _period = Period.Raw; _filterMode = 0; _cmpMode = 0;
        if (PeriodPick != null) { PeriodPick.SelectedIndex = 0; FilterPick.SelectedIndex = 0; ComparePick.SelectedIndex = 0; }
        ApplyProcessing();
    }

    private void PlayToggle_Click(object sender, RoutedEventArgs e) { TogglePlay(); PlotHost.Focus(); }
    private void TogglePlay()
    {
        if (Playing) StopPlay(); else StartPlay();
    }
    private void StartPlay()
    {
        // 커서(_c1)와 시간 축이 있어야 재생 가능
        if (_c1 == null || !_res.HasTime) return;
        // The timer is created once and the Tick handler attached once. Later starts only restart
        // it.
        if (_playTimer == null)
        {
            _playTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(80) };
            _playTimer.Tick += PlayTick;
        }
        // Starting at the end of the data rewinds the cursor to the view's left edge.
        if (_c1.X >= _xMax - 1e-9) _c1.X = ViewMin;
        if (_c1.X < ViewMin || _c1.X > ViewMax) PageTo(_c1.X);   // 보이지 않는 곳에서 시작하면 여기로 데려옴
        _playClock.Restart();
        _playTimer.Start();
        PlayButton.Content = "⏸";
    }
    private void StopPlay()
    {
        _playTimer?.Stop(); _playClock.Stop();
        if (PlayButton != null) PlayButton.Content = "▶";
    }
    private void PlayTick(object? sender, EventArgs e)
    {
        double dt = _playClock.Elapsed.TotalSeconds;
        _playClock.Restart();
        // Advance uses measured elapsed time, not the 80 ms interval, so playback speed survives
        // late ticks. Example: speed 3600 and 0.08 s elapsed move the cursor 288 s, which is
        // 288/86400 days.
        double next = _c1.X + dt * _playSpeed / 86400;   // 시뮬 경과 = 배속×틱 간격
        bool end = next >= _xMax;
        // The cursor is clamped to the last X, and playback stops after this tick.
        if (end) next = _xMax;
        _c1.X = next;
        // Past the right edge the view pages forward, and playback keeps running.
        if (next > ViewMax) { PageTo(next); }   // 페이지 넘김 뒤에도 계속 재생
        else 
        { 
            UpdateReadouts(); 
            PlotCtl.Refresh();
        }
        if (end) StopPlay();
    }
}
