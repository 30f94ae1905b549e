using System;
using System.Collections.Generic;
using System.Globalization;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// The event-notes sheet ("WB_事件标注", with legacy "PT_事件标注" still recognised): 时间 / 位号 / 标识 / 备注 / 行动项 rows.
    /// Time is stored as elapsed days from the trend-window start.
    /// </summary>
    public static partial class EventSheet
    {
        // ----------------------------------------------------------- 事件 sheet

        /// <summary>The "WB_事件标注" sheet in <paramref name="wb"/>. Without <paramref name="create"/> a
        /// "PT_事件标注" sheet from older files is returned instead, or null if there is neither; with
        /// <paramref name="create"/> a missing "WB_事件标注" sheet is added after the last sheet.</summary>
        private static dynamic FindNotesSheet(dynamic wb, bool create)
        {
            if (wb == null) return null;
            foreach (var sh in wb.Worksheets)
                if (string.Equals(Convert.ToString(sh.Name), NotesSheet, StringComparison.OrdinalIgnoreCase))
                    return sh;
            // The legacy name is only a fallback for reading. With create, a legacy sheet is
            // ignored and a new "WB_事件标注" sheet is added.
            if (!create)
                foreach (var sh in wb.Worksheets)
                    if (string.Equals(Convert.ToString(sh.Name), LegacyNotesSheet, StringComparison.OrdinalIgnoreCase))
                        return sh;
            if (!create) return null;
            var added = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            added.Name = NotesSheet;
            return added;
        }

        private static void Try(Action a) { try { a(); } catch { } }

        /// <summary>Notes ("备注"/标注) keyed by event millis-since-trend-start + "|" + tag (tag may be "" — a
        /// tag-less event) — table-direct, so a tag containing the match delimiters can't misparse its key.</summary>
        public static Dictionary<string, string[]> NotesFromTable(EventTable t)
        {
            var notes = new Dictionary<string, string[]>();
            if (t == null || t.Rows < 2) return notes;            // header only (or nothing): no events to resolve
            int timeCol = ColOf(t, "时间", "Time"), tagCol = ColOf(t, "位号", "Tag");   // time + tag = the identity key
            int flagCol = ColOf(t, "标识", "Flag"), noteCol = ColOf(t, "备注", "Note"), actionCol = ColOf(t, "行动项", "Action");
            // Needs time and tag for the key, plus at least one content column.
            if (timeCol < 0 || tagCol < 0 || (flagCol < 0 && noteCol < 0 && actionCol < 0)) return notes;
            for (int r = 1; r < t.Rows; r++)                        // row 0 is the header
            {
                var tv = t.Cells[r, timeCol];
                // Only numeric time cells count, so rows with text or empty times are skipped.
                if (!(tv is double dt)) continue;
                string flag = flagCol >= 0 ? t.Text(r, flagCol).Trim() : "", note = noteCol >= 0 ? t.Text(r, noteCol).Trim() : "", act = actionCol >= 0 ? t.Text(r, actionCol).Trim() : "";
                // Rows with no flag, note or action add no entry.
                if (flag.Length == 0 && note.Length == 0 && act.Length == 0) continue;
                string tag = t.Text(r, tagCol).Trim();
                // Days times 86,400,000 gives milliseconds, e.g. 0.5 d → "43200000|TIC101".
                // Rounding keeps float noise from splitting one instant into two keys. A later row
                // with the same key overwrites an earlier one.
                notes[Math.Round(dt * 86_400_000).ToString(CultureInfo.InvariantCulture) + "|" + tag] = new[] { flag, note, act };
            }
            return notes;
        }

        private static string Str(object v)
            => v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();

        // -------------------------------------------------- event-list columns

        /// <summary>Names other tools use for an event-record sheet.</summary>
        private static readonly string[] AutoNames = { "事件", "Events", "事件记录", "Event", "Alarms", "报警", "Alarm" };

        /// <summary>Column INDEX of the first header in row 0 matching one of <paramref name="names"/>
        /// (case-insensitive); none → -1.</summary>
        private static int ColOf(EventTable t, params string[] names)
        {
            // Columns are scanned outermost, so the leftmost matching column wins, whichever of
            // the names it matches.
            for (int c = 0; c < t.Cols; c++)
                foreach (var n in names)
                    if (string.Equals(t.Text(0, c).Trim(), n, StringComparison.OrdinalIgnoreCase)) return c;
            return -1;
        }
    }
}
