namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// Native Excel chart export: styles the live chart object built from the
    /// trend data before it is exported as an image.
    /// </summary>
    public static partial class ChartExport
    {
        /// <summary>
        /// Chart-styling steps run against the late-bound Excel chart (ch) and
        /// its value axis (ay), using the chart spec carried by sheet.
        /// </summary>
        private sealed partial class ChartStyler
        {
            /// <summary>Solid plot-area fill in the spec's plot background colour.</summary>
            internal void ApplyPlotAreaFill()
            {
                // Office tri-state true is -1, not 1; the fill must be visible or the solid colour
                // set below won't show.
                ch.PlotArea.Format.Fill.Visible = -1;
                ch.PlotArea.Format.Fill.Solid();
                ch.PlotArea.Format.Fill.ForeColor.RGB = ChartExport.Rgb(sheet.spec.PlotBg);
            }

            /// <summary>Thin major gridlines on the value axis in the spec's grid colour.</summary>
            internal void ApplyValueAxisGridlines()
            {
                // This must come before any MajorGridlines access, because the gridlines object
                // exists only once they are enabled.
                ay.HasMajorGridlines = true;
                ay.MajorGridlines.Format.Line.ForeColor.RGB = ChartExport.Rgb(sheet.spec.Grid);
                // Line weight is in points, so these are half-point lines.
                ay.MajorGridlines.Format.Line.Weight = 0.5;
            }
        }
    }
}
