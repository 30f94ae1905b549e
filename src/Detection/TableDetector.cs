/*
 * Works out the layout of a raw cell block. It picks a time column, or a date column paired with a
 * time-of-day column, and keeps the rows whose time parses. It drops summary and title rows, sorts
 * the rows above the data into tag, name and unit header rows, and turns every mostly numeric
 * column into a TagSeries that shares one time-sorted X array. Detect runs these stages in order
 * and fills a DetectionResult with row ranges, series, a confidence value, notes (the first is a
 * one-line summary) and per-stage timings. ScanColumn, CellX, IsNumber and FirstText only read the
 * RawTable, and UnitParser supplies the header and kind rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace FenvoNo.Detection
{
    /// <summary>
    /// 通用数据自动识别：时间列（或日期 + 时间两列）、表头行（位号 / 描述 / 单位）、
    /// 底部汇总行、坏值、文本数字。只读 RawTable，不碰 Excel。
    /// </summary>
    public static class TableDetector
    {
        // A column is scanned over at most this many filled cells, which keeps number-format reads
        // to about 60 rows per column.
        private const int ScanCells = 60;

        /// <summary>
        /// Compared case-insensitively with a row's first text after trailing ASCII or full-width
        /// colons are trimmed, so "Total:" and "平均：" both match. It is only consulted when no time
        /// column was found.
        /// </summary>
        private static readonly HashSet<string> SummaryWords = new HashSet<string>(new[]
        {
            "平均", "平均值", "最大", "最大值", "最小", "最小值", "合计", "总计", "累计", "小计",
            "average", "avg", "mean", "max", "maximum", "min", "minimum", "sum", "total"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The stages depend on each other in order. The time column fixes where data starts, that
        /// start bounds the header search above it, and the kept-row list drives both the X arrays
        /// and every series' Y. With zero rows every list stays empty, the result has no series,
        /// and confidence is 0.
        /// </summary>
        public static DetectionResult Detect(RawTable raw)
        {
            Stopwatch sw = Stopwatch.StartNew();
            var res = new DetectionResult
            {
                Source = raw.Source,
                Book = raw.Book,
                Sheet = raw.Sheet,
                FirstCol = raw.FirstCol,
                RangeRow = raw.FirstRow,
                RangeRows = raw.Rows,
                RangeCols = raw.Cols,
            };
            int rows = raw.Rows, cols = raw.Cols;
            var notes = new List<string>();

            // —— 1. 时间列 ——
            var firsts = new int[cols];
            var kinds = new TimeKind[cols];
            // A strict scan of every column comes first: firsts[c] is the row offset of that
            // column's first time cell or -1, and kinds[c] is the kind found there.
            for (int c = 0; c < cols; c++) firsts[c] = ScanColumn(raw, c, false, out kinds[c]);

            int timeCol = -1, todCol = -1, start = -1;
            TimeKind kind = TimeKind.None;
            // The leftmost column holding full date-times or Unix times wins. Only when there is
            // none is a date-only column tried.
            for (int c = 0; c < cols && timeCol < 0; c++)
            {
                if (firsts[c] >= 0 && (kinds[c] == TimeKind.DateTime || kinds[c] == TimeKind.Unix)) timeCol = c;
            }
            if (timeCol < 0)
            {
                for (int c = 0; c < cols && timeCol < 0; c++)
                {
                    if (firsts[c] >= 0 && kinds[c] == TimeKind.DateOnly) timeCol = c;
                }
                // 日期、时间分两列：配上首行相同的纯时间列
                for (int c = 0; c < cols && timeCol >= 0 && todCol < 0; c++)
                {
                    // A time-only column is taken as the partner only if its first time cell is on
                    // the same row as the date column's, for example both starting at offset 2.
                    if (firsts[c] == firsts[timeCol] && kinds[c] == TimeKind.TimeOnly) todCol = c;
                }
            }
            if (timeCol < 0)
            {
                // A plain number column that could hold OA dates is taken only at column 0 or under a
                // time header, so a counter column is never read as time.
                for (int c = 0; c < cols && timeCol < 0; c++)
                {
                    TimeKind wk;
                    int f = ScanColumn(raw, c, true, out wk);
                    if (f < 0) continue;
                    string head = "";
                    // head joins the lowercased text of every cell above the first candidate
                    // number, so a "Time (s)" or "日期" in any of those rows qualifies the column.
                    for (int r = 0; r < f; r++) head += " " + raw.Text(r, c).ToLowerInvariant();
                    if (c == 0 || head.Contains("time") || head.Contains("date") || head.Contains("时间") || head.Contains("日期"))
                    {
                        timeCol = c;
                        // Overwriting firsts and kinds lets the shared code below read start and
                        // kind the same way as after a strict match.
                        firsts[c] = f;
                        kinds[c] = wk;
                        notes.Add("时间列 " + raw.ColumnLetter(c) + " 是没有日期格式的数字，按 Excel 日期序列号读取");
                    }
                }
            }
            if (timeCol >= 0)
            {
                start = firsts[timeCol];
                kind = kinds[timeCol];
            }

            // —— 2. 数据行 ——
            var keep = new List<int>();
            var xs = new List<double>();
            var dropped = new List<string>();
            if (timeCol >= 0)
            {
                int skipped = 0, failed = 0;
                // Walks from the first time row to the bottom. failed counts consecutive rows that
                // did not parse and is added to skipped only when a later row parses.
                for (int r = start; r < rows; r++)
                {
                    double x, tod;
                    bool ok = CellX(raw, r, timeCol, kind, out x);
                    if (ok && todCol >= 0)
                    {
                        ok = CellX(raw, r, todCol, TimeKind.TimeOnly, out tod);
                        // Combines the whole day of the date cell with the fraction of the time
                        // cell: date 45000.9 with time 0.25 gives 45000.25. If the time cell
                        // fails, the whole row fails.
                        x = Math.Floor(x) + (tod - Math.Floor(tod));
                    }
                    if (!ok)
                    {
                        failed++;
                        continue;
                    }
                    // Rows between two time rows that did not parse count as skipped; those after
                    // the last time row are the summary rows below.
                    skipped += failed;
                    failed = 0;
                    keep.Add(r);
                    xs.Add(x);
                }
                if (skipped > 0) notes.Add("有 " + skipped + " 行的时间无法识别，已略过");
                // 最后一个时间行以下（平均 / 最大 / 最小等汇总行）不是数据
                for (int r = keep.Count > 0 ? keep[keep.Count - 1] + 1 : rows; r < rows; r++)
                {
                    string first = FirstText(raw, r);
                    if (first != null) dropped.Add(first);
                }
            }
            else
            {
                // Without a time column, a row is data when any of its cells is a number. Rows
                // whose first text is a summary word are dropped wherever they sit, not only at
                // the bottom.
                for (int r = 0; r < rows; r++)
                {
                    bool numeric = false;
                    for (int c = 0; c < cols && !numeric; c++) numeric = IsNumber(raw.Get(r, c), out _);
                    if (!numeric) continue;
                    string first = FirstText(raw, r);
                    if (first != null && SummaryWords.Contains(first.TrimEnd(':', '：')))
                    {
                        dropped.Add(first);
                        continue;
                    }
                    if (start < 0) start = r;
                    keep.Add(r);
                    // 没有时间列：横轴为工作表行号
                    xs.Add(raw.FirstRow + r);
                }
            }
            if (dropped.Count > 0)
                notes.Add("底部 " + dropped.Count + " 行不是数据（" + string.Join("、", dropped.Take(3)) + "），已略过");
            long msTime = sw.ElapsedMilliseconds;

            // —— 3. 表头行 ——
            int headerRows = 0;
            // When no data row was found, start 0 leaves nothing above it, so headerRows stays 0.
            if (start < 0) start = 0;
            // Walks upward from the row just above the data and takes at most 6 rows.
            for (int r = start - 1; r >= 0 && headerRows < 6; r--)
            {
                int filled = 0;
                for (int c = 0; c < cols; c++) if (raw.Text(r, c).Length > 0) filled++;
                // A blank row, or a lone cell in a wide table (a title line), ends the header block.
                if (filled == 0 || (filled == 1 && cols >= 3)) break;
                headerRows++;
            }
            int headerTop = start - headerRows;
            int above = 0;
            // Counts the non-blank rows above the header block; the count is used only in the
            // note.
            for (int r = 0; r < headerTop; r++) if (FirstText(raw, r) != null) above++;
            if (above > 0) notes.Add("表头上方 " + above + " 行（标题）已略过");

            var tagRows = new List<int>();
            var nameRows = new List<int>();
            var unitRows = new List<int>();
            for (int r = headerTop; r < start; r++)
            {
                int filled = 0, units = 0, tags = 0;
                for (int c = 0; c < cols; c++)
                {
                    string t = raw.Text(r, c);
                    if (t.Length == 0) continue;
                    filled++;
                    if (UnitParser.IsUnit(t)) units++;
                    if (UnitParser.LooksLikeTag(t)) tags++;
                }
                // Each header row gets one role by a majority of its filled cells. More than half
                // units makes a unit row, otherwise more than half tag-like cells makes a tag row,
                // otherwise it is a name row. With 4 filled cells, 3 units give a unit row, while
                // 2 units are not more than half, so tags are checked next.
                if (units * 2 > filled) unitRows.Add(r);
                else if (tags * 2 > filled) tagRows.Add(r);
                else nameRows.Add(r);
            }
            long msHeader = sw.ElapsedMilliseconds;

            // —— 4. 按时间排序 ——
            int n = keep.Count;
            int[] order = Enumerable.Range(0, n).ToArray();
            bool reordered = false;
            // Stops at the first descent, so an already sorted column costs one pass and no sort.
            for (int i = 1; i < n && !reordered; i++) reordered = xs[i] < xs[i - 1];
            if (reordered)
            {
                // LINQ OrderBy is stable, so rows with equal times keep their sheet order.
                order = Enumerable.Range(0, n).OrderBy(j => xs[j]).ToArray();
                notes.Add("数据不是按时间先后排列，已按时间升序重排");
            }
            // RowX holds each sheet row's X from the first to the last data row, in sheet order
            // (NaN where a row was skipped); the series take the kept rows sorted by time.
            double[] rowX = new double[n > 0 ? keep[n - 1] - keep[0] + 1 : 0];
            // For example, kept rows 3, 4 and 6 give a length-4 array [x3, x4, NaN, x6].
            for (int i = 0; i < rowX.Length; i++) rowX[i] = double.NaN;
            for (int i = 0; i < n; i++) rowX[keep[i] - keep[0]] = xs[i];
            // rowX can serve directly as the series X only when no row was skipped (its length
            // equals n) and the order is unchanged; otherwise a compact sorted copy is built.
            // Every series references this same array.
            double[] sortedX = rowX.Length == n && !reordered ? rowX : order.Select(j => xs[j]).ToArray();

            // —— 5. 数值列 + 6. 名称 ——
            var textCols = new List<string>();
            var textNumberCols = new List<string>();
            for (int c = 0; c < cols; c++)
            {
                if (c == timeCol || c == todCol) continue;
                string tag = "", desc = "", unit = "";
                // The tag comes from the first tag row. Without a tag row, the first non-empty
                // name row supplies the tag and later name rows are joined into the description
                // with spaces.
                if (tagRows.Count > 0) tag = raw.Text(tagRows[0], c);
                foreach (int r in nameRows)
                {
                    string t = raw.Text(r, c);
                    if (t.Length == 0) continue;
                    if (tag.Length == 0) tag = t;
                    else desc = desc.Length == 0 ? t : desc + " " + t;
                }
                if (unitRows.Count > 0) unit = raw.Text(unitRows[0], c);
                string u;
                // A unit written inside the name, as in "流量 (t/h)", is split off. A value in a
                // separate unit row takes precedence over it.
                tag = UnitParser.Split(tag, out u);
                if (unit.Length == 0) unit = u;
                // Falls back to the column letter, so every series has a non-empty tag.
                if (tag.Length == 0) tag = raw.ColumnLetter(c);

                int numbers = 0, others = 0;
                bool textNumber = false;
                double[] y = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Y is filled in time order through order, so it matches sortedX index for
                    // index.
                    object v = raw.Get(keep[order[i]], c);
                    double d;
                    if (IsNumber(v, out d))
                    {
                        y[i] = d;
                        numbers++;
                        // A number that came from text flags the column for the text-number note.
                        if (v is string) textNumber = true;
                    }
                    else
                    {
                        y[i] = double.NaN;
                        // Error cells come back as boxed int and count against the column.
                        if (v is int || (v != null && raw.Text(keep[order[i]], c).Length > 0)) others++;
                    }
                }
                // A column is dropped when it has no numbers or has more non-numeric cells than
                // numbers. For example, 10 numbers against 12 text cells drops it, while 10
                // against 10 keeps it. Blank cells count on neither side.
                if (numbers == 0 || numbers < others)
                {
                    // Columns that are entirely blank are skipped without a note.
                    if (others > 0) textCols.Add(tag);
                    continue;
                }
                if (textNumber) textNumberCols.Add(tag);

                // numbers > 0 here implies n > 0, so ValidFraction never divides by zero. BadCount
                // includes blanks as well as text and error cells.
                var s = new TagSeries
                {
                    Tag = tag,
                    Description = desc,
                    Unit = unit,
                    Kind = UnitParser.KindOf(unit, tag, desc),
                    X = sortedX,
                    Y = y,
                    BadCount = n - numbers,
                    ValidFraction = (double)numbers / n,
                    SourceColumn = c,
                };
                foreach (double d in y)
                {
                    if (double.IsNaN(d)) continue;
                    // A NaN DataMin or DataMax is treated as unset, so the first valid value sets
                    // both.
                    if (double.IsNaN(s.DataMin) || d < s.DataMin) s.DataMin = d;
                    if (double.IsNaN(s.DataMax) || d > s.DataMax) s.DataMax = d;
                }
                res.Series.Add(s);
            }
            if (textCols.Count > 0) notes.Add("不是数值的列未列入：" + string.Join("、", textCols));
            if (textNumberCols.Count > 0) notes.Add("文本数字（含千分位）已按数值读取：" + string.Join("、", textNumberCols));
            var bad = res.Series.Where(s => s.BadCount > 0).Select(s => s.Tag + " " + s.BadCount.ToString("N0")).ToList();
            if (bad.Count > 0) notes.Add("坏值 / 空值按断点处理：" + string.Join("、", bad));
            if (res.Series.Count == 0) notes.Add("没有找到数值列");
            long msSeries = sw.ElapsedMilliseconds;

            // —— 7. 结果 ——
            res.HasTime = timeCol >= 0;
            res.TimeColumn = timeCol;
            res.HeaderRows = headerRows;
            // DataStartRow is the sheet row of the first kept row, or of start when nothing was
            // kept.
            res.DataStartRow = raw.FirstRow + (n > 0 ? keep[0] : start);
            // DataRows spans from the first to the last data row and includes skipped rows.
            res.DataRows = rowX.Length;
            res.RowX = rowX;
            // —— 8. 置信度 ——
            res.Confidence = res.Series.Count == 0 ? 0
                : (res.HasTime ? 0.6 : 0.3) + (headerRows > 0 ? 0.2 : 0) + 0.2 * res.Series.Average(s => s.ValidFraction);

            // —— 9. 说明：第 1 条是一行摘要 ——
            string summary;
            if (timeCol < 0)
                summary = "没有时间列，横轴为行号";
            else if (todCol >= 0)
                summary = "时间：日期列 " + raw.ColumnLetter(timeCol) + " + 时间列 " + raw.ColumnLetter(todCol);
            else
            {
                string head = "";
                // Uses the first non-empty header cell above the time column, searching top down.
                for (int r = headerTop; r < start && head.Length == 0; r++) head = raw.Text(r, timeCol);
                summary = "时间列 " + raw.ColumnLetter(timeCol) + (head.Length > 0 ? "（" + head + "）" : "");
            }
            summary += "；表头 " + headerRows + " 行；" + res.Series.Count + " 个位号；"
                       + n.ToString("N0", CultureInfo.InvariantCulture) + " 行";
            res.Notes.Add(summary);
            res.Notes.AddRange(notes);
            // Each stage time is the difference between two cumulative readings of the same
            // stopwatch.
            res.Timings = "时间列 " + msTime + " ms，表头 " + (msHeader - msTime) + " ms，数值列 " + (msSeries - msHeader) + " ms";
            return res;
        }

        /// <summary>
        /// 从上往下找第一个时间格，再看其后最多 60 个非空格是否八成同类。
        /// 返回首个时间格的行偏移，不合格时返回 -1。weak 时只认可能是 OA 日期的纯数字。
        /// </summary>
        private static int ScanColumn(RawTable raw, int c, bool weak, out TimeKind kind)
        {
            kind = TimeKind.None;
            int first = -1, filled = 0, seen = 0, same = 0, seenAtLast = 0;
            for (int r = 0; r < raw.Rows; r++)
            {
                // Blank cells are skipped entirely and do not count toward the scan limit.
                if (raw.Text(r, c).Length == 0) continue;
                filled++;
                object v = raw.Get(r, c);
                TimeKind k;
                double x;
                if (weak)
                    k = v is double w && TimeParser.IsWeakOaCandidate(w) ? TimeKind.DateTime : TimeKind.None;
                else
                    k = TimeParser.TryParse(v, v is double ? raw.NumberFormat?.Invoke(r, c) : null, out x);
                if (first < 0)
                {
                    if (k != TimeKind.None)
                    {
                        first = r;
                        kind = k;
                        seen = same = seenAtLast = 1;
                    }
                    else if (filled >= ScanCells)
                    {
                        // Gives up after 60 filled cells without any time cell.
                        break;
                    }
                    continue;
                }
                seen++;
                if (k == kind)
                {
                    same++;
                    seenAtLast = seen;
                }
                // Stops once more than 60 cells, counting the first time cell, have been seen. For
                // example, a first time cell, 9 more times, then 3 summary texts give seen 13,
                // same 10 and seenAtLast 10; 10 ≥ 8 passes.
                if (seen > ScanCells) break;
            }
            // The same 0.8 share as EventImport's time score, counted up to the last time cell seen:
            // summary rows below a short table do not weigh against its time column.
            return first >= 0 && same >= 0.8 * seenAtLast ? first : -1;
        }

        /// <summary>
        /// 一个时间格的 X。数字按列的种类取值，不再逐行读格式；文本逐格解析，
        /// 纯时间只在 kind 为 TimeOnly（日期 + 时间两列的时间列）时有效。
        /// </summary>
        private static bool CellX(RawTable raw, int r, int c, TimeKind kind, out double x)
        {
            object v = raw.Get(r, c);
            if (v is double d)
            {
                // For a double cell the column's kind decides. A Unix column reparses the value,
                // and it must still read as Unix. Any other kind takes the number as it is,
                // without a per-row format read.
                if (kind == TimeKind.Unix) return TimeParser.TryParse(d, null, out x) == TimeKind.Unix;
                x = d;
                return true;
            }
            TimeKind k = TimeParser.TryParse(v, null, out x);
            // A text cell is parsed on its own. A time-only result is rejected unless the caller
            // is reading the time-of-day column, so a stray "08:00" in a date column fails that
            // row.
            return k != TimeKind.None && (k != TimeKind.TimeOnly || kind == TimeKind.TimeOnly);
        }

        /// <summary>数值：有限的 double，或按不变区域性（允许千分位）能解析的文本。</summary>
        private static bool IsNumber(object v, out double d)
        {
            d = double.NaN;
            // Only double and string inputs can succeed; every other type returns false.
            if (v is double dv)
                d = dv;
            else if (!(v is string s) || !double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands,
                                                          CultureInfo.InvariantCulture, out d))
                return false;
            // NaN or infinite values from either path are rejected, and d is reset to NaN.
            if (!double.IsNaN(d) && !double.IsInfinity(d)) return true;
            d = double.NaN;
            return false;
        }

        /// <summary>一行里第一个非空格的文本；整行空白时为 null。</summary>
        private static string FirstText(RawTable raw, int r)
        {
            for (int c = 0; c < raw.Cols; c++)
            {
                string t = raw.Text(r, c);
                if (t.Length > 0) return t;
            }
            return null;
        }
    }
}
