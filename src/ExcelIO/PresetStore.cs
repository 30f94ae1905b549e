/*
 * Stores up to five control presets in a very hidden worksheet of the active workbook and reads
 * them back. Save serializes each preset to XML on the calling thread, adds any thumbnail as
 * Base64, and splits both into cell-sized pieces. It then queues one action that rewrites the
 * whole sheet as a single block. Load queues an action that scans the used range, rebuilds each
 * row's XML and thumbnail, and passes the result to a callback. The callback always gets a list,
 * which may be empty or partial after errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    /// <summary>控制预设的持久化：工作簿内的隐藏表（跟随工作簿）。
    ///
    /// 行格式：slotBase1, chunkCount, xmlChunk×n, b64Chunk×m
    /// 字符串分段并加 s: 前缀，按文本写入单元格。</summary>
    public static class PresetStore
    {
        public const string SheetName = "WB_预设";
        public const int Slots = 5;
        /// <summary>
        /// Each piece holds at most 30000 characters, which keeps every cell below Excel's
        /// 32767-character text limit.
        /// </summary>
        private const int Chunk = 30000;
        /// <summary>
        /// One serializer instance is shared by Load and Save, so both read and write the same XML
        /// shape for PresetData.
        /// </summary>
        private static readonly XmlSerializer Ser = new XmlSerializer(typeof(PresetData));

        public static void Load(Action<List<PresetData>> callback)
        {
            Xl.Queue(() =>
            {
                var list = new List<PresetData>();
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic sheet = FindSheet(app.ActiveWorkbook, false);
                    if (sheet != null)
                    {
                        // A used range of a single cell gives a scalar rather than an array, so
                        // such a sheet yields no presets.
                        object v = sheet.UsedRange.Value2;
                        if (v is object[,] arr)
                        {
                            // The array's lower bounds are read instead of assumed, so the loop
                            // indexes from zero and adds the bounds back for every cell access.
                            int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                            int rows = arr.GetLength(0), cols = arr.GetLength(1);
                            for (int r = 0; r < rows; r++)
                            {
                                // 只认有效行：A=1..5，B=chunkCount
                                if (!int.TryParse(Un(arr.GetValue(r0 + r, c0)), out int slotNo)
                                    || slotNo < 1 || slotNo > Slots) continue;
                                // A count below one is skipped, which matches Split never
                                // producing zero pieces.
                                if (!int.TryParse(Un(arr.GetValue(r0 + r, c0 + 1)), out int cnt) || cnt < 1) continue;
                                var sb = new StringBuilder();
                                // Taking cnt pieces from column 2 reverses Save's layout. For
                                // example, cnt = 3 reads columns 2..4, and the thumbnail starts at
                                // column 5.
                                for (int i = 0; i < cnt && 2 + i < cols; i++)
                                    sb.Append(Un(arr.GetValue(r0 + r, c0 + 2 + i)));
                                // 数据块
                                var thumb = new StringBuilder();
                                // Every cell after the XML pieces is joined as the Base64
                                // thumbnail. Empty padding cells add nothing.
                                for (int c = 2 + cnt; c < cols; c++) thumb.Append(Un(arr.GetValue(r0 + r, c0 + c)));

                                try
                                {
                                    using (var txt = new StringReader(sb.ToString()))
                                    {
                                        var d = (PresetData)Ser.Deserialize(txt);
                                        if (thumb.Length > 0)
                                        {
                                            try { d.Thumbnail = Convert.FromBase64String(thumb.ToString()); } catch { /* 截图格式变了就不要了 */ }
                                        }
                                        // The sheet stores slots 1-based and PresetData uses
                                        // 0-based values, so "3" becomes Slot 2. Duplicate slot
                                        // rows are each added.
                                        d.Slot = slotNo - 1;
                                        list.Add(d);
                                    }
                                }
                                catch (Exception ex) { Log.Error("读取预设 P" + slotNo, ex); }
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.Error("读取预设表", ex); }
                // The callback runs even after an exception, with whatever rows parsed before it.
                callback(list);
            });
        }

        public static void Save(List<PresetData> presets, Action<bool> callback = null)
        {
            // 先在本线程完成所有序列化，排队的 Excel 操作只负责写入。
            var rows = new List<List<string>>();
            foreach (var p in presets)
            {
                // Null presets and slots outside 0..4 are dropped without a message.
                if (p == null || p.Slot < 0 || p.Slot >= Slots) continue;
                string xml;
                using (var sw = new StringWriter(CultureInfo.InvariantCulture))
                {
                    Ser.Serialize(sw, p);
                    xml = sw.ToString();
                }
                var xmlChunks = Split(xml);
                // Column A holds the 1-based slot and column B the XML piece count. Both use
                // invariant culture, so Load's int.TryParse reads them back.
                var row = new List<string> { (p.Slot + 1).ToString(CultureInfo.InvariantCulture), xmlChunks.Count.ToString(CultureInfo.InvariantCulture) };
                row.AddRange(xmlChunks);
                if (p.Thumbnail != null) row.AddRange(Split(Convert.ToBase64String(p.Thumbnail)));
                rows.Add(row);
            }

            Xl.Queue(() =>
            {
                bool ok = false;
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.ActiveWorkbook;
                    // The sheet is created only when there is something to write. With an empty
                    // list and no sheet, nothing happens and the save still reports success; with
                    // presets and no sheet (no active workbook) it reports failure.
                    dynamic sheet = FindSheet(wb, rows.Count > 0);
                    if (sheet != null)
                    {
                        // Clearing first removes rows left by an earlier save that had more
                        // presets.
                        sheet.Cells.Clear();
                        if (rows.Count > 0)
                        {
                            int maxW = 0;
                            foreach (var row in rows) maxW = Math.Max(maxW, row.Count);
                            // Rows differ in length, so shorter rows are padded to the widest one
                            // with null cells.
                            var grid = new object[rows.Count, maxW];
                            for (int r = 0; r < rows.Count; r++)
                                for (int c = 0; c < rows[r].Count; c++)
                                    grid[r, c] = "s:" + rows[r][c];
                            dynamic range = sheet.Range("A1");
                            range.Resize(rows.Count, maxW).Value2 = grid;
                        }
                    }
                    ok = sheet != null || rows.Count == 0;
                }
                catch (Exception ex) { Log.Error("保存预设表", ex); }
                callback?.Invoke(ok);
            });
        }

        /// <summary>
        /// A 65000-character string gives pieces of 30000, 30000 and 5000. An empty string still
        /// gives one empty piece.
        /// </summary>
        private static List<string> Split(string s)
        {
            var list = new List<string>();
            for (int i = 0; i < s.Length; i += Chunk)
                list.Add(s.Substring(i, Math.Min(Chunk, s.Length - i)));
            if (list.Count == 0) list.Add("");
            return list;
        }

        private static dynamic FindSheet(dynamic wb, bool create)
        {
            if (wb == null) return null;
            // The name match ignores case. Passing create as false never changes the workbook.
            foreach (dynamic s in wb.Worksheets)
                if (string.Equals(Convert.ToString(s.Name), SheetName, StringComparison.OrdinalIgnoreCase)) return s;
            if (!create) return null;
            dynamic before = wb.ActiveSheet; // 新表添加后切回原来的活动表
            dynamic after = wb.Worksheets[wb.Worksheets.Count];
            dynamic nws = wb.Worksheets.Add(After: after);
            nws.Name = SheetName;
            // 文本格式
            nws.Cells.NumberFormat = "@";
            nws.Visible = 2; // xlSheetVeryHidden
            try { if (before != null) before.Activate(); } catch { }
            return nws;
        }

        /// <summary>
        /// Only one leading s: is removed, so unprefixed cells read unchanged and null reads as an
        /// empty string.
        /// </summary>
        private static string Un(object v)
        {
            string s = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            return s.StartsWith("s:") ? s.Substring(2) : s;
        }
    }
}
