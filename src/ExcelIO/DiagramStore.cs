/*
 * Keeps process diagrams (a PNG, its pin placements and options) in very hidden worksheets of the
 * active workbook, one sheet per diagram, and reads them back. Each sheet is a small two-column
 * layout: A1 holds a version marker, B2 to B7 hold name, mode, local path, pins, chunk count and
 * options. The PNG is stored either as Base64 split over column A from row 10, or as a file under
 * a per-user folder. Workbook access runs inside delegates passed to Xl.Queue, and LoadAll,
 * SaveAll and Remove report results through callbacks. Every written string is prefixed with "s:",
 * and that prefix is stripped on read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    public static class DiagramStore
    {
        public const string SheetName = "WB_工艺图";
        private const string Version = "FenvoNo Diagram v1";
        /// <summary>
        /// ChunkRow is the 1-based sheet row of the first Base64 chunk and matches array index 9 in
        /// SaveAll. ChunkLen keeps each cell below Excel's 32767-character cell limit.
        /// </summary>
        private const int ChunkRow = 10, ChunkLen = 30000;

        public static string LocalDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "diagrams"); }
        }

        /// <summary>
        /// Collects every sheet that passes IsDiagramSheet and parses it. The callback runs inside
        /// the queued delegate, even after an error, with whatever was gathered. A sheet that
        /// throws is logged and skipped, so the other sheets still load.
        /// </summary>
        public static void LoadAll(Action<List<DiagramDoc>> callback)
        {
            Xl.Queue(delegate
            {
                List<DiagramDoc> list = new List<DiagramDoc>();
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.ActiveWorkbook;
                    if (wb != null)
                    {
                        foreach (dynamic ws in wb.Worksheets)
                        {
                            string nm = Convert.ToString(ws.Name);
                            if (!IsDiagramSheet(nm)) continue;
                            try
                            {
                                object[,] a = ws.UsedRange.Value2 as object[,];
                                // Value2 is not a 2-D array when the used range is a single cell,
                                // so such a sheet is skipped.
                                if (a == null) continue;
                                DiagramDoc doc = Parse(a);
                                if (doc != null) { doc.SheetName = nm; list.Add(doc); }
                            }
                            catch (Exception ex) { Log.Error("读取工艺图 " + nm, ex); }
                        }
                    }
                }
                catch (Exception ex) { Log.Error("读取工艺图", ex); }
                callback(list);
            });
        }

        private static bool IsDiagramSheet(string name)
        {
            // Matches the base name and the numbered names that FreeSheetName produces, ignoring
            // case as FindSheet does.
            return string.Equals(name, SheetName, StringComparison.OrdinalIgnoreCase) || name.StartsWith("WB_工艺图_", StringComparison.OrdinalIgnoreCase);
        }

        private static DiagramDoc Parse(object[,] a)
        {
            // Cell takes 1-based sheet coordinates offset from the array bounds, and returns ""
            // past the used range. For example, if only column A is used, Cell(2, 2) is "".
            int r0 = a.GetLowerBound(0), c0 = a.GetLowerBound(1), r1 = a.GetUpperBound(0), c1 = a.GetUpperBound(1);
            Func<int, int, string> Cell = delegate(int r, int c)
            {
                if (r0 + r - 1 > r1 || c0 + c - 1 > c1) return "";
                return Un(a[r0 + r - 1, c0 + c - 1]);
            };
            // Without the exact marker in A1, the sheet is not a diagram, and null keeps it out of
            // LoadAll's list.
            if (Cell(1, 1) != Version) return null;
            DiagramDoc doc = new DiagramDoc();
            doc.Name = Cell(2, 2);
            // Any mode other than "local", including an empty cell, counts as embedded.
            doc.Embedded = Cell(3, 2) != "local";
            doc.LocalFile = Cell(4, 2);
            doc.Pins = ParsePins(Cell(5, 2));
            int nChunk;
            // A missing or non-numeric B6 leaves nChunk at 0, so no image is read from the sheet.
            int.TryParse(Cell(6, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out nChunk);
            doc.Options = DiagramOptions.Parse(Cell(7, 2));
            if (doc.Embedded)
            {
                StringBuilder sb = new StringBuilder();
                // Chunks are joined in row order; nChunk = 3 reads A10, A11 and A12.
                for (int i = 0; i < nChunk; i++) sb.Append(Cell(ChunkRow + i, 1));
                if (sb.Length > 0) doc.Png = Convert.FromBase64String(sb.ToString());
            }
            else if (File.Exists(doc.LocalFile))
                doc.Png = File.ReadAllBytes(doc.LocalFile);
            return doc;
        }

        /// <summary>
        /// Reads one pin per newline-separated line, as tag, X and Y separated by tabs, with
        /// numbers in invariant culture. "P1\t0.5\t0.25" gives P1 at (0.5, 0.25). Lines with an
        /// empty tag, fewer than three fields or unparsable numbers are dropped; null gives an
        /// empty list.
        /// </summary>
        public static List<DiagramPin> ParsePins(string s)
        {
            List<DiagramPin> list = new List<DiagramPin>();
            foreach (string line in (s ?? "").Split('\n'))
            {
                string[] f = line.Split('\t');
                double x, y;
                if (f.Length >= 3 && f[0].Length > 0
                    && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    list.Add(new DiagramPin { Tag = f[0], X = x, Y = y });
            }
            return list;
        }

        /// <summary>
        /// Produces the format ParsePins reads. Tabs and newlines in tags become spaces so they
        /// cannot split fields or lines. Coordinates keep at most five decimals: 0.1234567 becomes
        /// "0.12346" and 2.0 becomes "2".
        /// </summary>
        public static string FormatPins(IEnumerable<DiagramPin> pins)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DiagramPin p in pins)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(p.Tag.Replace("\t", " ").Replace("\n", " "))
                  .Append('\t').Append(p.X.ToString("0.#####", CultureInfo.InvariantCulture))
                  .Append('\t').Append(p.Y.ToString("0.#####", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Works in two phases. The image is prepared on the calling thread; a failure there calls
        /// callback(false) at once and queues nothing. The whole sheet is then rewritten inside the
        /// queue.
        /// </summary>
        public static void SaveAll(DiagramDoc doc, Action<bool> callback)
        {
            string b64 = "";
            try
            {
                if (doc.Embedded)
                    b64 = Convert.ToBase64String(doc.Png ?? new byte[0]);
                else
                {
                    Directory.CreateDirectory(LocalDir);
                    // The generated path is stored back into doc, so later saves overwrite the
                    // same file.
                    if (string.IsNullOrEmpty(doc.LocalFile)) doc.LocalFile = Path.Combine(LocalDir, Guid.NewGuid().ToString("N") + ".png");
                    File.WriteAllBytes(doc.LocalFile, doc.Png ?? new byte[0]);
                }
            }
            catch (Exception ex) { Log.Error("准备工艺图数据", ex); callback(false); return; }

            Xl.Queue(delegate
            {
                bool ok = false;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.ActiveWorkbook;
                    // A new doc gets the first free name, written back so SavePins and Remove
                    // target the same sheet.
                    if (string.IsNullOrEmpty(doc.SheetName))
                        doc.SheetName = FreeSheetName(wb);
                    dynamic sheet = FindSheet(wb, doc.SheetName, true);
                    // Ceiling division: a 65000-character string gives (65000 + 29999) / 30000 = 3
                    // chunks, and an empty image gives 0.
                    int nChunk = (b64.Length + ChunkLen - 1) / ChunkLen;
                    // Nine header rows (rows 8 and 9 stay empty) plus one row per chunk; chunk i
                    // lands in array row 9 + i, sheet row 10 + i.
                    object[,] rows = new object[9 + nChunk, 2];
                    rows[0, 0] = S(Version);
                    rows[1, 0] = S("name"); rows[1, 1] = S(doc.Name);
                    rows[2, 0] = S("mode"); rows[2, 1] = S(doc.Embedded ? "embed" : "local");
                    rows[3, 0] = S("local"); rows[3, 1] = S(doc.Embedded ? "" : doc.LocalFile);
                    rows[4, 0] = S("pins"); rows[4, 1] = S(FormatPins(doc.Pins));
                    rows[5, 0] = S("chunks"); rows[5, 1] = S(nChunk.ToString(CultureInfo.InvariantCulture));
                    rows[6, 0] = S("opts"); rows[6, 1] = S(doc.Options.ToString());
                    for (int i = 0; i < nChunk; i++)
                        rows[9 + i, 0] = S(b64.Substring(i * ChunkLen, Math.Min(ChunkLen, b64.Length - i * ChunkLen)));
                    // Clearing first removes chunk rows left from a longer earlier image, which
                    // the new block would not reach.
                    sheet.Cells.Clear();
                    sheet.Range("A1", "B" + rows.GetLength(0)).Value2 = rows;
                    ok = true;
                }
                catch (Exception ex) { Log.Error("保存工艺图", ex); }
                callback(ok);
            });
        }

        /// <summary>只改摆放与选项，PNG 原封不动。</summary>
        public static void SavePins(DiagramDoc doc)
        {
            // Pins and options are formatted before queuing, so they reflect doc at call time.
            // Only B5, A7 and B7 are written. A missing sheet means nothing is saved, and errors
            // are only logged.
            string pins = FormatPins(doc.Pins), opts = doc.Options.ToString();
            Xl.Queue(delegate
            {
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.ActiveWorkbook;
                    dynamic sheet = FindSheet(wb, doc.SheetName);
                    if (sheet != null)
                    {
                        sheet.Range("B5").Value2 = S(pins);
                        sheet.Range("A7").Value2 = S("opts");
                        sheet.Range("B7").Value2 = S(opts);
                    }
                }
                catch (Exception ex) { Log.Error("保存位号摆放", ex); }
            });
        }

        /// <summary>删除工艺图（及内嵌的 PNG）。</summary>
        public static void Remove(DiagramDoc doc, Action<bool> callback)
        {
            string sheet = doc.SheetName;
            Xl.Queue(delegate
            {
                bool ok = false;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    // With no sheet name or no such sheet, ok still becomes true, as if the
                    // diagram were already removed.
                    dynamic ws = string.IsNullOrEmpty(sheet) ? null : FindSheet(app.ActiveWorkbook, sheet);
                    if (ws != null)
                    {
                        // Alerts are off so Delete does not prompt, and finally restores them even
                        // if the delete throws. The very hidden sheet is made visible (-1) before
                        // it is deleted.
                        bool alerts = app.DisplayAlerts;
                        app.DisplayAlerts = false;
                        try { ws.Visible = -1; ws.Delete(); }
                        finally { app.DisplayAlerts = alerts; }
                    }
                    ok = true;
                }
                catch (Exception ex) { Log.Error("移除工艺图", ex); }
                callback(ok);
            });
        }

        // ---------- Excel 小工具 ----------

        /// <summary>一本表可以存多张工艺图：第一张叫 WB_工艺图，之后是 WB_工艺图_2、_3……</summary>
        private static string FreeSheetName(dynamic wb)
        {
            // Names are compared ignoring case. If WB_工艺图 and WB_工艺图_2 exist, the result is
            // WB_工艺图_3; the first gap is reused.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (dynamic ws in wb.Worksheets) used.Add(Convert.ToString(ws.Name));
            if (!used.Contains(SheetName)) return SheetName;
            for (int i = 2; ; i++)
            {
                string n = SheetName + "_" + i;
                if (!used.Contains(n)) return n;
            }
        }

        private static dynamic FindSheet(dynamic wb, string name, bool create = false)
        {
            if (wb == null) return null;
            if (string.IsNullOrEmpty(name)) return null;
            foreach (dynamic ws in wb.Worksheets)
                if (string.Equals(Convert.ToString(ws.Name), name, StringComparison.OrdinalIgnoreCase)) return ws;
            if (!create) return null;
            // Adding a sheet activates it, so the previously active sheet is reactivated; failures
            // there are ignored.
            dynamic prev = wb.ActiveSheet;
            dynamic added = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            added.Name = name;
            // Text format on columns A and B keeps Excel from converting stored values into
            // numbers or dates.
            added.Range("A:B").NumberFormat = "@";
            added.Visible = 2;                  // xlSheetVeryHidden：用户在 Excel 里一眼看不到这张表
            try { if (prev != null) prev.Activate(); } catch { }
            return added;
        }

        /// <summary>
        /// The prefix makes every stored value non-empty text that Excel keeps as written. Un
        /// strips it, and passes unprefixed values through unchanged.
        /// </summary>
        private static string S(string v) { return "s:" + v; }
        private static string Un(object v)
        {
            string s = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            return s.StartsWith("s:") ? s.Substring(2) : s;
        }
    }
}
