namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class ChartStyler
        {
            internal void SetLogScale()
            {
                ay.ScaleType = -4133;   // xlScaleLogarithmic
            }

            internal void HideTickLabels()
            {
                ax.TickLabelPosition = -4142;   // xlTickLabelPositionNone
            }

            internal void HideGridlines()
            {
                ax.HasMajorGridlines = false;
            }

            internal void ShowValueTitle()
            {
                // These calls are late-bound, so a misspelled member fails only at runtime.
                // Set HasTitle first: Excel creates the AxisTitle object only once it is true, so
                // reading AxisTitle before this fails.
                ay.HasTitle = true;
                ay.AxisTitle.Text = unit;
                ay.AxisTitle.Font.Size = 8;
                ay.AxisTitle.Font.Bold = false;
                ay.AxisTitle.Font.Color = Rgb(sheet.spec.AxisText);
            }
        }
    }
}
