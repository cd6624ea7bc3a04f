using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a group of rectangles in a page that most likely appear on the same row.
    /// </summary>
    [ModelObject(Version = 3)]
    public class TableRow : ModelObject, INotifyPropertyChanged
    {
        /// <summary>
        /// This collection retains the same behavior across InternalTableCells collection updates.
        /// </summary>
        private ReadOnlyCollection<TableCell> _readOnlyCells;
        private ReadOnlyCollection<TableCell> _readOnlyUnknownCells;
        /// <summary>
        /// These hold the list each wrapper was built on. Cells and UnknownCells rebuild their
        /// wrapper only when the backing list is a different instance, such as after the setter
        /// replaces it. Edits made in place show through the existing wrapper.
        /// </summary>
        private List<TableCell> _readOnlyCellsBuiltOn;
        private List<TableCell> _readOnlyUnknownCellsBuiltOn;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Creates a new instance of the TableRow class
        /// </summary>
        public TableRow()
        {
            // Rows start invalid, unlike cells. The list setters attach tracking to these
            // still-empty lists.
            IsValid = false;
            InternalTableCells = new List<TableCell>();
            InternalUnknownTableCells = new List<TableCell>();
            AdditionalLocations = new List<TableItemLocation>();
        }

        /// <summary>
        /// Creates a new instance of the TableRow class
        /// </summary>
        /// <param name="cells">Known cells in the row</param>
        /// <param name="unknownCells">Unknown cells that fall in between the known cells of this row</param>
        public TableRow(IEnumerable<TableCell> cells, IEnumerable<TableCell> unknownCells)
            : this()
        {
            if (cells == null)
            {
                throw new ArgumentNullException("cells", "Cells must be provided in order to create a row");
            }

            // Each cell takes the row's current PageIndex. A later PageIndex set pushes the new
            // value to the known cells.
            foreach (var cell in cells)
            {
                cell.PageIndex = PageIndex;
                InternalTableCells.Add(cell);
            }

            // The cells were added after the setter attached tracking to the empty list, so
            // tracking must be attached again here.
            RebuildReadOnlyCells(InternalTableCells);
            AttachCellsListeners();

            // A null unknownCells is allowed and leaves UnknownCells empty.
            if (unknownCells != null)
            {
                foreach (var cell in unknownCells)
                {
                    cell.PageIndex = PageIndex;
                    InternalUnknownTableCells.Add(cell);
                }

                RebuildReadOnlyUnknownCells(InternalUnknownTableCells);
                AttachUnknownCellsListeners();
            }
        }

        public int CompareTo(TableRow rowToCompare)
        {
            if (rowToCompare == null)
            {
                throw new ArgumentNullException("rowToCompare");
            }

            // Rows are ordered by PageIndex, then by Top, ascending. Rows on the same page with
            // equal Top compare as 0 whatever their Left.
            if (rowToCompare.PageIndex < this.PageIndex)
            {
                return 1;
            }
            else if (rowToCompare.PageIndex > this.PageIndex)
            {
                return -1;
            }
            else
            {
                if (rowToCompare.Top < this.Top)
                {
                    return 1;
                }
                else if (rowToCompare.Top > this.Top)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Provides access to the cells that were defined in the advanced extraction training process as valid columns.
        /// </summary>
        public ReadOnlyCollection<TableCell> Cells
        {
            get
            {
                // This is null only when InternalTableCells holds null. An empty row returns an
                // empty collection.
                if (InternalTableCells == null)
                {
                    return null;
                }

                if (!object.ReferenceEquals(_readOnlyCellsBuiltOn, InternalTableCells))
                {
                    RebuildReadOnlyCells(InternalTableCells);
                }

                return _readOnlyCells;
            }
        }

        private void RebuildReadOnlyCells(List<TableCell> value)
        {
            if (value == null)
            {
                _readOnlyCells = null;
                return;
            }

            _readOnlyCells = value.AsReadOnly();
            _readOnlyCellsBuiltOn = value;
        }

        private List<TableCell> InternalTableCells
        {
            get
            {
                return GetValue<List<TableCell>>("InternalTableCells");
            }
            set
            {
                // Detach from the old list before replacing it and attach to the new one after, so
                // exactly the cells in the current list are tracked.
                DetachCellsListeners();
                SetValue("InternalTableCells", value);
                AttachCellsListeners();
            }
        }

        private void AttachCellsListeners()
        {
            if (InternalTableCells != null)
            {
                TrackModifications(InternalTableCells.Cast<IModificationSubject>());
            }
        }

        private void DetachCellsListeners()
        {
            if (InternalTableCells != null)
            {
                StopTrackingModifications(InternalTableCells.Cast<IModificationSubject>());
            }
        }

        /// <summary>
        /// Provides access to read-only versions of cells that were not defined in the advanced extraction training process as valid columns.
        /// </summary>
        public ReadOnlyCollection<TableCell> UnknownCells
        {
            get
            {
                if (InternalUnknownTableCells == null)
                {
                    return null;
                }

                if (!object.ReferenceEquals(_readOnlyUnknownCellsBuiltOn, InternalUnknownTableCells))
                {
                    RebuildReadOnlyUnknownCells(InternalUnknownTableCells);
                }

                return _readOnlyUnknownCells;
            }
        }

        private void RebuildReadOnlyUnknownCells(List<TableCell> value)
        {
            if (value == null)
            {
                _readOnlyUnknownCells = null;
                return;
            }

            _readOnlyUnknownCells = value.AsReadOnly();
            _readOnlyUnknownCellsBuiltOn = value;
        }

        private List<TableCell> InternalUnknownTableCells
        {
            get
            {
                return GetValue<List<TableCell>>("InternalUnknownTableCells");
            }
            set
            {
                DetachUnknownCellsListeners();
                SetValue("InternalUnknownTableCells", value);
                AttachUnknownCellsListeners();
            }
        }

        private void AttachUnknownCellsListeners()
        {
            if (InternalUnknownTableCells != null)
            {
                TrackModifications(InternalUnknownTableCells.Cast<IModificationSubject>());
            }
        }

        private void DetachUnknownCellsListeners()
        {
            if (InternalUnknownTableCells != null)
            {
                StopTrackingModifications(InternalUnknownTableCells.Cast<IModificationSubject>());
            }
        }

        /// <summary>
        /// Indicates whether this table row was trained manually or only detected heuristically during template creation.
        /// </summary>
        public bool IsManuallyTrained
        {
            get
            {
                return GetValue<bool>("IsManuallyTrained");
            }
            set
            {
                SetValue("IsManuallyTrained", value);
            }
        }

        /// <summary>
        /// Cant add a property changed handler across the collection with our current infrastructure so this is a work around
        /// </summary>
        [ValidationProperty]
        public int PageIndex
        {
            get
            {
                return GetValue<int>("PageIndex");
            }
            set
            {
                // Known cells get the new value only when SetValue reports a change.
                if (SetValue("PageIndex", value))
                {
                    foreach (var cell in InternalTableCells)
                    {
                        cell.PageIndex = PageIndex;
                    }
                }
            }
        }

        /// <summary>
        /// The top of the bounding rectangle of the row on its starting page, according to the lower right corner of the page.
        /// </summary>
        [ValidationProperty]
        public int Top
        {
            get
            {
                return GetValue<int>("Top");
            }
            set
            {
                SetValue("Top", value);
            }
        }

        /// <summary>
        /// The left of the bounding rectangle of the row on its starting page, according to the lower right corner of the page.
        /// </summary>
        [ValidationProperty]
        public int Left
        {
            get
            {
                return GetValue<int>("Left");
            }
            set
            {
                SetValue("Left", value);
            }
        }

        /// <summary>
        /// The width of the bounding rectangle of the cell's text on its starting page.
        /// </summary>
        [ValidationProperty(GreaterThan = 0)]
        public int Width
        {
            get
            {
                return GetValue<int>("Width");
            }
            set
            {
                SetValue("Width", value);
            }
        }

        /// <summary>
        /// The height of the bounding rectangle of the cell's text on its starting page.
        /// </summary>
        [ValidationProperty(GreaterThan = 0)]
        public int Height
        {
            get
            {
                return GetValue<int>("Height");
            }
            set
            {
                SetValue("Height", value);
            }
        }

        /// <summary>
        /// indicates if this row is valid for creating output from.  Contains error checking information necessary for valid output.
        /// </summary>
        [ValidationProperty]
        public bool IsValid
        {
            get
            {
                return GetValue<bool>("IsValid");
            }
            set
            {
                // IsValid is the only TableRow property that raises PropertyChanged, and only when
                // SetValue reports a change.
                if (SetValue("IsValid", value))
                {
                    var changed = PropertyChanged;
                    if (changed != null)
                    {
                        changed(this, new PropertyChangedEventArgs("IsValid"));
                    }
                }
            }
        }

        /// <summary>
        /// Provides access to a collection of word location objects for any words outside of the rectangle defined by the above values.
        /// </summary>
        [ValidationProperty(IsSubCollection = true)]
        public IList<TableItemLocation> AdditionalLocations
        {
            get
            {
                return GetValue<List<TableItemLocation>>("AdditionalLocations");
            }
            private set
            {
                SetValue("AdditionalLocations", value);
            }
        }

        /// <summary>
        /// Adds the specified cell to this table row
        /// </summary>
        /// <param name="cell">The cell to add</param>
        public void AddCell(TableCell cell)
        {
            // This appends, because Cells.Count is the one index past the end that InsertCell
            // accepts.
            InsertCell(Cells.Count, cell);
        }

        /// <summary>
        /// Inserts the given TableCell at the proper index in the cells collection
        /// </summary>
        /// <param name="columnIndex">The index to insert the item at</param>
        /// <param name="tableCell">The table cell to insert</param>
        public void InsertCell(int columnIndex, TableCell tableCell)
        {
            if (tableCell == null)
            {
                throw new ArgumentNullException("tableCell");
            }

            // columnIndex may equal Cells.Count, which appends. Example: with 3 cells, 0 to 3 are
            // accepted and 4 throws.
            if (columnIndex < 0 || (columnIndex > Cells.Count))
            {
                throw new ArgumentOutOfRangeException("columnIndex");
            }
            
            InternalTableCells.Insert(columnIndex, tableCell);

            TrackModifications(tableCell);
        }

        /// <summary>
        /// Adds a cell that was not in the templates associated nodeset to this row.
        /// </summary>
        /// <param name="cell">The unknown cell to add</param>
        public void AddUnknownCell(TableCell cell)
        {
            if (cell == null)
            {
                throw new ArgumentNullException("cell", "Cell must not be null");
            }

            TrackModifications(cell);
            InternalUnknownTableCells.Add(cell);
        }

        internal bool RemoveCell(TableCell cell)
        {
            if (cell == null)
            {
                throw new ArgumentNullException("cell", "Cell must not be null");
            }

            bool removed = false;
            // Tracking stops only for a cell that was in the list. A cell not found returns false
            // and leaves tracking unchanged. Remove takes the first matching occurrence.
            if (InternalTableCells.Remove(cell))
            {
                StopTrackingModifications(cell);
                removed = true;
            }

            return removed;
        }
                
        internal void RemoveCellAt(int index)
        {
            if (index < 0 || index >= InternalTableCells.Count)
            {
                throw new ArgumentOutOfRangeException("index", "Cell index out of range");
            }

            var cellToRemove = InternalTableCells[index];
            InternalTableCells.RemoveAt(index);
            StopTrackingModifications(cellToRemove);
        }

        internal bool RemoveUnknownCell(TableCell cell)
        {
            if (cell == null)
            {
                throw new ArgumentNullException("cell", "Cell must not be null");
            }

            bool removed = false;
            if (InternalUnknownTableCells.Remove(cell))
            {
                StopTrackingModifications(cell);
                removed = true;
            }

            return removed;
        }

        internal void RemoveUnknownCellAt(int index)
        {
            if (index < 0 || index >= InternalUnknownTableCells.Count)
            {
                throw new ArgumentOutOfRangeException("index", "Cell index out of range");
            }

            var cellToRemove = InternalUnknownTableCells[index];
            InternalUnknownTableCells.RemoveAt(index);
            StopTrackingModifications(cellToRemove);
        }

        protected override void AfterDeserialization()
        {
            // Tracking is set up by the constructors and list setters. Attaching here gives
            // deserialized cells the same tracking.
            AttachCellsListeners();
            AttachUnknownCellsListeners();
        }

        /// <summary>
        ///  Updates the bounding box of the rectangle based on the union of the known cells' rectangles
        /// </summary>
        public void UpdateBoundingRectangle()
        {
            // Start from sentinels so the first sized cell sets the box, and skip cells with zero
            // width or height. Example: cells (10,5,20,10) and (40,8,15,10) give Left 10, Top 5,
            // Width 45, Height 13.
            int rowLeft = Int32.MaxValue;
            int rowRight = Int32.MinValue;
            int rowTop = Int32.MaxValue;
            int rowBottom = Int32.MinValue;
            foreach (var cell in Cells)
            {
                if (cell.Width != 0 && cell.Height != 0)
                {
                    rowLeft = Math.Min(rowLeft, cell.Left);
                    rowRight = Math.Max(rowRight, cell.Left + cell.Width);
                        
                    rowTop = Math.Min(rowTop, cell.Top);
                    rowBottom = Math.Max(rowBottom, cell.Top + cell.Height);
                }
            }

            foreach (var cell in UnknownCells)
            {
                if (cell.Width != 0 && cell.Height != 0)
                {
                    rowLeft = Math.Min(rowLeft, cell.Left);
                    rowRight = Math.Max(rowRight, cell.Left + cell.Width);

                    rowTop = Math.Min(rowTop, cell.Top);
                    rowBottom = Math.Max(rowBottom, cell.Top + cell.Height);
                }
            }

            // No cell had a size, so the previous box is kept instead of writing sentinel values.
            if (rowLeft != Int32.MaxValue)
            {
                Left = rowLeft;
                Top = rowTop;
                Width = rowRight - rowLeft;
                Height = rowBottom - rowTop;
            }
        }

        public void CopyTo(TableRow targetRow)
        {
            if (targetRow == null)
            {
                throw new ArgumentNullException("targetRow");
            }

            // Instantiate cell objects in the new row to copy onto.
            if (targetRow.Cells.Count == 0)
            {
                // Cells are created only for an empty target. A target that already has cells must
                // have at least as many as this row, or the copy loop below throws
                // ArgumentOutOfRangeException.
                for (int i = 0; i < Cells.Count; i++)
                {
                    targetRow.AddCell(new TableCell());
                }
            }

            // The same rule applies to unknown cells.
            if ((UnknownCells.Count > 0) && (targetRow.UnknownCells.Count == 0))
            {
                for (int i = 0; i < UnknownCells.Count; i++)
                {
                    targetRow.AddUnknownCell(new TableCell());
                }
            }

            // Copy over all the tablecells
            for (int i = 0; i < Cells.Count; i++)
            {
                var cell = Cells[i];
                var targetCell = targetRow.Cells[i];
                cell.CopyTo(targetCell);
            }

            for (int i = 0; i < UnknownCells.Count; i++)
            {
                var cell = UnknownCells[i];
                var targetCell = targetRow.UnknownCells[i];
                cell.CopyTo(targetCell);
            }

            // Copy over the bounding box.
            targetRow.Left = Left;
            targetRow.Top = Top;
            targetRow.Width = Width;
            targetRow.Height = Height;
            // This is set after the cells are copied. Setting PageIndex on the target also pushes
            // it to the target's known cells when it changes.
            targetRow.PageIndex = PageIndex;

            // Clear first so the target gets exactly these locations, and note that the same
            // TableItemLocation instances are shared. IsValid and IsManuallyTrained are not
            // copied.
            targetRow.AdditionalLocations.Clear();

            // Copy over the additional table locations list
            foreach (var additionalLocation in AdditionalLocations)
            {
                targetRow.AdditionalLocations.Add(additionalLocation);
            }
        }

        /// <summary>
        /// Moves the cell from the old index to the new index within the InternalTableCells collection
        /// </summary>
        /// <param name="fromIndex">The cell to move</param>
        /// <param name="toIndex">The index to move the cell to</param>
        internal void MoveCell(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= Cells.Count)
            {
                throw new ArgumentOutOfRangeException("fromIndex");
            }

            if (toIndex < 0 || toIndex >= Cells.Count)
            {
                throw new ArgumentOutOfRangeException("toIndex");
            }

            // toIndex refers to the list after removal. Example: [A, B, C] with fromIndex 0 and
            // toIndex 2 gives [B, C, A]. Tracking is unchanged because the cell stays in the same
            // list.
            var cell = InternalTableCells[fromIndex];
            InternalTableCells.RemoveAt(fromIndex);
            InternalTableCells.Insert(toIndex, cell);            
        }

        internal void MoveCellIntoNewUnknownColumn(int srcColumnIndex)
        {
            //Not validating indexes, because this should only be called by our merge unknown columns function
            //The indexes are validated there.
            var srcCell = this.Cells[srcColumnIndex];

            // The cell goes to the end of UnknownCells and stays tracked, because it only moves
            // between this row's two lists.
            InternalTableCells.RemoveAt(srcColumnIndex);
            InternalUnknownTableCells.Add(srcCell);
        }

        internal void MoveUnknownIntoMappedCell(int unknownColumnIndex, int targetColumnIndex)
        {
            //Not validating indexes, because this should only be called by our merge unknown columns function
            //The indexes are validated there.
            var srcCell = this.UnknownCells[unknownColumnIndex];

            // targetColumnIndex must be between 0 and Cells.Count, or List.Insert throws
            // ArgumentOutOfRangeException.
            InternalUnknownTableCells.RemoveAt(unknownColumnIndex);
            InternalTableCells.Insert(targetColumnIndex, srcCell);
        }

        /// <summary>
        /// Determines if the row overlaps with another TableRow that it is being compared to. At least
        /// 50% of a cell must be within the top and bottom region of the other row
        /// </summary>
        /// <param name="row2">The TableRow that is being compared to the other.</param>
        /// <returns>True if this row overlaps the given row, false otherwise.</returns>
        public bool Overlaps(TableRow row2)
        {
            //Two rows overlap if, for each column/cell, a large amount of it overlaps with the same column on the other row. 
            //The current implementation is that, for a row1 and 2 for each column, if there is some overlap of columns, and at least 50% of the smaller cell
            //is contained inside the bigger cell, then the two cells overlap.  If any two columns overlap, the rows overlap.

            if (row2 == null)
            {
                throw new ArgumentNullException("row2");
            }

            // Rows on different pages never overlap. The vertical test next uses strict
            // comparisons, so spans that only touch still go on to the cell checks.
            if (row2.PageIndex != this.PageIndex)
            {
                return false;
            }

            //Tests outer bounding box
            if (row2.Top + row2.Height < this.Top || this.Top + this.Height < row2.Top)
            {
                return false;
            }

            // cell1 must have a height and lie partly inside row2's vertical span, and cell2 is
            // only compared when it has a width. Any single pair passing the area test makes the
            // rows overlap.
            foreach (var cell1 in Cells)
            {
                //Tests individual cell bounding box
                if (cell1.Height > 0 && cell1.Top + cell1.Height > row2.Top && cell1.Top < row2.Top + row2.Height)
                {
                    foreach (var cell2 in row2.Cells)
                    {
                        if (cell2.Width > 0)
                        {
                            Rect r1 = cell1.AsRect();
                            Rect r2 = cell2.AsRect();
                            // The smaller area is taken before Intersect, which overwrites r1.
                            // Example: a 10x10 cell and a 20x20 cell meeting in a 6x10 area
                            // overlap, since 60 > 50.
                            var smallestArea = Math.Min(r1.Width * r1.Height, r2.Width * r2.Height);
                            // Intersect turns r1 into Rect.Empty when the cells don't meet. The
                            // negative-infinite sides of Rect.Empty multiply to positive infinity,
                            // so IsEmpty must be tested before the area.
                            r1.Intersect(r2);
                            //checks if cells overlap
                            if (!r1.IsEmpty && r1.Width * r1.Height > .5 * smallestArea)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if the row overlaps with another TableRow that it is being compared to. At least
        /// 50% of every cell must be within the top and bottom region of some cell in the other row.
        /// </summary>
        /// <param name="row2">The TableRow that is being compared to the other.</param>
        /// <returns>True if this row overlaps the given row, false otherwise.</returns>
        public bool OverlapsInAllCells(TableRow row2)
        {
            if (row2 == null)
            {
                throw new ArgumentNullException("row2");
            }

            if (row2.PageIndex != this.PageIndex)
            {
                return false;
            }

            //Tests outer bounding box
            if (row2.Top + row2.Height < this.Top || this.Top + this.Height < row2.Top)
            {
                return false;
            }

            // Only cells with a width are counted, and each counted cell needs some cell in row2
            // that passes the same area test as Overlaps. A row with no sized cells therefore
            // returns true once the page and span tests pass.
            var numColumnsThisRow = 0;
            var numolumnsOverlapping = 0;

            foreach (var cell1 in Cells)
            {
                //Tests individual cell bounding box
                if (cell1.Width > 0)
                {
                    numColumnsThisRow += 1;

                    if (cell1.Top + cell1.Height > row2.Top && cell1.Top < row2.Top + row2.Height)
                    {
                        foreach (var cell2 in row2.Cells)
                        {
                            if (cell2.Width > 0)
                            {
                                Rect r1 = cell1.AsRect();
                                Rect r2 = cell2.AsRect();
                                var smallestArea = Math.Min(r1.Width * r1.Height, r2.Width * r2.Height);
                                r1.Intersect(r2);
                                //checks if cells overlap
                                if (!r1.IsEmpty && r1.Width * r1.Height > .5 * smallestArea)
                                {
                                    numolumnsOverlapping += 1;
                                    // One matching cell is enough for cell1, so break to count it
                                    // once.
                                    break;
                                }
                            }
                        }
                    }

                }
            }

            if (numolumnsOverlapping >= numColumnsThisRow)
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Converts the bounding box of the table row into a System.Windows.Rect object
        /// </summary>
        /// <returns>a System.Windows.Rect representing this table row's bounding box</returns>
        public Rect AsRect()
        {
            // Rect throws ArgumentException for a negative Width or Height.
            var AsRect = new Rect(Left, Top, Width, Height);
            return AsRect;
        }
    }
}
