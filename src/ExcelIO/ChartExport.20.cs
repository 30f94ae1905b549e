using System;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        // ---- axis scope: major unit and tick-label number format ----
        private sealed partial class kd
        {
            internal void ApplyMajorUnit()
            {
                // Writes only when Excel is on automatic or the current step is not near ys0, so a
                // close-enough value is left alone; assigning MajorUnit also turns off the
                // automatic setting.
                if ((bool)ay.MajorUnitIsAuto || !ChartExport.Near((double)ay.MajorUnit, ys0))
                    ay.MajorUnit = ys0;
            }

            internal void ApplyNumberFormat()
            {
                ay.TickLabels.NumberFormat = yf;
            }
        }

        // ---- plot-area placement inside the chart ----
        private sealed class PlotAreaLayout
        {
            public double insideWidth;
            public double insideHeight;
            public ChartExport.kd scope;

            internal void ApplyInsideLayout()
            {
                dynamic plotArea = scope.ch.PlotArea;
                plotArea.InsideLeft = PlotInL;
                plotArea.InsideTop = 3d;
                plotArea.InsideWidth = insideWidth;
                plotArea.InsideHeight = insideHeight;
            }
        }

        // ---- per-series data labels and X values ----
        private sealed partial class kf
        {
            public dynamic series;
            public double x0;
            public double x1;
            public bool inside;
            public ChartExport.kd scope;
            public Action firstAction;
            public Action secondAction;

            internal void ClearDataLabels()
            {
                // Only writes when labels are present, skipping a needless change.
                if ((bool)series.HasDataLabels)
                    series.HasDataLabels = false;
            }

            internal void ApplyTickDataLabels()
            {
                // Labels are switched on before DataLabels() is read, so the styling below applies
                // to them.
                series.HasDataLabels = true;
                dynamic labels = series.DataLabels();
                labels.Position = 1;
                labels.Font.Size = 8;
                labels.Font.Color = scope.azs.axisRgb;
                for (int i = 0; i < scope.azs.tickText.Length; i++)
                {
                    // Excel point indexes start at 1, so tick text i labels point i + 1.
                    series.Points(i + 1).DataLabel.Text = scope.azs.tickText[i];
                }
            }

            internal void SetXValues()
            {
                series.XValues = new double[] { x0, x1 };
            }
        }
    }
}
