/*
 * Finds the first worksheet in the active workbook whose trimmed name matches an AutoNames entry,
 * ignoring case, and turns its used range into an EventTable labelled workbook!sheet. The work
 * runs inside the action given to Xl.Queue, and the callback receives the table, or null when
 * there is no workbook, no match, or an error.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        public static void ReadAutoSheet(Action<EventTable> callback)
        {
            Xl.Queue(() =>
            {
                EventTable result = null;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.ActiveWorkbook;
                    if (wb != null)
                    {
                        foreach (dynamic ws in wb.Worksheets)
                        {
                            string n = Convert.ToString(ws.Name).Trim();
                            bool ok = false;
                            // The inner loop keeps scanning after a match; ok only records whether
                            // any name matched.
                            foreach (var a in AutoNames) if (string.Equals(n, a, StringComparison.OrdinalIgnoreCase)) ok = true;
                            if (!ok) continue;
                            dynamic used = ws.UsedRange;
                            EventTable dt = ToTable(used.Value2,
                                (int)used.Rows.Count, (int)used.Columns.Count,
                                Convert.ToString(wb.Name) + "!" + n);
                            dt.NumberFormat = SafeFormat(used);
                            result = dt;
                            break;
                        }
                    }
                }
                catch (Exception ex) { Log.Error("自动读取事件表", ex); }
                // This sits outside the try, so the callback still runs after a logged failure.
                callback(result);
            });
        }
    }
}
