// The start: plays Excel's part and nothing more. It installs the in-memory Excel with a workbook, registers
// the add-in's ribbon with Excel-DNA, calls AutoOpen, reads the ribbon XML, presses the buttons named on the
// command line (e.g. `ptSample ptTrend`), runs the queued macros (on Windows until Enter is pressed, while the
// add-in's windows are open), and calls AutoClose.
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    class Control : IRibbonControl
    {
        public string Id { get; set; }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            var app = new InMemoryExcel.Application();
            app.Workbooks.Add();
            ExcelDnaUtil.Application = app;

            var ribbon = new FenvoNo.Ribbon();
            DnaLibrary.CurrentLibrary.Register(ribbon);
            var addIn = new FenvoNo.AddIn();
            addIn.AutoOpen();
            ExcelAsyncUtil.RunQueuedMacros();

            XDocument ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            var buttons = ui.Descendants().Where(e => e.Name.LocalName == "button")
                            .ToDictionary(e => (string)e.Attribute("id"), e => (string)e.Attribute("onAction"));
            Console.WriteLine("功能区按钮：" + string.Join(", ", buttons.Keys));

            int failed = 0;
            foreach (string id in args)
            {
                if (!buttons.TryGetValue(id, out string action))
                {
                    Console.WriteLine(id + "：没有这个按钮");
                    failed++;
                    continue;
                }
                try
                {
                    typeof(FenvoNo.Ribbon).GetMethod(action).Invoke(ribbon, new object[] { new Control { Id = id } });
                    ExcelAsyncUtil.RunQueuedMacros();
                    Console.WriteLine(id + " → " + action + "：完成");
                }
                catch (TargetInvocationException ex)
                {
                    Exception root = ex.GetBaseException();
                    Console.WriteLine(id + " → " + action + "：" + root.GetType().Name + "：" + root.Message);
                    failed++;
                }
            }

            if (OperatingSystem.IsWindows())
            {
                // Excel keeps running while the add-in's windows are open, and runs what they queue.
                Console.WriteLine("按回车键关闭 Excel …");
                var closing = System.Threading.Tasks.Task.Run(() => Console.ReadLine());
                while (!closing.IsCompleted)
                {
                    ExcelAsyncUtil.RunQueuedMacros();
                    System.Threading.Thread.Sleep(50);
                }
            }

            foreach (InMemoryExcel.Workbook wb in app.Workbooks)
                foreach (InMemoryExcel.Worksheet ws in wb.Worksheets)
                    Console.WriteLine(wb.Name + " ▸ " + ws.Name + "  " + ws.UsedRange.Address);

            addIn.AutoClose();
            ExcelAsyncUtil.RunQueuedMacros();
            Console.WriteLine("日志：" + FenvoNo.Log.FilePath);
            return failed == 0 ? 0 : 1;
        }
    }
}
