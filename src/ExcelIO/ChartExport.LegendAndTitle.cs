/*
 * Sets legend, title, blank-cell and axis-crossing properties on objects held in the styler's
 * fields, using fixed constants and colours taken from the sheet spec or tag.
 */
namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class ChartStyler
        {
            internal void StyleLegend()
            {
                ch.Legend.Position = -4160;
                ch.Legend.Font.Size = 8;
                ch.Legend.Font.Color = Rgb(this.sheet.spec.AxisText);
            }

            internal void TrimLegendEntries()
            {
                // Deletes from the last entry down to dataCount + 1, so earlier indices stay valid
                // while later entries go; with Count 5 and dataCount 3 it deletes entries 5 and 4,
                // and deletes nothing if dataCount is at least Count.
                for (int i = (int)ch.Legend.LegendEntries().Count; i > this.dataCount; i--)
                {
                    ch.Legend.LegendEntries(i).Delete();
                }
            }

            internal void ShowBlanksAsGaps()
            {
                ch.DisplayBlanksAs = 1;
            }

            internal void StyleTitle()
            {
                ch.ChartTitle.Font.Size = 9;
                ch.ChartTitle.Font.Bold = true;
                // Multi charts use the shared axis text colour; otherwise the title takes the
                // tag's colour.
                ch.ChartTitle.Font.Color = Rgb(this.multi ? this.sheet.spec.AxisText : this.tag.Color);
            }

            internal void CrossXAxisAtMinimum()
            {
                ax.Crosses = 4;
            }

            internal void CrossYAxisAtMinimum()
            {
                ay.Crosses = 4;
            }
        }
    }
}
