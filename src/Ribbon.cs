/*
 * Adds a FenvoNo tab to Excel's ribbon and handles its buttons. The main button reads the current
 * range, detects time and value columns, and opens a trend window. WpfHost runs all window code on
 * one lazily created STA thread with its own Dispatcher, either queued or blocking. RibbonLoader
 * is for a start where Excel.Application cannot be obtained: it disables Excel-DNA's automatic
 * ribbon load through reflection and polls once a second for a workbook window. When one appears,
 * it loads the ribbon on Excel's main thread through Xl.Queue, and Stop ends the polling.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;
using FenvoNo.Licensing;
using FenvoNo.UI;

namespace FenvoNo
{
    /// 功能区（Excel-DNA 动态注册的 ribbon）。
    [ComVisible(true)]
    public class Ribbon : ExcelRibbon
    {
        /// <summary>
        /// Excel-DNA asks for this XML to build the tab. Each onAction value must match the name of
        /// a public method below that takes an IRibbonControl.
        /// </summary>
        public override string GetCustomUI(string ribbonId)
        {
            return @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'>
  <ribbon>
    <tabs>
      <tab id='ptTab' label='FenvoNo'>
        <group id='ptMain' label='趋势分析'>
          <button id='ptTrend' label='趋势分析' size='large' imageMso='ChartTypeLineInsertGallery'
                  screentip='打开趋势分析窗口'
                  supertip='自动识别当前选区（或当前数据区域）的时间列、位号和单位，打开趋势窗口。'
                  onAction='OnTrend' />
        </group>
        <group id='ptTools' label='工具'>
          <button id='ptSample' label='生成测试数据' size='large' imageMso='SheetInsert'
                  screentip='生成两张测试数据表'
                  supertip='生成「多行表头」和「单位写在列名里」两种格式的模拟工艺数据，用于测试自动识别。'
                  onAction='OnSample' />
          <button id='ptLicense' label='授权' imageMso='Lock' onAction='OnLicense' />
          <button id='ptHelp' label='帮助' imageMso='Help' screentip='FenvoNo 使用说明' supertip='功能说明、操作帮助（鼠标 / 键盘 / 光标）和常见问题。趋势窗口里按 F1 也能打开。' onAction='OnHelp' />
          <button id='ptLog' label='打开日志' imageMso='FileOpen' onAction='OnLog' />
          <button id='ptAbout' label='关于' imageMso='Info' onAction='OnAbout' />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
        }

        /// <summary>
        /// Reading and detection run on the ribbon callback's thread. Only building the window is
        /// handed to the WPF thread, so this method returns before the window appears.
        /// </summary>
        public void OnTrend(IRibbonControl control)
        {
            Log.Write("授权：" + LicenseManager.Current().Summary);
            object xlApp = ExcelDnaUtil.Application;
            try
            {
                // 给个进度提示——多行表头那张表要读几秒数字格式，界面不说话会让人以为卡住了
                ((dynamic)xlApp).StatusBar = "FenvoNo：正在读取并识别数据…";
                ((dynamic)xlApp).Cursor = 2; // xlWait
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // A null table ends the command with no message. The finally block still clears
                // the status bar and cursor.
                RawTable raw = ExcelReader.ReadCurrent();
                if (raw == null) return;
                // The stopwatch keeps running, so detection time is a difference. For example,
                // 1200 ms elapsed after detection minus 800 ms after reading gives msDetect = 400.
                long msRead = sw.ElapsedMilliseconds;

                DetectionResult result = TableDetector.Detect(raw);
                long msDetect = sw.ElapsedMilliseconds - msRead;
                Log.Write("识别完成：" + result.Source + "；" + string.Join(" | ", result.Notes));
                // FormatCalls is an optional counter delegate. When it is absent, 0 is logged.
                Log.Write("耗时：读取 " + msRead + " ms，识别 " + msDetect + " ms（" + result.Timings + "），数字格式读取 "
                          + (raw.FormatCalls == null ? 0 : raw.FormatCalls()) + " 次");

                // With no plottable series, the detector's notes are listed so the user sees why,
                // and no window is opened.
                if (result.Series.Count == 0)
                {
                    var sb = new StringBuilder("没有识别到可绘制的数值列。\n\n");
                    foreach (string n in result.Notes) sb.AppendLine("· " + n);
                    sb.AppendLine("\n请选中包含时间列和数值列的数据区域后再试。");
                    MessageBox.Show(sb.ToString(), "FenvoNo",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 这里直接读 Application.LanguageSettings.LanguageID(msoLanguageIDUI)，
                // 不用 CultureInfo.CurrentCulture —— 后者只反映加载项宿主进程的区域设置，
                // 经常取不到用户的 Office 界面语言。
                bool excelIsEnglish = true;
                try
                {
                    // Argument 2 asks for the Office UI language, as the comment above states.
                    int lang = (int)((dynamic)xlApp).LanguageSettings.LanguageID(2);  // msoLanguageIDUI
                    // Any of the five listed IDs marks Excel as non-English. Any other ID, or a
                    // failed lookup caught below, keeps the default true.
                    excelIsEnglish = lang != 2052 && lang != 1028 && lang != 3076 && lang != 4100 && lang != 5124;
                }
                catch { }
                // The preference is loaded before the window is constructed on the WPF thread.
                UI.Strings.LoadPreference(excelIsEnglish);

                // 来源工作簿：趋势窗口从它所在的文件夹自动列出同类数据文件
                string wbFile = "";
                string wbFolder = "";
                try
                {
                    // If the COM calls fail, whatever was not yet assigned stays empty. For
                    // example, wbFile can be set while wbFolder stays "".
                    wbFile = (string)((dynamic)xlApp).ActiveWorkbook.FullName;
                    wbFolder = (string)((dynamic)xlApp).ActiveWorkbook.Path;
                }
                catch { }

                // Run only queues the lambda, so exceptions thrown while building the window are
                // handled by WpfHost, not by the catch below.
                WpfHost.Run(() =>
                {
                    var w0 = System.Diagnostics.Stopwatch.StartNew();
                    var win = new TrendWindow(result)
                    {
                        ShowInTaskbar = true,
                        WorkbookFile = wbFile,
                        WorkbookFolder = wbFolder,
                    };
                    long msCtor = w0.ElapsedMilliseconds;
                    // sw was started before reading, so the last figure measures from the click to
                    // the first render.
                    win.ContentRendered += (s2, e2) =>
                        Log.Write("耗时：趋势窗口创建 " + msCtor + " ms，到首次显示 " + w0.ElapsedMilliseconds +
                                  " ms（" + result.Series.Count + " 个位号）；从点击到显示共 " + sw.ElapsedMilliseconds + " ms");
                    win.Show();
                    win.Activate();
                });
            }
            catch (Exception ex)
            {
                Log.Error("趋势分析", ex);
                MessageBox.Show("读取或识别数据时出错：\n" + ex.Message + "\n\n详细信息见日志：" + Log.FilePath,
                    "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Errors are swallowed so the finally block cannot throw over the original
                // exception or return.
                try { ((dynamic)xlApp).StatusBar = false; ((dynamic)xlApp).Cursor = -4143; } catch { }
            }
        }

        /// <summary>
        /// Writes the sample sheets synchronously on the callback thread, then confirms with a
        /// message box. Any exception is logged and shown.
        /// </summary>
        public void OnSample(IRibbonControl control)
        {
            try
            {
                SampleDataWriter.WriteSamples();
                MessageBox.Show(
                    "已生成两张测试表：\n\n" +
                    "· WB_样例1_多行表头：标题行 + 位号/描述/单位三行表头，5 秒间隔 3 天，含坏值和底部汇总行\n" +
                    "· WB_样例2_单位在列名：日期、时间分两列（文本），单位写在列名里，含千分位文本数字\n\n" +
                    "选中任一单元格后点「趋势分析」即可测试。",
                    "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error("生成测试数据", ex);
                MessageBox.Show("生成测试数据出错：\n" + ex.Message, "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void OnLicense(IRibbonControl control)
        {
            // Blocks this ribbon callback until the license dialog is closed.
            WpfHost.RunAndWait(() => { new LicenseDialog().ShowDialog(); });
        }

        public void OnHelp(IRibbonControl control)
        {
            // Queued without waiting; the null argument is passed through unchanged.
            WpfHost.Run(() => HelpWindow.ShowHelp(null));
        }

        public void OnLog(IRibbonControl control)
        {
            try
            {
                Log.Write("打开日志");
                // The path is quoted so that a path with spaces reaches Notepad as one argument.
                System.Diagnostics.Process.Start("notepad.exe", "\"" + Log.FilePath + "\"");
            }
            catch (Exception ex) { MessageBox.Show("无法打开日志：" + ex.Message, "FenvoNo"); }
        }

        public void OnAbout(IRibbonControl control)
        {
            // Shows the license summary and the machine code from LicenseManager, together with
            // the log path.
            MessageBox.Show(
                "FenvoNo 0.2\n\nExcel 工艺数据趋势分析加载项\n" +
                "· 通用数据自动识别（时间列 / 表头 / 单位 / 坏值）\n" +
                "· 多 Y 轴趋势、框选放大、滚轮缩放、平移\n" +
                "· 双光标读数与区间统计\n" +
                "· 曲线颜色、线宽调整，导出 PNG\n\n" +
                "授权：" + LicenseManager.Current().Summary + "\n" +
                "机器码：" + LicenseManager.MachineCode() + "\n" +
                "去水印请联系 taldelio.example\n" +
                "日志：" + Log.FilePath,
                "关于 FenvoNo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// 启动时若已取到 Excel.Application，功能区按正常方式加载；
    /// 取不到时接管 Excel-DNA 的功能区自动加载，每秒轮询，
    /// 等工作簿窗口出现并能取到 Application 后，再走 ExcelComAddInHelper.LoadComAddIn 加载。
    /// </summary>
    internal static class RibbonLoader
    {
        /// <summary>
        /// The ribbon instance taken from Excel-DNA's add-in list. It is set only on the deferred
        /// path.
        /// </summary>
        static ExcelRibbon _ribbon;
        /// <summary>
        /// Zero when the handle could not be read, which makes HasWorkbookWindow pass on every
        /// tick.
        /// </summary>
        static IntPtr _xlMain;
        /// <summary>
        /// Null means polling is not running: never started, finished, failed, or stopped. TryLoad
        /// checks this before loading.
        /// </summary>
        static System.Threading.Timer _timer;
        /// <summary>
        /// Set by CompareExchange in Tick and cleared in TryLoad's finally, so at most one TryLoad
        /// is queued or running at a time.
        /// </summary>
        static int _busy;       // 0 空闲 1 正在处理一次 Tick
        static int _ticks;      // 已经轮询了多少秒，写进日志便于排查

        [DllImport("user32", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);

        /// <summary>
        /// Called at add-in open. If Application is available, it returns and Excel-DNA loads the
        /// ribbon normally; otherwise it takes over the ribbon and starts polling.
        /// </summary>
        public static void CheckOnOpen()
        {
            // 回归测试专用：强制走轮询兜底，正式环境不受影响。
            bool forceDefer = Environment.GetEnvironmentVariable("FENVONO_TEST_DEFER_RIBBON") == "1";

            object app = null;
            if (!forceDefer)
            {
                // 取不到时把异常类型写进日志，便于排查
                try { app = ExcelDnaUtil.Application; }
                catch (Exception ex) { Log.Write("功能区：暂时取不到 Excel Application（" + ex.GetType().Name + "）"); }
            }

            if (app != null) return;   // 已取到 Application，功能区按正常方式加载

            // 没取到：接管 Excel-DNA 的功能区自动加载
            _ribbon = TakeOverRibbon();
            // Null means no custom-UI entry was found or reflection failed. Excel-DNA's own flag
            // is then unchanged and no polling starts.
            if (_ribbon == null)
            {
                Log.Write("[警告] 功能区：取不到 Excel Application，也无法接管功能区加载（Excel-DNA 版本不符？）");
                return;
            }

            // On failure _xlMain stays zero, so the window check is skipped and TryLoad alone
            // decides.
            try { _xlMain = ExcelDnaUtil.WindowHandle; } catch { /* 取不到就跳过 */ }

            Log.Write("功能区：启动时还没有可用的工作簿窗口（可能是公司策略禁用了 Excel 4.0 宏表），改为等工作簿窗口出现后再加载");
            // The first tick comes after one second, then every second on a thread-pool thread.
            _timer = new System.Threading.Timer(Tick, null, 1000, 1000);
        }

        /// <summary>
        /// Reads DnaLibrary's non-public _addIns field by reflection and scans it for the first
        /// entry whose public IsCustomUI field is true and whose Instance field holds an
        /// ExcelRibbon. It sets that flag to false so Excel-DNA does not load the ribbon itself,
        /// and returns the instance. Any exception, including a non-bool flag in the cast, is
        /// logged and yields null.
        /// </summary>
        static ExcelRibbon TakeOverRibbon()
        {
            try
            {
                var dna = DnaLibrary.CurrentLibrary;
                var addIns = typeof(DnaLibrary).GetField("_addIns", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                               ?.GetValue(dna) as System.Collections.IEnumerable;
                if (addIns == null) return null;
                foreach (object a in addIns)
                {
                    var t = a.GetType();
                    var flag = t.GetField("IsCustomUI");
                    var inst = t.GetField("Instance")?.GetValue(a) as ExcelRibbon;
                    if (flag != null && inst != null && (bool)flag.GetValue(a))
                    {
                        flag.SetValue(a, false);        // 关掉自动加载
                        return inst;
                    }
                }
            }
            catch (Exception ex) { Log.Error("接管功能区加载", ex); }
            return null;
        }

        /// <summary>
        /// 工作簿窗口：Excel 主窗口 → XLDESK → EXCEL7。
        /// 取不到主窗口句柄时直接放行，由 TryLoad 判断能否取到 Application。
        /// </summary>
        static bool HasWorkbookWindow()
        {
            // Without a main window handle there is nothing to search, so the check passes.
            if (_xlMain == IntPtr.Zero) return true;
            var desk = FindWindowEx(_xlMain, IntPtr.Zero, "XLDESK", null);
            if (desk == IntPtr.Zero) return false;
            return FindWindowEx(desk, IntPtr.Zero, "EXCEL7", null) != IntPtr.Zero;
        }

        /// <summary>
        /// Runs on a timer thread, not Excel's thread, so it only checks windows and queues the
        /// real work.
        /// </summary>
        static void Tick(object state)
        {
            _ticks++;
            // 每 60 秒报一次进度
            if (_ticks % 60 == 0) Log.Write("功能区：仍在等工作簿窗口（" + _ticks + " 秒）");

            if (!HasWorkbookWindow()) return;
            // Proceeds only when _busy goes from 0 to 1. If queuing then throws, _busy is reset so
            // the next tick can retry.
            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;

            // 取 Application 要切到 Excel 主线程，异步排队
            try { Xl.Queue(TryLoad); }
            catch { _busy = 0; }
        }

        /// <summary>
        /// Runs on Excel's main thread from the macro queue.
        /// </summary>
        static void TryLoad()
        {
            try
            {
                // Stop() 可能在异步队列等着的时候已经执行过——timer 没了就说明 Excel 正在退出，别再加载
                if (_timer == null) return;
                object app = null;
                try { app = ExcelDnaUtil.Application; }
                catch { }

                // No Application yet: returns with the timer still running, and the finally block
                // clears _busy so a later tick retries.
                if (app == null) return;

                // The timer is disposed only after a successful load, which ends polling.
                ExcelComAddInHelper.LoadComAddIn(_ribbon);
                _timer.Dispose(); _timer = null;
                Log.Write("功能区：已延后加载（等待约 " + _ticks + " 秒）");
            }
            catch (Exception ex)
            {
                // Any failure also stops the timer, so the load is not attempted again.
                Log.Error("延后加载功能区", ex);
                _timer?.Dispose(); _timer = null;
            }
            finally { _busy = 0; }
        }

        /// <summary>
        /// Nulling _timer also makes an already-queued TryLoad return at its first check.
        /// </summary>
        public static void Stop() { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>一条专用 STA 线程上的 Dispatcher，所有 WPF 代码只能在这里跑。</summary>
    public static class WpfHost
    {
        /// <summary>
        /// Lock that guards the one-time creation of the dispatcher thread.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// Assigned once on the WPF thread and null before the first EnsureThread completes.
        /// </summary>
        static System.Windows.Threading.Dispatcher _dispatcher;

        /// <summary>
        /// Queues the action with BeginInvoke and returns at once. Its exceptions are logged and
        /// shown on the WPF thread and never reach the caller.
        /// </summary>
        public static void Run(Action action)
        {
            EnsureThread();
            _dispatcher.BeginInvoke((Action)(() =>
            {
                try { action(); }
                catch (Exception ex)
                {
                    Log.Error("WPF 线程", ex);
                    MessageBox.Show("打开趋势窗口出错：\n" + ex.Message + RootCause(ex) + "\n\n详细信息见日志：" + Log.FilePath,
                        "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }

        /// 把最内层异常（根因）一起递出来
        static string RootCause(Exception ex)
        {
            // Walks to the innermost exception. With no inner exception, the result is an empty
            // string; for a wrapper around X, it gives X's type name and message.
            Exception e = ex;
            while (e.InnerException != null) e = e.InnerException;
            return e == ex ? "" : "\n\n根本原因：" + e.GetType().Name + "\n" + e.Message;
        }

        /// <summary>用来弹授权对话框等必须用户点完才能继续的窗口。</summary>
        public static void RunAndWait(Action action)
        {
            // Invoke blocks the calling thread until the action, including any modal dialog,
            // finishes. Exceptions are handled inside, so the caller sees none.
            EnsureThread();
            _dispatcher.Invoke(new Action(() =>
            {
                try { action(); }
                catch (Exception ex)
                {
                    Log.Error("WPF 线程", ex);
                    MessageBox.Show("出错：\n" + ex.Message + RootCause(ex), "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }

        /// <summary>
        /// The first caller creates the thread under the lock and waits until _dispatcher is
        /// assigned and the handler attached. Later calls return at once, so callers never see a
        /// null dispatcher.
        /// </summary>
        static void EnsureThread()
        {
            lock (Sync)
            {
                if (_dispatcher != null) return;
                var ready = new System.Threading.ManualResetEvent(false);
                var t = new System.Threading.Thread(() =>
                {
                    /* 不要在这里建 Application：Excel 是 DLL 加载项。
                       WPF 窗口进程内共享就够了，Dispatcher 自己是必须的。 */
                    _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    // Lets async continuations started on this thread resume through the same
                    // dispatcher.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(
                        new System.Windows.Threading.DispatcherSynchronizationContext(_dispatcher));

                    /* 专用 STA 线程上的未处理异常会让进程静默退出。
                       在这里接住并记录；e.Handled = true 让消息泵继续跑。 */
                    _dispatcher.UnhandledException += (s, e) =>
                    {
                        Log.Error("WPF 未处理异常", e.Exception);
                        MessageBox.Show("趋势窗口发生错误：\n" + e.Exception.Message + RootCause(e.Exception) +
                                        "\n\n详细信息见日志：" + Log.FilePath,
                            "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Warning);
                        e.Handled = true;
                    };

                    // Signalled before the message loop starts. Work queued with BeginInvoke in
                    // the meantime is processed once Run begins pumping.
                    ready.Set();
                    System.Windows.Threading.Dispatcher.Run();
                });
                // WPF needs an STA thread, and the apartment must be set before Start.
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                // As a background thread, it does not keep the process alive when Excel exits.
                t.IsBackground = true;
                t.Name = "FenvoNo.WPF";
                t.Start();
                ready.WaitOne();
            }
        }
    }
}
