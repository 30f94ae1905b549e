using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        public const string NotesSheet = "WB_事件标注";
        public const string LegacyNotesSheet = "PT_事件标注";

        public static void ListSheets(Action<List<SheetRef>> callback)
        {
            Xl.Queue(new ExcelAction(() =>
            {
                var list = new List<SheetRef>();
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    foreach (var wb in app.Workbooks)
                        foreach (var ws in wb.Worksheets)
                        {
                            string n = Convert.ToString(ws.Name);
                            // Skips every sheet with either prefix, not only the two annotation
                            // sheets.
                            if (n.StartsWith("WB_") || n.StartsWith("PT_")) continue;
                            // An empty sheet still reports one row and one column.
                            var used = ws.UsedRange;
                            list.Add(new SheetRef
                            {
                                Workbook = Convert.ToString(wb.Name),
                                Sheet = n,
                                Rows = (int)used.Rows.Count,
                                Cols = (int)used.Columns.Count
                            });
                        }
                }
                catch (Exception e) { Log.Error("列出工作表", e); }
                // Runs even after an error, so the caller gets the sheets collected before the
                // failure, possibly none.
                callback(list);
            }));
        }
    }
}
