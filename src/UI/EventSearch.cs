using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvoNo.UI
{
    /// <summary>
    /// Operator search for the WinCC event table. Pure match logic lives here so the whole
    /// behaviour is testable without a window.
    /// </summary>
    public sealed class EventSearch
    {
        /// <summary>
        /// With no usable terms, Match accepts every row.
        /// </summary>
        public bool IsEmpty => _terms.Count == 0;
        public string Query { get; }
        /// <summary>Set on every Match: true when the accepting term needed a fuzzy distance
        /// (misspelling) instead of an exact hit. Misses never reach here.</summary>
        public bool LastFuzzy { get; private set; }

        /// <summary>Terms are ANDed, | within a term separates alternatives, a leading -
        /// excludes, and * and ? are wildcards. With this option a plain alternative also
        /// accepts a substring within Levenshtein distance ≤1 (4-7 chars) / ≤2 (≥8 chars).</summary>
        public bool Fuzzy { get; }
        private sealed class Term
        {
            public string[] Alts;
            public Regex[] Wild;
            public bool Exclude;
        }
        private readonly System.Collections.Generic.List<Term> _terms = new System.Collections.Generic.List<Term>();

        public EventSearch(string query, bool fuzzy = true)
        {
            Query = query ?? "";
            Fuzzy = fuzzy;
            foreach (string raw in Tokenize(Query))
            {
                string q = raw;
                var t = new Term();
                // A lone "-" is not an exclusion. It normalizes to empty, and the term is dropped.
                if (q.Length > 1 && q[0] == '-') { t.Exclude = true; q = q.Substring(1); }
                string[] alts = q.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var plain = new System.Collections.Generic.List<string>();
                var wild = new System.Collections.Generic.List<Regex>();
                foreach (string a in alts)
                {
                    if (a.IndexOf('*') >= 0 || a.IndexOf('?') >= 0)
                    {
                        // The control-character placeholders pass through Normalize and
                        // Regex.Escape unchanged and then become .* and ., so "FT-15*" becomes
                        // "ft15.*". The regex is unanchored, so it can hit anywhere in the compact
                        // view, and .* can run across field separators.
                        string pat = Regex.Escape(Normalize(a.Replace("*", "\u0001").Replace("?", "\u0002")))
                            .Replace("\u0001", ".*").Replace("\u0002", ".");
                        wild.Add(new Regex(pat, RegexOptions.CultureInvariant));
                    }
                    else
                    {
                        string n = Normalize(a);
                        if (n.Length > 0) plain.Add(n);
                    }
                }
                // A term whose alternatives all normalize to nothing, such as "--", adds no
                // condition.
                if (plain.Count == 0 && wild.Count == 0) continue;
                t.Alts = plain.ToArray(); t.Wild = wild.ToArray();
                _terms.Add(t);
            }
        }

        /// <summary>Whitespace-separated; quoted regions keep their inner spaces so a multi-word
        /// atom can be searched literally.</summary>
        static System.Collections.Generic.IEnumerable<string> Tokenize(string q)
        {
            var sb = new StringBuilder();
            bool quote = false;
            foreach (char raw in q)
            {
                // Curly quotes toggle quoting just as straight quotes do.
                char c = raw == '\u201C' || raw == '\u201D' ? '"' : raw;
                if (c == '"') { quote = !quote; continue; }
                // The ideographic space (U+3000) separates terms like an ASCII space.
                if (!quote && (c == ' ' || c == '\u3000' || c == '\t'))
                {
                    if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                    continue;
                }
                sb.Append(c);
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        /// <summary>Lower-case, half-width, whitespace and separator punctuation removed — so
        /// FT-15211 matches ft-15211 / FT15211.</summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char raw in s)
            {
                char c = raw;
                // Fullwidth ASCII sits at a fixed offset: 'Ａ' (U+FF21) minus 0xFEE0 is 'A'
                // (U+0041).
                if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFEE0);   // fullwidth
                if (c == '\u3000') c = ' ';
                if (char.IsWhiteSpace(c) || c == '-' || c == '_' || c == '.' || c == '/' ||
                    c == '\\' || c == ':' || c == ',' || c == ';') continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>One lower-cased haystack over all columns, including the shown category
        /// and flag labels next to their stored values.</summary>
        public static string Haystack(EventItem e)
        {
            string[] fields = {
                e.Tag, e.Text, e.Value, EventItem.CategoryLabel(e.Category), e.Category,
                e.LevelText, e.Source, EventItem.FlagLabel(e.Flag), e.Flag, e.Note, e.Action
            };
            string compact = string.Join("\u0001", fields.Select(Normalize));
            // Word view appended after \u0002 so short tokens can be matched at word starts.
            string words = "\u0002" + " " +
                string.Join(" ", fields.Select(Words)) + " ";
            return compact + words;
        }

        /// <summary>Word form of a field: separator characters become spaces, the rest is
        /// lower-cased and half-width.</summary>
        static string Words(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char raw in s)
            {
                char c = raw;
                if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFEE0);
                if (c == '\u3000') c = ' ';
                bool sep = char.IsWhiteSpace(c) || c == 12288 || c == '_' || "-./\\:,;()[]{}=\"'".IndexOf(c) >= 0;
                sb.Append(sep ? ' ' : char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// This rebuilds the haystack on every call. Use the string overload for repeated searches.
        /// </summary>
        public bool Match(EventItem e) => Match(Haystack(e));

        /// <summary>Match against a precomputed Haystack, so callers can build it once per
        /// item and reuse it across searches.</summary>
        public bool Match(string hay)
        {
            // Reset first so that an earlier fuzzy accept does not carry into this result.
            LastFuzzy = false;
            // Compact view for substring matches; word view for excluded and short (≤3) terms.
            int split = hay.IndexOf('\u0002');
            string compact = split >= 0 ? hay.Substring(0, split) : hay;
            string words = split >= 0 ? hay.Substring(split + 1) : " " + hay + " ";
            foreach (var t in _terms)
            {
                // Excluded and short alternatives must start a word. "ab" hits "abc" but not
                // "cab", and "-pump" does not remove a row where "pump" sits inside a longer word.
                Func<string, bool> hit = a => t.Exclude || a.Length <= 3
                    ? StartsWord(words, a)
                    : compact.IndexOf(a, StringComparison.Ordinal) >= 0;
                bool any = t.Alts.Any(hit) ||
                           t.Wild.Any(w => w.IsMatch(compact));
                if (t.Exclude) { if (any) return false; continue; }
                if (!any)
                {
                    // Fuzzy matching runs only after the exact test fails, and only for plain
                    // alternatives of four or more characters. It never runs for exclusions or
                    // wildcards.
                    if (Fuzzy && t.Alts.Any(a => Allowed(a.Length) > 0 && FuzzyContains(compact, a, Allowed(a.Length))))
                    {
                        LastFuzzy = true;
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>True if a word of the word view starts with the normalized alternative, the
        /// spaces that stand for separators skipped: "ft101" starts " ft 101 " and " ft101 ".</summary>
        static bool StartsWord(string words, string a)
        {
            for (int i = words.IndexOf(' '); i >= 0; i = words.IndexOf(' ', i + 1))
            {
                int k = 0;
                for (int j = i + 1; j < words.Length && k < a.Length; j++)
                {
                    if (words[j] == a[k]) k++;
                    else if (words[j] != ' ' || k == 0) break;
                }
                if (k == a.Length) return true;
            }
            return false;
        }

        // ≤1 for 4-7 chars, ≤2 for 8+ -- short words stay exact.
        static int Allowed(int len) => len < 8 ? (len >= 4 ? 1 : 0) : 2;

        /// <summary>True if some substring of <paramref name="text"/> is within k Levenshtein
        /// edits of pattern. Rolling DP column with row 0 reset to 0 so a match may start
        /// anywhere; the \u0001 field separators restart the search so no match spans fields.</summary>
        public static bool FuzzyContains(string text, string pattern, int k)
        {
            int m = pattern.Length;
            // With k ≤ 0 this is an exact substring test. An empty pattern always matches.
            if (k <= 0 || m == 0) return k > 0 ||
                text.IndexOf(pattern, StringComparison.Ordinal) >= 0;
            var prev = new int[m + 1];
            var cur = new int[m + 1];
            // Before any text is read, matching j pattern characters costs j edits.
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '\u0001')
                {
                    for (int j = 0; j <= m; j++) prev[j] = j;   // restart at a field boundary
                    continue;
                }
                // Row 0 stays 0, so a match may begin at any text position.
                cur[0] = 0;
                for (int j = 1; j <= m; j++)
                {
                    int cost = pattern[j - 1] == ch ? 0 : 1;
                    int best = prev[j - 1] + cost;
                    if (prev[j] + 1 < best) best = prev[j] + 1;
                    if (cur[j - 1] + 1 < best) best = cur[j - 1] + 1;
                    cur[j] = best;
                }
                // For example, "presure" (7 chars, k = 1) is accepted inside "pressure" because it
                // is one edit away.
                if (cur[m] <= k) return true;
                // Swapping the arrays avoids allocating a new column for each character.
                var t = prev; prev = cur; cur = t;
            }
            return false;
        }
    }
}
