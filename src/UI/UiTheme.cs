using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FenvoNo.UI
{
    /// <summary>
    /// Application UI palette derived from PlotTheme.Background. The active background is used
    /// verbatim; light/dark only changes mix direction, never the background endpoint (pure
    /// black/white remain only endpoints).
    /// </summary>
    public static class UiTheme
    {
        /// <summary>
        /// Apply reads Cur[k] for each key, so every key here must be filled by Compute or Apply
        /// throws.
        /// </summary>
        public static readonly string[] Keys =
        {
            "Ui.Bg", "Ui.Input", "Ui.Panel", "Ui.Panel2", "Ui.Border", "Ui.Hover",
            "Ui.Text", "Ui.Text2", "Ui.Muted", "Ui.Faint", "Ui.Overlay", "Ui.Value", "Ui.Sel", "Ui.SelBorder",
            "Ui.Time"
        };

        private static readonly Dictionary<string, Brush> Cur = new Dictionary<string, Brush>();
        /// <summary>
        /// First use computes from the current PlotTheme background, which itself loads the saved
        /// theme.
        /// </summary>
        static UiTheme() => Compute();

        public static void Compute()
        {
            string M(string h, string i, double t) => PlotTheme.Mix(h, i, t);
            string bg = PlotTheme.Background;
            var c = new Dictionary<string, string>();

            c["Ui.Bg"] = bg;
            if (!PlotTheme.IsLight)
            {
                // Dark: panels are only a slight mix toward black; text/controls toward white.
                string panel = M(bg, "#000000", 0.30);
                c["Ui.Panel"] = panel;
                c["Ui.Input"] = M(panel, "#FFFFFF", 0.03);
                c["Ui.Panel2"] = M(panel, "#FFFFFF", 0.07);
                c["Ui.Border"] = M(panel, "#FFFFFF", 0.15);
                c["Ui.Hover"] = M(panel, "#FFFFFF", 0.20);
                c["Ui.Text"] = "#D1D4DC";
                c["Ui.Text2"] = "#B2B5BE";
                c["Ui.Muted"] = "#868993";
                c["Ui.Faint"] = "#5D606B";
                // The E6 prefix is the alpha byte of #AARRGGBB: 230/255, about 90 % opaque.
                c["Ui.Overlay"] = "#E6" + panel.Substring(1);
                c["Ui.Value"] = "#F0F3FA";
            }
            else
            {
                // Light: grey-white surfaces with blue-tinted greyscale text.
                string panel = M(bg, "#2A3A5E", 0.07);
                c["Ui.Panel"] = panel;
                c["Ui.Input"] = M(panel, "#FFFFFF", 0.80);
                c["Ui.Panel2"] = M(panel, "#FFFFFF", 0.55);
                c["Ui.Border"] = M(panel, "#2A3A5E", 0.18);
                c["Ui.Hover"] = M(panel, "#2A3A5E", 0.10);
                c["Ui.Text"] = "#131722";        // near-black body
                c["Ui.Text2"] = "#2A2E39";
                c["Ui.Muted"] = "#5D606B";
                c["Ui.Faint"] = "#9598A1";
                c["Ui.Overlay"] = "#E6" + M(bg, "#FFFFFF", 0.50).Substring(1);
                c["Ui.Value"] = "#131722";
            }
            // Computed after the branch because it builds on whichever Ui.Hover was set there.
            c["Ui.Sel"] = PlotTheme.Mix(c["Ui.Hover"], "#2962FF", PlotTheme.IsLight ? 0.18 : 0.28);
            c["Ui.SelBorder"] = "#2962FF";
            c["Ui.Time"] = PlotTheme.IsLight ? "#9A6700" : "#F4CF4E";

            foreach (var kv in c)
            {
                // Frozen brushes are read-only and can be shared across threads.
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(kv.Value));
                b.Freeze();
                Cur[kv.Key] = b;
            }
        }

        /// <summary>
        /// Unknown keys return magenta, so a missing entry shows on screen instead of throwing.
        /// </summary>
        public static Brush B(string key) => Cur.TryGetValue(key, out Brush b) ? b : Brushes.Magenta;

        /// <summary>Refresh the current palette and update every UI resource in place, so existing
        /// DynamicResource references update without rebuilding the window tree.</summary>
        public static void Apply(ResourceDictionary res)
        {
            // Recomputes first so the resources reflect the background active now.
            Compute();
            // Replacing each entry updates DynamicResource users; StaticResource users keep the
            // old brush.
            foreach (string k in Keys) res[k] = Cur[k];
        }
    }
}
