using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using ExcelDna.Integration;
using ScottPlot;
using FenvoNo.Licensing;
using Microsoft.Win32;
using SkiaSharp;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>
        /// Keeps up to two watermark shapes on the chart in step with the license state and the
        /// plot box (l, t, w, h), reusing, moving, deleting or redrawing entries in shapes, which
        /// it keeps in step by removing deleted names.
        /// </summary>
        static void EnsureWatermark(dynamic ch, Dictionary<string, dynamic> shapes, double l, double t, double w, double h)
        {
            bool lic = LicenseManager.Licensed;
            // Font size scales so the text spans 13 font units inside a 4-point margin, capped at
            // 10; e.g. w = 100 gives (100 - 8) / 13 ≈ 7.08, and w = 200 gives 10.
            double fs = Math.Min(10, (w - 8) / 13.0), fs2 = Math.Min(10, (h - 8) / 13.0);
            // The first mark lies flat at the top right; the second is upright at the bottom left,
            // with width and height swapped.
            var wms = new[] {
                new { Name = "WBT_WM",  Up = false, Fs = fs,  X = l + w - 4 - fs * 13, Y = t + 4,              W = fs * 13,  H = fs * 1.5 },
                new { Name = "WBT_WM2", Up = true,  Fs = fs2, X = l + 4,              Y = t + h - 4 - fs2 * 13, W = fs2 * 1.5, H = fs2 * 13 }
            };
            foreach (var m in wms)
            {
                // A mark is drawn only when unlicensed and its font is at least 6, so a plot
                // narrower than 86 gets none.
                bool want = !lic && m.Fs >= 6;
                // The tag records the font size, so a size change forces a redraw.
                string tag = "WBT_WM v2 " + m.Fs.ToString("0.##", CultureInfo.InvariantCulture);
                if (shapes.TryGetValue(m.Name, out dynamic old))
                {
                    string at = null;
                    try { at = (string)Convert.ToString(old.AlternativeText); } catch { }
                    // A shape with a matching tag is only moved; if its alternative text can't be
                    // read, it is deleted and redrawn.
                    if (want && at == tag) { Place(old, m.X, m.Y, m.W, m.H); continue; }   // 未变则原位更新
                    Try(() => old.Delete());
                    shapes.Remove(m.Name);
                }
                if (want) Try(() => DrawWatermarkImage(ch, m.Name, m.Up, m.Fs, m.X, m.Y, m.W, m.H, tag));
            }
        }

        static double Num(object v, double def) { return v is double d ? d : def; }

        // 统一按数值排序（Excel range 的 Value2 常给 object[,]）
        static double[] SampleX(dynamic ws)
        {
            try
            {
                string addr = Un(ws.Cells[10, 37].Value2);          // AK10
                string a = addr.Split('\n')[0];
                if (a.Length == 0) return new double[0];
                object v = ws.Application.Range(a).Value2;
                var list = new List<double>();
                // Only numeric cells are kept, and a single-cell range's Value2 is not a 2-D
                // array, so it yields nothing.
                if (v is object[,] arr)
                    for (int i = arr.GetLowerBound(0); i <= arr.GetUpperBound(0); i++)
                        for (int j = arr.GetLowerBound(1); j <= arr.GetUpperBound(1); j++)
                            if (arr[i, j] is double d) list.Add(d);
                // Sorted so Nearest can binary-search it.
                list.Sort();
                return list.ToArray();
            }
            catch { return new double[0]; }
        }

        static int Nearest(double[] xs, double x)
        {
            int i = Array.BinarySearch(xs, x); if (i >= 0) return i;
            i = ~i; if (i <= 0) return 0; if (i >= xs.Length) return xs.Length - 1;
            // Between two neighbours, ties go to the lower index: for xs = [1, 4] and x = 2.5, the
            // result is 0.
            return x - xs[i - 1] <= xs[i] - x ? i - 1 : i;
        }

        // 降采样步长：点数，或时间间隔（秒/分钟/小时/天）
        public static bool ParseStep(string text, bool hasTime, out double dx, out int points)
        {
            dx = 0; points = 0;
            string s = (text ?? "").Trim().ToLowerInvariant().Replace(" ", "").TrimStart('小','中','大',':','：');
            if (s.Length == 0) return false;
            string num = new string(s.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
            string unit = s.Substring(num.Length);
            double v;
            // A bare unit counts as 1, so "h" means one hour; zero or negative values are
            // rejected.
            if (!double.TryParse(num.Length > 0 ? num : "1", System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v) || v <= 0) return false;
            switch (unit)
            {
                case "pt": case "pts": case "p": case "点": points = Math.Max(1, (int)Math.Round(v)); return true;
                // With time data, x is in days, so "30s" becomes 30 / 86400.
                case "s": case "秒": dx = hasTime ? v / 86400.0 : v; return true;
                // A number with no unit means minutes.
                case "min": case "m": case "分钟": case "分": case "": dx = hasTime ? v / 1440.0 : v; return true;
                case "h": case "小时": case "时": dx = hasTime ? v / 24.0 : v; return true;
                case "d": case "天": dx = v; return true;
                default: return false;
            }
        }

        static string Un(object v) { string s = Convert.ToString(v) ?? ""; return s.StartsWith("@") ? s.Substring(1) : s; }
    }
}
