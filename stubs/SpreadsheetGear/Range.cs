// Stand-in for the SpreadsheetGear component (not served by any registry): a range of cells of the
// in-memory worksheet in Workbook.cs, made of one or more rectangular areas.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SpreadsheetGear
{
    internal sealed class Range : IRange, IAreas
    {
        private readonly Worksheet sheet;
        private readonly (int Top, int Left, int Bottom, int Right)[] areas;

        internal Range(Worksheet sheet, int top, int left, int bottom, int right)
            : this(sheet, [(top, left, bottom, right)])
        {
        }

        internal Range(Worksheet sheet, (int Top, int Left, int Bottom, int Right)[] areas)
        {
            foreach (var a in areas)
                if (a.Top < 0 || a.Left < 0 || a.Bottom < a.Top || a.Right < a.Left
                    || a.Bottom >= SpreadsheetGear.Worksheet.MaxRows || a.Right >= SpreadsheetGear.Worksheet.MaxColumns)
                    throw new ArgumentOutOfRangeException(nameof(areas));
            this.sheet = sheet;
            this.areas = areas;
        }

        private (int Top, int Left, int Bottom, int Right) First => areas[0];

        public IRange this[int row, int column] => new Range(sheet, First.Top + row, First.Left + column, First.Top + row, First.Left + column);

        public IRange this[int row1, int column1, int row2, int column2] =>
            new Range(sheet, First.Top + row1, First.Left + column1, First.Top + row2, First.Left + column2);

        IRange IAreas.this[int index] => new Range(sheet, [areas[index]]);

        public int Row => First.Top;
        public int Column => First.Left;
        public int RowCount => First.Bottom - First.Top + 1;
        public int ColumnCount => First.Right - First.Left + 1;
        public int AreaCount => areas.Length;
        public IAreas Areas => this;
        public IWorksheet Worksheet => sheet;

        public IRange EntireRow => new Range(sheet, areas.Select(a => (a.Top, 0, a.Bottom, SpreadsheetGear.Worksheet.MaxColumns - 1)).ToArray());
        public IRange EntireColumn => new Range(sheet, areas.Select(a => (0, a.Left, SpreadsheetGear.Worksheet.MaxRows - 1, a.Right)).ToArray());

        /// <summary>A range spanning every row hides columns; any other range hides its rows.</summary>
        private bool ColumnsOnly => First.Top == 0 && First.Bottom == SpreadsheetGear.Worksheet.MaxRows - 1;

        public bool Hidden
        {
            get => ColumnsOnly
                ? Enumerable.Range(Column, ColumnCount).All(sheet.HiddenColumns.Contains)
                : Enumerable.Range(Row, RowCount).All(sheet.HiddenRows.Contains);
            set
            {
                var indices = ColumnsOnly ? Enumerable.Range(Column, ColumnCount) : Enumerable.Range(Row, RowCount);
                var hidden = ColumnsOnly ? sheet.HiddenColumns : sheet.HiddenRows;
                foreach (var index in indices)
                    if (value) hidden.Add(index);
                    else hidden.Remove(index);
            }
        }

        public object? Value
        {
            get
            {
                if (RowCount == 1 && ColumnCount == 1) return sheet.ValueAt(Row, Column);
                var values = new object?[RowCount, ColumnCount];
                foreach (var pair in Stored())
                    values[pair.Key.Row - Row, pair.Key.Column - Column] = pair.Value.Value;
                return values;
            }
            set
            {
                foreach (var a in areas)
                    for (var row = a.Top; row <= a.Bottom; row++)
                        for (var column = a.Left; column <= a.Right; column++)
                            sheet.Store(row, column, value is object?[,] matrix
                                ? row - a.Top < matrix.GetLength(0) && column - a.Left < matrix.GetLength(1) ? matrix[row - a.Top, column - a.Left] : null
                                : value);
            }
        }

        public string NumberFormat
        {
            // This gives the first cell's format, or General, even when the cells' formats differ;
            // SpreadsheetGear gives null in that case.
            get => sheet.FormatAt(Row, Column) ?? "General";
            set
            {
                foreach (var a in areas)
                    for (var row = a.Top; row <= a.Bottom; row++)
                        for (var column = a.Left; column <= a.Right; column++)
                            sheet.StoreFormat(row, column, value);
            }
        }

        /// <summary>True when every cell of the first area has the same number format.</summary>
        public bool NumberFormatDefined
        {
            get
            {
                var formats = Stored().Select(p => p.Value.Format ?? "General").Distinct().ToList();
                var size = (long)RowCount * ColumnCount;
                if (Stored().LongCount() < size) formats = formats.Union(["General"]).ToList();
                return formats.Count <= 1;
            }
        }

        public NumberFormatType NumberFormatType => NumberFormatDefined ? TypeOf(NumberFormat) : NumberFormatType.None;

        /// <summary>
        /// The type of a format's first section: quoted text, escaped characters and bracketed
        /// colours or locales are ignored; d and y mean a date, h and s a time, and m a month unless
        /// a time part stands beside it.
        /// </summary>
        internal static NumberFormatType TypeOf(string format)
        {
            if (format.Equals("General", StringComparison.OrdinalIgnoreCase)) return NumberFormatType.General;
            var section = Regex.Replace(format, @"""[^""]*""|\\.|[_*].|\[(?![hms]+\])[^\]]*\]", "").Split(';')[0].ToLowerInvariant();
            var time = Regex.IsMatch(section, "[hs]|am/pm|a/p");
            var date = Regex.IsMatch(section, "[dy]") || (!time && section.Contains('m'));
            if (date && time) return NumberFormatType.DateTime;
            if (date) return NumberFormatType.Date;
            if (time) return NumberFormatType.Time;
            return section.Contains('@') ? NumberFormatType.Text : NumberFormatType.Number;
        }

        public IRange EndLeft => End(-1);
        public IRange EndRight => End(1);

        /// <summary>
        /// Like Ctrl+arrow: from a filled cell beside a filled one, to the end of that run; else to
        /// the next filled cell; else to the sheet's edge.
        /// </summary>
        private IRange End(int step)
        {
            bool Filled(int column) => column >= 0 && column < SpreadsheetGear.Worksheet.MaxColumns && sheet.ValueAt(Row, column) != null;
            var edge = step < 0 ? 0 : SpreadsheetGear.Worksheet.MaxColumns - 1;
            var at = Column;
            if (Filled(at) && Filled(at + step))
            {
                while (Filled(at + step)) at += step;
                return new Range(sheet, Row, at, Row, at);
            }
            var next = sheet.Data.Where(p => p.Key.Row == Row && p.Value.Value != null && (p.Key.Column - at) * step > 0)
                .Select(p => p.Key.Column).DefaultIfEmpty(edge);
            at = step < 0 ? next.Max() : next.Min();
            return new Range(sheet, Row, at, Row, at);
        }

        /// <summary>
        /// The first cell after <paramref name="after"/> in the given order and direction whose
        /// displayed value matches <paramref name="what"/> (* and ? are wildcards), wrapping round
        /// the range; null when none matches.
        /// </summary>
        public IRange? Find(object what, IRange? after, FindLookIn lookIn, LookAt lookAt, SearchOrder order, SearchDirection direction, bool matchCase)
        {
            // Only the first area is searched. Errors are matched as Text renders them: Div0
            // becomes #DIV0 and NA becomes #NA, not the displayed #DIV/0! or #N/A. Numbers are
            // matched in round-trip form rather than as their number format shows them.
            var pattern = Regex.Escape(Convert.ToString(what, CultureInfo.InvariantCulture) ?? "").Replace(@"\*", ".*").Replace(@"\?", ".");
            var match = new Regex(lookAt == LookAt.Whole ? "^(?:" + pattern + ")$" : pattern,
                RegexOptions.Singleline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase));
            Func<(int Row, int Column), (int, int)> key = order == SearchOrder.ByRows ? k => (k.Row, k.Column) : k => (k.Column, k.Row);
            var found = Stored().Where(p => p.Value.Value != null && match.IsMatch(Text(p.Value.Value))).Select(p => key(p.Key)).ToList();
            if (found.Count == 0) return null;
            var start = key(after == null ? (Row, Column) : (after.Row, after.Column));
            var forward = direction == SearchDirection.Next;
            var ordered = forward ? found.OrderBy(k => k) : found.OrderByDescending(k => k);
            var hit = ordered.Where(k => forward ? k.CompareTo(start) > 0 : k.CompareTo(start) < 0).DefaultIfEmpty(ordered.First()).First();
            var (row, column) = order == SearchOrder.ByRows ? hit : (hit.Item2, hit.Item1);
            return new Range(sheet, row, column, row, column);
        }

        internal static string Text(object value) => value switch
        {
            bool logical => logical ? "TRUE" : "FALSE",
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            ValueError error => "#" + error.ToString().ToUpperInvariant(),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };

        /// <summary>The stored cells inside the first area.</summary>
        private IEnumerable<KeyValuePair<(int Row, int Column), CellData>> Stored()
        {
            var (top, left, bottom, right) = First;
            if ((long)RowCount * ColumnCount <= sheet.Data.Count)
            {
                for (var row = top; row <= bottom; row++)
                    for (var column = left; column <= right; column++)
                        if (sheet.Data.TryGetValue((row, column), out var cell))
                            yield return new((row, column), cell);
                yield break;
            }
            foreach (var pair in sheet.Data)
                if (pair.Key.Row >= top && pair.Key.Row <= bottom && pair.Key.Column >= left && pair.Key.Column <= right)
                    yield return pair;
        }
    }
}
