/*
 * Carries what one detection pass produces: whether time was found and with what confidence, the
 * region's row and column counts, one X value per data row shared by the series, the detected
 * series and notes, timings, and the workbook, sheet and origin cell.
 */
using System.Collections.Generic;

namespace FenvoNo.Detection
{
    /// <summary>一次检测的完整结果。</summary>
    public class DetectionResult
    {
        public bool HasTime;
        public double Confidence;

        public int DataRows;
        public int HeaderRows;
        public int RangeRows;
        public int RangeCols;
        public int DataStartRow;

        public double[] RowX;                  // 每行的 X 值

        public List<TagSeries> Series = new List<TagSeries>();
        public string Source = "";
        public List<string> Notes = new List<string>();

        // —— 所在工作簿与区域位置 ——
        public string Book = "";
        public string Sheet = "";
        public int FirstCol = 1;
        public int RangeRow = 1;
        public int TimeColumn = -1;

        /// <summary>各阶段耗时。</summary>
        public string Timings = "";
    }
}
