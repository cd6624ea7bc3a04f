#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Alnonex.Tenda.Common;
using Alnonex.Tenda.Common.Model;
using System.Linq;
using Alnonex.Tenda.Document;
using Alnonex.Tenda.Extraction.Util;

#endregion

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a generic table schema, used for table recognition purposes.
    /// </summary>
    public class TableField : BaseField
    {
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public TableField()
            : base(FieldType.TableField)
        {
            // Attributes are keyed by property name, so these strings must match the keys used by
            // GetValue and SetValue below.
            SetAttributeForProperty("InternalTableRows", new StorageConverterAttribute(typeof(TableRowsStorageConverter))
            {
                IsBinary = false,
                IsDelayed = false,
                IsExternal = false
            });
            SetAttributeForProperty("InternalHeaders", new StorageConverterAttribute(typeof(TableRowsStorageConverter))
            {
                IsBinary = false,
                IsDelayed = false,
                IsExternal = false
            });
            SetAttributeForProperty("InternalFooters", new StorageConverterAttribute(typeof(TableRowsStorageConverter))
            {
                IsBinary = false,
                IsDelayed = false,
                IsExternal = false
            });

            // Assigning through the setters attaches modification tracking. The detach step is a
            // no-op here because the previous values are null.
            InternalTableRows = new List<TableRow>();
            InternalTableColumns = new List<TableColumn>();
            InternalUnknownTableColumns = new List<TableColumn>();
            InternalHeaders = new List<TableRow>();
            InternalFooters = new List<TableRow>();
        }

        /// <summary>
        /// Retrieves the bounding box of the complete table (header, footer and all rows of the table
        /// on the given page).
        /// </summary>
        /// <param name="pageIndex">The index of the page to retrieve the area for.</param>
        public Rect GetTableArea(int pageIndex)
        {
            // Page indices are checked against the header count, which SetPageCount keeps equal to
            // the footer count and PageCount. Until SetPageCount is called, every index throws.
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex");
            }

            var headerRow = InternalHeaders[pageIndex];
            var footerRow = InternalFooters[pageIndex];

            // Sentinels: the first box that counts replaces all four. For example, a header at
            // left 10 with width 100 and a row at left 5 with width 50 give left 5, right 110 and
            // width 105.
            var left = Int32.MaxValue;
            var right = Int32.MinValue;
            var top = Int32.MaxValue;
            var bottom = Int32.MinValue;

            //Header
            if (headerRow.Height > 0 && headerRow.Width > 0)
            {
                left = Math.Min(left, headerRow.Left);
                top = Math.Min(top, headerRow.Top);
                right = Math.Max(right, headerRow.Left + headerRow.Width);
                bottom = Math.Max(bottom, headerRow.Top + headerRow.Height);
            }

            //Footer
            if (footerRow.Height > 0 && footerRow.Width > 0)
            {
                left = Math.Min(left, footerRow.Left);
                top = Math.Min(top, footerRow.Top);
                right = Math.Max(right, footerRow.Left + footerRow.Width);
                bottom = Math.Max(bottom, footerRow.Top + footerRow.Height);
            }

            //Rows
            foreach (var tableRow in InternalTableRows)
            {
                // Only rows whose own page matches are used here. Continuations in
                // AdditionalLocations are not, unlike in GetTableBody.
                if (tableRow.PageIndex == pageIndex)
                {
                    left = Math.Min(left, tableRow.Left);
                    top = Math.Min(top, tableRow.Top);
                    right = Math.Max(right, tableRow.Left + tableRow.Width);
                    bottom = Math.Max(bottom, tableRow.Top + tableRow.Height);
                }
            }

            // Every contribution sets all four bounds together, so testing left alone tells
            // whether anything was found. An empty page yields a zero rect.
            if (left != Int32.MaxValue)
            {
                var width = right - left;
                var height = bottom - top;

                return new Rect(left, top, width, height);
            }
            else
            {
                return new Rect(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Retrieves the surrounding box of all body cells of the table.
        /// </summary>
        /// <param name="pageIndex">The index of the page to retrieve the area for</param>
        public Rect GetTableBody(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex");
            }

            var left = Int32.MaxValue;
            var right = Int32.MinValue;
            var top = Int32.MaxValue;
            var bottom = Int32.MinValue;

            foreach (var tableRow in InternalTableRows)
            {
                if (tableRow.PageIndex == pageIndex)
                {
                    left = Math.Min(left, tableRow.Left);
                    top = Math.Min(top, tableRow.Top);
                    right = Math.Max(right, tableRow.Left + tableRow.Width);
                    bottom = Math.Max(bottom, tableRow.Top + tableRow.Height);
                }
                else
                {
                    // A row on another page may continue on this page, so its additional locations
                    // on this page widen the body. Where throws if AdditionalLocations is null.
                    var addLocations = tableRow.AdditionalLocations;
                    foreach (var item in addLocations.Where((addLoc => addLoc.PageIndex == pageIndex)))
                    {
                        left = Math.Min(left, item.Left);
                        top = Math.Min(top, item.Top);
                        right = Math.Max(right, item.Left + item.Width);
                        bottom = Math.Max(bottom, item.Top + item.Height);
                    }
                }
            }

            if (left != Int32.MaxValue)
            {
                var width = right - left;
                var height = bottom - top;

                return new Rect(left, top, width, height);
            }
            else
            {
                return new Rect(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Retrieves the surrounding box for the specified column
        /// </summary>
        /// <param name="pageIndex">The page index to retrieve the area for</param>
        /// <param name="columnIndex">The index of the column to retrieve the area for</param>
        public Rect GetColumnArea(int pageIndex, int columnIndex)
        {
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex");
            }

            if (columnIndex < 0 || columnIndex >= InternalTableColumns.Count)
            {
                throw new ArgumentOutOfRangeException("columnIndex");
            }

            var left = Int32.MaxValue;
            var right = Int32.MinValue;
            var top = Int32.MaxValue;
            var bottom = Int32.MinValue;
            foreach (var tableRow in InternalTableRows)
            {
                if (tableRow.PageIndex == pageIndex)
                {
                    // Cells are indexed by column position. This relies on every row holding one
                    // cell per mapped column, which InternalCreateRow and the column edit methods
                    // maintain. Zero-width cells are left out.
                    var tableCell = tableRow.Cells[columnIndex];
                    if (tableCell.Width > 0)
                    {
                        left = Math.Min(left, tableCell.Left);
                        top = Math.Min(top, tableCell.Top);
                        right = Math.Max(right, tableCell.Left + tableCell.Width);
                        bottom = Math.Max(bottom, tableCell.Top + tableCell.Height);
                    }
                }
                else
                {
                    var tableCell = tableRow.Cells[columnIndex];
                    var addLocations = tableCell.AdditionalLocations;
                    foreach (var item in addLocations.Where((addLoc => addLoc.PageIndex == pageIndex)))
                    {
                        if (item.Width > 0)
                        {
                            left = Math.Min(left, item.Left);
                            top = Math.Min(top, item.Top);
                            right = Math.Max(right, item.Left + item.Width);
                            bottom = Math.Max(bottom, item.Top + item.Height);
                        }
                    }
                }
            }

            if (left != Int32.MaxValue)
            {
                var width = right - left;
                var height = bottom - top;

                return new Rect(left, top, width, height);
            }
            else
            {
                return new Rect(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Retrieves the surrounding box for the specified unknown column
        /// </summary>
        /// <param name="pageIndex">The page index to retrieve the area for</param>
        /// <param name="columnIndex">The index of the unknown column to retrieve the area for</param>
        public Rect GetUnknownColumnArea(int pageIndex, int columnIndex)
        {
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex");
            }

            if (columnIndex < 0 || columnIndex >= InternalUnknownTableColumns.Count)
            {
                throw new ArgumentOutOfRangeException("columnIndex");
            }

            var left = Int32.MaxValue;
            var right = Int32.MinValue;
            var top = Int32.MaxValue;
            var bottom = Int32.MinValue;
            // Only rows on this page are used, and continuations on other pages are not
            // considered. UnknownCells must hold one entry per unknown column.
            foreach (var tableRow in InternalTableRows)
            {
                if (tableRow.PageIndex == pageIndex)
                {
                    var tableCell = tableRow.UnknownCells[columnIndex];
                    if (tableCell.Width > 0)
                    {
                        left = Math.Min(left, tableCell.Left);
                        top = Math.Min(top, tableCell.Top);
                        right = Math.Max(right, tableCell.Left + tableCell.Width);
                        bottom = Math.Max(bottom, tableCell.Top + tableCell.Height);
                    }
                }
            }

            if (left != Int32.MaxValue)
            {
                var width = right - left;
                var height = bottom - top;

                return new Rect(left, top, width, height);
            }
            else
            {
                return new Rect(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Replaces all headers and footers with one new empty row per page, so existing header and
        /// footer keywords are discarded. The range is reset to cover every page, and a count of 0
        /// gives EndPageIndex -1.
        /// </summary>
        public void SetPageCount(int pageCount)
        {
            if (pageCount < 0)
            {
                throw new ArgumentException("Invalid page count specified, must be >= 0.");
            }
            PageCount = pageCount;

            // Old rows are detached before clearing, so they stop reporting changes to this field.
            DetachRowListeners(InternalHeaders);
            DetachRowListeners(InternalFooters);
            InternalHeaders.Clear();
            InternalFooters.Clear();
            for (var page = 0; page < pageCount; page++)
            {
                InternalHeaders.Add(new TableRow());
                InternalFooters.Add(new TableRow());
            }
            AttachRowListeners(InternalHeaders);
            AttachRowListeners(InternalFooters);
            StartPageIndex = 0;
            EndPageIndex = pageCount - 1;
        }

        /// <summary>
        /// Gets the number of pages that are extracted from.
        /// </summary>
        public int PageCount
        {
            get { return GetValue<int>("PageCount"); }
            private set { SetValue("PageCount", value); }
        }

        /// <summary>
        /// Gets or sets the index of the first page this table is extracted from.
        /// </summary>
        public int StartPageIndex
        {
            get { return GetValue<int>("StartPageIndex"); }
            set { SetValue("StartPageIndex", value); }
        }

        /// <summary>
        /// Gets or sets the index of the last page the table is extracted from.
        /// </summary>
        public int EndPageIndex
        {
            get { return GetValue<int>("EndPageIndex"); }
            set { SetValue("EndPageIndex", value); }
        }

        /// <summary>
        /// The read-only wrapper is cached and rebuilt only when the underlying list instance is
        /// replaced, which the reference comparison detects. The wrapper shows later edits to the
        /// same list without a rebuild. Rows inside it can still be modified.
        /// </summary>
        public ReadOnlyCollection<TableRow> Headers
        {
            get
            {
                if (InternalHeaders == null)
                {
                    return null;
                }
                if (!ReferenceEquals(_readOnlyHeadersBuiltOn, InternalHeaders))
                {
                    RebuildReadOnlyHeaders(InternalHeaders);
                }
                return _readOnlyHeaders;
            }
        }

        public ReadOnlyCollection<TableRow> Footers
        {
            get
            {
                if (InternalFooters == null)
                {
                    return null;
                }
                if (!ReferenceEquals(_readOnlyFootersBuiltOn, InternalFooters))
                {
                    RebuildReadOnlyFooters(InternalFooters);
                }
                return _readOnlyFooters;
            }
        }

        private List<TableRow> InternalHeaders
        {
            get
            {
                return GetValue<List<TableRow>>("InternalHeaders");
            }
            set
            {
                // Detach from the old list before replacing it and attach to the new one.
                // Otherwise changes to rows that were dropped would still be reported, or changes
                // to new rows would be missed.
                DetachRowListeners(InternalHeaders);
                SetValue<List<TableRow>>("InternalHeaders", value);
                AttachRowListeners(InternalHeaders);
            }
        }

        private List<TableRow> InternalFooters
        {
            get
            {
                return GetValue<List<TableRow>>("InternalFooters");
            }
            set
            {
                DetachRowListeners(InternalFooters);
                SetValue<List<TableRow>>("InternalFooters", value);
                AttachRowListeners(InternalFooters);
            }
        }

        /// <summary>
        /// Gets all rows of a given table
        /// </summary>
        public ReadOnlyCollection<TableRow> Rows
        {
            get
            {
                if (InternalTableRows == null)
                {
                    return null;
                }
                if (!ReferenceEquals(_readOnlyRowsBuiltOn, InternalTableRows))
                {
                    RebuildReadOnlyRows(InternalTableRows);
                }
                return _readOnlyRows;
            }
        }

        /// <summary>
        /// Records which list the wrapper belongs to, so the Rows getter can tell when the list has
        /// been replaced.
        /// </summary>
        private void RebuildReadOnlyRows(List<TableRow> value)
        {
            if (value == null)
            {
                _readOnlyRows = null;
                return;
            }
            _readOnlyRows = value.AsReadOnly();
            _readOnlyRowsBuiltOn = value;
        }

        private void RebuildReadOnlyHeaders(List<TableRow> value)
        {
            if (value == null)
            {
                _readOnlyHeaders = null;
                return;
            }
            _readOnlyHeaders = value.AsReadOnly();
            _readOnlyHeadersBuiltOn = value;
        }

        private void RebuildReadOnlyFooters(List<TableRow> value)
        {
            if (value == null)
            {
                _readOnlyFooters = null;
                return;
            }
            _readOnlyFooters = value.AsReadOnly();
            _readOnlyFootersBuiltOn = value;
        }

        private List<TableRow> InternalTableRows
        {
            get
            {
                return GetValue<List<TableRow>>("InternalTableRows");
            }
            set
            {
                DetachRowListeners(InternalTableRows);
                SetValue<List<TableRow>>("InternalTableRows", value);
                AttachRowListeners(InternalTableRows);
            }
        }

        /// <summary>
        /// A null list is ignored, which lets the setters run while the stored value is still
        /// unset.
        /// </summary>
        private void AttachRowListeners(List<TableRow> rowList)
        {
            if (rowList != null)
            {
                TrackModifications(rowList.Cast<IModificationSubject>());
            }
        }

        private void DetachRowListeners(List<TableRow> rowList)
        {
            if (rowList != null)
            {
                StopTrackingModifications(rowList.Cast<IModificationSubject>());
            }
        }

        public ReadOnlyCollection<TableColumn> Columns
        {
            get
            {
                if (InternalTableColumns == null)
                {
                    return null;
                }
                if (!ReferenceEquals(_readOnlyColumnsBuiltOn, InternalTableColumns))
                {
                    RebuildReadOnlyColumns(InternalTableColumns);
                }
                return _readOnlyColumns;
            }
        }

        private void RebuildReadOnlyColumns(List<TableColumn> value)
        {
            if (value == null)
            {
                _readOnlyColumns = null;
                return;
            }
            _readOnlyColumns = value.AsReadOnly();
            _readOnlyColumnsBuiltOn = value;
        }

        private List<TableColumn> InternalTableColumns
        {
            get
            {
                return GetValue<List<TableColumn>>("InternalTableColumns");
            }
            set
            {
                // These helpers read the current property value, so detaching must happen before
                // SetValue and attaching after it.
                DetachColumnListeners();
                SetValue<List<TableColumn>>("InternalTableColumns", value);
                AttachColumnListeners();
            }
        }

        private void AttachColumnListeners()
        {
            if (InternalTableColumns != null)
            {
                TrackModifications(InternalTableColumns.Cast<IModificationSubject>());
            }
        }

        private void DetachColumnListeners()
        {
            if (InternalTableColumns != null)
            {
                StopTrackingModifications(InternalTableColumns.Cast<IModificationSubject>());
            }
        }

        public ReadOnlyCollection<TableColumn> UnknownColumns
        {
            get
            {
                if (InternalUnknownTableColumns == null)
                {
                    return null;
                }
                if (!ReferenceEquals(_readOnlyUnknownColumnsBuiltOn, InternalUnknownTableColumns))
                {
                    RebuildReadOnlyUnknownColumns(InternalUnknownTableColumns);
                }
                return _readOnlyUnknownColumns;
            }
        }

        private void RebuildReadOnlyUnknownColumns(List<TableColumn> value)
        {
            if (value == null)
            {
                _readOnlyUnknownColumns = null;
                return;
            }
            _readOnlyUnknownColumns = value.AsReadOnly();
            _readOnlyUnknownColumnsBuiltOn = value;
        }

        private List<TableColumn> InternalUnknownTableColumns
        {
            get
            {
                return GetValue<List<TableColumn>>("InternalUnknownTableColumns");
            }
            set
            {
                DetachUnknownColumnListeners();
                SetValue<List<TableColumn>>("InternalUnknownTableColumns", value);
                AttachUnknownColumnListeners();
            }
        }

        private void AttachUnknownColumnListeners()
        {
            if (InternalUnknownTableColumns != null)
            {
                TrackModifications(InternalUnknownTableColumns.Cast<IModificationSubject>());
            }
        }

        private void DetachUnknownColumnListeners()
        {
            if (InternalUnknownTableColumns != null)
            {
                StopTrackingModifications(InternalUnknownTableColumns.Cast<IModificationSubject>());
            }
        }

        /// <summary>
        /// Lists restored by loading are tracked here, so edits to loaded rows and columns are
        /// reported as modifications of this field.
        /// </summary>
        protected override void AfterDeserialization()
        {
            AttachRowListeners(InternalTableRows);
            AttachRowListeners(InternalHeaders);
            AttachRowListeners(InternalFooters);
            AttachColumnListeners();
            AttachUnknownColumnListeners();
        }

        /// <summary>
        /// Creates one empty cell per mapped column. The unknown cell array stays null when the
        /// table has no unknown columns.
        /// </summary>
        private TableRow InternalCreateRow()
        {
            var cells = new TableCell[Columns.Count];
            TableCell[] unknownCells = null;
            for (var colCount = 0; colCount < cells.Length; colCount++)
            {
                cells[colCount] = new TableCell();
            }
            if (UnknownColumns.Count > 0)
            {
                unknownCells = new TableCell[UnknownColumns.Count];
                for (var i = 0; i < unknownCells.Length; i++)
                {
                    unknownCells[i] = new TableCell();
                }
            }
            return new TableRow(cells, unknownCells);
        }

        /// <summary>
        /// Adds a keyword cell to the footer of the given page of this table
        /// </summary>
        /// <param name="pageIndex">The page index of the footer this keyword should be added</param>
        /// <param name="keywordCell">The keyword cell to be added</param>
        public void AddFooterKeyword(int pageIndex, TableCell keywordCell)
        {
            if (pageIndex < 0 || pageIndex >= InternalFooters.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex", "Invalid pageIndex for AddFooterKeyword");
            }
            // Headers and Footers return the same row instances as the internal lists, so adding a
            // cell through them changes the stored footer.
            Footers[pageIndex].AddCell(keywordCell);
        }

        /// <summary>
        /// Removes the given keyword cell from the footer of the given page of this table
        /// </summary>
        /// <param name="pageIndex">The page index of the footer this keyword should be removed</param>
        /// <param name="keywordCell">The keyword cell to be removed</param>
        public bool RemoveFooterKeyword(int pageIndex, TableCell keywordCell)
        {
            if (pageIndex < 0 || pageIndex >= InternalFooters.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex", "Invalid pageIndex for RemoveFooterKeyword");
            }
            return Footers[pageIndex].RemoveCell(keywordCell);
        }

        /// <summary>
        /// Removes the keyword at the specified index from the footer of the given page
        /// </summary>
        /// <param name="pageIndex">The page index of the footer this keyword should be removed</param>
        /// <param name="cellIndex">The index of the keyword cell to be removed</param>
        public void RemoveFooterKeywordAt(int pageIndex, int cellIndex)
        {
            if (pageIndex < 0 || pageIndex >= InternalFooters.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex", "Invalid pageIndex for RemoveFooterKeywordAt");
            }
            if (cellIndex < 0 || cellIndex >= InternalFooters[pageIndex].Cells.Count)
            {
                throw new ArgumentOutOfRangeException("cellIndex", "Invalid cellIndex for RemoveFooterKeywordAt");
            }
            Footers[pageIndex].RemoveCellAt(cellIndex);
        }

        /// <summary>
        /// Adds a keyword cell to the header of the given page of this table
        /// </summary>
        /// <param name="pageIndex">The page index of the header this keyword should be added</param>
        /// <param name="keywordCell">The keyword cell to be added</param>
        public void AddHeaderKeyword(int pageIndex, TableCell keywordCell)
        {
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex", "Invalid pageIndex for AddHeaderKeyword");
            }
            if (keywordCell == null)
            {
                throw new ArgumentNullException("keywordCell");
            }
            InternalHeaders[pageIndex].AddCell(keywordCell);
        }

        /// <summary>
        /// Removes the given keyword cell from the header of the given page of this table
        /// </summary>
        /// <param name="pageIndex">The page index of the header this keyword should be removed</param>
        /// <param name="keywordCell">The keyword cell to be removed</param>
        public bool RemoveHeaderKeyword(int pageIndex, TableCell keywordCell)
        {
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex", "Invalid pageIndex for RemoveHeaderKeyword");
            }
            if (keywordCell == null)
            {
                throw new ArgumentNullException("keywordCell");
            }
            return InternalHeaders[pageIndex].RemoveCell(keywordCell);
        }

        /// <summary>
        /// Removes the keyword at the specified index from the header of the given page
        /// </summary>
        /// <param name="pageIndex">The page index of the header this keyword should be removed</param>
        /// <param name="cellIndex">The index of the keyword cell to be removed</param>
        public void RemoveHeaderKeywordAt(int pageIndex, int cellIndex)
        {
            if (pageIndex < 0 || pageIndex >= InternalHeaders.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex", "Invalid pageIndex for RemoveHeaderKeywordAt");
            }
            if (cellIndex < 0 || cellIndex >= InternalHeaders[pageIndex].Cells.Count)
            {
                throw new ArgumentOutOfRangeException("cellIndex", "Invalid cellIndex for RemoveHeaderKeywordAt");
            }
            InternalHeaders[pageIndex].RemoveCellAt(cellIndex);
        }

        /// <summary>
        /// Appends a new empty row to the table.
        /// </summary>
        /// <returns>the newly appended row</returns>
        public TableRow AddRow()
        {
            var row = InternalCreateRow();
            TrackModifications(row);
            InternalTableRows.Add(row);
            NotifyModification(this, "Rows");
            return row;
        }

        /// <summary>
        /// Inserts a new row at the specified position
        /// in the table and returns the created instance.
        /// </summary>
        /// <param name="newIndex">The position at which to insert the row.</param>
        public TableRow InsertRow(int newIndex)
        {
            // newIndex may equal Rows.Count, which appends the row.
            if (newIndex < 0 || newIndex > Rows.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex", string.Format("The row index if out of the range {0}..{1}", 0, Rows.Count));
            }
            var row = InternalCreateRow();
            TrackModifications(row);
            InternalTableRows.Insert(newIndex, row);
            NotifyModification(this, "Rows");
            return row;
        }

        /// <summary>
        /// Removes the specified row from the table.
        /// </summary>
        /// <param name="row">The row to remove.</param>
        /// <returns>true if the row could be removed, false otherwise.</returns>
        public bool RemoveRow(TableRow row)
        {
            var removeIndex = InternalTableRows.IndexOf(row);
            if (removeIndex == -1)
            {
                return false;
            }
            RemoveRowAt(removeIndex);
            return true;
        }

        /// <summary>
        /// Removes the row at the specified index from the table.
        /// </summary>
        /// <param name="removeIndex">The index of the row to be removed. Must be in the range 0..Rows.Count - 1.
        /// </param>
        public void RemoveRowAt(int removeIndex)
        {
            if (removeIndex < 0 || removeIndex >= InternalTableRows.Count)
            {
                throw new ArgumentOutOfRangeException("removeIndex");
            }

            // The row is fetched before removal so its tracking can be stopped afterwards.
            var row = InternalTableRows[removeIndex];
            InternalTableRows.RemoveAt(removeIndex);
            StopTrackingModifications(row);
            NotifyModification(this, "Rows");
        }

        /// <summary>
        /// Removes all rows currently in this table.
        /// </summary>
        public void ClearRows()
        {
            // All rows are detached before clearing, so removed rows stop reporting changes.
            DetachRowListeners(InternalTableRows);
            InternalTableRows.Clear();
            NotifyModification(this, "Rows");
        }

        /// <summary>
        /// Appends a column to the end of the columns list. 
        /// </summary>
        /// <param name="columnID">The ID of the column to append. Must not already exist within the column set (either 'Columns' or 'UnknownColumns').
        /// </param>
        /// <param name="name">The initial name of the column.</param>
        public TableColumn AddColumn(int columnID, string name)
        {
            return InsertColumn(Columns.Count, columnID, name);
        }

        /// <summary>
        /// Inserts a new column with the specified name and columnId at the given columnIndex.
        /// Adds cells at this column position of each table row.
        /// </summary>
        /// <param name="columnIndex">The index of the column to insert.
        /// columnIndex must be in the range 0..Columns.Count.</param>
        /// <param name="columnID">The columnID to insert. Within the set of columns (both mapped and unknown columns)
        /// no other column with this ID must exist.</param>
        /// <param name="name">The initial name of the inserted column.</param>
        /// <returns>the newly inserted table column</returns>
        /// <exception cref="ArgumentException">A column with the specified ID already exists in this table.</exception>
        public TableColumn InsertColumn(int columnIndex, int columnID, string name)
        {
            // ID uniqueness is checked across both mapped and unknown columns. It is checked
            // before the index, so a duplicate ID reports ArgumentException even when the index is
            // also bad.
            if (Columns.FirstOrDefault(c => c.ID == columnID) != null
                || UnknownColumns.FirstOrDefault(c => c.ID == columnID) != null)
            {
                throw new ArgumentException(string.Format("A column with the ID {0} already exists in this table",
                    columnID));
            }
            if (columnIndex < 0 || columnIndex > Columns.Count)
            {
                throw new ArgumentOutOfRangeException("columnIndex");
            }

            var column = new TableColumn(columnID, name);
            TrackModifications(column);
            InternalTableColumns.Insert(columnIndex, column);
            NotifyModification(this, "Columns");

            // Each existing row gets an empty cell at the same position, which keeps the cell
            // count equal to the column count.
            foreach (var row in Rows)
            {
                row.InsertCell(columnIndex, new TableCell());
            }

            return column;
        }

        /// <summary>
        /// Appends an unknown column to this table. Adds cells at this column position of each table row.
        /// </summary>
        public TableColumn AddUnknownColumn()
        {
            // -1 means no ID. The uniqueness check runs only for IDs of 0 or more, so several
            // unknown columns may share -1.
            return AddUnknownColumn(-1);
        }

        /// <summary>
        /// Appends an unknown column with a specified columnID to this table. Adds cells at this column position
        /// of each table row.
        /// </summary>
        /// <param name="columnID">The ID to give to the new column. Must not already exist within the column set
        /// (either 'Columns' or 'UnknownColumns').</param>
        public TableColumn AddUnknownColumn(int columnID)
        {
            // Only non-negative IDs are checked for duplicates.
            if (columnID > -1)
            {
                if (Columns.FirstOrDefault(c => c.ID == columnID) != null
                    || UnknownColumns.FirstOrDefault(c => c.ID == columnID) != null)
                {
                    throw new ArgumentException(string.Format("A column with the ID {0} already exists in this table",
                        columnID));
                }
            }

            var column = new TableColumn(columnID, "");
            TrackModifications(column);
            InternalUnknownTableColumns.Add(column);
            NotifyModification(this, "Columns");

            foreach (var row in Rows)
            {
                row.AddUnknownCell(new TableCell());
            }

            return column;
        }

        /// <summary>
        /// Deletes the column at the specified index, removing both the column and all cells
        /// in that column index.
        /// </summary>
        /// <param name="columnIndex">The index of the column to delete. This value must be in the range
        /// 0..Columns.Count - 1.</param>
        public void DeleteColumn(int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= Columns.Count)
            {
                throw new ArgumentOutOfRangeException("columnIndex");
            }
            // Cells at the same index are removed from every row, so the remaining cells stay
            // aligned with their columns.
            InternalTableColumns.RemoveAt(columnIndex);

            foreach (var row in Rows)
            {
                row.RemoveCellAt(columnIndex);
            }

            NotifyModification(this, "Columns");
        }

        /// <summary>
        /// Deletes the specified unknown column, removing both the column and all cells
        /// in that column index.
        /// </summary>
        /// <param name="columnIndex">The index of the column to delete. This value must be in the range
        /// 0..UnknownColumns.Count - 1.</param>
        public void DeleteUnknownColumn(int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= UnknownColumns.Count)
            {
                throw new ArgumentOutOfRangeException("columnIndex");
            }
            InternalUnknownTableColumns.RemoveAt(columnIndex);

            foreach (var row in Rows)
            {
                row.RemoveUnknownCellAt(columnIndex);
            }

            NotifyModification(this, "Columns");
        }

        /// <summary>
        /// Moves a table column from one index to another.
        /// </summary>
        public void MoveColumn(int fromIndex, int toIndex)
        {
            // toIndex is the final position after removal. For example, moving 0 to 2 in [A, B, C]
            // gives [B, C, A].
            if (fromIndex < 0 || fromIndex >= Columns.Count)
            {
                throw new ArgumentOutOfRangeException("fromIndex");
            }
            if (toIndex < 0 || toIndex >= Columns.Count)
            {
                throw new ArgumentOutOfRangeException("toIndex");
            }
            if (fromIndex == toIndex)
            {
                return;
            }
            // Rows move their cells using the same pair of indices, so the cells stay aligned with
            // the reordered columns.
            var column = InternalTableColumns[fromIndex];
            InternalTableColumns.RemoveAt(fromIndex);
            InternalTableColumns.Insert(toIndex, column);

            foreach (var row in Rows)
            {
                row.MoveCell(fromIndex, toIndex);
            }

            NotifyModification(this, "Columns");
        }

        /// <summary>
        /// Moves the table column at the given index into a new unknown column.
        /// </summary>
        /// <param name="srcColumnIndex">The index of the column to move</param>
        public void MoveColumnIntoNewUnknownColumn(int srcColumnIndex)
        {
            if (srcColumnIndex < 0 || srcColumnIndex >= Columns.Count)
            {
                throw new ArgumentOutOfRangeException("srcColumnIndex");
            }

            // A new column is created from the ID and Name only. The old instance stops being
            // tracked once it leaves the mapped list.
            var column = InternalTableColumns[srcColumnIndex];
            var unknownColumn = new TableColumn(column.ID, column.Name);
            InternalUnknownTableColumns.Add(unknownColumn);
            TrackModifications(unknownColumn);
            InternalTableColumns.RemoveAt(srcColumnIndex);
            StopTrackingModifications(column);

            // Each row moves its cell at srcColumnIndex into a new unknown cell, which matches the
            // unknown column appended above.
            foreach (var row in Rows)
            {
                row.MoveCellIntoNewUnknownColumn(srcColumnIndex);
            }

            NotifyModification(this, "Columns");
        }

        public void MoveUnknownIntoMappedColumn(int unknownColumnIndex, int targetColumnIndex)
        {
            if (unknownColumnIndex < 0 || unknownColumnIndex >= UnknownColumns.Count)
            {
                throw new ArgumentOutOfRangeException("unknownColumnIndex");
            }
            // targetColumnIndex may equal Columns.Count, which appends the column.
            if (targetColumnIndex < 0 || targetColumnIndex > Columns.Count)
            {
                throw new ArgumentOutOfRangeException("targetColumnIndex");
            }

            var column = UnknownColumns[unknownColumnIndex];
            // Unknown columns added without an ID carry -1. Only columns with an ID of 0 or more
            // may become mapped.
            if (column.ID < 0)
            {
                throw new ArgumentException("The specified unknown column must have a valid column ID for this operation.");
            }

            InternalUnknownTableColumns.RemoveAt(unknownColumnIndex);
            InternalTableColumns.Insert(targetColumnIndex, column);

            foreach (var row in Rows)
            {
                row.MoveUnknownIntoMappedCell(unknownColumnIndex, targetColumnIndex);
            }

            NotifyModification(this, "Columns");
        }

        /// <summary>
        /// Clears all column information from this table, both mapped and unknown columns.
        /// </summary>
        public void ClearColumns()
        {
            // Both lists are detached before clearing, so removed columns stop reporting changes.
            DetachColumnListeners();
            DetachUnknownColumnListeners();
            InternalTableColumns.Clear();
            InternalUnknownTableColumns.Clear();

            NotifyModification(this, "Columns");
        }

        /// <summary>
        /// Copies this table to the specified target table.
        /// </summary>
        public void CopyTo(TableField targetTable)
        {
            if (targetTable == null)
            {
                throw new ArgumentNullException("targetTable");
            }
            // The target must have no unknown columns, because this table's unknown columns are
            // appended to it below.
            if (targetTable.UnknownColumns.Count > 0)
            {
                throw new ArgumentException("targetTable must not have any UnknownColumns.");
            }

            // An empty target receives this table's columns. Otherwise the target must already
            // have the same IDs in the same order, and names are not compared.
            if (targetTable.Columns.Count == 0)
            {
                for (var i = 0; i < Columns.Count; i++)
                {
                    targetTable.AddColumn(Columns[i].ID, Columns[i].Name);
                }
            }
            else
            {
                if (Columns.Count != targetTable.Columns.Count)
                {
                    throw new ArgumentException("targetTable has different column count");
                }
                for (var i = 0; i < Columns.Count; i++)
                {
                    if (Columns[i].ID != targetTable.Columns[i].ID)
                    {
                        throw new ArgumentException("targetTable has different column sequence");
                    }
                }
            }

            // The page count is set first, so the target has one header and one footer per page
            // before they are copied. Any headers and footers the target already had are dropped.
            targetTable.SetPageCount(PageCount);
            targetTable.StartPageIndex = StartPageIndex;
            targetTable.EndPageIndex = EndPageIndex;

            // Unknown columns are added before any rows, so AddRow creates rows that already
            // include unknown cells.
            for (var i = 0; i < UnknownColumns.Count; i++)
            {
                targetTable.AddUnknownColumn(UnknownColumns[i].ID);
            }

            // Rows are created after all columns exist, so each new row has a matching cell layout
            // for CopyTo.
            foreach (var row in Rows)
            {
                var newRow = targetTable.AddRow();
                row.CopyTo(newRow);
            }

            for (var pageIndex = 0; pageIndex < PageCount; pageIndex++)
            {
                Headers[pageIndex].CopyTo(targetTable.Headers[pageIndex]);
                Footers[pageIndex].CopyTo(targetTable.Footers[pageIndex]);
            }

            // The ID is copied last, after the content of the target has been replaced.
            targetTable.ID = ID;
        }

        /// <summary>
        /// Sorts the list instance the wrapper was built on, in place, using TableRow.CompareTo.
        /// That instance is built first if Rows has not been read yet.
        /// </summary>
        public void SortRows()
        {
            if (_readOnlyRowsBuiltOn == null) {
                this.RebuildReadOnlyRows(InternalTableRows);
            }
            _readOnlyRowsBuiltOn.Sort((left, right) => left.CompareTo(right));
        }

        /// <summary>
        /// Cached read-only wrappers. Each one is paired with the list instance it was built on.
        /// </summary>
        private ReadOnlyCollection<TableRow> _readOnlyRows;
        private ReadOnlyCollection<TableRow> _readOnlyHeaders;
        private ReadOnlyCollection<TableRow> _readOnlyFooters;
        private ReadOnlyCollection<TableColumn> _readOnlyColumns;
        private ReadOnlyCollection<TableColumn> _readOnlyUnknownColumns;
        private List<TableRow> _readOnlyRowsBuiltOn;
        private List<TableRow> _readOnlyHeadersBuiltOn;
        private List<TableRow> _readOnlyFootersBuiltOn;
        private List<TableColumn> _readOnlyColumnsBuiltOn;
        private List<TableColumn> _readOnlyUnknownColumnsBuiltOn;
    }
}
