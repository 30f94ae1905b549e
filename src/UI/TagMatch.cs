using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvoNo.UI
{
    #region 位号匹配：曲线位号 → 报警库 / 实时源位号

    /// <summary>匹配方式（规则见 tm.hint ①–④）。</summary>
    public enum MatchKind { None, Exact, Loop, Manual, Suggest, Ambiguous }

    /// <summary>一条曲线位号的匹配结果。</summary>
    public class MatchResult
    {
        /// <summary>
        /// True for Exact, a unique Loop and Manual; Suggest and Ambiguous are only offered.
        /// </summary>
        public bool Accepted;
        /// <summary>
        /// The candidate as it was spelled in the Matcher's list; null when nothing matched.
        /// </summary>
        public string Tag;
        public MatchKind Kind = MatchKind.None;
        public List<string> Candidates = new List<string>();
    }

    public static class TagMatch
    {
        static readonly string[] ItemSuffixes = { ".PV", ".SV", ".MV", ".OP", ".OUT", "_PV", "-PV" };
        static readonly Regex LoopRx = new Regex(@"^(\d*)[\s\-_]*([A-Z]+)[\s\-_]*(\d+)(?:([A-Z])(?![A-Z]))?", RegexOptions.Compiled);

        /// <summary>
        /// 比较用的位号：去掉站名/路径与项名，大写，去掉空白、'-'、'_'。例："STN1:LIC-200.PV" → "LIC200"。
        /// </summary>
        public static string Key(string tag) { return Regex.Replace(Core(tag), @"[\s\-_]", ""); }

        static string Core(string tag)
        {
            string s = (tag ?? "").Trim().ToUpperInvariant();
            // Station and path come before the last ':', '\' or '/'.
            int cut = s.LastIndexOfAny(new[] { ':', '\\', '/' });
            if (cut >= 0) s = s.Substring(cut + 1);
            // Only the first matching item name is removed.
            foreach (string sfx in ItemSuffixes)
                if (s.EndsWith(sfx, StringComparison.Ordinal)) { s = s.Substring(0, s.Length - sfx.Length); break; }
            // Whatever stays before the last '.' is a station or area prefix.
            int dot = s.LastIndexOf('.');
            if (dot >= 0) s = s.Substring(dot + 1);
            return s.Trim();
        }

        /// <summary>回路标识：单元号 + 被测变量首字母（PD 单列）+ 回路号（按原样）+ 回路后缀字母。</summary>
        class LoopId
        {
            public string Unit, Var, No, Suffix;
            public bool SameLoop(LoopId o) { return Var == o.Var && No == o.No && Suffix == o.Suffix; }
        }

        static LoopId Loop(string tag)
        {
            Match m = LoopRx.Match(Core(tag));
            if (!m.Success) return null;
            string letters = m.Groups[2].Value;
            return new LoopId
            {
                Unit = m.Groups[1].Value,
                Var = letters.StartsWith("PD", StringComparison.Ordinal) ? "PD" : letters.Substring(0, 1),
                No = m.Groups[3].Value,
                Suffix = m.Groups[4].Value
            };
        }

        public static string KindText(MatchKind kind)
        {
            switch (kind)
            {
                case MatchKind.Exact: return Strings.L("tm.exact");
                case MatchKind.Loop: return Strings.L("tm.loop");
                case MatchKind.Manual: return Strings.L("tm.manual");
                case MatchKind.Suggest: return Strings.L("tm.suggest");
                case MatchKind.Ambiguous: return Strings.L("tm.ambiguous");
                default: return Strings.L("tm.none");
            }
        }

        /// <summary>对一组候选位号（报警库或实时源）裁决曲线位号的匹配。</summary>
        public class Matcher
        {
            readonly Dictionary<string, string> _byKey = new Dictionary<string, string>();
            readonly List<Tuple<string, LoopId>> _loops = new List<Tuple<string, LoopId>>();

            public Matcher(IEnumerable<string> tags)
            {
                foreach (string t in tags ?? new string[0])
                {
                    string k = Key(t);
                    // The first spelling of a key wins; later spellings add nothing.
                    if (k.Length == 0 || _byKey.ContainsKey(k)) continue;
                    _byKey[k] = t;
                    LoopId id = Loop(t);
                    if (id != null) _loops.Add(Tuple.Create(t, id));
                }
            }

            public MatchResult Resolve(string tag)
            {
                var res = new MatchResult();
                string mapped = TagMap.Get(tag), hit;
                // ① A manual mapping wins, but only when the mapped tag is among these candidates.
                if (!string.IsNullOrEmpty(mapped) && _byKey.TryGetValue(Key(mapped), out hit))
                { res.Accepted = true; res.Kind = MatchKind.Manual; res.Tag = hit; return res; }
                string k = Key(tag);
                if (k.Length == 0) return res;
                // ② Exact.
                if (_byKey.TryGetValue(k, out hit)) { res.Accepted = true; res.Kind = MatchKind.Exact; res.Tag = hit; return res; }
                LoopId me = Loop(tag);
                if (me == null) return res;
                var same = _loops.Where(p => p.Item2.SameLoop(me)).ToList();
                // ③ By loop, with the same unit number: accepted only when unique.
                var unit = me.Unit.Length == 0 ? new List<string>() : same.Where(p => p.Item2.Unit == me.Unit).Select(p => p.Item1).Distinct().ToList();
                if (unit.Count == 1) { res.Accepted = true; res.Kind = MatchKind.Loop; res.Tag = unit[0]; return res; }
                if (unit.Count > 1) { res.Kind = MatchKind.Ambiguous; res.Candidates = unit; return res; }
                // ④ One side without a unit number: only a suggestion.
                var sug = same.Where(p => me.Unit.Length == 0 || p.Item2.Unit.Length == 0).Select(p => p.Item1).Distinct().ToList();
                if (sug.Count > 0) { res.Kind = MatchKind.Suggest; res.Tag = sug[0]; res.Candidates = sug; }
                return res;
            }
        }
    }

    /// <summary>
    /// 手动位号对照（曲线 → 报警库位号），由位号匹配对话框维护，存于本机 tag_map.txt（每行 Key(曲线)\t库位号）。
    /// </summary>
    public static class TagMap
    {
        static readonly object Sync = new object();
        static Dictionary<string, string> _map;

        static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "tag_map.txt"); } }

        static Dictionary<string, string> Map()
        {
            if (_map != null) return _map;
            _map = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string ln in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int tab = ln.IndexOf('\t');
                        if (tab > 0 && ln.Length > tab + 1) _map[ln.Substring(0, tab)] = ln.Substring(tab + 1).Trim();
                    }
            }
            catch { }
            return _map;
        }

        public static string Get(string curve)
        {
            lock (Sync) { string t; return Map().TryGetValue(TagMatch.Key(curve), out t) ? t : null; }
        }

        /// <summary>tag 为空 = 删除对照（回到自动匹配）。</summary>
        public static void Set(string curve, string tag)
        {
            lock (Sync)
            {
                string k = TagMatch.Key(curve);
                if (string.IsNullOrWhiteSpace(tag)) Map().Remove(k); else Map()[k] = tag.Trim();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllLines(FilePath, _map.Select(p => p.Key + "\t" + p.Value), Encoding.UTF8);
                }
                catch (Exception ex) { Log.Error("保存位号对照", ex); }
            }
        }
    }

    #endregion
}
