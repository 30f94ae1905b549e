/*
 * Reads a worksheet's used range on Excel's main thread, turns up to maxRows rows into an
 * EventTable, and passes it to the callback, which gets null if the read fails before ToTable
 * returns.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        /// <summary>
        /// 工作簿 workbook 的表 sheet 的事件列值，最多 maxRows 行。
        /// 读取会在主线程进行。
        /// </summary>
        /// <param name="workbook">工作簿名称 (包括后缀，如 a.xlsx)。</param>
        /// <param name="sheet">表名称。</param>
        /// <param name="maxRows">允许的最大行数。</param>
        public static void ReadSheet(string workbook, string sheet, int maxRows, Action<EventTable> callback)
        {
            // The read runs inside the queued action, so ReadSheet returns at once and the
            // callback fires later.
            Xl.Queue(new ExcelAction(() =>
            {
                EventTable et = null;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.Workbooks[workbook];
                    dynamic ws = wb.Worksheets[sheet];

                    dynamic rng = ws.UsedRange;
                    int totalRows = (int)rng.Rows.Count;
                    // With 500 used rows and maxRows 200, only the first 200 rows are read.
                    int rowsToRead = Math.Min(totalRows, maxRows);

                    dynamic dataRng = rng.Resize(rowsToRead, (int)rng.Columns.Count);
                    dynamic r = dataRng.Value2;
                    et = ToTable(r, rowsToRead, (int)rng.Columns.Count, workbook + "!" + sheet);
                    et.NumberFormat = SafeFormat(rng);
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, never rethrown.
                    Log.Error("读取工作表 " + sheet, ex);
                }

                // 确保回调总是执行。
                callback(et);
            }));
        }
    }
}
