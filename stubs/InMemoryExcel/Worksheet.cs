// Part of the in-memory Excel stand-in (see Application.cs): a worksheet keeps its cells in a dictionary.
using System;
using System.Collections.Generic;

namespace InMemoryExcel
{
    /// <summary>One cell's contents: Value2 (double, string, bool or null), its number format and bold.</summary>
    public partial class Cell
    {
        public object Value;
        public string NumberFormat = "General";
        public bool Bold;

        internal bool IsFormatted => NumberFormat != "General" || Bold;
    }

    public partial class Worksheet
    {
        public const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly Dictionary<long, Cell> CellMap = new Dictionary<long, Cell>();
        string _name;

        internal Worksheet(Workbook book, string name)
        {
            Parent = book;
            _name = name;
            Selection = new Range(this, 1, 1, 1, 1);
        }

        public Workbook Parent { get; }
        public Application Application => Parent.Application;

        /// <summary>Renaming to a name another sheet of the workbook has throws, as in Excel.</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrEmpty(value) || value.Length > 31) throw new ArgumentException("Invalid sheet name");
                foreach (Worksheet s in Parent.Worksheets.List)
                    if (s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("That name is already taken.");
                _name = value;
            }
        }

        /// <summary>-1 xlSheetVisible, 0 xlSheetHidden, 2 xlSheetVeryHidden.</summary>
        public int Visible { get; set; } = -1;

        public Range Selection { get; internal set; }

        /// <summary>The whole sheet; Cells[row, col] is absolute.</summary>
        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);
        public RangeParts Rows => Cells.Rows;
        public RangeParts Columns => Cells.Columns;
        public dynamic Range => new SheetRanges(this);

        /// <summary>The bounding box of the cells that hold a value or a format (A1 when there are none).</summary>
        public Range UsedRange
        {
            get
            {
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (var kv in CellMap)
                {
                    if (kv.Value.Value == null && !kv.Value.IsFormatted) continue;
                    int r = (int)(kv.Key / MaxColumns) + 1, c = (int)(kv.Key % MaxColumns) + 1;
                    r1 = Math.Min(r1, r); c1 = Math.Min(c1, c); r2 = Math.Max(r2, r); c2 = Math.Max(c2, c);
                }
                return r2 == 0 ? new Range(this, 1, 1, 1, 1) : new Range(this, r1, c1, r2, c2);
            }
        }

        public void Activate()
        {
            Parent.Activate();
            Parent.ActiveSheet = this;
        }

        /// <summary>There are no formulas to recalculate in memory; the calls are counted.</summary>
        public void Calculate() { Calculations++; }

        public void Delete()
        {
            Parent.Worksheets.List.Remove(this);
            if (Parent.ActiveSheet == this)
                Parent.ActiveSheet = Parent.Worksheets.List.Count > 0 ? Parent.Worksheets.List[0] : null;
        }

        internal static long Key(int row, int col) => (long)(row - 1) * MaxColumns + (col - 1);

        internal Cell Peek(int row, int col) => CellMap.TryGetValue(Key(row, col), out var c) ? c : null;

        internal Cell At(int row, int col)
        {
            long k = Key(row, col);
            if (!CellMap.TryGetValue(k, out var c)) CellMap[k] = c = new Cell { NumberFormat = ColumnFormat(col) };
            return c;
        }

        internal bool HasValue(int row, int col)
        {
            if (row < 1 || col < 1 || row > MaxRows || col > MaxColumns) return false;
            return Peek(row, col)?.Value != null;
        }
    }

    /// <summary>Worksheet.Range: ["A1"], ["A1:C5"], ["A:C"] or [cell1, cell2].</summary>
    public partial class SheetRanges
    {
        readonly Worksheet _ws;

        internal SheetRanges(Worksheet ws) { _ws = ws; }

        public Range this[string address] => InMemoryExcel.Range.Parse(_ws, address);

        public Range this[object cell1, object cell2]
        {
            get
            {
                Range a = cell1 as Range ?? InMemoryExcel.Range.Parse(_ws, (string)cell1);
                Range b = cell2 as Range ?? InMemoryExcel.Range.Parse(_ws, (string)cell2);
                return new Range(_ws, Math.Min(a.Row, b.Row), Math.Min(a.Column, b.Column),
                                 Math.Max(a.LastRow, b.LastRow), Math.Max(a.LastColumn, b.LastColumn));
            }
        }
    }
}
