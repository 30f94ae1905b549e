/*
 * Gives the chart area a solid fill in the spec's background colour and hides its outline.
 */
namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class ChartStyler
        {
            internal void ApplyChartAreaFill()
            {
                // Office flags use -1 for true and 0 for false.
                ch.ChartArea.Format.Fill.Visible = -1;
                ch.ChartArea.Format.Fill.Solid();
                ch.ChartArea.Format.Fill.ForeColor.RGB = Rgb(sheet.spec.Bg);
            }

            internal void HideChartAreaBorder()
            {
                ch.ChartArea.Format.Line.Visible = 0;
            }
        }
    }
}
