/*
 * Turns operator alarm tables (xlsx, csv or txt) into per-tag AlarmRec records, and keeps one
 * process-wide library built from many such files. AlarmImport finds the header row by matching
 * normalized column names against alias lists, then reads each data row, keeping one record per
 * tag key. AlarmLibrary keeps each file's parsed records in a cache keyed by path and last-write
 * time. Refresh reads the stale files one after another through ReadNext, then Merge rebuilds the
 * tag dictionary and matcher and swaps both in under Sync. Lookups and the status text read that
 * swapped-in snapshot and cache; the static constructor loads the saved configuration before first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    #region 报警表导入：按表头认列

    /// <summary>一个位号的报警要素。</summary>
    public class AlarmRec
    {
        /// <summary>
        /// 0 means no level; ParseLevel yields either 0 or a value from 1 to AlarmMatrix.Levels.
        /// </summary>
        public int Level;
        public string Tag = "";
        /// <summary>
        /// NaN marks a missing column or a non-numeric cell, and Merge treats NaN as "no value
        /// here".
        /// </summary>
        public double SH = double.NaN, SL = double.NaN, SVH = double.NaN, SVL = double.NaN;
        /// <summary>
        /// Slots are filled in the order hh, h, l, ll by Parse.
        /// </summary>
        public double[] Al = { double.NaN, double.NaN, double.NaN, double.NaN };
        public string Unit = "", Comment = "";
        /// <summary>
        /// Numeric value of the saved-time column; Parse uses it to choose between rows that share
        /// a tag.
        /// </summary>
        public double Saved = double.NaN;
    }

    /// <summary>把 EVENT“位号表”解析成 AlarmRec 列表；按表头认列，列顺序、列数都不影响解析。</summary>
    public static class AlarmImport
    {
        /// <summary>
        /// Error is null on success; Columns holds the matched header texts for display.
        /// </summary>
        public class Result { public string Error; public List<AlarmRec> Recs = new List<AlarmRec>(); public string Columns = ""; }

        /// <summary>
        /// Keys are canonical fields, values are header spellings after NormHeader, so every alias
        /// must be uppercase and free of spaces, underscores, dashes, dots and brackets.
        /// </summary>
        static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>
        {
            { "tag",   new[] { "TAGNAME", "TAG", "TAGNO", "位号", "工位号", "仪表位号", "POINT", "POINTNAME" } },
            { "level", new[] { "ALARMTYPE", "ALARMLEVEL", "ALMLVL", "ALMLEVEL", "ALARMPROCESSINGLEVEL", "LVL", "LEVEL", "报警级别", "报警等级", "报警处理级别" } },
            { "sh",    new[] { "SH", "URL", "URV", "SCALEHIGH", "SCALEHI", "量程上限", "上限量程", "PVEUHI" } },
            { "sl",    new[] { "SL", "LRL", "LRV", "SCALELOW", "SCALELO", "量程下限", "下限量程", "PVEULO" } },
            { "hh",    new[] { "HH", "HIHI", "PVHH", "HHALARM", "高高", "高高报" } },
            { "h",     new[] { "PH", "HI", "H", "PVHI", "HALARM", "高", "高报" } },
            { "l",     new[] { "PL", "LO", "L", "PVLO", "LALARM", "低", "低报" } },
            { "ll",    new[] { "LL", "LOLO", "PVLL", "LLALARM", "低低", "低低报" } },
            { "svh",   new[] { "SVH" } }, { "svl",   new[] { "SVL" } },
            { "unit",  new[] { "ENGUNIT", "UNIT", "UNITS", "EU", "单位", "工程单位" } },
            { "desc",  new[] { "TAGCOMMENT", "COMMENT", "DESCRIPTION", "描述", "位号描述", "注释" } },
            { "time",  new[] { "LASTSAVEDTIME", "SAVEDTIME", "保存时间" } },
        };
        /// <summary>
        /// Example: "Eng. Unit" becomes "ENGUNIT" and matches the unit alias; a null cell gives "",
        /// which Parse skips.
        /// </summary>
        static string NormHeader(object v) => Regex.Replace(((v == null) ? "" : Convert.ToString(v, CultureInfo.InvariantCulture)).ToUpperInvariant(), @"[\s_\-\.\(\)（）\[\]]", "");
        /// <summary>
        /// True when a header row is found; data rows are not required, so ReadNext can use it to
        /// choose a sheet.
        /// </summary>
        public static bool HasHeader(EventTable t)
        {
            if (t == null || t.Rows < 1) return false;
            Result res = Parse(t, true);
            return res.Error == null || res.Error == Strings.L("al.imp.norows");
        }
        /// <summary>
        /// Returns up to 10 non-empty cells of the first row, joined by " · ".
        /// </summary>
        public static string FirstRowPreview(EventTable t)
        {
            if (t == null || t.Rows == 0) return "";
            var parts = new List<string>();
            for (int c = 0; c < t.Cols && parts.Count < 10; c++) { string s = t.Text(0, c); if (s.Length > 0) parts.Add(s); }
            return string.Join(" · ", parts);
        }
        public static Result Parse(EventTable t) { return Parse(t, false); }

        /// <summary>
        /// A header-only check needs one row; a full parse needs at least a header and one data
        /// row.
        /// </summary>
        static Result Parse(EventTable t, bool headerOnly)
        {
            var res = new Result();
            if (t == null || t.Rows < (headerOnly ? 1 : 2)) { res.Error = Strings.L("al.imp.empty"); return res; }
            int headerRow = -1; Dictionary<string, int> col = new Dictionary<string, int>();
            // Only the first 15 rows are searched, and the loop stops at the first row that
            // qualifies.
            for (int r = 0; r < Math.Min(15, t.Rows) && headerRow < 0; r++)
            {
                var m = new Dictionary<string, int>();
                for (int c = 0; c < t.Cols; c++)
                {
                    string h = NormHeader(t.Cells[r, c]); if (h.Length == 0) continue;
                    // The ContainsKey check makes the leftmost matching column win for each field.
                    foreach (var a in Aliases) if (!m.ContainsKey(a.Key) && a.Value.Contains(h)) m[a.Key] = c;
                }
                // A header row needs a tag column plus at least one limit or scale-high column; a
                // row with only tag and unit does not qualify.
                if (m.ContainsKey("tag") && (m.ContainsKey("hh") || m.ContainsKey("h") || m.ContainsKey("l") || m.ContainsKey("ll") || m.ContainsKey("sh")))
                { headerRow = r; col = m; }
            }
            if (headerRow < 0) { res.Error = Strings.L("al.imp.nohdr"); return res; }
            var names = new List<string>();
            // Columns is listed in this fixed order, whatever the order of columns in the sheet.
            foreach (string k in new[] { "tag", "level", "sl", "sh", "hh", "h", "l", "ll", "svl", "svh", "unit", "desc", "time" })
            { int cc; if (col.TryGetValue(k, out cc)) names.Add(Convert.ToString(t.Cells[headerRow, cc], CultureInfo.InvariantCulture)); }
            res.Columns = string.Join(" · ", names);
            if (headerOnly) return res;
            var bytag = new Dictionary<string, AlarmRec>(); var order = new List<string>();
            for (int r = headerRow + 1; r < t.Rows; r++)
            {
                string tag = t.Text(r, col["tag"]); if (tag.Length == 0) continue;
                var ar = new AlarmRec
                {
                    Tag = tag, SH = Num(t, r, col, "sh"), SL = Num(t, r, col, "sl"), SVH = Num(t, r, col, "svh"), SVL = Num(t, r, col, "svl"),
                    Level = col.TryGetValue("level", out int lc) ? ParseLevel(t.Text(r, lc)) : 0,
                    Unit = col.TryGetValue("unit", out int uc) ? t.Text(r, uc) : "",
                    Comment = col.TryGetValue("desc", out int dc) ? t.Text(r, dc) : "", Saved = Num(t, r, col, "time")
                };
                ar.Al[0] = Num(t, r, col, "hh"); ar.Al[1] = Num(t, r, col, "h"); ar.Al[2] = Num(t, r, col, "l"); ar.Al[3] = Num(t, r, col, "ll");
                // Rows whose tag normalizes to an empty key are dropped, even though the record
                // was already built.
                string nm = Key(tag); if (nm.Length == 0) continue;
                // A repeated tag replaces the earlier row, except when both rows have times and
                // the new one is older. Example: earlier 45000, new 44000 keeps the earlier row;
                // new 46000, or either time missing, takes the new row.
                if (bytag.TryGetValue(nm, out AlarmRec b))
                { if (!(double.IsNaN(b.Saved) || double.IsNaN(ar.Saved) || !(ar.Saved < b.Saved))) continue; }
                else { order.Add(nm); }
                bytag[nm] = ar;
            }
            // Records come out in the order each tag key first appeared, even when a later row
            // replaced the data.
            foreach (string nm in order) res.Recs.Add(bytag[nm]);
            if (res.Recs.Count == 0) res.Error = Strings.L("al.imp.norows");
            return res;
        }
        /// <summary>
        /// A double cell is used as is; text has commas stripped and is parsed with the invariant
        /// culture, so "1,234.5" gives 1234.5 and "abc" gives NaN.
        /// </summary>
        static double Num(EventTable t, int r, Dictionary<string, int> col, string key)
        {
            if (!col.TryGetValue(key, out int c)) return double.NaN;
            object v = t.Cells[r, c]; if (v is double) return (double)v;
            string s = t.Text(r, c).Replace(",", "");
            return (s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) ? x : double.NaN;
        }
        /// <summary>
        /// Takes the first run of digits, so "Level 3" gives 3; a value outside
        /// 1..AlarmMatrix.Levels, or no digits, gives 0.
        /// </summary>
        public static int ParseLevel(string s) { Match m = Regex.Match(s ?? "", @"\d+"); return m.Success && int.TryParse(m.Value, out int v) && v >= 1 && v <= AlarmMatrix.Levels ? v : 0; }
        /// <summary>
        /// Parse, Merge and TryGetTable all key by this, so the same normalization applies to
        /// import and lookup.
        /// </summary>
        public static string Key(string tag) { return TagMatch.Key(tag); }
    }

    #endregion

    #region 报警库：多个表（本机/共享）合并，程序内缓存，文件变时间戳自动重读

    /// <summary>
    /// 一个报警库源：操作员投放的“报警表”文件（xlsx/csv/txt）。
    /// Shared 表示它来自共享清单；两组合并使用。
    /// </summary>
    public class AlarmSource
    {
        /// <summary>
        /// Reset on each Sources() call; a path in both lists is reported as shared.
        /// </summary>
        public bool Shared;
        public string Path = "";
        public int Tags = -1;          // -1 = 未读
        public DateTime ReadAt;
        /// <summary>
        /// Null when the last read succeeded; otherwise a localized status or an exception message.
        /// </summary>
        public string Error;
        public string FileName { get { return System.IO.Path.GetFileName(Path); } }
    }
    public static class AlarmLibrary
    {
        public const string SharedFileName = "FenvoNo_alarm_sources.txt";

        /// <summary>
        /// Guards Cache, Status, _merged, _matcher, _busy and Waiters.
        /// </summary>
        static readonly object Sync = new object();
        class Cached { public DateTime FileTime; public List<AlarmRec> Recs; public DateTime ReadAt; }
        /// <summary>
        /// An entry survives a failed or missing re-read, so the last good data keeps taking part
        /// in Merge.
        /// </summary>
        static readonly Dictionary<string, Cached> Cache = new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
        public class Entry { public AlarmRec Rec; public string File = ""; }
        /// <summary>
        /// Replaced as a whole by Merge and never changed after being published.
        /// </summary>
        static Dictionary<string, Entry> _merged = new Dictionary<string, Entry>();
        static TagMatch.Matcher _matcher = new TagMatch.Matcher(new string[0]);
        /// <summary>
        /// Only one refresh runs at a time; a caller arriving meanwhile only queues its done
        /// callback for the running refresh.
        /// </summary>
        static bool _busy; static readonly List<Action> Waiters = new List<Action>();

        /// <summary>本机与共享两组都算。</summary>
        public static bool HasSources { get { return LocalPaths.Count + SharedPaths.Count > 0; } }
        public static List<string> LocalPaths = new List<string>();
        public static List<string> SharedPaths = new List<string>();
        public static string SharedDir = "";
        public static bool AutoReload = true;
        public static bool UseSv = false;    // 是否使用源表的 SVH/SVL；默认关

        /// <summary>
        /// AlarmSource objects are kept here across Sources() calls so Tags, ReadAt and Error
        /// persist.
        /// </summary>
        public static readonly Dictionary<string, AlarmSource> Status = new Dictionary<string, AlarmSource>(StringComparer.OrdinalIgnoreCase);

        static AlarmLibrary() { LoadConfig(); }

        static string LocalFile { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "alarm_library.txt"); } }
        /// <summary>
        /// Null when no shared directory is set, which SaveShared reports as an error.
        /// </summary>
        static string SharedFile { get { return string.IsNullOrWhiteSpace(SharedDir) ? null : System.IO.Path.Combine(SharedDir.Trim(), SharedFileName); } }

        /// <summary>
        /// 全部数据源（去重）：共享文件里的表 + 本机配置里的表，两组一起读、合并到同一张库里。
        /// </summary>
        public static List<AlarmSource> Sources()
        {
            var list = new List<AlarmSource>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shared paths are added first, so Merge applies local tables after shared ones and
            // their values win for the same tag.
            foreach (string p in SharedPaths) if (seen.Add(p)) list.Add(Src(p, true));
            foreach (string p in LocalPaths) if (seen.Add(p)) list.Add(Src(p, false));
            return list;
        }
        static AlarmSource Src(string path, bool shared)
        {
            lock (Sync) { AlarmSource s; if (!Status.TryGetValue(path, out s)) Status[path] = s = new AlarmSource { Path = path }; s.Shared = shared; return s; }
        }
        public static void LoadConfig()
        {
            // Only LocalPaths is reset; SharedDir, AutoReload and UseSv keep their current values
            // when their lines are absent. "#auto=" is on unless it is "0"; "#usesv=" is on only
            // when it is "1". A read error is ignored, keeping what was read so far.
            LocalPaths = new List<string>();
            try {
                if (System.IO.File.Exists(LocalFile))
                    foreach (string ln in System.IO.File.ReadAllLines(LocalFile, Encoding.UTF8))
                        if (ln.StartsWith("#shared=")) SharedDir = ln.Substring(8).Trim();
                        else if (ln.StartsWith("#auto=")) AutoReload = ln.Substring(6).Trim() != "0";
                        else if (ln.StartsWith("#usesv=")) UseSv = ln.Substring(7).Trim() == "1";
                        else if (ln.Trim().Length > 0 && !ln.StartsWith("#")) LocalPaths.Add(ln.Trim());
            } catch { }
            // Must run after the local file has been read, since that file supplies SharedDir.
            LoadShared();
        }
        public static void LoadShared()
        {
            SharedPaths = new List<string>();
            try {
                string f = SharedFile;
                if (f != null && System.IO.File.Exists(f))
                    foreach (string ln in System.IO.File.ReadAllLines(f, Encoding.UTF8))
                        if (ln.Trim().Length > 0 && !ln.StartsWith("#")) SharedPaths.Add(ln.Trim());
            } catch { }
        }
        public static void SaveConfig()
        {
            try {
                var sb = new StringBuilder();
                // Writes the same "#key=" lines that LoadConfig parses back.
                sb.AppendLine("#shared=" + SharedDir); sb.AppendLine("#auto=" + (AutoReload ? "1" : "0")); sb.AppendLine("#usesv=" + (UseSv ? "1" : "0"));
                foreach (string p in LocalPaths) sb.AppendLine(p);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LocalFile)); System.IO.File.WriteAllText(LocalFile, sb.ToString(), Encoding.UTF8);
            } catch { }
        }
        /// <summary>把当前「共享」列表写回共享目录的清单文件。</summary>
        public static string SaveShared()
        {
            // Returns null on success, otherwise a message for the caller to show.
            string f = SharedFile;
            if (f == null) return Strings.L("lib.noshared");
            try {
                var sb = new StringBuilder("# FenvoNo 报警库共享清单：每行一个报警表文件路径（建议用网络路径）\r\n");
                foreach (string p in SharedPaths) sb.AppendLine(p);
                System.IO.File.WriteAllText(f, sb.ToString(), Encoding.UTF8);
                return null;
            } catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// DateTime.MinValue serves as the "missing" marker for both absent and unreadable files.
        /// </summary>
        static DateTime FileTime(string path) { try { return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        /// <summary>重新读库；force = 忽略文件时间戳强制全读。progress 报当前读到哪个表，done 在读完合并后回调。</summary>
        public static void Refresh(bool force, Action<string> progress, Action done)
        {
            // Registers done before the busy check, so a second caller still gets notified when
            // the running refresh ends.
            lock (Sync) { if (done != null) Waiters.Add(done); if (_busy) return; _busy = true; }
            var todo = new List<AlarmSource>();
            foreach (AlarmSource s in Sources())
            {
                Cached c; lock (Sync) Cache.TryGetValue(s.Path, out c);
                DateTime ft = FileTime(s.Path);
                // A missing file keeps its cached records, which still merge.
                if (ft == DateTime.MinValue) s.Error = Strings.L("lib.st.missing");
                else if (force || c == null || AutoReload && c.FileTime != ft) todo.Add(s);
                // A file that is back is no longer missing; its cached read stays in use.
                else if (s.Error == Strings.L("lib.st.missing")) s.Error = null;
            }
            // The finish step merges, clears _busy and runs every queued callback; a throwing
            // callback is swallowed so the rest still run.
            ReadNext(todo, 0, progress, () =>
            {
                Merge();
                List<Action> ws;
                lock (Sync) { _busy = false; ws = new List<Action>(Waiters); Waiters.Clear(); }
                foreach (Action a in ws) { try { a(); } catch { } }
            });
        }
        /// <summary>
        /// Works through the list by chaining: each file moves on to the next only when its read
        /// has finished, either directly for CSV or from the workbook callback.
        /// </summary>
        static void ReadNext(List<AlarmSource> todo, int i, Action<string> progress, Action finish)
        {
            if (i >= todo.Count) { finish(); return; }
            AlarmSource s = todo[i];
            if (progress != null) progress(Strings.L("lib.reading", i + 1, todo.Count, s.FileName));
            Action<EventTable> got = t =>
            {
                AlarmImport.Result r = AlarmImport.Parse(t);
                // The stored time is taken after parsing and is later compared with the file's
                // current time for staleness. A parse error leaves the old cache entry in place.
                if (r.Error == null) { lock (Sync) Cache[s.Path] = new Cached { FileTime = FileTime(s.Path), Recs = r.Recs, ReadAt = DateTime.Now }; s.Tags = r.Recs.Count; s.ReadAt = DateTime.Now; s.Error = null; }
                else s.Error = r.Error;
                ReadNext(todo, i + 1, progress, finish);
            };
            string ext = (System.IO.Path.GetExtension(s.Path) ?? "").ToLowerInvariant();
            if (ext == ".csv" || ext == ".txt")
            {
                // A CSV read failure records the message and continues with the next file.
                EventTable t = null; try { t = EventImport.ReadCsv(s.Path); } catch (Exception ex) { s.Error = ex.Message; ReadNext(todo, i + 1, progress, finish); return; }
                got(t);
            }
            else
            {
                EventSheet.ReadWorkbookFile(s.Path, 200000, tables =>
                {
                    if (tables.Count == 0) { s.Error = Strings.L("lib.st.openfail"); ReadNext(todo, i + 1, progress, finish); return; }
                    // Uses the first sheet with a recognizable header; otherwise the first sheet,
                    // whose parse then reports that no header was found.
                    got(tables.FirstOrDefault(AlarmImport.HasHeader) ?? tables[0]);
                });
            }
        }
        /// <summary>
        /// Rebuilds from the cache only for paths still listed in Sources, so cached files that
        /// were removed from the lists drop out.
        /// </summary>
        static void Merge()
        {
            var merged = new Dictionary<string, Entry>();
            foreach (AlarmSource s in Sources())
            {
                Cached c; lock (Sync) Cache.TryGetValue(s.Path, out c);
                if (c == null) continue;
                foreach (AlarmRec r in c.Recs)
                {
                    string k = AlarmImport.Key(r.Tag); if (k.Length == 0) continue;
                    Entry e;
                    // Copies the record so the field-by-field overwrites below never change cached
                    // records.
                    if (!merged.TryGetValue(k, out e)) merged[k] = new Entry { Rec = Copy(r), File = s.FileName };
                    else
                    {
                        // 多个表里有同名的位号：字段互补 —— 后读到的有值字段覆盖先前的；
                        // 来源名 File 记下最后一个参与合并的文件。
                        AlarmRec dst = e.Rec;
                        if (!double.IsNaN(r.SH)) dst.SH = r.SH;
                        if (!double.IsNaN(r.SL)) dst.SL = r.SL;
                        if (!double.IsNaN(r.SVH)) dst.SVH = r.SVH;
                        if (!double.IsNaN(r.SVL)) dst.SVL = r.SVL;
                        for (int i = 0; i < 4; i++) if (!double.IsNaN(r.Al[i])) dst.Al[i] = r.Al[i];
                        // Saved is not merged; the first record's time is kept.
                        if (r.Level > 0) dst.Level = r.Level;
                        if (!string.IsNullOrEmpty(r.Unit)) dst.Unit = r.Unit;
                        if (!string.IsNullOrEmpty(r.Comment)) dst.Comment = r.Comment;
                        e.File = s.FileName;
                    }
                }
            }
            var matcher = new TagMatch.Matcher(merged.Values.Select(e => e.Rec.Tag));
            // The dictionary and matcher are swapped together so lookups never see one without the
            // other.
            lock (Sync) { _merged = merged; _matcher = matcher; }
        }
        static AlarmRec Copy(AlarmRec r)
        {
            return new AlarmRec { Tag = r.Tag, SH = r.SH, SL = r.SL, SVH = r.SVH, SVL = r.SVL, Level = r.Level, Unit = r.Unit, Comment = r.Comment, Saved = r.Saved, Al = (double[])r.Al.Clone() };
        }
        public static int Count { get { lock (Sync) return _merged.Count; } }
        /// <summary>查报警值：先经 TagMatch.Matcher 裁决匹配，界面预览（Resolve）与这里吃同一份裁决。</summary>
        public static bool TryGet(string tag, out Entry e)
        {
            // Only an accepted match is looked up, and by the matched table tag rather than the
            // curve name.
            e = null; MatchResult r = Resolve(tag);
            return r.Accepted && TryGetTable(r.Tag, out e);
        }
        /// <summary>用当前库的匹配器匹配曲线名。</summary>
        public static MatchResult Resolve(string tag) { TagMatch.Matcher m; lock (Sync) m = _matcher; return m.Resolve(tag); }
        /// <summary>
        /// Exact key lookup with no matcher; the dialog uses it to check that a typed name really
        /// exists.
        /// </summary>
        public static bool TryGetTable(string tableTag, out Entry e) { lock (Sync) return _merged.TryGetValue(TagMatch.Key(tableTag), out e); }
        public static List<string> AllTags() { lock (Sync) return _merged.Values.Select(x => x.Rec.Tag).ToList(); }
        /// <summary>
        /// Merges right away so lookups stop seeing the forgotten file's records.
        /// </summary>
        public static void Forget(string path) { lock (Sync) { Cache.Remove(path); Status.Remove(path); } Merge(); }
        public static string StatusText(AlarmSource s)
        {
            // An error takes precedence, including "missing", so a stale mark below only appears
            // for files that still exist.
            if (s.Error != null) return s.Error;
            Cached c; lock (Sync) Cache.TryGetValue(s.Path, out c);
            if (c == null) return Strings.L("lib.st.unread");
            bool stale = FileTime(s.Path) != c.FileTime;
            return Strings.L("lib.st.ok", c.Recs.Count, c.ReadAt.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)) + (stale ? "  " + Strings.L("lib.st.stale") : "");
        }
    }

    #endregion
}
