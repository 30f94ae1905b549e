using System;
using System.IO;
using System.Runtime.CompilerServices;
using ExcelDna.Integration;
using Xunit;

// The add-in keeps static state (the Excel application, the language, the licence cache): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvoNo.Tests
{
    internal static class TestSupport
    {
        /// <summary>Per-user files (%LOCALAPPDATA%\FenvoNo\...) go to a fresh temporary home.</summary>
        [ModuleInitializer]
        internal static void UseTemporaryHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "fenvono-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        }

        /// <summary>Installs a new in-memory Excel with one workbook as Excel-DNA's Application.</summary>
        internal static InMemoryExcel.Application NewExcel()
        {
            var app = new InMemoryExcel.Application();
            app.Workbooks.Add();
            ExcelDnaUtil.Application = app;
            return app;
        }

        /// <summary>Runs what the add-in queued onto Excel's macro context, as Excel would.</summary>
        internal static int RunMacros() => ExcelAsyncUtil.RunQueuedMacros();
    }
}
