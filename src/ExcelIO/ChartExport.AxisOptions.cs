namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class ChartStyler
        {
            internal void SetLogScale()
            {
                ((dynamic)ay).ScaleType = -4133;   // xlScaleLogarithmic
            }

            internal void HideTickLabels()
            {
                ((dynamic)ax).TickLabelPosition = -4142;   // xlTickLabelPositionNone
            }

            internal void HideGridlines()
            {
                ((dynamic)ax).HasMajorGridlines = false;
            }

            internal void ShowValueTitle()
            {
                // These calls are late-bound, so a misspelled member fails only at runtime.
                dynamic valueAxis = ay;
                // Set HasTitle first: Excel creates the AxisTitle object only once it is true, so
                // reading AxisTitle before this fails.
                valueAxis.HasTitle = true;
                valueAxis.AxisTitle.Text = unit;
                valueAxis.AxisTitle.Font.Size = 8;
                valueAxis.AxisTitle.Font.Bold = false;
                valueAxis.AxisTitle.Font.Color = Rgb(sheet.spec.AxisText);
            }
        }
    }
}
