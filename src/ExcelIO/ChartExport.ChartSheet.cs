/*
 * Helpers that build the Excel formulas, labels and styling for the exported chart sheet.
 * ChartSheet draws on its spec, the english flag, Steps and the x/y reference arrays. TitleSpan
 * and AxisStyler reach the Excel chart and spec through their ChartStyler scope, which must be
 * assigned before their methods run.
 */
using System.Drawing;
using ScottPlot;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// Writes every curve's source data into the *active* workbook so the user
    /// can rebuild the history chart as a native Excel chart (resizable, reformattable).
    /// Time-axis positions are computed by sheet formulas from the step count (Steps).
    /// </summary>
    public static partial class ChartExport
    {
        private sealed partial class ChartSheet
        {
            internal void ResetColumnWidths()
            {
                // Puts every column back to the sheet's standard width in a single range
                // assignment.
                ws.Cells.EntireColumn.ColumnWidth = ws.StandardWidth;
            }

            internal void ResetRowHeights()
            {
                ws.Cells.EntireRow.RowHeight = ws.StandardHeight;
            }

            internal string AxisValueFormula(string link)
            {
                // Maps a step index to AK3 plus its fraction of Steps times AK4, so with AK3=10,
                // AK4=100 and link at Steps/2 the value is 60. Time values are scaled by 86400,
                // rounded, then divided back, which rounds a day-based date to the whole second.
                return spec.HasTime ? ("ROUND(($AK$3+" + link + "/" + Steps + "*$AK$4)*86400,0)/86400") : "ROUND($AK$3+" + link + "/" + Steps + "*$AK$4,0)";
            }

            internal string Text(string zh, string eng)
            {
                return english ? eng : zh;
            }

            internal string RangeValueFormula(string link)
            {
                // MIN and ABS interpolate between B3 and D3 in either order, so with B3=20 and
                // D3=10 a link equal to Steps gives 20.
                return spec.HasTime ? ("ROUND((MIN($B$3,$D$3)+" + link + "/" + Steps + "*ABS($D$3-$B$3))*86400,0)/86400") : "ROUND(MIN($B$3,$D$3)+" + link + "/" + Steps + "*ABS($D$3-$B$3),0)";
            }

            internal string LabelFormula(string name, string cell)
            {
                // For time data, the cell is formatted with a pattern chosen from the spec's data
                // span.
                return spec.HasTime ? ("=\"" + name + "  \"&TEXT(" + cell + ",\"" + ChartExport.ShortFmt(spec.DMax - spec.DMin, true) + "\")") : ("=\"" + name + "  \"&" + cell);
            }

            internal string TagLabel(int k)
            {
                return "#" + spec.Tags[k].No + " " + spec.Tags[k].Tag;
            }

            internal string XColumn(int k)
            {
                return xRefs[k];
            }

            internal string YColumn(int k)
            {
                return yRefs[k];
            }

            internal int TagDecimals(int k)
            {
                return spec.Tags[k].Decimals;
            }
        }

        private sealed class TitleSpan
        {
            public int start;

            public int length;

            public string hex;

            public ChartExport.ChartStyler scope;

            internal void ApplyColor()
            {
                // Recolours only the title characters from start for length.
                scope.ch.ChartTitle.Characters(this.start, this.length).Font.Color = ChartExport.Rgb(this.hex);
            }
        }

        private sealed partial class AxisStyler
        {
            public object axis;

            public ChartExport.ChartStyler scope;

            internal void StyleTickLabels()
            {
                // The axis is stored as object, so its members are reached by late binding.
                dynamic target = axis;
                target.TickLabels.Font.Size = 8;
                target.TickLabels.Font.Color = ChartExport.Rgb(this.scope.sheet.spec.AxisText);
            }
        }
    }
}
