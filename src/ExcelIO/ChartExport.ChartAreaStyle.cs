namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class ChartStyler
        {
            internal void ApplyChartAreaFill()
            {
                dynamic chart = ch;
                // Office interop tri-state values: -1 means true and turns the fill on.
                chart.ChartArea.Format.Fill.Visible = -1;
                chart.ChartArea.Format.Fill.Solid();
                chart.ChartArea.Format.Fill.ForeColor.RGB = Rgb(sheet.spec.Bg);
            }

            internal void HideChartAreaBorder()
            {
                dynamic chart = ch;
                // 0 is the Office tri-state false, so the border line is hidden.
                chart.ChartArea.Format.Line.Visible = 0;
            }
        }
    }
}
