using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenvoNo.Detection
{
    /// <summary>单元格里时间值的种类。None 必须排第一（值 0）。</summary>
    public enum TimeKind { None, DateTime, DateOnly, TimeOnly, Unix }

    /// <summary>
    /// 把单元格值解析成 OA 日期（天）：带日期格式的序列号、文本日期时间、Unix 秒 / 毫秒。
    /// </summary>
    public static class TimeParser
    {
        // Quoted literals, backslash escapes and bracket sections ([Red], [$-409], [h]) carry no
        // date or time letters of their own.
        private static readonly Regex FormatNoise = new Regex("\"[^\"]*\"|\\\\.|\\[[^\\]]*\\]");

        // Chinese dates are matched exactly, so parsing does not depend on zh-CN culture data.
        private static readonly string[] ZhFormats = { "yyyy年M月d日", "yyyy年M月d日 H:mm", "yyyy年M月d日 H:mm:ss" };

        /// <summary>
        /// 解析一个单元格值。numberFormat 是单元格的数字格式，可为 null。
        /// x：DateTime 为完整 OA 值，DateOnly 为当天零点，TimeOnly 为一天内的小数 [0,1)，
        /// Unix 为已换算的 OA 值，None 为 NaN。
        /// </summary>
        public static TimeKind TryParse(object value, string numberFormat, out double x)
        {
            x = double.NaN;
            if (value is DateTime dt0)
            {
                x = dt0.ToOADate();
                return TimeKind.DateTime;
            }
            if (value is double d)
            {
                return FromNumber(d, FormatKind(numberFormat), out x);
            }
            string s = value as string;
            if (s == null) return TimeKind.None;
            s = s.Trim();
            if (s.Length == 0) return TimeKind.None;

            // A number comes first, so "3.5" or "1,820.3" is never read as a date.
            if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
            {
                return FromNumber(d, TimeKind.None, out x);
            }

            // NoCurrentDateDefault leaves a time-only text ("12:34:56.5", "3:04 PM") on day 0001-01-01.
            DateTime dt;
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out dt)
                && !DateTime.TryParseExact(s, ZhFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
            {
                return TimeKind.None;
            }
            if (dt.Date == DateTime.MinValue)
            {
                x = dt.TimeOfDay.TotalDays;
                return TimeKind.TimeOnly;
            }
            // OA dates start in the year 100.
            if (dt.Year < 100) return TimeKind.None;
            x = dt.ToOADate();
            return s.IndexOf(':') >= 0 ? TimeKind.DateTime : TimeKind.DateOnly;
        }

        /// <summary>没有日期格式可佐证、但落在 1980-01-01 ～ 2100-01-01 之间，可能是 OA 日期的数。</summary>
        public static bool IsWeakOaCandidate(double d)
        {
            // The range stays clear of [0,1) (time of day) and (1e9, 4.1e12) (Unix time).
            return d >= 29221 && d < 73051;
        }

        private static TimeKind FromNumber(double d, TimeKind kind, out double x)
        {
            x = double.NaN;
            if (double.IsNaN(d) || double.IsInfinity(d)) return TimeKind.None;
            switch (kind)
            {
                case TimeKind.DateTime:
                case TimeKind.DateOnly:
                    x = d;
                    return kind;
                case TimeKind.TimeOnly:
                    x = d - Math.Floor(d);
                    return kind;
            }
            // 无日期格式：只认 Unix 秒（< 1e11）或毫秒；裸的 OA 数或小数不算时间。
            if (d > 1e9 && d < 4.1e12)
            {
                double ms = d < 1e11 ? d * 1000 : d;
                // Unix time is shown in the local time zone, like the OA dates beside it.
                x = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(ms)).LocalDateTime.ToOADate();
                return TimeKind.Unix;
            }
            return TimeKind.None;
        }

        /// <summary>数字格式的种类：含日期和时间、只含日期、只含时间，或都不含（None）。</summary>
        private static TimeKind FormatKind(string fmt)
        {
            if (string.IsNullOrEmpty(fmt)) return TimeKind.None;
            string f = FormatNoise.Replace(fmt, "").ToLowerInvariant();
            bool time = f.IndexOf('h') >= 0 || f.IndexOf('s') >= 0;
            // 'm' alone is a month; next to h or s it is minutes.
            bool date = f.IndexOf('y') >= 0 || f.IndexOf('d') >= 0 || (f.IndexOf('m') >= 0 && !time);
            if (date) return time ? TimeKind.DateTime : TimeKind.DateOnly;
            return time ? TimeKind.TimeOnly : TimeKind.None;
        }
    }
}
