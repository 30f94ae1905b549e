/*
 * Draws a vertical cursor line as a three-point chart series and keeps a data label on its middle
 * point. SetCursorLine lays out the points, PlaceCursorLabel lifts the middle point to the label
 * height, and ApplyPointLabel shows, hides, styles and updates that label.
 */
using System;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        // 游标线：3 点竖线 (cx, y0)-(cx, y0)-(cx, y1)；第 2 点由 PlaceCursorLabel 抬到标签高度
        private static void SetCursorLine(dynamic series, double cx, double y0, double y1)
        {
            // Equal X values make the series a vertical segment, and the middle point starts at y0
            // so it adds no bend.
            series.XValues = new double[] { cx, cx, cx };
            series.Values = new double[] { y0, y0, y1 };
        }

        private static void PlaceCursorLabel(dynamic series, string txt, double yMid, int pos, bool inWin)
        {
            // Indexing goes through GetLowerBound because the returned array need not start at
            // zero.
            Array v = series.Values as Array;
            // Point 2 carries the label; it is lifted to yMid only when it is elsewhere.
            if (v != null && v.Length == 3 && !Near(Convert.ToDouble(v.GetValue(v.GetLowerBound(0) + 1)), yMid))
                series.Values = new double[] { Convert.ToDouble(v.GetValue(v.GetLowerBound(0))), yMid, Convert.ToDouble(v.GetValue(v.GetLowerBound(0) + 2)) };
            ApplyPointLabel(series, inWin, txt, pos);
        }

        // 在序列第 2 个点上维护数据标签（文字、位置、字体与线条同色）
        private static void ApplyPointLabel(dynamic series, bool inWindow, string text, int position)
        {
            // Points is counted from 1, so 2 is the middle point.
            dynamic point = series.Points(2);
            bool hasLabel = (bool)point.HasDataLabel;
            if (!inWindow)
            {
                if (hasLabel) point.HasDataLabel = false;
                return;
            }
            if (!hasLabel)
            {
                // Styling runs only when the label is first created.
                Try(() => { if ((bool)series.Points(1).HasDataLabel) series.Points(1).HasDataLabel = false; });
                point.HasDataLabel = true;
                point.DataLabel.Font.Size = 8;
                point.DataLabel.Font.Bold = true;
                // The colour is copied from the line only then, so a later line-colour change does
                // not reach the label.
                point.DataLabel.Font.Color = (int)series.Format.Line.ForeColor.RGB;
                Try(() => { series.HasLeaderLines = false; });
            }
            dynamic label = point.DataLabel;
            if (Convert.ToString(label.Text) != text) label.Text = text;
            if (Convert.ToInt32(label.Position) != position) label.Position = position;
        }
    }
}
