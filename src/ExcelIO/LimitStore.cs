/*
 * Load and Save run their sheet work through Xl.Queue and hand results to a callback, so callers
 * only see results inside that callback. Save writes a header row and then one row per tag, with
 * text cells prefixed "s:". Load strips that prefix with Un and parses numbers with Num, and a
 * blank or unparsable cell becomes NaN. Both find the sheet through FindSheet, and only Save asks
 * it to create one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    /// <summary>「量程报警」表的读写。表只认识自己写的 WBLimit1 格式：每行一个位号的量程、
    /// 四级报警、等级、手动标志、来源与对数刻度。</summary>
    public static class LimitStore
    {
        public const string SheetName = "WB_量程报警";
        const string Version = "WBLimit1";
        /// <summary>
        /// The first entry is also the format marker that Load checks in the top-left cell. Column
        /// order here must match the fixed indices used in both Load and Save.
        /// </summary>
        static readonly string[] Header =
            { "WBLimit1", "LRL", "URL", "HH", "H", "L", "LL", "Level", "Manual", "Source", "Log" };

        /// <summary>读取全表 → 回调给出 {位号 → 量程报警}。</summary>
        public static void Load(Action<Dictionary<string, TagLimit>> callback)
        {
            Xl.Queue(() =>
            {
                var map = new Dictionary<string, TagLimit>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    dynamic sheet = FindSheet(((dynamic)ExcelDnaUtil.Application).ActiveWorkbook, false);
                    if (sheet != null)
                    {
                        object[,] v = sheet.UsedRange.Value2 as object[,];
                        if (v != null)
                        {
                            // Reading the array bounds means indexing works whatever base Excel's
                            // Value2 array uses.
                            int r0 = v.GetLowerBound(0), c0 = v.GetLowerBound(1);
                            int rows = v.GetLength(0), cols = v.GetLength(1);
                            // A header plus at least one data row and columns up to Manual are
                            // required. Anything else yields an empty map. The Source and Log
                            // columns are optional, which is why they are guarded by cols > 9 and
                            // cols > 10.
                            if (rows > 1 && cols >= 9 && Un(v[r0, c0]) == Version)
                                for (int r = 1; r < rows; r++)
                                {
                                    string tag = Un(v[r0 + r, c0]).Trim();
                                    if (tag.Length == 0) continue;
                                    // A blank Level becomes 0, and any other value is truncated by
                                    // the cast, e.g. 2.7 becomes 2.
                                    var t = new TagLimit
                                    {
                                        Tag = tag,
                                        Lrl = Num(v[r0 + r, c0 + 1]), Url = Num(v[r0 + r, c0 + 2]),
                                        Level = (int)(double.IsNaN(Num(v[r0 + r, c0 + 7])) ? 0 : Num(v[r0 + r, c0 + 7])),
                                        Manual = Un(v[r0 + r, c0 + 8]) == "1",
                                        Source = cols > 9 ? Un(v[r0 + r, c0 + 9]) : "",
                                        LogScale = cols > 10 && Un(v[r0 + r, c0 + 10]) == "1",
                                    };
                                    // Al[0..3] come from the HH, H, L and LL columns, in that
                                    // order.
                                    for (int k = 0; k < 4; k++) t.Al[k] = Num(v[r0 + r, c0 + 3 + k]);
                                    // Keys ignore case, so if a tag appears in several rows (even
                                    // with different case), the last row wins.
                                    map[tag] = t;
                                }
                        }
                    }
                }
                catch (Exception ex) { Log.Error("读取量程报警表", ex); }
                // The callback runs even after an exception, receiving whatever rows were parsed
                // before the failure.
                callback(map);
            });
        }

        /// <summary>把量程报警整体写入表（先清空整表再写）。</summary>
        public static void Save(IList<TagLimit> list, Action<bool> callback = null)
        {
            // Filtering happens on the caller's side before queuing. Null entries, empty limits
            // and rows without a tag are dropped.
            var rows = new List<TagLimit>();
            foreach (var t in list)
                if (t != null && !t.IsEmpty && !string.IsNullOrEmpty(t.Tag)) rows.Add(t);

            Xl.Queue(() =>
            {
                bool ok = false;
                try
                {
                    dynamic wb = ((dynamic)ExcelDnaUtil.Application).ActiveWorkbook;
                    // The sheet is created only when there are rows to write. With an empty list
                    // and no sheet, nothing is written and the callback still gets true; with rows
                    // and no sheet (no active workbook) it gets false.
                    dynamic sheet = FindSheet(wb, rows.Count > 0);
                    if (sheet != null)
                    {
                        var v = new object[rows.Count + 1, Header.Length];
                        // Un removes this "s:" prefix again on load.
                        for (int c = 0; c < Header.Length; c++) v[0, c] = "s:" + Header[c];
                        for (int i = 0; i < rows.Count; i++)
                        {
                            var t = rows[i];
                            v[i + 1, 0] = "s:" + t.Tag;
                            v[i + 1, 1] = Cell(t.Lrl); v[i + 1, 2] = Cell(t.Url);
                            for (int k = 0; k < 4; k++) v[i + 1, 3 + k] = Cell(t.Al[k]);
                            // A level of 0 or less is written blank and reads back as 0.
                            v[i + 1, 7] = t.Level > 0 ? (object)(double)t.Level : null;
                            v[i + 1, 8] = t.Manual ? "s:1" : "s:0";
                            v[i + 1, 9] = "s:" + t.Source;
                            // LogScale is written only when true. A blank cell reads back as
                            // false.
                            v[i + 1, 10] = t.LogScale ? "s:1" : null;
                        }
                        // The whole sheet is cleared first, so rows left over from a longer
                        // earlier save do not survive.
                        sheet.Cells.Clear();
                        sheet.Range("A1").Resize(v.GetLength(0), v.GetLength(1)).Value2 = v;
                    }
                    ok = sheet != null || rows.Count == 0;
                }
                catch (Exception ex) { Log.Error("保存量程报警表", ex); }
                callback?.Invoke(ok);
            });
        }

        /// <summary>
        /// A NaN is stored as an empty cell, and Num turns an empty cell back into NaN, so unset
        /// values round-trip.
        /// </summary>
        static object Cell(double v) => double.IsNaN(v) ? null : (object)v;

        /// <summary>找工作簿里的量程报警表（没有且 create=true 就新建为深度隐藏表，
        /// 并恢复原来的活动表）。</summary>
        static object FindSheet(dynamic wb, bool create)
        {
            if (wb == null) return null;
            foreach (dynamic s in wb.Worksheets)
                if (string.Equals(Convert.ToString(s.Name), SheetName, StringComparison.OrdinalIgnoreCase))
                    return s;
            if (!create) return null;
            dynamic old = wb.ActiveSheet;
            dynamic sh = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            sh.Name = SheetName;
            sh.Columns("A:A").NumberFormat = "@";
            sh.Columns("I:J").NumberFormat = "@";
            sh.Visible = 2;
            try
            {
                // Worksheets.Add makes the new sheet active, so the old one is reactivated. A
                // failure there still returns the new sheet.
                old?.Activate();
            }
            catch { }
            return sh;
        }

        static string Un(object v)
        {
            string s = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            return s.StartsWith("s:") ? s.Substring(2) : s;
        }

        static double Num(object v)
        {
            // Numeric cells arrive as double. Other values go through Un and invariant parsing,
            // e.g. "s:1.5" gives 1.5 and "abc" gives NaN.
            if (v is double d) return d;
            string s = Un(v).Trim();
            return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN;
        }
    }
}
