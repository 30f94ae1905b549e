/*
 * Classifies header text for detection and charting. It decides whether a string is an engineering
 * unit, whether it looks like an ISA-style tag, how to split a trailing unit off a column name,
 * and which measurement kind a series belongs to. Every method is static, accepts null and trims
 * its input first. The lookup sets compare case-insensitively, and IsUnit is shared by
 * LooksLikeTag and Split.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FenvoNo.Detection
{
    /// <summary>
    /// 位号、单位和测量类别的识别：列名里的单位拆分，ISA 风格位号的判断。
    /// </summary>
    public static class UnitParser
    {
        // Single letters (A, V, K, m) are left out, so a header row "A | B" is not read as units.
        private static readonly HashSet<string> Units = new HashSet<string>(new[]
        {
            "%", "℃", "°C", "degC", "°F", "℉", "Pa", "kPa", "MPa", "bar", "mbar", "psi", "kgf/cm2", "mmHg", "mmH2O",
            "t/h", "kg/h", "kg/s", "m3/h", "Nm3/h", "m³/h", "Nm³/h", "L/h", "L/min", "mm", "kV", "kW", "MW", "Hz",
            "rpm", "r/min", "ppm", "pH", "mg/L", "mm/s", "μm"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are subsets of Units that KindOf matches exactly, after its keyword tests.
        /// </summary>
        private static readonly HashSet<string> PressureUnits = new HashSet<string>(new[]
        {
            "Pa", "kPa", "MPa", "bar", "mbar", "psi", "kgf/cm2", "mmHg", "mmH2O"
        }, StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> TemperatureUnits = new HashSet<string>(new[]
        {
            "℃", "°C", "degC", "°F", "℉"
        }, StringComparer.OrdinalIgnoreCase);

        // Leading letters of an ISA tag: "PIC-1001.PV" gives "PIC-1".
        private static readonly Regex TagHead = new Regex(@"^[A-Z]+[-_]?\d");

        /// <summary>像不像位号（PIC-1001.PV、FI-2001、TT_101）：字母加至少两位数字。</summary>
        public static bool LooksLikeTag(string s)
        {
            s = (s ?? "").Trim();
            // Anything that is itself a unit is never a tag, and the length is capped at 40.
            if (s.Length < 2 || s.Length > 40 || IsUnit(s)) return false;
            if (!char.IsLetterOrDigit(s[0])) return false;
            int letters = 0, digits = 0;
            foreach (char ch in s)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')) letters++;
                else if (ch >= '0' && ch <= '9') digits++;
                else if ("-_.:/#".IndexOf(ch) < 0) return false;
            }
            // Two digits keep "m3/h" and "P1" out.
            return letters > 0 && digits >= 2;
        }

        /// <summary>是不是工程单位：常用单位表，或形如 "Nm3/d" 的比值单位。</summary>
        public static bool IsUnit(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length < 1 || s.Length > 10) return false;
            if (Units.Contains(s)) return true;
            // Outside the table only ratio forms count: a slash, at least one letter, no
            // whitespace or CJK, and at most 10 characters, as in "Nm3/d".
            if (s.IndexOf('/') < 0) return false;
            bool letter = false;
            foreach (char ch in s)
            {
                // Whitespace or CJK text makes it a phrase, not a unit; a letter keeps dates such as
                // "1/2" out.
                if (char.IsWhiteSpace(ch) || ch >= '\u2E80') return false;
                if (char.IsLetter(ch)) letter = true;
            }
            return letter;
        }

        /// <summary>
        /// 从列名拆出单位：末尾括号（()、（）、[]、【】）里的单位，或最后一个空白后的单位。
        /// 返回去掉单位的名称；没有单位时 unit 为 ""，名称原样返回。
        /// </summary>
        public static string Split(string header, out string unit)
        {
            unit = "";
            string h = (header ?? "").Trim();
            if (h.Length < 2) return h;

            // k pairs each closing bracket with the opener at the same position in the second
            // string. The last matching opener is used, so "A (B) (kPa)" splits at the final
            // group.
            int k = ")）]】".IndexOf(h[h.Length - 1]);
            if (k >= 0)
            {
                int open = h.LastIndexOf("(（[【"[k]);
                if (open >= 0)
                {
                    // Takes the text strictly between the brackets. If it is not a unit, the
                    // space-separated form is tried next.
                    string u = h.Substring(open + 1, h.Length - open - 2).Trim();
                    if (IsUnit(u))
                    {
                        unit = u;
                        return h.Substring(0, open).Trim();
                    }
                }
            }

            // Example: "出口压力 MPa" splits at the last space into the name "出口压力" and the unit
            // "MPa".
            int sp = h.LastIndexOfAny(new[] { ' ', '\t', '\u3000' });
            if (sp > 0 && IsUnit(h.Substring(sp + 1)))
            {
                unit = h.Substring(sp + 1);
                return h.Substring(0, sp).Trim();
            }
            return h;
        }

        /// <summary>测量类别：阀位 / 压力 / 温度 / 液位 / 流量 / 分析 / 其他。先看描述和位号里的关键字，再看单位，最后看位号首字母。</summary>
        public static string KindOf(string unit, string tag, string desc)
        {
            unit = (unit ?? "").Trim();
            tag = (tag ?? "").Trim();
            string words = (desc ?? "") + " " + tag;
            // Chinese keywords in the description or tag are checked first and win over the unit,
            // in this order, so valve position is tested before pressure.
            if (words.Contains("阀位") || words.Contains("开度")) return "阀位";
            if (words.Contains("压力") || words.Contains("压差")) return "压力";
            if (words.Contains("温度")) return "温度";
            if (words.Contains("液位") || words.Contains("料位")) return "液位";
            if (words.Contains("流量")) return "流量";
            if (words.Contains("分析") || words.Contains("浓度") || words.Contains("含量")) return "分析";

            if (PressureUnits.Contains(unit)) return "压力";
            if (TemperatureUnits.Contains(unit)) return "温度";
            string lu = unit.ToLowerInvariant();
            // Any remaining rate unit counts as flow, for example "t/h" or "Nm3/d"; "mm/s" also
            // matches "/s".
            if (lu.Contains("/h") || lu.Contains("/min") || lu.Contains("/s") || lu.Contains("/d")) return "流量";

            if (TagHead.IsMatch(tag))
            {
                // The first letter decides only when the tag starts with uppercase letters
                // followed by a digit, optionally after - or _. For example, "TT_101" is
                // temperature and "PIC-1001" is pressure.
                switch (tag[0])
                {
                    case 'P': return "压力";
                    case 'T': return "温度";
                    case 'L': return "液位";
                    case 'F': return "流量";
                    case 'A': return "分析";
                }
            }
            return "其他";
        }
    }
}
