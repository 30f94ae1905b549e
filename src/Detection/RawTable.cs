/*
 * Wraps a raw cell matrix with offsets so callers index the usable region from zero. It exposes
 * raw values, trimmed text and spreadsheet-style column letters, while number formats and a
 * format-read counter arrive as delegates.
 */
using System;
using System.Globalization;

namespace FenvoNo.Detection
{
    /// <summary>
    /// 一份未经解释的原始单元格矩阵，作为检测层的输入。
    /// </summary>
    public class RawTable
    {
        /// <summary>cells[r, c]，按 R0 / C0 偏移读取。</summary>
        public object[,] Cells;

        /// <summary>有效区域在 Cells 中的起点偏移。</summary>
        public int R0;
        public int C0;

        public int Rows;
        public int Cols;

        /// <summary>单元格的数字格式，null 表示未知。</summary>
        public Func<int, int, string> NumberFormat;

        /// <summary>读取 Number_format 的累计调用次数（性能诊断）。</summary>
        public Func<int> FormatCalls;

        /// <summary>读取单元格原始值。</summary>
        public object Get(int r, int c)
        {
            // Adds R0 and C0, so (0,0) maps to the region's first cell; indices outside the array
            // throw.
            return Cells[r + R0, c + C0];
        }

        /// <summary>单元格的文本形式（去首尾空白）。</summary>
        public string Text(int r, int c)
        {
            object v = Cells[r + R0, c + C0];
            if (v == null) return "";
            // Boxed int values yield empty text, the same as null.
            if (v is int) return "";
            if (v is string s) return s.Trim();
            // Invariant culture keeps the decimal separator a dot whatever the locale.
            if (v is double d) return d.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>列字母（A=1）。</summary>
        public string ColumnLetter(int c)
        {
            int n = FirstCol + c;
            string s = "";
            while (n > 0)
            {
                // Bijective base 26 with A=1: FirstCol 1 and c 27 give n 28, m 1 → "B", n 1, m 0 →
                // "A", result "AB".
                int m = (n - 1) % 26;
                s = (char)('A' + m) + s;
                n = (n - 1) / 26;
            }
            return s;
        }

        public int FirstRow = 1;   // 1 基
        public int FirstCol = 1;

        public string Source = "";   // 人类可读的来源描述
        public string Book = "";
        public string Sheet = "";
    }
}
