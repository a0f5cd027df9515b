/*
 * Builds one NPOI cell at a fixed row and column: chained setters record a value, an alignment and
 * score marks, and Build creates the cell, writes the value and attaches a style. Styles live in a
 * static cache keyed first by workbook, then by alignment and the three marks, so builders with
 * equal settings on one workbook share a single style object.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NPOI.SS.UserModel;

namespace RaceManagement.Exports.Excel.ChampTable
{
    /// <summary>
    /// Writes one cell of a championship sheet: a value, its alignment and the marks of a score
    /// (dropped: shaded with palette colour 45; must count: bold; excluded: struck through).
    /// Styles are shared per workbook, so a large table does not run out of cell styles.
    /// </summary>
    public class CellBuilder
    {
        private const short DroppedRoundColourIndex = 45;

        /// <summary>
        /// The weak table does not keep a workbook alive, so its cached styles go when the workbook
        /// is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<IWorkbook, Dictionary<(HorizontalAlignment, bool, bool, bool), ICellStyle>> _styles = new();

        private readonly IRow _row;
        private readonly int _column;
        private string _text;
        private double? _number;
        private HorizontalAlignment _alignment = HorizontalAlignment.General;
        private bool _dropped;
        private bool _mustCount;
        private bool _excluded;

        public CellBuilder(IRow row, int column)
        {
            _row = row;
            _column = column;
        }

        /// <summary>
        /// Each WithValue overload clears the other's field, so the last call wins.
        /// </summary>
        public CellBuilder WithValue(string value)
        {
            _text = value;
            _number = null;
            return this;
        }

        public CellBuilder WithValue(double value)
        {
            _number = value;
            _text = null;
            return this;
        }

        public CellBuilder WithAlignment(HorizontalAlignment alignment)
        {
            _alignment = alignment;
            return this;
        }

        public CellBuilder AsDroppedRound()
        {
            _dropped = true;
            return this;
        }

        public CellBuilder AsMustCount()
        {
            _mustCount = true;
            return this;
        }

        public CellBuilder AsExcluded()
        {
            _excluded = true;
            return this;
        }

        public ICell Build()
        {
            var cell = _row.CreateCell(_column);
            // With no value set the cell stays blank but still gets its style.
            if (_number.HasValue)
            {
                cell.SetCellValue(_number.Value);
            }
            else if (_text != null)
            {
                cell.SetCellValue(_text);
            }

            cell.CellStyle = GetStyle(_row.Sheet.Workbook);
            return cell;
        }

        private ICellStyle GetStyle(IWorkbook workbook)
        {
            // The first call for a workbook creates its empty dictionary here.
            var styles = _styles.GetOrCreateValue(workbook);
            // Two cells differing only in mark, e.g. dropped versus dropped and excluded, get
            // separate keys and styles.
            var key = (_alignment, _dropped, _mustCount, _excluded);
            if (styles.TryGetValue(key, out var style))
            {
                return style;
            }

            style = workbook.CreateCellStyle();
            style.Alignment = _alignment;
            if (_dropped)
            {
                style.FillForegroundColor = DroppedRoundColourIndex;
                style.FillPattern = FillPattern.SolidForeground;
            }

            // A font is created only when bold or strikeout is needed; other styles keep the
            // workbook's default font, and caching means each key creates its font once.
            if (_mustCount || _excluded)
            {
                var font = workbook.CreateFont();
                font.IsBold = _mustCount;
                font.IsStrikeout = _excluded;
                style.SetFont(font);
            }

            styles[key] = style;
            return style;
        }
    }
}
