/*
 * Stores one text string in a very hidden sheet of the active workbook, one chunk per row in
 * column A. Save splits the text into "s:"-prefixed chunks, and Load joins them back in row order.
 * Both run through Xl.Queue and report through a callback.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    /// 把标注列表存到工作簿里一张隐藏的表（对齐 VBA 的 wbRemarkSheet）：
    ///   A1 起每格一行 JSON（超长文本自动拆多行，读的时候拼回去）。
    ///   这样标注跟着工作簿走、换电脑也在，不用再弹保存文件的窗口。
    public static class AnnotationStore
    {
        public const string SheetName = "WB_标注";
        /// <summary>
        /// Excel holds at most 32767 characters per cell, so each chunk stays below that.
        /// </summary>
        private const int Chunk = 30000;   // 单格最多字符数，留出余量

        public static void Load(Action<string> callback)
        {
            Xl.Queue(() =>
            {
                var sb = new System.Text.StringBuilder();
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic sheet = FindSheet(app.ActiveWorkbook, false);
                    if (sheet != null)
                    {
                        // Value2 gives a 2-D array for several cells but a plain value for one
                        // cell, so both cases are handled; only the first column is read.
                        object raw = sheet.UsedRange.Value2;
                        if (raw is object[,] arr)
                        {
                            int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                            for (int r = 0; r < arr.GetLength(0); r++) sb.Append(Un(arr[r0 + r, c0]));
                        }
                        else if (raw != null) sb.Append(Un(raw));
                    }
                }
                catch (Exception ex) { Log.Error("读取标注表", ex); }
                // Runs even after an exception, so the callback may get partial or empty text.
                callback(sb.ToString());
            });
        }

        public static void Save(string text, Action<bool> callback = null)
        {
            text = text ?? "";
            // This is ceiling division: 65000 characters give n = 3, with chunks of 30000, 30000
            // and 5000.
            int n = (text.Length + Chunk - 1) / Chunk;
            // Keeps at least one row so the array is valid when n is 0; nothing is written then.
            var data = new object[Math.Max(1, n), 1];
            for (int i = 0; i < n; i++)
                data[i, 0] = "s:" + text.Substring(i * Chunk, Math.Min(Chunk, text.Length - i * Chunk));

            Xl.Queue(() =>
            {
                bool ok = false;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic sheet = FindSheet(app.ActiveWorkbook, n > 0);      // 没内容就不为它建表
                    if (sheet != null)
                    {
                        // Clears leftover rows from a longer earlier save. With empty text, an
                        // existing sheet is only emptied.
                        sheet.Cells.Clear();
                        if (n > 0)
                        {
                            sheet.Range("A1").Resize(n, 1).Value2 = data;
                        }
                    }
                    ok = true;
                }
                catch (Exception ex) { Log.Error("保存标注表", ex); }
                callback?.Invoke(ok);
            });
        }

        private static dynamic FindSheet(dynamic wb, bool create)
        {
            if (wb == null) return null;
            foreach (dynamic sh in wb.Worksheets)
                if (string.Equals(Convert.ToString(sh.Name), SheetName, StringComparison.OrdinalIgnoreCase)) return sh;
            if (!create) return null;

            dynamic active = wb.ActiveSheet;
            // Adding a sheet activates it, so the previous sheet is re-activated afterwards.
            dynamic ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            ws.Name = SheetName;
            ws.Cells.NumberFormat = "@";            // 文本格式：JSON 里不会被当公式/数字
            ws.Visible = 2;                         // xlSheetVeryHidden：隐掉，又不让用户误点
            try { active?.Activate(); } catch { }
            return ws;
        }

        private static string Un(object v)
        {
            string t = v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            // Values without the prefix pass through unchanged.
            return t.StartsWith("s:") ? t.Substring(2) : t;
        }
    }
}
