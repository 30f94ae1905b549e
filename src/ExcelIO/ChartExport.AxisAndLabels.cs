using System;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        // ---- axis scope: major unit and tick-label number format ----
        private static void SetYMajorUnit(dynamic ay, double step)
        {
            // Writes only when Excel is on automatic or the current major unit is not near step, so a
            // close-enough value is left alone; assigning MajorUnit also turns off the
            // automatic setting.
            if ((bool)ay.MajorUnitIsAuto || !ChartExport.Near((double)ay.MajorUnit, step))
                ay.MajorUnit = step;
        }

        private static void SetYFormat(dynamic ay, string yf, bool logScale)
        {
            ay.TickLabels.NumberFormat = yf;
        }

        // ---- plot-area placement inside the chart ----
        private static void ResizePlotArea(dynamic ch, double insideWidth, double insideHeight)
        {
            dynamic plotArea = ch.PlotArea;
            plotArea.InsideLeft = PlotInL;
            plotArea.InsideTop = InTop;
            plotArea.InsideWidth = insideWidth;
            plotArea.InsideHeight = insideHeight;
        }

        // ---- per-series data labels and X values ----
        private static void ClearDataLabels(dynamic series)
        {
            // Only writes when labels are present, skipping a needless change.
            if ((bool)series.HasDataLabels)
                series.HasDataLabels = false;
        }

        private static void ShowTickLabels(dynamic series, string[] tickText, int axisRgb)
        {
            // Labels are switched on before DataLabels() is read, so the styling below applies
            // to them.
            series.HasDataLabels = true;
            dynamic labels = series.DataLabels();
            labels.Position = 1;
            labels.Font.Size = 8;
            labels.Font.Color = axisRgb;
            for (int i = 0; i < tickText.Length; i++)
            {
                // Excel point indexes start at 1, so tick text i labels point i + 1.
                series.Points(i + 1).DataLabel.Text = tickText[i];
            }
        }

        private static void SetLimitLineX(dynamic series, double x0, double x1)
        {
            series.XValues = new double[] { x0, x1 };
        }
    }
}
