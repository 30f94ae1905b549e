/*
 * Holds the Excel entry points for the chart page and the data that describes one chart object.
 * The scroll-bar command reads the name of the control that fired it and hands it to
 * ChartExport.OnControl. The hidden worksheet function finds the calling cell's sheet and passes
 * start, end and two optional numbers to ChartExport.RequestRefresh. DiagramOptions turns itself
 * into a single semicolon-separated key=value line and reads that line back, clamping values into
 * range.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// wbt 图表页：滚动条按起 / 止调整横坐标的宏入口。
    /// </summary>
    public static class ChartFunctions
    {
        // ═══════ 响应监视区域（单个样本位置）调用 ═══════

        /// <summary>
        /// 图表页滚动条 OnAction 指向的命令：取触发它的控件名（Application.Caller），
        /// 交给 ChartExport 处理。
        /// </summary>
        [ExcelCommand(Name = "WBT_ChartScroll")]
        public static void ChartScroll()
        {
            try
            {
                object caller = null;
                // Reading Caller can throw, and the inner catch leaves it null; any caller that is
                // not a string (for example a cell range) also reaches OnControl as null.
                try { caller = ((dynamic)ExcelDnaUtil.Application).Caller; }
                catch { }
                ChartExport.OnControl(caller as string);
            }
            catch (Exception ex) { Log.Error("滚动条刷新 Excel 图表", ex); }
        }

        /// <summary>
        /// 图表页按起 / 止调整坐标轴：取调用方所在 sheet，交给 ChartExport 请求刷新。
        /// </summary>
        [ExcelFunction(Name = "WBT_ChartRange", IsMacroType = true, IsHidden = true,
            Description = "FenvoNo 图表页：按起 / 止调整坐标轴（内部使用）")]
        public static object ChartRange(double start, double end, object c1, object c2)
        {
            try
            {
                // When the call does not come from a cell there is no ExcelReference, so nothing
                // is requested and the fixed text is still returned.
                var caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                if (caller != null)
                {
                    string sheet = (string)XlCall.Excel(XlCall.xlSheetNm, caller);
                    // Only a boxed double, such as a number cell, converts; empty, missing, text
                    // or error arguments become NaN. For example, c1 = 3.5 gives 3.5, and an
                    // omitted c1 gives NaN.
                    double cc1 = c1 as double? ?? double.NaN;
                    double cc2 = c2 as double? ?? double.NaN;
                    ChartExport.RequestRefresh(sheet, start, end, cc1, cc2);
                }
            }
            catch { }
            // Every exception is swallowed, so the cell always shows this constant rather than an
            // error.
            return "FenvoNo";
        }
    }

    // ═══════ 图表数据结构 ═══════

    /// <summary>图上的一个标注点：坐标 + 标签。</summary>
    public class DiagramPin
    {
        public double X, Y;
        public string Tag = "";
    }

    /// <summary>图表的显示选项（每个图表对象独立一份）。</summary>
    public class DiagramOptions
    {
        public int Mode = 1;
        public bool ShowTag;
        public bool ShowNo;
        public bool ShowSuffix;
        public bool ShowUnit;
        public bool ShowDesc;
        public int FontSize = 1;
        public long Used;
        public int Background;
        public double BgOpacity = 0.25;
        public bool BgShowBoxes = true;
        public double BgZoom = 1;
        public double BgDx, BgDy;

        /// <summary>
        /// All fields are value types or strings, so the shallow copy is independent of the
        /// original.
        /// </summary>
        public DiagramOptions Clone() { return (DiagramOptions)MemberwiseClone(); }

        /// <summary>单行文本序列化。</summary>
        public override string ToString()
        {
            // Placeholder order differs from key order: tag is {9} and used is {10}. Opacity keeps
            // two decimals, and zoom and offsets keep four. Defaults give
            // "mode=1;tag=0;no=0;suffix=0;unit=0;desc=0;font=1;bg=0;bgop=0.25;bgbox=1;used=0;bgz=1;bgx=0;bgy=0".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "mode={0};tag={9};no={1};suffix={2};unit={3};desc={4};font={5};bg={6};bgop={7:0.##};bgbox={8};used={10};bgz={11:0.####};bgx={12:0.####};bgy={13:0.####}",
                Mode, B(ShowNo), B(ShowSuffix), B(ShowUnit), B(ShowDesc), FontSize, Background,
                BgOpacity, B(BgShowBoxes), B(ShowTag), Used, BgZoom, BgDx, BgDy);
        }
        public static DiagramOptions Parse(string s)
        {
            // Parsing starts from defaults, so absent keys keep them and null or empty input
            // yields default options. Unknown keys and parts without exactly one '=' are skipped,
            // and a repeated key takes its last value.
            var o = new DiagramOptions();
            foreach (string part in (s ?? "").Split(';'))
            {
                var kv = part.Split('='); if (kv.Length != 2) continue;
                string v = kv[1].Trim();
                // iv is parsed once for every key, and a failed parse leaves 0; "mode=x" therefore
                // sets mode 0, not the default 1.
                int iv; int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out iv);
                switch (kv[0].Trim())
                {
                    // Clamping to 0..2 turns mode=5 into 2 and mode=-1 into 0; font and bg work
                    // the same way.
                    case "mode": o.Mode = Math.Max(0, Math.Min(2, iv)); break;
                    case "tag": o.ShowTag = v == "1"; break;
                    // TryParse writes into the field even on failure, so a bad value sets Used to
                    // 0 rather than keeping it.
                    case "used": long.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out o.Used); break;
                    case "no": o.ShowNo = v == "1"; break;
                    case "suffix": o.ShowSuffix = v == "1"; break;
                    case "unit": o.ShowUnit = v == "1"; break;
                    case "desc": o.ShowDesc = v == "1"; break;
                    case "font": o.FontSize = Math.Max(0, Math.Min(2, iv)); break;
                    case "bg": o.Background = Math.Max(0, Math.Min(2, iv)); break;
                    // A value that does not parse keeps the default; bgop=0 becomes 0.05 and
                    // bgop=3 becomes 1.0.
                    case "bgop": { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) o.BgOpacity = Math.Max(0.05, Math.Min(1.0, d)); break; }
                    case "bgbox": o.BgShowBoxes = v == "1"; break;
                    case "bgz": { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) o.BgZoom = Math.Max(0.1, Math.Min(20, d)); break; }
                    // As with used, an unparsable offset resets the field to 0.
                    case "bgx": double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out o.BgDx); break;
                    case "bgy": double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out o.BgDy); break;
                }
            }
            return o;
        }
        private static string B(bool b) { return b ? "1" : "0"; }
    }

    /// <summary>一个图表对象的完整数据：名字 + 嵌入 PNG + 标注点 + 显示选项 + 存放方式 + 所属 sheet 名。</summary>
    public class DiagramDoc
    {
        public string Name { get; set; } = "";
        public byte[] Png;
        public List<DiagramPin> Pins = new List<DiagramPin>();
        public DiagramOptions Options = new DiagramOptions();
        public bool Embedded = true;
        public string LocalFile = "";
        public string SheetName = "";
    }
}
