/*
 * Theme handling for the trend window. Two color dialogs turn a picked color into a #RRGGBB
 * string: one stores it in a PlotTheme slot, the other hands it to a caller-supplied setter.
 * ApplyTheme then pushes the current PlotTheme onto the WPF resources, the ScottPlot figure, axes
 * and grid, the _c1/_c2 lines and every series view, and finally refreshes dependent overlays. The
 * log-scale and fill handlers change per-series state and then rebuild only what that state
 * affects.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using ScottPlot.TickGenerators;
using Point = System.Windows.Point;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        private void EditThemeSlot(int slot)
        {
            // The slot string is parsed by ColorConverter once for each of R, G and B; alpha is
            // dropped, so slots only ever hold opaque colors.
            var cur = PlotTheme.Slots[slot];
            using (var dlg = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true, AnyColor = true,
                Color = System.Drawing.Color.FromArgb(
                    ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cur)).R,
                    ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cur)).G,
                    ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cur)).B)
            })
            {
                // Cancelling returns before SetActive, so the active slot and theme stay
                // unchanged.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                PlotTheme.SetSlot(slot, "#" + dlg.Color.R.ToString("X2") + dlg.Color.G.ToString("X2")
                                            + dlg.Color.B.ToString("X2"));
            }
            // The edited slot becomes active before the slot buttons are rebuilt and the theme is
            // reapplied.
            PlotTheme.SetActive(slot);
            BuildThemeSlots();
            ApplyTheme();
        }

        /// <summary>自定义颜色：与主题槽同一个颜色对话框，确定后以 #RRGGBB 交给 set。</summary>
        private void PickColor(string current, System.Action<string> set)
        {
            using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true })
            {
                // The dialog is seeded only when the current value is hex; otherwise it opens with
                // its default color.
                if (PlotTheme.IsHex(current))
                {
                    var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(current);
                    dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                }
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                set("#" + dlg.Color.R.ToString("X2") + dlg.Color.G.ToString("X2") + dlg.Color.B.ToString("X2"));
            }
        }

        void ApplyTheme()
        {
            UiTheme.Apply(Resources);
            foreach (var it in _items) it.ThemeChanged();

            // 背景圖覆蓋時 figure / data 區設全透明，讓 WPF 端影像顯示出來
            bool bg = BgImage != null && BgImage.Visibility == Visibility.Visible;
            // With a visible background image, both plot layers become transparent, but PlotHost
            // below still gets the theme background.
            Plt.FigureBackground.Color = bg ? ScottPlot.Colors.Transparent : P(PlotTheme.Background);
            Plt.DataBackground.Color = bg ? ScottPlot.Colors.Transparent : P(PlotTheme.DataBackground);
            PlotHost.Background = Palette.ToBrush(PlotTheme.Background);
            Plt.Axes.Color(P(PlotTheme.AxisText)); // 所有軸 刻度 + 邊框色 拿使用者選的色
            Plt.Grid.MajorLineColor = P(PlotTheme.Grid);
            // This must follow the all-axes call above, which would otherwise overwrite the
            // _normAxis color.
            Plt.Axes.Color(_normAxis, P(PlotTheme.NormAxis));
            _c1.LineColor = P(PlotTheme.Adapt(C1Hex));
            _c2.LineColor = P(PlotTheme.Adapt(C2Hex));
            foreach (var v in _views)
            {
                // The color is always adapted from BaseHex, not from the previous Hex, so repeated
                // theme switches start from the same base.
                v.Hex = PlotTheme.Adapt(v.BaseHex);
                v.Item.ColorBrush = Palette.ToBrush(v.Hex);
                if (_numBadges.TryGetValue(v, out var nb)) nb.Background = v.Item.ColorBrush;
                ApplyStyle(v);
            }
            if (_selected != null)
            {
                StatsTag.Foreground = _selected.Item.ColorBrush;
                StyleTag.Foreground = _selected.Item.ColorBrush;
            }
            RebuildAlarmLines();
            UpdateWatermarkTone();
            UpdateReadouts();
            UpdateTagsAndLegend();
            LayoutOverlay();
            PlotCtl.Refresh();
            // Any exception from the analysis colors or alternate view is swallowed, so the main
            // plot update above still stands.
            try { InitAnaPlotColors(); RefreshAltView(); } catch { }
        }

        /// 依每條曲線的 Log 旗標設定該曲線 Y 軸（v.Axis）的 TickGenerator
        void ApplyLogAxis(SeriesView v) =>
            v.Axis.TickGenerator = v.Log ? new LogTickGenerator() : MakeYTicks();

        void SetLogScale(bool on)
        {
            _logScale = on;
            int fb = 0;
            foreach (var v in _views)
            {
                v.Log = on;
                ApplyLogAxis(v);
                // This counts series that have at least one non-NaN value ≤ 0. For example, with
                // three series and only one containing 0, fb is 1 and the log.nonpos.all message
                // gets 1.
                if (on && v.Data.Y.Any(y => !double.IsNaN(y) && y <= 0)) fb++;
            }
            StatusHover.Text = on
                ? (fb > 0 ? L("log.nonpos.all", fb) : L("log.on")) : "";
        }

        private void FillCheck_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked of null is treated as unchecked.
            if (_selected == null) return;        // 沒選中曲線就別套用
            _selected.Fill = FillCheck.IsChecked == true;
            // The parts are rebuilt first, then the overlays are restacked over them before the
            // refresh.
            RebuildParts(_selected);
            RestackOverlays();
            PlotCtl.Refresh();
        }
    }
}
