// Stand-in for the Excel program itself (plain, in memory): the application, workbooks, worksheets and ranges
// that the add-in drives through `dynamic` late binding. Only the members that code running here calls; values
// are kept per cell (Value2, NumberFormat, bold). Other files of this folder add what later paths need.
using System;
using System.Collections;
using System.Collections.Generic;

namespace InMemoryExcel
{
    public partial class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            LanguageSettings = new LanguageSettings();
        }

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public Worksheet ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Range Selection => ActiveSheet?.Selection;
        public Range ActiveCell => Selection == null ? null : Selection[1, 1];
        public LanguageSettings LanguageSettings { get; }

        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        /// <summary>-4105 xlCalculationAutomatic, -4135 xlCalculationManual.</summary>
        public int Calculation { get; set; } = -4105;
        public object StatusBar { get; set; } = false;
        public int Cursor { get; set; } = -4143;

        /// <summary>The rectangle both ranges cover, or null when they are disjoint or on different sheets.</summary>
        public Range Intersect(Range a, Range b)
        {
            if (a == null || b == null || a.Worksheet != b.Worksheet) return null;
            int r1 = Math.Max(a.Row, b.Row), c1 = Math.Max(a.Column, b.Column);
            int r2 = Math.Min(a.LastRow, b.LastRow), c2 = Math.Min(a.LastColumn, b.LastColumn);
            return r1 > r2 || c1 > c2 ? null : new Range(a.Worksheet, r1, c1, r2, c2);
        }
    }

    public class LanguageSettings
    {
        /// <summary>The LCID of each msoLanguageID kind: 2052, Chinese (PRC).</summary>
        public int LanguageID(int kind) => 2052;
    }

    public partial class Workbooks : IEnumerable
    {
        readonly List<Workbook> _books = new List<Workbook>();
        readonly Application _app;

        internal Workbooks(Application app) { _app = app; }

        public int Count => _books.Count;

        public Workbook this[object index] => index is string name
            ? _books.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
            : _books[Convert.ToInt32(index) - 1];

        /// <summary>A new workbook with one sheet, "Sheet1"; it becomes the active one.</summary>
        public Workbook Add()
        {
            var wb = new Workbook(_app, "Book" + (_books.Count + 1));
            _books.Add(wb);
            wb.Worksheets.Add();
            _app.ActiveWorkbook = wb;
            return wb;
        }

        public IEnumerator GetEnumerator() => _books.GetEnumerator();
    }

    public partial class Workbook
    {
        internal Workbook(Application app, string name)
        {
            Application = app;
            Name = name;
            Worksheets = new Sheets(this);
        }

        public Application Application { get; }
        public Application Parent => Application;
        public string Name { get; set; }
        public string Path { get; set; } = "";
        public string FullName => Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name);
        public Sheets Worksheets { get; }
        public Worksheet ActiveSheet { get; internal set; }

        public void Activate() => Application.ActiveWorkbook = this;
    }

    public partial class Sheets : IEnumerable
    {
        internal readonly List<Worksheet> List = new List<Worksheet>();
        readonly Workbook _book;

        internal Sheets(Workbook book) { _book = book; }

        public int Count => List.Count;

        /// <summary>By 1-based position or by name (case-insensitive); an unknown name throws as in Excel.</summary>
        public Worksheet this[object index]
        {
            get
            {
                if (index is string name)
                    return List.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                           ?? throw new ArgumentException("No sheet named " + name);
                return List[Convert.ToInt32(index) - 1];
            }
        }

        /// <summary>A new sheet before Before, after After, or at the front; it becomes the active sheet.</summary>
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = 1;
            while (List.Exists(s => string.Equals(s.Name, "Sheet" + n, StringComparison.OrdinalIgnoreCase))) n++;
            var ws = new Worksheet(_book, "Sheet" + n);
            int at = 0;
            if (After is Worksheet a) at = List.IndexOf(a) + 1;
            else if (Before is Worksheet b) at = List.IndexOf(b);
            List.Insert(at, ws);
            _book.ActiveSheet = ws;
            return ws;
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }
}
