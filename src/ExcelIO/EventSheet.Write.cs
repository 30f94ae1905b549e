/*
 * Writes a list of events to the active workbook's sheet named "事件" or "Events", adding one after
 * the last sheet if neither exists. The work is queued as an Excel action: the sheet is cleared, a
 * header row and one row per event are built into one array and written at once, then formatted.
 * The callback gets the sheet name, or null if any step threw.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
        public static void Write(List<UI.EventItem> events, Action<string> callback) => Xl.Queue(new ExcelAction(() =>
        {
            string sheet = null;
            try
            {
                dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                dynamic ws = null;
                // Names are trimmed and compared ignoring case, and the first match is used.
                foreach (dynamic s in wb.Worksheets) if (string.Equals(Convert.ToString(s.Name).Trim(), "事件", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(s.Name).Trim(), "Events", StringComparison.OrdinalIgnoreCase)) { ws = s; break; }
                if (ws == null)
                {
                    ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                    ws.Name = UI.Strings.English ? "Events" : "事件";
                }
                ws.Cells.Clear();
                var data = new object[events.Count + 1, 9];
                var h = new[] { UI.Strings.L("ev.col.time"), UI.Strings.L("ev.col.tag"), UI.Strings.L("ev.col.text"), UI.Strings.L("ev.col.cat"), UI.Strings.L("level"), UI.Strings.L("evsrc.state"), UI.Strings.L("flag"), UI.Strings.L("note"), UI.Strings.L("ev.action") };
                for (int k = 0; k < 9; k++) data[0, k] = h[k];
                for (int i = 0; i < events.Count; i++) { var e = events[i]; data[i + 1, 0] = e.X; data[i + 1, 1] = e.Tag; data[i + 1, 2] = e.Text; data[i + 1, 3] = e.Category; data[i + 1, 4] = e.Level; data[i + 1, 5] = e.IsReturn ? "NORMAL" : ""; data[i + 1, 6] = e.Flag; data[i + 1, 7] = e.Note; data[i + 1, 8] = e.Action; }
                ws.Range[ws.Cells[2, 7], ws.Cells[Math.Max(2, events.Count + 1), 9]].NumberFormat = "@";
                // With 3 events this range is A1:I4.
                ws.Range[ws.Cells[1, 1], ws.Cells[events.Count + 1, 9]].Value2 = data;
                ws.Range[ws.Cells[2, 1], ws.Cells[Math.Max(2, events.Count + 1), 1]].NumberFormat = "yyyy-mm-dd hh:mm:ss.000";
                ws.Rows[1].Font.Bold = true; ws.Columns["A:I"].AutoFit();
                Try(() => { if ((double)ws.Columns["I"].ColumnWidth > 60) ws.Columns["I"].ColumnWidth = 60; });
                sheet = Convert.ToString(ws.Name);
            }
            catch (Exception e) { Log.Error("写入事件表", e); }
            // This runs after the catch, so a failure still reaches the callback, with null.
            callback(sheet);
        }));
    }
}
