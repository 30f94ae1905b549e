// Part of the in-memory Excel stand-in (see Application.cs): what the workbook stores and the event sheets call.
// Worksheet.Columns("A:A") in Excel's call form, Range.Resize, EntireColumn, hidden
// columns, and formats of whole columns or rows kept per column or row (so no cell is made for each of them).
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace InMemoryExcel
{
    public partial class Worksheet : DynamicObject
    {
        internal readonly Dictionary<int, string> ColumnFormats = new Dictionary<int, string>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>();

        /// <summary>Columns("A:A"), called as Excel's parameterised property.</summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = binder.Name == "Columns" && args.Length == 1 ? Columns[args[0]] : null;
            return result != null;
        }

        /// <summary>The format a new cell of this column takes.</summary>
        internal string ColumnFormat(int col) => ColumnFormats.TryGetValue(col, out var f) ? f : "General";

        /// <summary>Calls <paramref name="act"/> for each cell of the range; for whole rows or columns only for the cells that exist.</summary>
        internal void EachCell(Range rg, Action<Cell> act)
        {
            if (rg.RowCount < MaxRows && rg.ColumnCount < MaxColumns)
            {
                for (int r = rg.Row; r <= rg.LastRow; r++)
                    for (int c = rg.Column; c <= rg.LastColumn; c++)
                        act(At(r, c));
                return;
            }
            foreach (var kv in CellMap)
            {
                int r = (int)(kv.Key / MaxColumns) + 1, c = (int)(kv.Key % MaxColumns) + 1;
                if (r >= rg.Row && r <= rg.LastRow && c >= rg.Column && c <= rg.LastColumn) act(kv.Value);
            }
        }
    }

    public partial class Range
    {
        public Range Resize(object RowSize = null, object ColumnSize = null)
        {
            int rows = RowSize == null ? RowCount : Convert.ToInt32(RowSize);
            int cols = ColumnSize == null ? ColumnCount : Convert.ToInt32(ColumnSize);
            return new Range(Worksheet, Row, Column, Row + rows - 1, Column + cols - 1);
        }

        public Range EntireColumn => new Range(Worksheet, 1, Column, Worksheet.MaxRows, LastColumn);

        /// <summary>Whether the range's columns are hidden (only columns are hidden here).</summary>
        public object Hidden
        {
            get
            {
                for (int c = Column; c <= LastColumn; c++)
                    if (!Worksheet.HiddenColumns.Contains(c)) return false;
                return true;
            }
            set
            {
                bool h = Convert.ToBoolean(value);
                for (int c = Column; c <= LastColumn; c++)
                    if (h) Worksheet.HiddenColumns.Add(c); else Worksheet.HiddenColumns.Remove(c);
            }
        }

        /// <summary>Whole columns keep their format for the cells written later.</summary>
        void FormatColumns(string f)
        {
            if (RowCount < Worksheet.MaxRows) return;
            for (int c = Column; c <= LastColumn; c++)
                if (f == "General") Worksheet.ColumnFormats.Remove(c); else Worksheet.ColumnFormats[c] = f;
        }
    }
}
