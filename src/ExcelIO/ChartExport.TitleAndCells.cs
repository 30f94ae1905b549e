using System;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// Excel chart and cell helpers used while exporting trend charts to a workbook.
    /// </summary>
    public static partial class ChartExport
    {
        /// <summary>Excel's xlTickLabelPositionNone.</summary>
        private const int XlTickLabelPositionNone = -4142;

        /// <summary>
        /// Gives the chart title a visible solid fill in the plot background colour,
        /// 20% transparent.
        /// </summary>
        private static void ApplyTitleFill(dynamic chart, int plotBgRgb)
        {
            // Office uses -1 for msoTrue.
            chart.ChartTitle.Format.Fill.Visible = -1;
            chart.ChartTitle.Format.Fill.Solid();
            // Office RGB puts red in the low byte, so plotBgRgb must use that order.
            chart.ChartTitle.Format.Fill.ForeColor.RGB = plotBgRgb;
            chart.ChartTitle.Format.Fill.Transparency = 0.2;
        }

        /// <summary>Hides the tick labels of the given axis.</summary>
        private static void HideTickLabels(dynamic axis)
        {
            axis.TickLabelPosition = XlTickLabelPositionNone;
        }

        /// <summary>
        /// Writes <paramref name="v"/> into the cell at <paramref name="addr"/> unless the cell
        /// already holds that number, so unchanged cells are not rewritten.
        /// </summary>
        private static void SetCell(dynamic ws, string addr, double v)
        {
            object current = ws.Range(addr).Value2;
            // The 1e-09 tolerance treats 1.0000000005 and 1.0 as equal. Empty or text cells are
            // always written. A NaN v against a numeric cell is skipped, because NaN comparisons
            // are false.
            if (current is double existing && !(Math.Abs(existing - v) > 1e-09)) return;
            ws.Range(addr).Value2 = v;
        }
    }
}
