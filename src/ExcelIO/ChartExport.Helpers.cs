using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private static int AlarmLabelPos(string label) =>
            label.StartsWith("HH ") || label.StartsWith("L ") ? 0 : 1;

        /// <summary>
        /// Swallows every exception the action throws.
        /// </summary>
        private static void Try(Action a) { try { a(); } catch { } }

        /// <summary>Value equality that treats NaN == NaN as true.</summary>
        private static bool Near(double a, double b) =>
            (double.IsNaN(a) && double.IsNaN(b)) ||
            Math.Abs(a - b) <= 1e-12 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

        /// <summary>First element of a series' Values/XValues array (NaN if unreadable).</summary>
        private static double FirstVal(object series, bool x)
        {
            try
            {
                return FirstOf(x ? ((dynamic)series).XValues : ((dynamic)series).Values);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>Metadata cells [from..from+count) read back as doubles (null on any gap).</summary>
        private static double[] MetaNums(string[] meta, int from, int count)
        {
            // Returns null when fewer than from + count cells exist or any cell fails to parse.
            if (meta == null || meta.Length < from + count) return null;
            var outv = new double[count];
            for (int i = 0; i < count; i++)
                if (!double.TryParse(meta[from + i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out outv[i]))
                    return null;
            return outv;
        }

        /// <summary>Shortest "0.##" form, for the label-width estimate only.</summary>
        private static string Num2(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Character width (incl. "-") of the longest Y label between @lo and @hi
        /// (inclusive) — step multiples for linear, powers of ten for log (at most 40
        /// ticks), just the two extremes when the step is unusable — formatted with @fmt
        /// ("General" or a .NET format string). Returns -1 when the range is empty or no
        /// format is given.</summary>
        private static int YLabelChars(double lo, double hi, double step, bool log, string fmt)
        {
            if (!(hi > lo) || string.IsNullOrEmpty(fmt)) return -1;
            var ticks = new List<double>();
            if (log)
            {
                // The cap of 40 ticks also bounds this loop when lo is not positive and d never
                // passes hi.
                for (double d = lo; d <= hi * (1 + 1e-7) && ticks.Count < 40; d *= 10) ticks.Add(d);
            }
            else if (step > 0 && (hi - lo) / step <= 200)
            {
                for (double d = lo; d <= hi + step * 1e-9; d += step)
                    ticks.Add(Math.Abs(d) < step * 1e-9 ? 0 : d);
            }
            else
            {
                ticks.Add(lo);
                ticks.Add(hi);
            }
            int widest = 0;
            // "General" is Excel's format name, and "G" is the nearest .NET form.
            string arg = fmt == "General" ? "G" : fmt;
            foreach (var d in ticks)
            {
                string s;
                try { s = d.ToString(arg, CultureInfo.InvariantCulture); }
                catch { s = d.ToString(CultureInfo.InvariantCulture); } // unrecognised format spec
                widest = Math.Max(widest, s.Length);
            }
            return widest;
        }

        private static double FirstOf(object v)
        {
            try
            {
                // COM arrays are usually 1-based, so the first element is read at the lower bound.
                if (v is Array a && a.Length > 0)
                    return Convert.ToDouble(a.GetValue(a.GetLowerBound(0)), CultureInfo.InvariantCulture);
                if (v is double d) return d;
            }
            catch { }
            return double.NaN;
        }

        /// <summary>True if the COM axis scale already equals lo..hi (within float error).</summary>
        private static bool ScaleIs(dynamic axis, double lo, double hi)
        {
            try
            {
                // If either bound is auto, the fixed values are not in effect, so the scale does
                // not count as set.
                return !((bool)axis.MinimumScaleIsAuto || (bool)axis.MaximumScaleIsAuto)
                    && Near((double)axis.MinimumScale, lo)
                    && Near((double)axis.MaximumScale, hi);
            }
            catch { return false; }
        }

        private static void SetScale(dynamic axis, double lo, double hi)
        {
            Try(() =>
            {
                double cur = double.NaN;
                try { cur = (double)axis.MaximumScale; } catch { } // current upper bound
                // Excel rejects a minimum above the current maximum, so when lo is at or above the
                // old top the maximum is raised first. If the maximum cannot be read, cur stays
                // NaN and this max-first path is taken.
                if (lo < cur) { axis.MinimumScale = lo; axis.MaximumScale = hi; }
                else { axis.MaximumScale = hi; axis.MinimumScale = lo; }
            });
        }

        /// <summary>
        /// True when @v is non-empty and strictly increasing.
        /// </summary>
        private static bool Increasing(IEnumerable<double> v)
        {
            double prev = double.NegativeInfinity;
            bool any = false;
            foreach (var a in v)
            {
                // Written as !(a > prev) so NaN, repeated values and a leading negative infinity
                // all fail.
                if (!(a > prev)) return false;
                prev = a;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Stat + trend-line VALUE formulas for report row @r, for X/Y A1 addresses
        /// (e.g. "'P'!$C$5:$C$4004", absolute). Missing values show as blank.
        /// @sorted=true when column X is strictly increasing; then MATCH-based
        /// lookups are used, otherwise criteria (AGGREGATE/AVERAGEIFS) forms.
        /// </summary>
        private static string[] StatFormulas(string X, string Y, bool sorted, int r)
        {
            string Last(string pos) => "MATCH(" + pos + "," + X + ",1)";
            // Finds the first row with X >= pos: the last row with X <= pos, plus one unless that X
            // equals pos. For X = 10,20,30 and pos = 15, MATCH gives 1, X is 10 (not 15), so the
            // result is 2. When no X <= pos, the result is 0 + 1.
            string First(string pos) => "(IFERROR(" + Last(pos) + ",0)+(IFERROR(INDEX(" + X + "," + Last(pos) + "),\"\")<>" + pos + "))";
            string At(string pos) => "=IFERROR(INDEX(" + Y + "," + Last(pos) + "),\"\")";
            // Y at the largest X at/before pos — the trend-line endpoint fallback.
            string AtOrBefore(string pos) => "=IFERROR(INDEX(" + Y + ",MATCH(AGGREGATE(14,6," + X + "/(" + X + "<=" + pos + "),1)," + X + ",0)),\"\")";
            var f = new string[9];
            if (sorted)
            {
                string lo = First("MIN($B$3,$D$3)");
                // MIN/MAX let B3 and D3 hold the window ends in either order.
                string hi = Last("MAX($B$3,$D$3)");
                string rng = "INDEX(" + Y + "," + lo + "):INDEX(" + Y + "," + hi + ")"; // rows lo..hi
                f[0] = "=IFERROR(INDEX(" + Y + "," + lo + "),\"\")";
                f[1] = At("MAX($B$3,$D$3)");
                f[2] = At("$G$3");
                f[3] = At("$I$3");
                // Blank when the row range is empty or holds no numbers.
                f[5] = "=IFERROR(IF(" + lo + ">" + hi + ",\"\",IF(COUNT(" + rng + ")=0,\"\",MAX(" + rng + "))),\"\")";
                f[6] = "=IFERROR(IF(" + lo + ">" + hi + ",\"\",IF(COUNT(" + rng + ")=0,\"\",MIN(" + rng + "))),\"\")";
                f[7] = "=IFERROR(IF(" + lo + ">" + hi + ",\"\",AVERAGE(" + rng + ")),\"\")";
            }
            else
            {
                // Criteria form: AGGREGATE(15/14,6) over the time window;
                // empty Y cells excluded via Y<>"".
                string rng = "((" + X + ">=MIN($B$3,$D$3))*(" + X + "<=MAX($B$3,$D$3)))";
                string qry = "/(" + Y + "<>\"\")";
                f[0] = "=IFERROR(INDEX(" + Y + ",MATCH(AGGREGATE(15,6," + X + "/(" + X + ">=MIN($B$3,$D$3)),1)," + X + ",0)),\"\")";
                f[1] = AtOrBefore("MAX($B$3,$D$3)");
                f[2] = AtOrBefore("$G$3");
                f[3] = AtOrBefore("$I$3");
                // Dividing by the window test and the Y<>"" test turns rows outside the window or
                // with empty Y into #DIV/0!, which option 6 of AGGREGATE skips.
                f[5] = "=IFERROR(AGGREGATE(14,6," + Y + "/" + rng + qry + ",1),\"\")";
                f[6] = "=IFERROR(AGGREGATE(15,6," + Y + "/" + rng + qry + ",1),\"\")";
                f[7] = "=IFERROR(AVERAGEIFS(" + Y + "," + X + ",\">=\"&MIN($B$3,$D$3)," + X + ",\"<=\"&MAX($B$3,$D$3)),\"\")";
            }
            f[4] = "=IFERROR(N" + r + "-M" + r + ",\"\")";
            f[8] = "=IFERROR(P" + r + "-Q" + r + ",\"\")";
            return f;
        }

        /// <summary>
        /// Single-COM-call column read: Worksheet.Range(cell(row0,col), cell(row0+n-1,col)).Value2
        /// (@row0 is 1-based).
        /// </summary>
        private static object[,] Column(dynamic ws, int row0, int col, int n)
        {
            dynamic c = ws.Range(ws.Cells[row0, col], ws.Cells[row0 + n - 1, col]).Value2;
            // A one-cell range returns a scalar from Value2, not an array, so it is wrapped as
            // 1x1.
            return c as object[,] ?? new object[,] { { c } };
        }

    }
}
