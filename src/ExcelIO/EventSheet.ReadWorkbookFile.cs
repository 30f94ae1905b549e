/*
 * Reads the workbook at path inside a delegate handed to Xl.Queue: every worksheet's used range,
 * capped at maxRows rows, becomes an EventTable via ToTable, labelled "fileName!sheetName". A
 * workbook already open under the same full path is reused and left open; otherwise it is opened
 * read-only and closed afterwards. Screen updating is suspended and restored, and the previously
 * active workbook is reactivated. Errors are only logged, and callback then receives the tables
 * gathered so far.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// EventSheet: 依赖 Excel API ，故不直接使用 EventTable
    /// </summary>
    public static partial class EventSheet
    {
        /// <summary>
        /// 通过操作 Excel 来读取历史记录表（异步调用）
        /// </summary>
        /// <param name="path">文件全路径</param>
        /// <param name="maxRows">最大行数</param>
        /// <param name="callback">读取后的回调</param>
        public static void ReadWorkbookFile(string path, int maxRows, Action<List<EventTable>> callback)
        {
            Xl.Queue(delegate ()
            {
                var tables = new List<EventTable>();
                dynamic app = ExcelDnaUtil.Application;
                dynamic activeBook = null;
                // Defaults to true so that the finally block turns screen updating back on even if
                // reading the original setting throws.
                bool screenUpdating = true;
                try
                {
                    activeBook = app.ActiveWorkbook;

                    // --- 挂起屏幕刷新 ---
                    screenUpdating = (bool)app.ScreenUpdating;
                    app.ScreenUpdating = false;

                    // 1. 尝试查找已打开的同名文件
                    dynamic bookObj = null;
                    foreach (dynamic wb in app.Workbooks)
                    {
                        // Full paths are compared case-insensitively, so a book the user already
                        // has open is read in place and not opened a second time.
                        if (string.Equals(Convert.ToString(wb.FullName), path, StringComparison.OrdinalIgnoreCase))
                        {
                            bookObj = wb;
                            break;
                        }
                    }

                    bool isNewOpen = false;
                    // 2. 打开文件
                    if (bookObj == null)
                    {
                        // ReadOnly = true: 防止误修改
                        bookObj = app.Workbooks.Open(path, UpdateLinks: 0, ReadOnly: true);
                        // Only workbooks opened here are marked for closing, so the user's own
                        // open book stays open.
                        isNewOpen = true;
                    }

                    // 3. 遍历读取
                    string fileName = System.IO.Path.GetFileName(path);
                    foreach (dynamic ws in bookObj.Worksheets)
                    {
                        try
                        {
                            dynamic used = ws.UsedRange;
                            // The row count is capped at maxRows: a 500-row used range with
                            // maxRows 200 reads 200 rows, and a maxRows of 0 or less skips every
                            // sheet.
                            int rCount = Math.Min((int)used.Rows.Count, maxRows);
                            int cCount = (int)used.Columns.Count;

                            if (rCount < 1 || cCount < 1) continue;

                            // Resize keeps the used range's top-left cell, so the data may not
                            // start at A1.
                            dynamic data = used.Resize(rCount, cCount).Value2;

                            // 调用 UI 层的转换逻辑
                            tables.Add(ToTable(data, rCount, cCount, fileName + "!" + Convert.ToString(ws.Name)));
                        }
                        catch (Exception ex) { Log.Error("读取工作表", ex); }
                    }

                    // 4. 清理
                    if (isNewOpen)
                    {
                        // Closes without saving, so Excel shows no save prompt.
                        bookObj.Close(false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("打开文件 " + path, ex);
                }
                finally
                {
                    // 恢复应用程序状态
                    try { app.ScreenUpdating = screenUpdating; } catch { }
                    try
                    {
                        // Opening a workbook makes it active, so the one that was active before is
                        // brought back.
                        if (activeBook != null) activeBook.Activate();
                    }
                    catch { }
                }

                // Runs inside the queued delegate after cleanup, with an empty list if the file
                // could not be opened.
                callback(tables);
            });
        }
    }
}
