using System;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        // 在序列第 2 个点上维护数据标签（文字、位置、字体与线条同色）
        private static void ApplyPointLabel(dynamic series, bool inWindow, string text, int position)
        {
            // Excel's Points collection is 1-based, so this is the second point.
            dynamic point = series.Points(2);
            bool hasLabel = (bool)point.HasDataLabel;
            if (!inWindow)
            {
                if (hasLabel) point.HasDataLabel = false;
                return;
            }
            // Styling is applied only when the label is created; an existing label keeps its font
            // and colour.
            if (!hasLabel)
            {
                Try(() => { if ((bool)series.Points(1).HasDataLabel) series.Points(1).HasDataLabel = false; });
                point.HasDataLabel = true;
                point.DataLabel.Font.Size = 8;
                point.DataLabel.Font.Bold = true;
                point.DataLabel.Font.Color = (int)series.Format.Line.ForeColor.RGB;
                Try(() => { series.HasLeaderLines = false; });
            }
            dynamic label = point.DataLabel;
            // Text and position are written only when they differ.
            if (Convert.ToString(label.Text) != text) label.Text = text;
            if (Convert.ToInt32(label.Position) != position) label.Position = position;
        }
    }
}
