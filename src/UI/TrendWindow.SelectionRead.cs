/*
 * Reads the current Excel selection and passes its workbook name, sheet name, address and values
 * to a caller's callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ExcelDna.Integration;

namespace FenvoNo.UI
{
    /// <summary>
    /// 趋势窗口
    /// </summary>
    public partial class TrendWindow : Window
    {
        private static void ReadSelectionRaw(Action<string, string, string, object[,]> callback)
        {
            Xl.Queue(() =>
            {
                try
                {
                    var app = ExcelDnaUtil.Application as dynamic;
                    var sel = app.Selection;
                    if ((int)sel.Areas.Count > 1)
                    {
                        // Excel areas are 1-based, so a selection of several areas is reduced to
                        // its first block.
                        sel = sel.Areas[1];
                    }
                    // A single selected cell is widened to the block of data around it.
                    if (Convert.ToDouble(sel.CountLarge) <= 1)
                    {
                        sel = sel.CurrentRegion;
                    }
                    dynamic ws = sel.Worksheet;
                    // Strips the absolute markers, so "$A$1:$C$5" becomes "A1:C5".
                    string addr = ((string)Convert.ToString(sel.Address)).Replace("$", "");
                    object val = sel.Value2;
                    string sheetName = Convert.ToString(ws.Name);
                    string wbName = Convert.ToString(ws.Parent.Name);
                    callback(wbName, sheetName, addr, ToZeroBased(val));
                }
                catch (Exception ex)
                {
                    Log.Error("读取实时源选区", ex);
                    // On any failure the callback still runs, with all four arguments null, so
                    // callers must check for null.
                    callback(null, null, null, null);
                }
            });
        }
    }
}
