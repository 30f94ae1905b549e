using System;
using System.Collections.Generic;
using System.Globalization;
using ScottPlot;

namespace FenvoNo.UI
{
    /// <summary>
    /// Exact log-axis ticks. This generator walks the decade/mantissa grid directly: every nice
    /// value 1·10^n, 2·10^n … up to nine per decade.
    /// Numbers of magnitude 10^6 and above or below 10^-3 are expressed in exponential form.
    /// </summary>
    public class LogTickGenerator : ITickGenerator
    {
        public Tick[] Ticks { get; private set; } = new Tick[0];
        public int MaxTickCount { get; set; } = 200;

        public void Regenerate(CoordinateRange range, Edge edge, PixelLength size, Paint paint, LabelStyle labelStyle)
        {
            // The range is in log10 units: min 0.3 and max 2 cover values of about 2 to 100.
            double min = Math.Min(range.Min, range.Max);   // exponent range
            double max = Math.Max(range.Min, range.Max);
            // A zero-width span or one wider than 300 decades yields no ticks at all.
            bool bad = double.IsNaN(min) || double.IsInfinity(min) || double.IsNaN(max) || double.IsInfinity(max)
                       || (max - min) <= 0 || (max - min) > 300;
            if (bad) { Ticks = new Tick[0]; return; }

            // Detail adapts to the visible span: three or more decades label only powers of ten,
            // one to three decades label 1, 2 and 5, below one decade every mantissa 1 … 9 is labelled.
            double span = max - min;
            // Floor and Ceiling include the partial decades at both ends; out-of-range mantissas
            // are filtered below.
            int fromDecade = (int)Math.Floor(min);
            int toDecade = (int)Math.Ceiling(max);
            double[] majors;
            if (span >= 3.0) majors = new[] { 1.0 };                              // only whole decades
            else if (span >= 1.0) majors = new[] { 1.0, 2.0, 5.0 };
            else majors = new[] { 1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0, 9.0 };

            var list = new List<Tick>();
            // MaxTickCount is checked once per decade, so the list can exceed it by up to eight
            // ticks.
            for (int k = fromDecade; k <= toDecade && list.Count < MaxTickCount; k++)
            {
                double pw = Math.Pow(10.0, k);        // 1·10^k … 9·10^k
                // Mantissas run ×1 … ×9; unlabelled ones become minor ticks.
                for (int m = 1; m <= 9; m++)
                {
                    // Example: k = 2, m = 5 gives e ≈ 2.699, the position of 500.
                    double e = k + Math.Log10(m);
                    // The 1e-9 slack keeps ticks that sit exactly on an endpoint despite
                    // floating-point error.
                    if (e < min - 1e-9 || e > max + 1e-9) continue;
                    bool major = Array.IndexOf(majors, m) >= 0;
                    if (major) list.Add(Tick.Major(e, Format(m * pw)));
                    // Minor ticks are left out when nine per decade would use up MaxTickCount.
                    else if ((toDecade - fromDecade + 1) * 9 <= MaxTickCount) list.Add(Tick.Minor(e));
                }
            }
            // Fewer than two labelled ticks: fall back to a linear run in value space.
            int majorCount = 0;
            foreach (Tick t in list) if (t.IsMajor) majorCount++;
            if (majorCount < 2)
            {
                // Example: min 0.1, max 0.3 spans about 1.26 to 1.99 and holds no mantissa; the
                // step becomes 0.2 and labels 1.4, 1.6, 1.8 are added.
                double lo = Math.Pow(10, min), hi = Math.Pow(10, max), step = NiceStep((hi - lo) / 4.0), v = Math.Ceiling(lo / step) * step;
                while (v <= hi && list.Count < MaxTickCount) { if (v > 0) list.Add(Tick.Major(Math.Log10(v), Format(v))); v += step; }
            }
            Ticks = list.ToArray();
        }

        private static double NiceStep(double raw)
        {
            if (!(raw > 0)) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = raw / p;
            // Rounds to 1, 2, 5 or 10 times a power of ten: 0.184 gives 0.2, 37 gives 50.
            return (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10) * p;
        }

        public static string Format(double v)
        {
            double av = Math.Abs(v);
            if (av == 0) return "0";
            // Example: 2500000 prints as "2.5E+06" and 0.0004 as "4E-04".
            if (av >= 1e6 || av < 1e-3) return v.ToString("0.##E+00", CultureInfo.InvariantCulture);
            // Example: 12345.6 prints as "12,345.6".
            if (av >= 1000) return v.ToString("#,##0.##", CultureInfo.InvariantCulture);
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
