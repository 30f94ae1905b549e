/*
 * Adds or removes a data label on the second point of a chart series through late-bound COM calls,
 * and reports through a ref flag whether anything changed.
 */
using System;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>
        /// 根据 inside 开关为系列的报警点添加或移除数据标签。
        /// 添加时显示系列名称（不显示数值），8 号粗体，颜色取自系列线条颜色。
        /// 有变化时记录到 edgeLabelsToggled。
        /// </summary>
        private static void SetLimitLabel(dynamic ls, bool inside, ref bool edgeLabelsToggled)
        {
            dynamic series = ls;
            // Excel's Points collection is 1-based, so index 2 is the series' second point.
            dynamic point = series.Points(2);
            bool hasLabel = (bool)point.HasDataLabel;

            if (!inside)
            {
                // 关闭：仅在已有标签时移除
                if (hasLabel)
                {
                    point.HasDataLabel = false;
                    // The flag is only ever set to true and never cleared, so one flag can collect
                    // changes across several series.
                    edgeLabelsToggled = true;
                }
                return;
            }

            // 开启：已有标签则不变
            if (hasLabel) return;

            edgeLabelsToggled = true;
            point.HasDataLabel = true;
            point.DataLabel.ShowSeriesName = true;
            point.DataLabel.ShowValue = false;
            // A null series name becomes an empty string before the label position is chosen.
            point.DataLabel.Position = ChartExport.AlarmLabelPos(Convert.ToString(series.Name) ?? "");
            point.DataLabel.Font.Size = 8;
            point.DataLabel.Font.Bold = true;
            point.DataLabel.Font.Color = (int)series.Format.Line.ForeColor.RGB;
        }
    }
}
