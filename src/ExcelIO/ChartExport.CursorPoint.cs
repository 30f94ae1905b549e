using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>Rewrites X and Y of the one-point series when either coordinate has changed.</summary>
        private static void SetCursorPoint(dynamic series, double px, double py)
        {
            // A change in either coordinate rewrites both arrays, so the series always stays a
            // single point.
            if (!Near(FirstVal(series, true), px) || !Near(FirstVal(series, false), py))
            {
                series.XValues = new double[] { px };
                series.Values = new double[] { py };
            }
        }

        /// <summary>Shows or hides the marker of the first point and turns its data label off.</summary>
        private static void ShowCursorLabel(dynamic series, string txt, bool show)
        {
            // Excel point indexes start at 1, so this is the first point.
            dynamic point = series.Points(1);
            // 8 = xlMarkerStyleCircle, -4142 = xlMarkerStyleNone
            int markerStyle = show ? 8 : -4142;
            // Read and compared first so an unchanged style costs no write through automation.
            if (Convert.ToInt32(point.MarkerStyle) != markerStyle)
                point.MarkerStyle = markerStyle;
            if ((bool)point.HasDataLabel)
                point.HasDataLabel = false;
        }

        /// <summary>Writes the axis tick values as the series' X values and the given values as its Y values.</summary>
        private static void SetTickPoints(dynamic series, IEnumerable<double> ticks, double[] values)
        {
            series.XValues = ticks.ToArray();
            series.Values = values;
        }

        /// <summary>Vertical Y error bars from the tick points up by amount: they stand in for X gridlines.</summary>
        private static void SetTickBars(dynamic series, double amount)
        {
            series.ErrorBar(1, 2, 1, amount);   // xlY, xlErrorBarIncludePlusValues, xlErrorBarTypeFixedValue
        }

        /// <summary>Re-pins the measured plot box after the labels changed.</summary>
        private static void LayoutCard(dynamic ch, double l, double t, double w, double h)
        {
            ch.PlotArea.InsideLeft = l;
            ch.PlotArea.InsideTop = t;
            ch.PlotArea.InsideWidth = w;
            ch.PlotArea.InsideHeight = h;
        }
    }
}
