/*
 * Reads a notes sheet from the active workbook into a map from key to three strings, on the work
 * queued through Xl. It also has two helpers: one reads a cell's number format, and one copies an
 * Excel value block into a zero-based EventTable. LoadNotes passes its map to the callback even
 * when the map is empty or only partly filled after an error.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        private static string SafeFormat(dynamic rng)
        {
            try
            {
                // Cells[2, 1] is 1-based, so this is the range's second row, first column; any
                // exception yields null.
                return Convert.ToString(rng.Cells[2, 1].NumberFormat);
            }
            catch { return null; }
        }

        private static FenvoNo.UI.EventTable ToTable(object value, int rows, int cols, string source)
        {
            var t = new FenvoNo.UI.EventTable { Source = source, Cells = new object[rows, cols] };
            var a = value as object[,];
            if (a != null)
            {
                // Lower bounds (usually 1 in Excel) shift the copy into zero-based Cells; rows and
                // cols must fit within the source.
                int r0 = a.GetLowerBound(0), c0 = a.GetLowerBound(1);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        t.Cells[r, c] = a[r + r0, c + c0];
            }
            else if (rows > 0 && cols > 0)
            {
                // A single-cell value arrives as a scalar, so it fills only the top-left slot.
                t.Cells[0, 0] = value;
            }
            return t;
        }

        // ---------------- 读 ----------------
        public static void LoadNotes(Action<Dictionary<string, string[]>> callback)
        {
            Xl.Queue(() =>
            {
                var map = new Dictionary<string, string[]>();
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    var ws = FindNotesSheet(app.ActiveWorkbook, false);
                    if (ws != null)
                    {
                        var arr = ws.UsedRange.Value2 as object[,];
                        if (arr != null)
                        {
                            int r0 = arr.GetLowerBound(0), r1 = arr.GetUpperBound(0);
                            int c0 = arr.GetLowerBound(1), c1 = arr.GetUpperBound(1);
                            // At least four columns are needed: bounds 1..4 give 4 - 1 = 3.
                            if (c1 - c0 >= 3)
                            {
                                bool hasHeader = string.Equals(Str(arr[r0, c0]), "Key", StringComparison.OrdinalIgnoreCase);
                                int keyCol = c0;
                                if (!hasHeader)
                                    for (int co = c0; co <= c1; co++)
                                        if (string.Equals(Str(arr[r0, co]), "Key", StringComparison.OrdinalIgnoreCase)) keyCol = co;
                                // The first row is always skipped as a header.
                                for (int r = r0 + 1; r <= r1; r++)
                                {
                                    string key = Str(arr[r, keyCol]);
                                    if (key.Length == 0) continue;
                                    // Later duplicate keys overwrite earlier ones. With a header,
                                    // offsets 3 and 4 fill the first two slots; otherwise offsets
                                    // 2 to 4 fill all three. Offset 4 becomes "" with only four
                                    // columns.
                                    map[key] = hasHeader
                                        ? new[] { Str(arr[r, c0 + 3]), c1 - c0 >= 4 ? Str(arr[r, c0 + 4]) : "", "" }
                                        : new[] { Str(arr[r, c0 + 2]), Str(arr[r, c0 + 3]), c1 - c0 >= 4 ? Str(arr[r, c0 + 4]) : "" };
                                }
                            }
                        }
                    }
                }
                catch (Exception x) { Log.Error("读取事件标注", x); }
                // Sits outside the try, so entries added before a failure still reach the
                // callback.
                callback(map);
            });
        }
    }
}
