using System;
using System.Collections.Generic;
using FenvoNo.Detection;
using SPColor = ScottPlot.Color;

namespace FenvoNo.UI
{
    /// <summary>
    /// Distinct colours for plotted tags. Known tag kinds map to familiar industrial hues; a fixed
    /// swatch sequence provides separation when many tags share the chart, and further tags are
    /// generated along a hue wheel so colours keep being distinct indefinitely.
    /// </summary>
    public static class Palette
    {
        /// <summary>
        /// Order is assignment order. The first six equal the kind colours, so a kind whose colour
        /// is taken moves on to the next free swatch.
        /// </summary>
        public static readonly string[] Swatches =
        {
            "#5AA9FF", "#FF9447", "#3FD8A8", "#F4CF4E", "#FF6B8B", "#B794FF",
            "#4FD1E8", "#A3E635", "#F59EBB", "#E4E9F0", "#C08457", "#7DD3FC"
        };

        private static readonly Dictionary<string, string> ByKind = new Dictionary<string, string>
        {
            { "压力", "#5AA9FF" }, { "温度", "#FF9447" }, { "液位", "#3FD8A8" },
            { "流量", "#F4CF4E" }, { "分析", "#FF6B8B" }, { "阀位", "#B794FF" }
        };

        /// <summary>
        /// Adds the returned colour to used; pass the same set for all tags of one chart so no
        /// colour repeats.
        /// </summary>
        public static string Pick(TagSeries s, HashSet<string> used)
        {
            // A kind colour already in use is not reused; the tag falls through to the swatches.
            if (s.Kind != null && ByKind.TryGetValue(s.Kind, out string byKind) && !used.Contains(byKind))
            { used.Add(byKind); return byKind; }
            foreach (string c in Swatches)
                if (!used.Contains(c)) { used.Add(c); return c; }

            // All hand-picked swatches are taken: continue along a golden-angle hue wheel with
            // rotating saturation/lightness so the next shades stay visually distinct instead of
            // repeating the palette.
            int k = used.Count;
            while (true)
            {
                // Starting from used.Count spreads later picks around the wheel; example: k = 12
                // gives hue 230.096.
                double hue = (k * 137.508 + 20) % 360;
                // Lightness changes with every pick and saturation every third, so neighbouring
                // hues also differ in tone.
                double lit = new[] { .68, .61, .76 }[k % 3], sat = new[] { .80, .70, .62 }[(k / 3) % 3];
                string c = FromHsl(hue, sat, lit);
                // HashSet.Add returns false for a colour already present, so the loop moves on to
                // the next k.
                if (used.Add(c)) return c;
                k++;
            }
        }

        /// <summary>
        /// HSL (0..360, 0..1, 0..1) to #RRGGBB.
        /// </summary>
        public static string FromHsl(double h, double s, double l)
        {
            double c = (1 - Math.Abs(2 * l - 1)) * s, x = c * (1 - Math.Abs(((h / 60.0) % 2) - 1));
            double r = 0, g = 0, b = 0, m = l - c / 2;
            if (h < 60) { r = c; g = x; }
            else if (h < 120) { r = x; g = c; }
            else if (h < 180) { g = c; b = x; }
            else if (h < 240) { g = x; b = c; }
            else if (h < 300) { r = x; b = c; }
            else { r = c; b = x; }
            // Example: FromHsl(0, 1, 0.5) gives "#FF0000".
            int R = (int)Math.Round((r + m) * 255), G = (int)Math.Round((g + m) * 255), B = (int)Math.Round((b + m) * 255);
            return "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        }

        public static SPColor ToPlot(string hex) => SPColor.FromHex(hex);
        public static System.Windows.Media.SolidColorBrush ToBrush(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // Frozen brushes are read-only and can be used from any thread.
            b.Freeze();
            return b;
        }
    }
}
