/*
 * Writes a list of flagged events to a notes worksheet inside an action queued through Xl.Queue,
 * then reports the outcome through a callback. The sheet is wiped and rebuilt each time: one
 * header row plus one text row per item, with column H (Key) hidden. The callback receives the
 * item count on success or -1 on failure.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        public static void SaveNotes(List<EventItem> flagged, Action<int> callback)
        {
            Xl.Queue(new ExcelAction(() =>
            {
                // Stays -1 if any step in the try block throws.
                int result = -1;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic ws = FindNotesSheet(app.ActiveWorkbook, true);
                    // Clearing and unhiding first keeps earlier rows and a previously hidden
                    // column H from carrying over.
                    ws.Cells.Clear();
                    ws.Cells.EntireColumn.Hidden = false;
                    string[] hdr = { Strings.L("ev.col.time"), Strings.L("ev.col.tag"), Strings.L("flag"), Strings.L("note"), Strings.L("ev.action"), Strings.L("ev.col.text"), Strings.L("ev.col.source"), "Key" };
                    // Row 0 holds the headers, so 3 items give a 4×8 array.
                    var arr = new object[flagged.Count + 1, hdr.Length];
                    for (int c = 0; c < hdr.Length; c++) arr[0, c] = hdr[c];
                    for (int i = 0; i < flagged.Count; i++)
                    {
                        var it = flagged[i];
                        arr[i + 1, 0] = DateTime.FromOADate(it.X).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        arr[i + 1, 1] = it.Tag;
                        arr[i + 1, 2] = it.Flag;
                        arr[i + 1, 3] = it.Note;
                        arr[i + 1, 4] = it.Action;
                        arr[i + 1, 5] = it.Text;
                        arr[i + 1, 6] = it.Source;
                        arr[i + 1, 7] = it.Key;
                    }
                    // Text format is applied before the values so Excel keeps timestamps and keys
                    // as typed strings.
                    ws.Range[ws.Cells[1, 1], ws.Cells[flagged.Count + 1, hdr.Length]].NumberFormat = "@";
                    ws.Range[ws.Cells[1, 1], ws.Cells[flagged.Count + 1, hdr.Length]].Value2 = arr;
                    ws.Rows[1].Font.Bold = true;
                    ws.Columns["A:G"].AutoFit();
                    Try(() =>
                    {
                        // Column E is capped at 60 after AutoFit and wrapped.
                        if ((double)ws.Columns["E"].ColumnWidth > 60) ws.Columns["E"].ColumnWidth = 60;
                        ws.Columns["E"].WrapText = true;
                    });
                    ws.Columns["H"].Hidden = true;
                    result = flagged.Count;
                }
                catch (Exception ex) { Log.Error("写入事件标注", ex); }
                // This sits outside the try, so the callback runs after both success and failure.
                callback(result);
            }));
        }
    }
}
