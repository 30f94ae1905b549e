// Stand-in for Excel-DNA's integration API (ExcelDna.Integration), which no registry here serves.
// It holds only the members the add-in calls, plus what a host needs to drive it: the host sets
// ExcelDnaUtil.Application, registers the add-in's ribbon in DnaLibrary, runs the queued macros on its own
// ("Excel's") thread with ExcelAsyncUtil.RunQueuedMacros, and answers XlCall.xlfCaller through XlCall.Caller.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ExcelDna.Integration
{
    public delegate void ExcelAction();

    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public static class ExcelDnaUtil
    {
        /// <summary>The Excel application object; the host sets it (null while Excel has none to give).</summary>
        public static object Application { get; set; }

        public static IntPtr WindowHandle { get; set; }
    }

    public static class ExcelAsyncUtil
    {
        static readonly ConcurrentQueue<ExcelAction> Macros = new ConcurrentQueue<ExcelAction>();

        public static void QueueAsMacro(ExcelAction action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            Macros.Enqueue(action);
        }

        /// <summary>Host side: runs the queued macros in order, including those they queue; returns how many ran.</summary>
        public static int RunQueuedMacros()
        {
            int n = 0;
            while (Macros.TryDequeue(out var action))
            {
                action();
                n++;
            }
            return n;
        }
    }

    /// <summary>A reference to cells, as the C API hands it; only its sheet ("[Book]Sheet") is read.</summary>
    public class ExcelReference
    {
        public ExcelReference(string sheetName) { SheetName = sheetName; }

        public string SheetName { get; }
    }

    public static class XlCall
    {
        public const int xlfCaller = 89;
        public const int xlSheetNm = 0x4000 | 5;

        /// <summary>Host side: the cell whose formula is being calculated (null outside a calculation).</summary>
        [ThreadStatic]
        public static ExcelReference Caller;

        public static object Excel(int xlFunction, params object[] args)
        {
            switch (xlFunction)
            {
                case xlfCaller:
                    return Caller;
                case xlSheetNm:
                    return ((ExcelReference)args[0]).SheetName;
                default:
                    throw new NotSupportedException("XlCall " + xlFunction);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool IsMacroType;
        public bool IsHidden;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelCommandAttribute : Attribute
    {
        public string Name;
    }

    public class DnaLibrary
    {
        /// <summary>One add-in the library loads; Excel-DNA loads a custom UI itself while IsCustomUI is true.</summary>
        public class AddInEntry
        {
            public bool IsCustomUI;
            public object Instance;
        }

        readonly List<AddInEntry> _addIns = new List<AddInEntry>();

        public static DnaLibrary CurrentLibrary { get; } = new DnaLibrary();

        /// <summary>Host side: registers an add-in object (a ribbon is a custom UI).</summary>
        public AddInEntry Register(object instance)
        {
            var entry = new AddInEntry { IsCustomUI = instance is CustomUI.ExcelRibbon, Instance = instance };
            _addIns.Add(entry);
            return entry;
        }
    }

    public static class ExcelComAddInHelper
    {
        /// <summary>The add-ins loaded so far, in order (the host reads it).</summary>
        public static readonly List<CustomUI.ExcelComAddIn> Loaded = new List<CustomUI.ExcelComAddIn>();

        public static void LoadComAddIn(CustomUI.ExcelComAddIn addIn)
        {
            if (addIn == null) throw new ArgumentNullException(nameof(addIn));
            lock (Loaded) Loaded.Add(addIn);
        }
    }
}

namespace ExcelDna.Integration.CustomUI
{
    public class ExcelComAddIn
    {
    }

    public class ExcelRibbon : ExcelComAddIn
    {
        public virtual string GetCustomUI(string RibbonID) => null;
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}

namespace ExcelDna.Integration.Rtd
{
    /// <summary>Only the namespace is used by the add-in.</summary>
    public interface IRtdServer
    {
    }
}
