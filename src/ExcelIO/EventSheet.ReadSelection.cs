/*
 * Queues work onto the Excel COM thread that reads the current selection, converts its values and
 * address label into an EventTable, and passes it to the callback. Several areas are cut to the
 * first, and a single cell widens to its surrounding region.
 */
using System;
using ExcelDna.Integration;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        /// <summary>
        /// 在 COM 线程读取用户当前选中区域。
        /// </summary>
        /// <param name="callback">回调在 Excel COM 线程执行。</param>
        public static void ReadSelection(Action<EventTable> callback)
        {
            Xl.Queue(new ExcelAction(delegate
            {
                EventTable eventTable = null;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic selection = app.Selection;
                    // Areas is 1-based, so index 1 is the first area.
                    if ((int)selection.Areas.Count > 1)
                        selection = selection.Areas[1];
                    // CountLarge is read as a double because the cell count can exceed the int
                    // range.
                    if (Convert.ToDouble(selection.CountLarge) <= 1)
                        selection = selection.CurrentRegion;
                    eventTable = ToTable(selection.Value2, (int)selection.Rows.Count, (int)selection.Columns.Count, "选区 " + Convert.ToString(selection.Address).Replace("$", ""));
                    eventTable.NumberFormat = SafeFormat(selection);
                }
                catch (Exception ex)
                {
                    Log.Error("读取选区事件", ex);
                }
                // Runs even after an error, and receives null if ToTable had not returned.
                callback(eventTable);
            }));
        }
    }
}
