using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// Exports trend charts into the workbook as native chart objects whose series reference
    /// ranges on a worksheet. This part holds the naming, addressing, colour and axis helpers.
    /// </summary>
    public static partial class ChartExport
    {
        static readonly object Gate = new object();
        static readonly HashSet<string> Queued = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<string, double[]> Applied = new Dictionary<string, double[]>();

        /// <summary>
        /// 'Sheet'! — the sheet name is always wrapped in single quotes, with any
        /// single quote inside the name doubled.
        /// </summary>
        static string Ref(dynamic ws) {
            return "'" + Convert.ToString(ws.Name).Replace("'", "''") + "'!";
        }

        /// <summary>
        /// Absolute single-column A1 range $C$r0:$C$(r0+n-1).
        /// </summary>
        static string Addr(dynamic ws, int row0, int col, int n) {
            string cs = Col(col);
            return "$" + cs + "$" + row0 + ":$" + cs + "$" + (row0 + n - 1);
        }

        static string Col(int n) {
            string s = "";
            while (n > 0) {
                // Column numbers are bijective base 26 with no zero digit, so 1 is subtracted
                // before each digit: 27 gives "AA", 28 gives "AB", and n ≤ 0 gives "".
                int r = (n - 1) % 26;
                s = ((char)('A' + r)) + s;
                n = (n - 1) / 26;
            }
            return s;
        }

        static int Rgb(string hex) {
            if (hex == null || hex.Length < 7 || hex[0] != '#') return 0;
            // FenvoNo 用 WPF #RRGGBB（红前）格式，Excel VBA RGB(r,g,b) = r + g*256 + b*65536
            int r = int.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            int g = int.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            int b = int.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
            // Excel colour integers keep red in the low byte, so "#FF0000" gives 255 and "#0000FF"
            // gives 16711680. Null, short or unprefixed input gives 0.
            return r + g * 256 + b * 65536;
        }

        /// <summary>
        /// Decimals are capped at six, and d ≤ 0 gives an integer format. For example, 2 gives
        /// "0.00".
        /// </summary>
        static string DecFmt(int d) { return d > 0 ? "0." + new string('0', Math.Min(d, 6)) : "0"; }

        /// <summary>
        /// The Y value at the largest X that is not after x (inclusive at the exact
        /// boundary), or NaN when x is NaN or before all of this tag's data.
        /// </summary>
        static double ValueAt(double[] X, double[] Y, double x) {
            if (double.IsNaN(x)) return double.NaN;
            double bestX = double.NegativeInfinity, bestY = double.NaN;
            for (int j = 0; j < X.Length && j < Y.Length; j++) {
                // Using >= lets a later point with the same X replace an earlier one, and NaN X
                // values are skipped.
                if (X[j] <= x && X[j] >= bestX && !double.IsNaN(X[j])) { bestX = X[j]; bestY = Y[j]; }
            }
            return bestY;
        }

        static string AlarmText(ChartTagSpec t) {
            List<string> parts = new List<string>();
            for (int a = 0; a < 4; a++)
                if (!double.IsNaN(t.Alarms[a]) && t.AlarmTableHex[a] != null)
                    parts.Add(TagLimit.Kinds[a] + " " + t.Alarms[a].ToString(DecFmt(t.Decimals), System.Globalization.CultureInfo.InvariantCulture));
            return parts.Count > 0 ? "     " + string.Join("  ", parts) : "";
        }

        static double Clamp01(double v) { return double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v)); }

        /// <summary>
        /// Snaps a value step to a pleasing 1/2/2.5/5 x power-of-10 interval.
        /// </summary>
        static double NiceValueStep(double raw) {
            if (!(raw > 0)) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double r = raw / p;
            // For example, raw 0.37 gives p = 0.1 and r = 3.7, so the step is 5 × 0.1 = 0.5.
            double s = r <= 1 ? 1 : r <= 2 ? 2 : r <= 2.5 ? 2.5 : r <= 5 ? 5 : 10;
            return s * p;
        }

        /// <summary>
        /// Date/time label format for a span given in days, either as an
        /// Excel number format (excel = true) or as a .NET DateTime format string.
        /// ≤1.5 days → time only; ≤62 days → month-day and time; longer → date only.
        /// </summary>
        static string ShortFmt(double span, bool excel) {
            // Excel reads "mm" after "hh" as minutes, while .NET needs "MM" for months and "HH"
            // for the 24-hour clock.
            if (span <= 1.5) return excel ? "hh:mm:ss" : "HH:mm:ss";
            if (span <= 62) return excel ? "mm-dd hh:mm" : "MM-dd HH:mm";
            return excel ? "yyyy-mm-dd" : "yyyy-MM-dd";
        }

        /// <summary>
        /// Axis interval giving at most about six steps over the span. For time axes
        /// the interval is in date-serial units (days), picked from fixed minute and day steps.
        /// </summary>
        static double NiceStep(double span, bool time) {
            if (!(span > 0)) return time ? 1.0 / 24 : 1;
            if (time) {
                double[] mins = { 1, 2, 5, 10, 15, 30, 60, 120, 180, 360, 720, 1440, 2880, 10080, 20160, 43200 };
                foreach (double mv in mins) {
                    // This takes the first minute step giving at most six intervals. For example,
                    // half a day is 720 minutes, 720/120 = 6, so the step is 120/1440 of a day.
                    if (span * 1440 / mv <= 6) return mv / 1440.0;
                }
                double[] dys = { 61, 91, 182, 365, 730, 1826, 3652 };
                foreach (double dv in dys)
                    if (span / dv <= 6) return dv;
                // Spans beyond six times 3652 days use whole multiples of 3652 days.
                return Math.Ceiling(span / 6 / 3652) * 3652;
            }
            double raw = span / 6, p = Math.Pow(10, Math.Floor(Math.Log10(raw))), r = raw / p;
            // For example, span 35 gives raw 5.83, p = 1 and r = 5.83, so the step is 10.
            return (r <= 1 ? 1 : r <= 2 ? 2 : r <= 5 ? 5 : 10) * p;
        }

        static dynamic FindSheet(dynamic wb, string name) {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (dynamic ws in (System.Collections.IEnumerable)wb.Worksheets)
                if (string.Equals(Convert.ToString(ws.Name), name, StringComparison.OrdinalIgnoreCase)) return ws;
            return null;
        }

        static string MakeName(ChartSpec spec) {
            StringBuilder sb = new StringBuilder((Strings.English ? "Chart_P" : "图_P") + spec.Slot + "_");
            string preset = spec.PresetName ?? "";
            foreach (char ch in preset)
                sb.Append(":\\/?*[]'".IndexOf(ch) >= 0 ? '_' : ch);
            string name = sb.ToString().Trim();
            return name.Length <= 31 ? name : name.Substring(0, 31);
        }

        static string UniqueName(dynamic wb, string name) {
            if (FindSheet(wb, name) == null) return name;
            for (int i = 2; i < 100; i++) {
                string suffix = "(" + i + ")";
                // The base is shortened so the name plus suffix stays within 31 characters. A
                // 31-character name keeps 28 characters plus "(2)".
                string candidate = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
                if (FindSheet(wb, candidate) == null) return candidate;
            }
            // The first 25 characters plus six time digits stay within 31.
            return name.Substring(0, Math.Min(25, name.Length)) + DateTime.Now.ToString("HHmmss");
        }
    }
}
