/*
 * Works on a chart through late-bound COM calls: one helper collects its shapes by name and
 * deletes those whose names start with WBT_ARW, the other moves and resizes a shape, with errors
 * passed to Try or logged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ExcelDna.Integration;
using Microsoft.Win32;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// GetImage / Export 真正生成的公共函数（保持向量），并独立弹出方便查看与导出的窗口。
    /// </summary>
    public static partial class ChartExport
    {
        /// <summary>识别图内类型形状：形状名（Name）→ Shape 对象。删除以 WBT_ARW 开头的箭头形状，其余按名称收录。</summary>
        private static Dictionary<string, object> ChartShapes(dynamic ch)
        {
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            try
            {
                dynamic shapes = ch.Shapes;
                int count = (int)shapes.Count;
                var toDelete = new List<object>();
                // Excel collections are 1-based, so indices run from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    dynamic sh = shapes.Item(i);
                    string nm = Convert.ToString(sh.Name);
                    if (nm.StartsWith("WBT_ARW"))
                    {
                        toDelete.Add(sh);
                        continue;
                    }
                    // Ordinal keys are case-sensitive; a repeated name keeps the later shape.
                    map[nm] = sh;
                }
                foreach (var sh in toDelete)
                {
                    dynamic handle = sh;
                    Try(() => { handle.Delete(); });
                }
            }
            catch (Exception ex) { Log.Error("读取图内形状", ex); }
            // After an exception, the map holds whatever was collected before it, possibly
            // nothing.
            return map;
        }

        private static void Place(dynamic sh, double x, double y, double w, double h)
        {
            Try(() =>
            {
                // A property is written only when it differs by over half a point, e.g. Left 100.3
                // against x 100 stays unchanged.
                if (Math.Abs((double)sh.Left - x) > 0.5) sh.Left = x;
                if (Math.Abs((double)sh.Top - y) > 0.5) sh.Top = y;
                if (Math.Abs((double)sh.Width - w) > 0.5) sh.Width = w;
                if (Math.Abs((double)sh.Height - h) > 0.5) sh.Height = h;
            });
        }
    }
}
