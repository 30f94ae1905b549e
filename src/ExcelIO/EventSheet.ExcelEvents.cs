/*
 * Connects a COM event sink to the running Excel application so that each worksheet edit is passed
 * to ChartExport.OnCellEdit. Hook queues the work through Xl.Queue, finds the IAppEvents
 * connection point on the Application object and advises a Sink, keeping the connection point,
 * cookie and sink in static fields that Unhook shares. Unhook detaches with the stored cookie and
 * clears the fields, so a later Hook can connect again.
 */
using System;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    public static partial class EventSheet
    {
    }

    /// <summary>
    /// 原生 Excel 事件的后端：全局挂接 SheetChange。
    /// </summary>
    public static class ExcelEvents
    {
        /// <summary>
        /// A non-null value marks the sink as already advised and is the guard Hook checks.
        /// </summary>
        private static System.Runtime.InteropServices.ComTypes.IConnectionPoint _cp;
        /// <summary>
        /// Cookie returned by Advise, which Unadvise needs to detach this sink.
        /// </summary>
        private static int _cookie;
        /// <summary>
        /// Keeps a managed reference to the advised sink for as long as the connection stays up.
        /// </summary>
        private static Sink _sink;

        /// <summary>挂接 Excel 事件</summary>
        public static void Hook()
        {
            Xl.Queue(() =>
            {
                try
                {
                    // Repeated Hook calls return here, so SheetChange is not delivered twice to
                    // two sinks.
                    if (_cp != null)
                        return;
                    var cpc = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)ExcelDna.Integration.ExcelDnaUtil.Application;
                    var iid = typeof(IAppEvents).GUID;
                    cpc.FindConnectionPoint(ref iid, out _cp);
                    _sink = new Sink();
                    _cp.Advise(_sink, out _cookie);
                    Log.Write("已挂接 Excel 单元格输入事件");
                }
                catch (Exception ex)
                {
                    // FindConnectionPoint may have set _cp before Advise failed, so it is reset to
                    // let a later Hook retry.
                    _cp = null;
                    Log.Error("挂接 Excel 事件", ex);
                }
            });
        }

        /// <summary>取消挂接</summary>
        public static void Unhook()
        {
            // Unadvise errors are swallowed so that the fields below are still cleared.
            try { if (_cp != null) _cp.Unadvise(_cookie); } catch { }
            _cp = null;
            _sink = null;
        }

        /// <summary>SheetChange 事件接收器</summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
        public sealed class Sink : IAppEvents
        {
            public void SheetChange(object sh, object target)
            {
                // Handler errors are logged here rather than thrown back into Excel through the
                // COM callback.
                try { ChartExport.OnCellEdit(sh, target); }
                catch (Exception ex) { Log.Error("SheetChange", ex); }
                finally
                {
                    // 每次单元格编辑都释放传入的 Range，避免 COM 对象泄漏
                    try { if (target != null && System.Runtime.InteropServices.Marshal.IsComObject(target))
                              System.Runtime.InteropServices.Marshal.ReleaseComObject(target); }
                    catch { }
                }
            }
        }

        /// <summary>Excel 应用程序事件接口（AppEvents dispinterface，仅用到 SheetChange）</summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid("00024413-0000-0000-C000-000000000046")]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
        public interface IAppEvents
        {
            /// <summary>
            /// Excel dispatches the event by this DispId, not by the method name.
            /// </summary>
            [System.Runtime.InteropServices.DispId(1564)] void SheetChange(
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object sh,
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object target);
        }
    }
}
