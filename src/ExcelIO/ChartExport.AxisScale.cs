using System;
using System.Collections.Generic;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>
        /// Scale settings of a value axis as they were before the chart was adjusted.
        /// </summary>
        private sealed class AxisScaleSnapshot
        {
            public bool IsAuto;
            public double Minimum;
            public double Maximum;
            public double MajorUnit;
            public string NumberFormat;
        }

        /// <summary>
        /// Reads the first column of a worksheet range as doubles; cells that are
        /// not numbers become NaN. Results are cached per address.
        /// </summary>
        private static double[] ReadRangeColumn(Dictionary<string, double[]> cache, object app, string addr)
        {
            double[] cached;
            if (cache.TryGetValue(addr, out cached))
                return cached;

            object raw = ((dynamic)app).Range(addr).Value2;
            double[] values;
            // Value2 is a two-dimensional array for a multi-cell range and a single value for one
            // cell, so both shapes are handled.
            object[,] grid = raw as object[,];
            if (grid != null)
            {
                // Bounds are read from the array and not assumed, so the loop is right whatever
                // base the array uses.
                int rowBase = grid.GetLowerBound(0);
                int colBase = grid.GetLowerBound(1);
                int count = grid.GetLength(0);
                values = new double[count];
                for (int i = 0; i < count; i++)
                {
                    object cell = grid[rowBase + i, colBase];
                    // Text, empty cells and Excel error values are not doubles and become NaN, so
                    // the result has one entry per row.
                    values[i] = cell is double ? (double)cell : double.NaN;
                }
            }
            else
            {
                values = new double[] { raw is double ? (double)raw : double.NaN };
            }

            // The same array is returned on every later hit, so a caller that changes it changes
            // the cache.
            cache[addr] = values;
            return values;
        }

        /// <summary>
        /// Captures the scale and tick label format of a value axis.
        /// The major unit is only read for linear axes.
        /// </summary>
        private static AxisScaleSnapshot CaptureAxisScale(object yAxis, bool logScale)
        {
            dynamic axis = yAxis;
            var snapshot = new AxisScaleSnapshot();
            // This is true if either end is automatic, so one fixed end is not kept on its own.
            snapshot.IsAuto = (bool)axis.MinimumScaleIsAuto || (bool)axis.MaximumScaleIsAuto;
            snapshot.Minimum = (double)axis.MinimumScale;
            snapshot.Maximum = (double)axis.MaximumScale;
            // MajorUnit stays 0 for a log axis.
            if (!logScale)
                snapshot.MajorUnit = (double)axis.MajorUnit;
            snapshot.NumberFormat = Convert.ToString(axis.TickLabels.NumberFormat) ?? "";
            return snapshot;
        }

        private static void ReadYScale(object yAxis, ref double y0, ref double y1, ref double step, ref string fmt, ref bool auto)
        {
            AxisScaleSnapshot s = CaptureAxisScale(yAxis, false);
            y0 = s.Minimum; y1 = s.Maximum; step = s.MajorUnit; fmt = s.NumberFormat; auto = s.IsAuto;
        }

        /// <summary>
        /// Sets the spacing of the major ticks on an axis.
        /// </summary>
        private static void SetXMajorUnit(object xAxis, double step, int axisRgb, int gridRgb)
        {
            ((dynamic)xAxis).MajorUnit = step;
        }

        /// <summary>
        /// Switches the tick labels of an axis to whole numbers unless they already are.
        /// </summary>
        private static void StyleNumericXAxis(object xAxis)
        {
            dynamic axis = xAxis;
            if (Convert.ToString(axis.TickLabels.NumberFormat) != "0")
                axis.TickLabels.NumberFormat = "0";
        }
    }
}
