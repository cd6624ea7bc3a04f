using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Represents a row in the <see cref="ClassificationResultMatrix"/>. Contains either per document type or total counters.
    /// </summary>
    public class ResultMatrixRow
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ResultMatrixRow"/>.
        /// </summary>
        /// <param name="assignedDocTypeID">ID of the assigned document type (row header).</param>
        public ResultMatrixRow(int assignedDocTypeID)
        {
            // The row's own id. AddClassifiedResult compares against it so that results whose
            // assigned type is this row are not counted as imported.
            _assignedDocTypeID = assignedDocTypeID;
            // Keyed by classified document type id; cells are created on first use in
            // AddAssignedResult.
            CellCounters = new Dictionary<int, ResultMatrixCell>();
            CorrectlyClassifiedDocuments = new List<DocumentPage>();
            RejectedDocuments = new List<DocumentPage>();
            ImportedDocuments = new List<DocumentPage>();
            ExportedDocuments = new List<DocumentPage>();
        }

        /// <summary>
        /// Gets the number of documents with assigned document type.
        /// </summary>
        public int AssignedDocumentsCounter { get; internal set; }

        /// <summary>
        /// Gets the number of documents that match assigned and classified document type.
        /// </summary>
        public int CorrectlyClassifiedCounter { get; internal set; }

        /// <summary>
        /// Gets the number of documents which are rejected by the classification process.
        /// </summary>
        public int RejectedCounter { get; internal set; }

        /// <summary>
        /// Gets the number of documents of another assigned document type which are incorrectly classified into this document type.
        /// </summary>
        public int ImportedCounter { get; internal set; }

        /// <summary>
        /// Gets the number of documents which are classified into another document type. counts also a exception where the combination of assigned and classified
        /// document type is not allowed but is not considered incorrect.
        /// </summary>
        public int ExportedCounter { get; internal set; }

        /// <summary>
        /// Gets the cells in the row.
        /// </summary>
        public Dictionary<int, ResultMatrixCell> CellCounters { get; private set; }

        /// <summary>
        /// Gets the list of document pages that are correctly classified.
        /// </summary>
        public IList<DocumentPage> CorrectlyClassifiedDocuments { get; private set; }

        /// <summary>
        /// gets the list of document pages that are rejected.
        /// </summary>
        public IList<DocumentPage> RejectedDocuments { get; private set; }

        /// <summary>
        /// gets the list of document pages which are imported.
        /// </summary>
        public IList<DocumentPage> ImportedDocuments { get; private set; }

        /// <summary>
        /// gets the list of document pages which are exported.
        /// </summary>
        public IList<DocumentPage> ExportedDocuments { get; private set; }

        /// <summary>
        /// adds a classification result to the assigned document type row and add the value of the document type on top of the row (header)
        /// to the corresponding counters.
        /// </summary>
        /// <param name="classifiedDocTypeID">the result of classification of the document.</param>
        /// <param name="resultHandling">defines how the value is added to the assigned document type row and the classified document type column (header).</param>
        /// <param name="storeDocuments">if true, the documents are stored in the list.</param>
        /// <param name="documentPage">is the document or page for which to add the numbers.</param>
        internal void AddAssignedResult(int classifiedDocTypeID, ResultMatrixExceptionType resultHandling, bool storeDocuments, DocumentPage documentPage)
        {
            // Counted on every call, whatever resultHandling is. With only the three handled
            // values it equals correct + rejected + exported; for example, 3 correct, 1 rejected
            // and 2 incorrect give 6. Any other value adds to this total only.
            AssignedDocumentsCounter++;
            switch (resultHandling)
            {
                case ResultMatrixExceptionType.HandleAsIncorrect:
                    ExportedCounter++;
                    if (storeDocuments)
                    {
                        ExportedDocuments.Add(documentPage);
                    }
                    break;
                case ResultMatrixExceptionType.HandleAsRejected:
                    RejectedCounter++;
                    if (storeDocuments)
                    {
                        RejectedDocuments.Add(documentPage);
                    }
                    break;
                case ResultMatrixExceptionType.HandleAsCorrect:
                    CorrectlyClassifiedCounter++;
                    if (storeDocuments)
                    {
                        CorrectlyClassifiedDocuments.Add(documentPage);
                    }
                    break;
            }

            // One cell per classified type id. Unlike the per-result lists, the cell list receives
            // every documentPage, whatever storeDocuments says.
            ResultMatrixCell cell = null;
            if (!CellCounters.TryGetValue(classifiedDocTypeID, out cell))
            {
                cell = new ResultMatrixCell();
                CellCounters[classifiedDocTypeID] = cell;
            }

            // cell is the instance stored in CellCounters, so this raises its count by one; a new
            // cell goes from 0 to 1.
            CellCounters[classifiedDocTypeID].CellDocumentsCounter = cell.CellDocumentsCounter + 1;
            CellCounters[classifiedDocTypeID].CellDocuments.Add(documentPage);
        }

        /// <summary>
        /// handles the classification results for the top row (header). an incorrectly classified result of another assigned document type is counted as imported.
        /// </summary>
        /// <param name="assignedDocTypeID">the result of the classification which should be assigned to the classified classification result of the row</param>
        /// <param name="resultHandling">defines how the value is added to the assigned document type row and the classified document type column (header).</param>
        /// <param name="storeDocuments">if true, the documents are stored in the list.</param>
        /// <param name="docPage">is the document or page for which to add the numbers.</param>
        internal void AddClassifiedResult(int assignedDocTypeID, ResultMatrixExceptionType resultHandling, bool storeDocuments, DocumentPage docPage)
        {
            // Only HandleAsIncorrect affects the column; correct and rejected results add nothing
            // here. A result whose assigned type equals this row's id is skipped. So assigned 3
            // and classified 3 handled as incorrect is exported but not imported in row 3, while
            // assigned 7 and classified 3 counts as imported in row 3.
            switch (resultHandling)
            {
                case ResultMatrixExceptionType.HandleAsIncorrect:
                    if (_assignedDocTypeID != assignedDocTypeID)
                    {
                        ImportedCounter++;
                        if (storeDocuments)
                        {
                            ImportedDocuments.Add(docPage);
                        }
                    }
                    break;
            }
        }

        private int _assignedDocTypeID;
    }
}
