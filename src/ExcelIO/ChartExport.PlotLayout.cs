namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        // Gridline colour and weight on the axis, inner plot area size, and a
        // title that sits over the chart instead of taking layout space.
        private static void ApplyGridlinesAndLayout(dynamic ch, dynamic ax, ChartSpec spec, double inT, double ih)
        {
            // Enabled first; the gridlines object exists only when this is on.
            ax.HasMajorGridlines = true;
            ax.MajorGridlines.Format.Line.ForeColor.RGB = Rgb(spec.Grid);
            ax.MajorGridlines.Format.Line.Weight = 0.5;

            ch.PlotArea.InsideLeft = PlotInL;
            ch.PlotArea.InsideTop = inT;
            ch.PlotArea.InsideWidth = 680.0;
            ch.PlotArea.InsideHeight = ih;

            // Kept out of layout so positioning the title cannot shrink or shift the plot area set
            // above.
            ch.ChartTitle.IncludeInLayout = false;
            ch.ChartTitle.Left = 82.0;
            ch.ChartTitle.Top = inT + 1;
        }
    }
}
