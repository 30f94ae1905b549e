using System;
using System.Windows;
using System.Windows.Threading;

namespace FenvoNo.UI
{
    // ───────── 视图切换：曲线 / 表格 / 散点 / 相关 / 滞后 ─────────
    public partial class TrendWindow
    {
        private bool _tableMode => _viewKind == ViewKind.Table;
        private bool IsAnaView => _viewKind == ViewKind.Scatter || _viewKind == ViewKind.Corr || _viewKind == ViewKind.Lag;

        /// <summary>五个视图单选钮（也由代码在设好单选钮后直接调用）：只显示一个中央视图。</summary>
        private void ViewMode_Click(object sender, RoutedEventArgs e)
        {
            _viewKind = TableViewRadio.IsChecked == true ? ViewKind.Table
                      : ScatterViewRadio.IsChecked == true ? ViewKind.Scatter
                      : CorrViewRadio.IsChecked == true ? ViewKind.Corr
                      : LagViewRadio.IsChecked == true ? ViewKind.Lag : ViewKind.Line;
            bool ana = IsAnaView, scat = _viewKind == ViewKind.Scatter, lag = _viewKind == ViewKind.Lag;
            // The other views cover the chart pane, which stays shown: PNG / copy render it.
            PlotHost.Visibility = _viewKind == ViewKind.Line ? Visibility.Visible : Visibility.Hidden;
            TableGrid.Visibility = _tableMode ? Visibility.Visible : Visibility.Collapsed;
            AnaPane.Visibility = ana ? Visibility.Visible : Visibility.Collapsed;
            // The correlation matrix replaces the analysis plot; the options follow the view.
            CorrPane.Visibility = _viewKind == ViewKind.Corr ? Visibility.Visible : Visibility.Collapsed;
            AnaPlot.Visibility = scat || lag ? Visibility.Visible : Visibility.Collapsed;
            AnaColor.Visibility = AnaFit.Visibility = AnaLine.Visibility = scat ? Visibility.Visible : Visibility.Collapsed;
            AnaLagMax.Visibility = AnaShadow.Visibility = lag ? Visibility.Visible : Visibility.Collapsed;
            AnaInfo.Visibility = Visibility.Collapsed;   // BuildScatter / BuildLag show it again
            if (ana && !_anaInit) InitAnaPlot();
            RefreshAltView();
            UpdateTagsAndLegend();
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        /// <summary>数据、视图、显隐或语言变了：重建当前的非曲线视图（分析图合并为一次后台重建）。</summary>
        private void RefreshAltView()
        {
            if (_tableMode) { RebuildTable(); return; }
            if (!IsAnaView || !_anaInit) return;
            FillAnaPickers();
            // SetX calls this on every pan step, so pending rebuilds are coalesced into one.
            if (_anaPending) return;
            _anaPending = true;
            Dispatcher.BeginInvoke(new Action(RebuildAna), DispatcherPriority.Background);
        }

        /// <summary>光标移动：散点图上的 C1 标记跟着走；勾了「用光标」且光标变了就按新区间重建。</summary>
        private void AnaCursorMoved()
        {
            if (!_anaInit || !IsAnaView) return;
            if (_viewKind == ViewKind.Scatter) { UpdateAnaC1(); AnaPlot.Refresh(); }
            if (AnaRangeC.IsChecked != true || (_c1.X == _anaLastA && _c2.X == _anaLastB)) return;
            _anaLastA = _c1.X; _anaLastB = _c2.X;
            RefreshAltView();
        }

        /// <summary>分析图配色跟随主题（同 BuildPlot / ApplyTheme）。</summary>
        private void InitAnaPlotColors()
        {
            ScottPlot.Plot plt = AnaPlot.Plot;
            plt.FigureBackground.Color = P(PlotTheme.Background);
            plt.DataBackground.Color = P(PlotTheme.DataBackground);
            plt.Axes.Color(P(PlotTheme.AxisText));
            plt.Grid.MajorLineColor = P(PlotTheme.Grid);
        }

        /// <summary>分析图渲染完：水印只盖数据区（像素 → 设备无关单位）。</summary>
        private void UpdateAnaWatermarkArea()
        {
            if (AnaWatermark == null) return;
            ScottPlot.PixelRect r = AnaPlot.Plot.LastRender.DataRect;
            double s = AnaPlot.DisplayScale > 0 ? AnaPlot.DisplayScale : 1;
            AnaWatermark.Area = r.Width > 0 ? new Rect(r.Left / s, r.Top / s, r.Width / s, r.Height / s) : Rect.Empty;
        }
    }
}
