using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FenvoNo.UI
{
    /// <summary>
    /// Four editable plot backgrounds with one active. UI and plot colours are derived from the
    /// active background. The user's choice is stored in %LOCALAPPDATA%\FenvoNo\themes.txt so it
    /// survives add-in upgrades.
    /// </summary>
    public static class PlotTheme
    {
        public const int SlotCount = 4;
        private const string Version = "3";     // save format = active background + four swatches
        /// <summary>
        /// Index 2 is the third slot, #F0F3FA in Defaults.
        /// </summary>
        private const int DefaultActive = 2;     // slot 3 (#F0F3FA)

        /// <summary>
        /// Slots is a clone, so editing a slot never changes these defaults.
        /// </summary>
        private static readonly string[] Defaults = { "#131722", "#2A2E39", "#F0F3FA", "#FFFFFF" };

        /// <summary>Editable backgrounds ("Background" settings group).</summary>
        public static readonly string[] Slots = (string[])Defaults.Clone();
        public static int Active { get; private set; } = DefaultActive;

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "themes.txt");

        /// <summary>
        /// The saved choice is loaded on first use of any member.
        /// </summary>
        static PlotTheme() => Load();

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                string txt = File.ReadAllText(FilePath);
                // This is a plain substring test: any occurrence of "v=3" in the file is accepted.
                if (!txt.Contains("v=" + Version)) return;    // incompatible format -> defaults
                foreach (string part in txt.Split(';'))
                {
                    string[] kv = part.Split('='); if (kv.Length != 2) continue;
                    string k = kv[0].Trim(), val = kv[1].Trim();
                    // Out-of-range indices, keys other than s0..s3 and malformed colours are
                    // skipped, leaving the default.
                    if (k == "active" && int.TryParse(val, out int a) && a >= 0 && a < SlotCount) Active = a;
                    else if (k.Length == 2 && k[0] == 's' && int.TryParse(k.Substring(1), out int i) && i >= 0 && i < SlotCount && IsHex(val)) Slots[i] = val.ToUpperInvariant();
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Example: "v=3;active=2;s0=#131722;s1=#2A2E39;s2=#F0F3FA;s3=#FFFFFF".
                File.WriteAllText(FilePath, "v=" + Version + ";active=" + Active + string.Concat(Enumerable.Range(0, SlotCount).Select(i => ";s" + i + "=" + Slots[i])));
            }
            catch { }
        }

        /// <summary>
        /// Invalid indices are ignored; valid changes are written to disk immediately.
        /// </summary>
        public static void SetActive(int i) { if (i >= 0 && i < SlotCount) { Active = i; Save(); } }
        public static void SetSlot(int i, string hex) { if (i >= 0 && i < SlotCount && IsHex(hex)) { Slots[i] = hex.ToUpperInvariant(); Save(); } }

        /// <summary>Background of the active plot/UI theme.</summary>
        public static string Background => Slots[Active];
        /// <summary>
        /// 0.4 splits light from dark: #F0F3FA has luminance about 0.89, #2A2E39 about 0.03.
        /// </summary>
        public static bool IsLight => Luminance(Background) > 0.4;

        // --- Colour roles derived from the active background ---
        // Pure black/white are only background endpoints. Text/grid/fill roles are mixed with them
        // at low strength so light and dark themes stay aesthetically consistent.

        /// <summary>Plot area background.</summary>
        public static string DataBackground => Mix(Background, IsLight ? "#000000" : "#FFFFFF", 0.025);
        /// <summary>Axis labels / light titles.</summary>
        public static string AxisText => IsLight ? "#4A5566" : "#93A0B2";
        /// <summary>Gridlines and spines.</summary>
        public static string Grid => Mix(Background, IsLight ? "#000000" : "#FFFFFF", IsLight ? 0.10 : 0.07);
        /// <summary>Dark axis text / title on a light theme.</summary>
        public static string NormAxis => IsLight ? "#2E3846" : "#C7D1DE";

        /// <summary>Relative luminance of the plot area background.</summary>
        public static double DataLuminance => Luminance(DataBackground);

        /// <summary>
        /// Returns a WCAG-contrast-adjusted version of <paramref name="hex"/> against the current
        /// data background, preserving its hue/saturation (only lightness changes) so the colour's
        /// recognisability per tag is kept but it also becomes discernible on the theme's plot area.
        /// </summary>
        public static string Adapt(string hex)
        {
            // Non-hex input is returned unchanged instead of reaching the contrast maths, which
            // would throw.
            if (!IsHex(hex)) return hex;
            string bg = DataBackground;
            // 3:1 is the WCAG minimum contrast for graphical objects.
            if (Contrast(hex, bg) >= 3.0) return hex;   // already readable - leave unchanged
            RgbToHsl(hex, out double h, out double s, out double l);
            bool light = IsLight;
            // Up to 20 steps of 0.04 lightness, darker on a light background and lighter on a dark
            // one; hue and saturation stay fixed.
            for (int i = 0; i < 20; i++)
            {
                l = light ? l - 0.04 : l + 0.04;
                // Stops at lightness 0.05 or 0.95; the fallback below is used then.
                if (l <= 0.05 || l >= 0.95) break;
                string cand = HslToHex(h, s, l);
                if (Contrast(cand, bg) >= 3.0) return cand;
            }
            // Reached when no step inside 0.05..0.95 meets 3:1.
            return light ? "#202833" : "#E4E9F0";       // fallback: the theme's generic text colour
        }

        /// <summary>
        /// Exactly "#" plus six hex digits; Rgb, Luminance and Mix assume this form.
        /// </summary>
        public static bool IsHex(string s)
            => s != null && s.Length == 7 && s[0] == '#' && int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);

        private static void Rgb(string hex, out double r, out double g, out double b)
        {
            r = int.Parse(hex.Substring(1, 2), NumberStyles.HexNumber) / 255.0;
            g = int.Parse(hex.Substring(3, 2), NumberStyles.HexNumber) / 255.0;
            b = int.Parse(hex.Substring(5, 2), NumberStyles.HexNumber) / 255.0;
        }

        public static double Luminance(string hex)
        {
            Rgb(hex, out double r, out double g, out double b);
            // sRGB linearisation as used by the WCAG relative-luminance formula.
            double F(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            return 0.2126 * F(r) + 0.7152 * F(g) + 0.0722 * F(b);
        }

        /// <summary>WCAG contrast ratio between two colours (1 ... 21), order-independent.</summary>
        public static double Contrast(string a, string b)
        {
            double l1 = Luminance(a), l2 = Luminance(b);
            // Example: white against black gives (1 + 0.05) / (0 + 0.05) = 21.
            return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
        }

        public static string Mix(string a, string b, double t)
        {
            Rgb(a, out double ar, out double ag, out double ab);
            Rgb(b, out double br, out double bg, out double bb);
            // t = 0 returns a and t = 1 returns b; Mix("#000000", "#FFFFFF", 0.5) rounds 127.5 to
            // even 128, giving "#808080".
            int M(double x, double y) => (int)Math.Round((x + (y - x) * t) * 255.0);
            return "#" + M(ar, br).ToString("X2") + M(ag, bg).ToString("X2") + M(ab, bb).ToString("X2");
        }

        /// <summary>RGB -> HSL (h in degrees 0..360, s and l in 0..1).</summary>
        private static void RgbToHsl(string hex, out double h, out double s, out double l)
        {
            Rgb(hex, out double r, out double g, out double b);
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2.0;
            // Greys have no hue, so h and s are set to 0.
            if (max == min) { h = s = 0; return; }
            double d = max - min;
            s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
            // Adding 6 keeps the hue non-negative when blue exceeds green.
            if (max == r) h = (g - b) / d + (g < b ? 6 : 0);
            else if (max == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h *= 60;
        }

        private static string HslToHex(double h, double s, double l) => Palette.FromHsl(h, s, l);
    }
}
