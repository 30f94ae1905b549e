/*
 * Turns event or alarm exports into a list of EventItem sorted by time. ReadFile loads the lines
 * and first tries to cut them into columns using a dashed column-width line under a header row. If
 * there is no such line, it splits on a sniffed delimiter, with quote handling. Either reader
 * yields an EventTable of strings or nulls. Detect scores each column's sampled content and header
 * text to fill an EventMapping; LooksLikeEvents uses that mapping to reject tables that are not
 * event lists, and Parse turns rows into items. Signature, LoadTemplate and SaveTemplate keep one
 * mapping per header row in a tab-separated file, so a known layout can reuse its saved roles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FenvoNo.Detection;

namespace FenvoNo.UI
{
    /// <summary>
    /// 报警/事件导入：CSV 或活动 sheet（列 = 字段）→ 列角色识别 → EventItem 列表。
    ///
    /// 列角色识别同时吃列名（位号/描述/优先级/时间…，含英文别名）和内容（列是时间/位号/级别形态）。
    /// 识别好的映射记在本地（表头签名 → 角色），下次同表头直接套用。
    /// </summary>
    public static class EventImport
    {
        /// <summary>角色 key — 与 EventMapping 里的字段一一对应（方便从别名取角色）</summary>
        public static readonly string[] RoleKeys =
        {
            "time", "tag", "text", "category", "type", "level", "state", "value"
        };

        // ---- 语言无关的内容词典 ----
        static readonly HashSet<string> LevelWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "hh", "h", "l", "ll", "high", "low", "hihi", "lolo",
            "critical", "major", "minor", "warning", "emergency", "urgent",
            "紧急", "重要", "一般", "高", "中", "低", "journal", "info"
        };
        /// <summary>
        /// State words must equal the whole cell text, ignoring case. "ALARM" counts, but "alarm
        /// high" does not.
        /// </summary>
        static readonly HashSet<string> StateWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "alarmed", "normal", "act", "rtn", "active", "return",
            "on", "off", "ack", "acked", "unack", "cleared", "clear",
            "发生", "恢复", "确认", "inactive", "ok", "alarm"
        };
        /// <summary>
        /// Category words are matched as substrings of the lowercased cell, so short entries such
        /// as "sys" or "alm" hit any cell that contains them. "alarm" is also a state word, so one
        /// column can raise both scores.
        /// </summary>
        static readonly string[] CatWords = { "alarm", "alm", "event", "soe", "diag", "opset", "oper", "system",
            "lvl", "报警", "操作", "联锁", "诊断", "维修", "备注", "trip", "sys" };

        // ---- 列角色识别 ----

        public static EventMapping Detect(EventTable t)
        {
            // An empty table returns a fresh mapping with no detection applied.
            var map = new EventMapping();
            if (t.Rows == 0 || t.Cols == 0) return map;

            var headers = new string[t.Cols];
            // Headers are lowercased once, so every later ByHeader and exact-name check ignores
            // case. When row 0 is data, these are just values, and header matching can still hit
            // them.
            for (int c = 0; c < t.Cols; c++) headers[c] = t.Text(0, c).ToLowerInvariant();

            // 第 1 行是表头吗？—— 首格像时间戳、或全是数字，就是首行数据，否则判表头
            map.HasHeader = headers.Any(h => h.Length > 0)
                            && !LooksLikeTime(t.Cells[0, 0]) && !headers.All(h => double.TryParse(h, out _));

            // The header test treats a blank cell as non-numeric, so one blank cell in row 0 is
            // enough to fail the all-numeric check. Sampling covers at most 300 data rows, so
            // content below that never affects role choice.
            int start = map.HasHeader ? 1 : 0;
            int n = Math.Min(t.Rows, start + 300);   // 采样前 300 数据行就足够判断内容

            var timeScore = new double[t.Cols];
            var dateScore = new double[t.Cols];
            var tinyOaScore = new double[t.Cols];
            var textLen = new double[t.Cols];
            var tagScore = new double[t.Cols];
            var levelScore = new double[t.Cols];
            var stateScore = new double[t.Cols];
            var catScore = new double[t.Cols];
            // Each score is the fraction, from 0 to 1, of non-empty sampled cells that show a
            // given shape. A column with no filled cells keeps all zeros, so no content rule can
            // pick it.
            var uniq = new HashSet<string>[t.Cols];

            for (int c = 0; c < t.Cols; c++)
            {
                uniq[c] = new HashSet<string>();
                int filled = 0;
                int hasTime = 0, hasTag = 0, hasLevel = 0, hasState = 0, hasCat = 0;
                int hasDate = 0, hasTiny = 0;
                double lenSum = 0;
                for (int r = start; r < n; r++)
                {
                    object? v = t.Cells[r, c];
                    string s = t.Text(r, c);
                    if (s.Length == 0) continue;
                    filled++;
                    uniq[c].Add(s);
                    lenSum += s.Length;

                    // One cell can count toward several shapes. Only the time counters look at the
                    // raw object; the other tests look at its text.
                    var tk = TimeKindOf(v);
                    if (tk != TimeKind.None) hasTime++;
                    if (tk == TimeKind.DateOnly) hasDate++;
                    if (tk == TimeKind.TimeOnly) hasTiny++;

                    // A tag must also be at most 40 characters and contain no spaces, which stops
                    // free-text descriptions from scoring as tags.
                    if (UnitParser.LooksLikeTag(s) && s.Length <= 40 && !s.Contains(" ")) hasTag++;
                    if (LooksLikeLevel(s)) hasLevel++;
                    if (LooksLikeState(s)) hasState++;
                    if (LooksLikeCategory(s)) hasCat++;
                }
                if (filled == 0) continue;
                timeScore[c] = (double)hasTime / filled;
                dateScore[c] = (double)hasDate / filled;
                tinyOaScore[c] = (double)hasTiny / filled;
                textLen[c] = lenSum / filled;
                tagScore[c] = (double)hasTag / filled;
                levelScore[c] = (double)hasLevel / filled;
                stateScore[c] = (double)hasState / filled;
                catScore[c] = (double)hasCat / filled;
            }

            // ---- 表头名匹配（语言无关的英文常量）----
            int ByHeader(string[] keys)
            {
                // The outer loop is over columns and the inner loop over keys. So the leftmost
                // column containing any key as a substring wins, not the column with the best key.
                // For example, "type" also hits "alarm type" and "time" hits "ack time".
                for (int c = 0; c < t.Cols; c++)
                    foreach (var k in keys)
                        if (headers[c].Contains(k)) return c;
                return -1;
            }

            // Content decides first: the column with the highest share of time-like cells wins,
            // and that share must be at least 0.8.
            map.Time = Best(timeScore, 0.8);

            // 多个「完整时间戳」列（如 Time / Original Time / ACK Time）时按名字挑——
            // 但只在内容识别也支持时才这样做，不因为列名叫 time 就硬认
            var candidates = Enumerable.Range(0, t.Cols).Where(c => timeScore[c] >= 0.8).ToList();
            if (candidates.Count > 1)
            {
                var exact = new[] { "time", "timestamp", "date time", "datetime", "时间", "日期时间", "发生时间" };
                // FirstOrDefault returns 0 when nothing matches, so byExact is used only after the
                // Any test below confirms a real exact match.
                int byExact = candidates.FirstOrDefault(c => exact.Contains(headers[c].Trim()));
                // ACK Time / Original Time 这样的辅助列并列时优先非 ack/original 的那个
                var nonAux = candidates.Where(c => !headers[c].Contains("orig") && !headers[c].Contains("raw")
                                                   && !headers[c].Contains("原始") && !headers[c].Contains("ack"))
                                       .ToList();
                // The choice order is: an exact time header, then the first candidate without an
                // orig/raw/ack marker, then the leftmost candidate. For example, "Original Time,
                // Time, ACK Time" picks Time by its exact name.
                map.Time = candidates.Any(c => exact.Contains(headers[c].Trim())) ? byExact
                         : nonAux.Count > 0 ? nonAux[0]
                         : candidates[0];
            }
            // This header fallback runs only when no column reached 80% time-like content.
            if (map.Time < 0) map.Time = ByHeader(new[] { "time", "date", "时间", "日期", "timestamp" });

            // ---- 日期/时分双列：一列纯日期 + 一列纯时分 → 凑成完整时间 ----
            // 时间列是纯时分时找日期列；时间列是纯日期时找时分列，并把两者对调。
            if (map.Time >= 0 && tinyOaScore[map.Time] > 0.8)
            {
                // The time column is excluded, so a column is never paired with itself.
                int dateCol = Best(dateScore, 0.8, new[] { map.Time });
                if (dateCol >= 0) map.Date = dateCol;
            }
            else if (map.Time >= 0 && dateScore[map.Time] > 0.8)
            {
                int timeCol = Best(tinyOaScore, 0.8, new[] { map.Time });
                // If Time holds mostly date-only cells and another column holds mostly time-of-day
                // cells, the roles swap. Time then holds the clock column and Date the day column,
                // which is the layout Parse expects.
                if (timeCol >= 0) { map.Date = map.Time; map.Time = timeCol; }
            }

            map.State = ByHeader(new[] { "state", "status", "状态" });
            // A state column found by header is kept only if at least half its cells are state
            // words. Otherwise an 80% content match replaces it, and if there is none, the header
            // column stays anyway.
            if (map.State < 0 || stateScore[map.State] < 0.5)
            {
                int bySt = Best(stateScore, 0.8);
                if (bySt >= 0) map.State = bySt;
            }
            map.Level = ByHeader(new[] { "priority", "level", "severity", "级别", "优先级", "等级" });
            if (map.Level < 0)
            {
                // 内容识别的级别列不一定是 0..9 数字——可能是几种固定值（如 HH/H/L/LL）；
                // 不同值不多才认。
                int byLevel = Best(levelScore, 0.9, new[] { map.Time, map.State });
                // The column may have at most 12 distinct sampled values. This keeps small integer
                // columns with a wide spread from being taken as priority.
                if (byLevel >= 0 && uniq[byLevel].Count <= 12) map.Level = byLevel;
            }
            map.Category = ByHeader(new[] { "class", "category", "类别", "分类", "group" });
            map.Type = ByHeader(new[] { "alarm type", "type", "类型", "kind" });
            // When neither lookup finds a column, both are -1 and this line changes nothing.
            if (map.Type == map.Category) map.Type = -1;   // 两者命中同一列时只留类别
            if (map.Category < 0)
            {
                // The lower 0.6 threshold suits the substring matching, and the column must have
                // at most 20 distinct values.
                int byCat = Best(catScore, 0.6, new[] { map.Time, map.State, map.Level, map.Type });
                // 不同值少才算类别列
                if (byCat >= 0 && uniq[byCat].Count <= 20) map.Category = byCat;
            }

            map.Tag = ByHeader(new[] { "variable", "tag", "位号", "point", "item", "tagname", "signal" });
            // A header such as "point description" matches a tag key but names text, so it is
            // dropped and content decides instead.
            if (map.Tag >= 0 && headers[map.Tag].Contains("description")) map.Tag = -1;
            if (map.Tag < 0)
            {
                // Columns that already have a role are excluded; -1 entries in the list exclude
                // nothing.
                int byTag = Best(tagScore, 0.6, new[] { map.Time, map.State, map.Level, map.Category, map.Type });
                if (byTag >= 0) map.Tag = byTag;
            }

            map.Text = ByHeader(new[] { "description", "message", "text", "描述", "信息", "内容", "事件", "comment", "msg" });
            // A header such as "事件时间" (event time) or "事件类型" names a column already taken.
            if (new[] { map.Time, map.Tag, map.State, map.Level, map.Category, map.Type }.Contains(map.Text)) map.Text = -1;
            if (map.Text < 0)
            {
                // 最长文本列（而非最大唯一值个数）
                double bestLen = 0;
                // The fallback picks the unassigned column with the largest average text length,
                // skipping columns that are more than half time-like. Because the comparison is
                // strict, a tie keeps the earlier column. The date column is not excluded here;
                // the check further down clears it.
                for (int c = 0; c < t.Cols; c++)
                {
                    if (c == map.Time || c == map.Tag || c == map.State || c == map.Level
                        || c == map.Category || c == map.Type) continue;
                    if (timeScore[c] > 0.5) continue;
                    if (textLen[c] > bestLen) { bestLen = textLen[c]; map.Text = c; }
                }
            }
            map.Value = ByHeader(new[] { "value", "数值", "值" });
            // One column cannot serve as both value and text.
            if (map.Value == map.Text) map.Value = -1;

            // 日期列不能同时当 Text/Tag
            if (map.Date >= 0)
            {
                // After Time and Date are paired, the date column may have won the text or tag
                // role by length or shape. Those roles are cleared, not reassigned.
                if (map.Text == map.Date || map.Tag == map.Date)
                {
                    if (map.Text == map.Date) map.Text = -1;
                    if (map.Tag == map.Date) map.Tag = -1;
                }
            }

            return map;
        }

        /// <summary>
        /// Returns the highest-scoring column whose score reaches min, or -1 if none does. The
        /// running best starts at min and the test is &gt;=, so ties go to the later column: scores
        /// [0.9, 0.9] with min 0.8 select column 1.
        /// </summary>
        static int Best(double[] score, double min, int[]? exclude = null)
        {
            int idx = -1;
            double best = min;
            for (int c = 0; c < score.Length; c++)
            {
                if (exclude != null && Array.IndexOf(exclude, c) >= 0) continue;
                if (score[c] >= best) { best = score[c]; idx = c; }
            }
            return idx;
        }

        static bool LooksLikeTime(object? v) => TimeKindOf(v) != TimeKind.None;

        /// <summary>
        /// Doubles are classified by range alone: a weak OA candidate first, then a fraction in
        /// [0,1) as a time of day, then a large value as a Unix stamp. Anything that is not a
        /// double goes to TimeParser.
        /// </summary>
        static TimeKind TimeKindOf(object? v)
        {
            if (v == null) return TimeKind.None;
            if (v is double d)
            {
                if (TimeParser.IsWeakOaCandidate(d)) return TimeKind.DateTime;
                if (d >= 0 && d < 1) return TimeKind.TimeOnly;
                if (d > 1e9 && d < 4.1e12) return TimeKind.Unix;
                return TimeKind.None;
            }
            return TimeParser.TryParse(v, null, out _);
        }

        static bool LooksLikeLevel(string s)
        {
            if (LevelWords.Contains(s)) return true;
            // Matches short codes like "P1" or "p3": at most three characters, starting with P and
            // ending in a digit. Callers pass only non-empty strings, so s[0] always exists.
            if (s.Length <= 3 && (s[0] == 'P' || s[0] == 'p') && char.IsDigit(s[^1])) return true;
            // Otherwise the cell must be a one- or two-digit integer from 0 to 99.
            return s.Length <= 2 && int.TryParse(s, out int g) && g >= 0 && g <= 99;
        }

        static bool LooksLikeState(string s) => StateWords.Contains(s);

        static bool LooksLikeCategory(string s)
        {
            string l = s.ToLowerInvariant();
            // Long cells are rejected first, so descriptions that merely mention a category word
            // are not counted.
            if (l.Length > 20) return false;
            foreach (var w in CatWords) if (l.Contains(w)) return true;
            return false;
        }

        // ---- 解析出事件 ----

        public static List<EventItem> Parse(EventTable t, EventMapping m)
        {
            var list = new List<EventItem>();
            // Without a time column no row can be placed on the axis, so the result is empty.
            if (m.Time < 0 || t.Rows == 0) return list;

            int start = m.HasHeader ? 1 : 0;
            for (int r = start; r < t.Rows; r++)
            {
                object? cell = t.Cells[r, m.Time];
                if (cell == null) continue;
                var tk = TimeParser.TryParse(cell, null, out double x);
                if (tk == TimeKind.None)
                {
                    // 解析不出时只收弱判过关的 OA 数值或纯时分小数，保留原数值
                    if (!(cell is double dd)) continue;
                    // Numbers that TimeParser rejects are still kept if they pass the weak OA test
                    // or are a time-of-day fraction. Any other cell in the time column drops its
                    // row.
                    if (!TimeParser.IsWeakOaCandidate(dd) && !(dd >= 0 && dd < 1)) continue;
                    x = dd;
                    tk = TimeKindOf(dd);
                }
                // 日/时分两列：日期列的整数部分 + 时间列的小数部分 = 完整 OA
                if (m.Date >= 0)
                {
                    object? dCell = t.Cells[r, m.Date];
                    double dv;
                    if (dCell is double dObj && TimeParser.IsWeakOaCandidate(dObj)) dv = dObj;
                    else if (dCell == null || TimeParser.TryParse(dCell, null, out dv) == TimeKind.None) continue;
                    // Whole days come from the date cell and the fraction from the time value: a
                    // date of 45000.0 and a time of 0.75 give 45000.75. A row whose date cell is
                    // empty or unparseable is skipped.
                    x = Math.Floor(dv) + (x - Math.Floor(x));
                }
                else if (tk == TimeKind.TimeOnly) continue;     // 没日期列时纯时分行不入图

                string text = m.Text >= 0 ? t.Text(r, m.Text) : "";
                string tag = m.Tag >= 0 ? t.Text(r, m.Tag) : "";
                // Rows with neither text nor tag are dropped. When only the tag exists, it also
                // becomes the display text.
                if (text.Length == 0 && tag.Length == 0) continue;

                // Otherwise the category and type cells go to EventItem.NormalizeCategory, and a
                // missing type column passes null rather than an empty string. IsReturn comes from
                // EventItem.IsReturnState on the state text.
                var it = new EventItem
                {
                    X = x,
                    Tag = tag,
                    Text = text.Length > 0 ? text : tag,
                    // 只有级别列、没有类别/类型列 → 这是报警事件，不是操作/维修
                    Category = m.Category < 0 && m.Type < 0 && m.Level >= 0
                        ? "报警"
                        : EventItem.NormalizeCategory(
                            m.Category >= 0 ? t.Text(r, m.Category) : "",
                            m.Type >= 0 ? t.Text(r, m.Type) : null),
                    Level = m.Level >= 0 ? t.Text(r, m.Level) : "",
                    IsReturn = m.State >= 0 && EventItem.IsReturnState(t.Text(r, m.State)),
                    Value = m.Value >= 0 ? t.Text(r, m.Value) : "",
                    Source = t.Source
                };
                list.Add(it);
            }

            // List.Sort is not stable, so rows with equal X may not keep their file order.
            list.Sort((a, b) => a.X.CompareTo(b.X));
            return list;
        }

        // ---- CSV 读取（支持引号 / 表格分隔符）----
        //
        // 导出有两种形态：带引号的分隔符文本，和**等宽空格对齐**的纯文本报表。
        // sniff 出来的分隔符会撕裂后者，所以先试一遍按列宽 spec 切列；
        // 找不到 spec 时回退分隔符解析。

        public static EventTable ReadCsv(string path) => ReadFile(path);

        /// <summary>读一个事件文件（CSV / txt 报表）。<paramref name="maxLines"/>：限读行数（预览用）。</summary>
        public static EventTable ReadFile(string path, int maxLines = int.MaxValue)
        {
            var lines = new List<string>();
            // The true flag lets a byte-order mark override UTF-8.
            using (var reader = new StreamReader(path, Encoding.UTF8, true))
            {
                string? line;
                while (lines.Count < maxLines && (line = reader.ReadLine()) != null) lines.Add(line);
            }
            var t = TryFixedWidth(lines) ?? ReadDelimited(lines, SniffDelimiter(lines));
            // Source is only the file name, without its folder.
            t.Source = Path.GetFileName(path);
            return t;
        }

        /// <summary>
        /// 等宽报表：紧跟在列名行后的那条 ---- 行是列宽 spec（各列 --- 段的起点）。
        /// 用它切列比从表头名子串猜稳得多。找不到 spec 时返回 null，由分隔符解析接手。
        /// </summary>
        static EventTable? TryFixedWidth(List<string> lines)
        {
            int hdr = -1;
            List<int> starts = null!;
            for (int i = 1; i < Math.Min(lines.Count, 80); i++)
            {
                string l = lines[i].TrimEnd();
                if (l.Length < 10 || l.Trim().Length == 0) continue;
                if (l.Any(ch => ch != '-' && ch != ' ')) continue;          // 不是 ---- 行
                if (l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 3) continue;
                if (lines[i - 1].Trim().Length == 0) continue;
                hdr = i;
                starts = new List<int>();
                for (int j = 0; j < l.Length; j++)
                    if (l[j] == '-' && (j == 0 || l[j - 1] == ' ')) starts.Add(j);
                break;
            }
            if (hdr < 0) return null;

            int cols = starts.Count;
            var rows = new List<string[]>();
            // Lines above the header line, such as report titles, are dropped. Row 0 of the table
            // is the header, so Detect and Signature see it.
            var hdrCells = Slice(lines[hdr - 1], starts);
            // 极短的列名（S/P/Typ）改写成可识别的表头
            for (int i = 0; i < hdrCells.Length; i++)
            {
                string h = hdrCells[i].Trim();
                // These renames let Detect's header keys match: "State" hits the state keys,
                // "Priority" the level keys, "Type" the type keys and "Point" the tag keys.
                if (h == "S") hdrCells[i] = "State";
                else if (h == "P") hdrCells[i] = "Priority";
                else if (h.Equals("Typ", StringComparison.OrdinalIgnoreCase)) hdrCells[i] = "Type";
                else if (h.IndexOf("Drop/Point", StringComparison.OrdinalIgnoreCase) >= 0) hdrCells[i] = "Point";
            }
            rows.Add(hdrCells);
            for (int i = hdr + 1; i < lines.Count; i++)
            {
                string l = lines[i];
                if (l.Trim().Length == 0) continue;
                string t = l.TrimEnd();
                if (t.All(ch => ch == '-' || ch == ' ' || ch == '=')) continue;       // 分段线
                // A repeated header is recognised only when it equals the original header line
                // after trailing spaces are trimmed.
                if (t == lines[hdr - 1].TrimEnd()) continue;                          // 重复列名行
                rows.Add(Slice(l, starts));
            }

            // Both file readers store only strings or null. So a time column read from a file is
            // judged by TimeParser.TryParse, not by the numeric range rules.
            var table = new EventTable { Cells = new object[rows.Count, cols] };
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < cols; c++)
                    table.Cells[r, c] = rows[r][c].Length == 0 ? null : rows[r][c];
            return table;
        }

        /// <summary>按列起点切片。</summary>
        static string[] Slice(string line, List<int> starts)
        {
            var cells = new string[starts.Count];
            for (int i = 0; i < starts.Count; i++)
            {
                int s = starts[i];
                int e = i + 1 < starts.Count ? starts[i + 1] : int.MaxValue;
                // 起点落在词中间时往前退，直到它处在前一个空白之后
                while (s > 0 && s < line.Length && line[s - 1] != ' ' && (i == 0 || s - 1 > starts[i - 1])) s--;
                // A line shorter than a column's start gives an empty cell, and the last column
                // runs to the end of the line.
                if (s >= line.Length) cells[i] = "";
                else
                {
                    int len = Math.Min(line.Length, e) - s;
                    cells[i] = len > 0 ? line.Substring(s, len).Trim() : "";
                }
            }
            return cells;
        }

        /// <summary>按出现最多的分隔符切分；候选里取「各行出现次数一致且 &gt;0」的那个。</summary>
        static char SniffDelimiter(List<string> lines)
        {
            char best = ',';
            double bestScore = 0;
            char[] candidates = { ',', '\t', ';' };
            foreach (var d in candidates)
            {
                var counts = lines.Where(l => l.Trim().Length > 0).Take(30)
                                  .Select(l => l.Count(ch => ch == d)).ToList();
                if (counts.Count == 0) continue;
                // This is the most common per-line count over the first 30 non-blank lines; when
                // counts are equally common, the one seen first wins.
                int mode = counts.GroupBy(n => n).OrderByDescending(g => g.Count()).First().Key;
                if (mode == 0) continue;
                double consistency = (double)counts.Count(n => n == mode) / counts.Count;
                // For example, commas with mode 3 on 28 of 30 lines score 0.93 × 3 = 2.8, which
                // beats tabs with mode 1 on every line (score 1.0).
                double score = consistency * Math.Min(mode, 10);   // 一致性 × 列数（防止偶发的逗号串列）
                if (score > bestScore) { bestScore = score; best = d; }
            }
            // If no candidate appears at all, comma is returned. Ties keep the earlier candidate
            // in the order comma, tab, semicolon.
            return best;
        }

        /// <summary>RFC4180 风格解析，支持带引号字段内的分隔符、换行与 "" 转义。</summary>
        static EventTable ReadDelimited(List<string> src, char delim)
        {
            var rows = new List<string[]>();
            var cur = new StringBuilder();
            bool inQuotes = false;
            var field = new List<string>();

            foreach (var line in src)
            {
                int i = 0;
                // While a quote is open, the record continues onto the next line: field and cur
                // carry over, and the line break is kept inside the value.
                if (inQuotes) cur.Append('\n');     // 引号内的换行保留
                while (i < line.Length)
                {
                    char ch = line[i];
                    if (inQuotes)
                    {
                        if (ch == '"')
                        {
                            // Inside quotes, a doubled quote becomes one literal quote and a
                            // single quote closes quoting. Characters after the closing quote, up
                            // to the delimiter, still join the same field.
                            if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                            else inQuotes = false;
                        }
                        else cur.Append(ch);
                    }
                    else
                    {
                        // Only a quote that opens a field (after any spaces) starts quoting; one inside
                        // a field, as in 6", is text.
                        if (ch == '"' && cur.ToString().Trim().Length == 0) inQuotes = true;
                        else if (ch == delim) { field.Add(cur.ToString()); cur.Clear(); }
                        else cur.Append(ch);
                    }
                    i++;
                }
                if (!inQuotes)
                {
                    field.Add(cur.ToString()); cur.Clear();
                    // 跳过纯空白行
                    if (field.Count > 1 || field[0].Trim().Length > 0) rows.Add(field.ToArray());
                    field = new List<string>();
                }
            }

            // Rows can differ in length. The table is as wide as the longest row, and shorter rows
            // leave nulls at their end.
            int cols = rows.Count == 0 ? 0 : rows.Max(l => l.Length);
            var t = new EventTable { Cells = new object[rows.Count, cols] };
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    t.Cells[r, c] = rows[r][c].Length == 0 ? null : rows[r][c];
            return t;
        }

        // ---- 事件表合理性校验 ----
        public static bool LooksLikeEvents(EventTable t, EventMapping m, out string why)
        {
            why = "";
            if (t.Rows < 2 || t.Cols < 2) { why = "empty"; return false; }
            if (m.Time < 0) { why = "no time column"; return false; }
            if (m.Text < 0 && m.Tag < 0) { why = "no tag / text column"; return false; }
            int start = m.HasHeader ? 1 : 0;
            // Sampling stops after 200 data rows.
            int end = Math.Min(t.Rows, start + 200);

            // ---- 列种类指纹：数值占比 >80% 的列算「数值列」（时间/日期列不算）----
            // 宽表里大半列是数值 = 趋势导出，不是事件表
            int nNum = 0;
            for (int c = 0; c < t.Cols; c++)
            {
                // Time and date columns are skipped because OA or Unix numbers would look numeric.
                if (c == m.Time || c == m.Date) continue;
                int filled = 0, num = 0;
                for (int r = start; r < end; r++)
                {
                    string s = t.Text(r, c);
                    if (s.Length == 0) continue;
                    filled++;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) num++;
                }
                if (filled > 0 && num > filled * 0.8) nNum++;
            }
            // For example, with 10 columns, 6 numeric columns exceed 5.4 and the table is
            // rejected, while 5 numeric columns pass.
            if (t.Cols >= 8 && nNum > (t.Cols - 1) * 0.6) { why = "numeric table (trend data)"; return false; }

            // This runs a full Parse over every row, so the check costs as much as the import
            // itself.
            if (Parse(t, m).Count == 0) { why = "no parsable rows"; return false; }
            return true;
        }

        // ---- 模板记忆：同一张表头 → 上次的列角色 ----

        static string TemplatePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "event_maps.txt");

        /// <summary>表头签名（小写列名用 | 连接）</summary>
        public static string Signature(EventTable t)
        {
            // Row 0 is used whether or not it is a header, and a "|" follows every cell: "Time,
            // Tag" gives "time|tag|".
            if (t.Rows == 0) return "";
            var sb = new StringBuilder();
            for (int c = 0; c < t.Cols; c++) sb.Append(t.Text(0, c).ToLowerInvariant()).Append('|');
            return sb.ToString();
        }

        public static EventMapping? LoadTemplate(string signature)
        {
            try
            {
                if (signature.Length == 0 || !File.Exists(TemplatePath)) return null;
                foreach (var line in File.ReadAllLines(TemplatePath))
                {
                    int p = line.IndexOf('\t');
                    // Each line holds a signature, a tab and the serialized mapping; the first
                    // line whose text before the tab equals the signature wins. Any read or
                    // deserialize error returns null, so the caller falls back to detection.
                    if (p > 0 && line[..p] == signature)
                        return EventMapping.Deserialize(line[(p + 1)..]);
                }
            }
            catch { }
            return null;
        }

        public static void SaveTemplate(string signature, EventMapping m)
        {
            try
            {
                if (signature.Length == 0) return;
                // Old entries for the same signature are removed and the new one is appended, so
                // the file keeps one line per header layout.
                var lines = File.Exists(TemplatePath) ? File.ReadAllLines(TemplatePath).Where(l => !l.StartsWith(signature + "\t")).ToList() : new List<string>();
                lines.Add(signature + "\t" + m.Serialize());
                // The folder is created before writing. Failures are logged rather than thrown, so
                // the import carries on.
                Directory.CreateDirectory(Path.GetDirectoryName(TemplatePath)!);
                File.WriteAllLines(TemplatePath, lines);
            }
            catch (Exception ex) { Log.Error("保存事件映射模板", ex); }
        }
    }
}
