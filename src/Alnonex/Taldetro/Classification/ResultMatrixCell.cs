using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Represents a cell in the result matrix.
    /// </summary>
    public class ResultMatrixCell
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ResultMatrixCell"/>.
        /// </summary>
        public ResultMatrixCell()
        {
            // The counter is kept apart from CellDocuments. ResultMatrixRow raises both together,
            // but the public setter lets the counter differ from CellDocuments.Count.
            CellDocumentsCounter = 0;
            CellDocuments = new List<DocumentPage>();
        }

        /// <summary>
        /// Gets or sets number of document pages in this cell.
        /// </summary>
        public int CellDocumentsCounter { get; set; }

        /// <summary>
        /// Gets the list of document pages in this cell.
        /// </summary>
        public IList<DocumentPage> CellDocuments { get; private set; }
    }
}
