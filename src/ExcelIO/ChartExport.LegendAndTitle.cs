namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class ChartStyler
        {
            internal void StyleLegend()
            {
                dynamic chart = this.ch;
                // -4160 is Excel's top legend position.
                chart.Legend.Position = -4160;
                chart.Legend.Font.Size = 8;
                chart.Legend.Font.Color = Rgb(this.sheet.spec.AxisText);
            }

            internal void TrimLegendEntries()
            {
                dynamic chart = this.ch;
                // Delete from the last entry downward so the lower 1-based indexes stay valid.
                // Only entries past dataCount are removed, and none when Count is at most
                // dataCount.
                for (int i = (int)chart.Legend.LegendEntries().Count; i > this.dataCount; i--)
                {
                    chart.Legend.LegendEntries(i).Delete();
                }
            }

            internal void ShowBlanksAsGaps()
            {
                dynamic chart = this.ch;
                // 1 leaves blank cells unplotted, so lines break at gaps.
                chart.DisplayBlanksAs = 1;
            }

            internal void StyleTitle()
            {
                dynamic chart = this.ch;
                chart.ChartTitle.Font.Size = 9;
                chart.ChartTitle.Font.Bold = true;
                chart.ChartTitle.Font.Color = Rgb(this.multi ? this.sheet.spec.AxisText : this.tag.Color);
            }

            internal void CrossXAxisAtMinimum()
            {
                dynamic axis = this.ax;
                // 4 makes the other axis cross this one at its minimum.
                axis.Crosses = 4;
            }

            internal void CrossYAxisAtMinimum()
            {
                dynamic axis = this.ay;
                axis.Crosses = 4;
            }
        }
    }
}
