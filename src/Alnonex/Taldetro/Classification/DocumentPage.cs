namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Represents either a <see cref="Document"/> or a <see cref="Page"/> of a given document. Hides the differences between both.
    /// </summary>
    public class DocumentPage
    {
        /// <summary>
        /// Returns a new instance of <see cref="DocumentPage"/> that points to the specified document.
        /// </summary>
        /// <param name="document">Document to which the instance will point.</param>
        /// <returns>New instance of <see cref="DocumentPage"/>.</returns>
        public static DocumentPage CreateForDocument(Document document)
        {
            // Document-level instances leave _page null and _pageIndex at 0, so check
            // DocumentPageType before reading Page or PageIndex; 0 is also a valid page index.
            return new DocumentPage { _document = document, _page = null, _documentPageType = DocumentPageType.Document };
        }

        /// <summary>
        /// Returns a new instance of <see cref="DocumentPage"/> that points to the specified document and page.
        /// </summary>
        /// <param name="document">Document to which the instance will point.</param>
        /// <param name="page">Page to which the instance will point.</param>
        /// <param name="pageIndex">Index of the page in the page list of the document.</param>
        /// <returns>New instance of <see cref="DocumentPage"/>.</returns>
        public static DocumentPage CreateForDocumentAndPage(Document document, Page page, int pageIndex)
        {
            // pageIndex is stored as given and is not checked against the document's page list.
            return new DocumentPage { _document = document, _page = page, _documentPageType = DocumentPageType.Page, _pageIndex = pageIndex };
        }

        /// <summary>
        /// Gets the type of document page.
        /// </summary>
        public DocumentPageType DocumentPageType
        {
            get
            {
                return _documentPageType;
            }
        }

        /// <summary>
        /// Gets the classified types.
        /// </summary>
        public ClassificationResult ClassificationResult
        {
            get
            {
                // Page instances read the page's own result; Document and any other enum value
                // fall back to the document. The other switch properties below follow the same
                // rule.
                switch (_documentPageType)
                {
                    case DocumentPageType.Document:
                        return _document.ClassificationResult;
                    case DocumentPageType.Page:
                        return _page.DocumentClassificationResult;
                    default:
                        return _document.ClassificationResult;
                }
            }
        }

        /// <summary>
        /// Gets the classified documenttype id.
        /// </summary>
        public int ClassifiedDocumentTypeId
        {
            get
            {
                switch (_documentPageType)
                {
                    case DocumentPageType.Document:
                        return _document.ClassifiedDocumentTypeId;
                    case DocumentPageType.Page:
                        return _page.ClassifiedDocumentTypeId;
                    default:
                        return _document.ClassifiedDocumentTypeId;
                }
            }
        }

        /// <summary>
        /// Gets the classified documenttype.
        /// </summary>
        public string ClassifiedDocumentType
        {
            get
            {
                switch (_documentPageType)
                {
                    case DocumentPageType.Document:
                        return _document.ClassifiedDocumentType;
                    case DocumentPageType.Page:
                        return _page.ClassifiedDocumentType;
                    default:
                        return _document.ClassifiedDocumentType;
                }
            }
        }

        /// <summary>
        /// Gets the assigned documenttype id.
        /// </summary>
        public int AssignedDocumentTypeId
        {
            get
            {
                switch (_documentPageType)
                {
                    case DocumentPageType.Document:
                        return _document.AssignedDocumentTypeId;
                    case DocumentPageType.Page:
                        return _page.AssignedDocumentTypeId;
                    default:
                        return _document.AssignedDocumentTypeId;
                }
            }
        }

        /// <summary>
        /// Gets the filename of the document. Filenames may be generated automatically for CSV files.
        /// </summary>
        public string Filename
        {
            get
            {
                // Always taken from the document, even for a page instance. For CSV stream
                // identifiers the name is built from the line index and the CSV file name instead
                // of _document.Filename.
                if (_document.DocumentIdentifier is CSVStreamDocumentIdentifier)
                {
                    CSVStreamDocumentIdentifier documentIdentifier = _document.DocumentIdentifier as CSVStreamDocumentIdentifier;
                    return CSVStreamDocumentIdentifier.CreateDocumentFileName(documentIdentifier.LineIndex, documentIdentifier.CSVFileName);
                }
                else
                {
                    return _document.Filename;
                }
            }
        }

        /// <summary>
        /// Private so that instances come only from the two factories, which keep _documentPageType
        /// consistent with whether _page is set.
        /// </summary>
        private DocumentPage()
        {
        }

        /// <summary>
        /// Gets the document.
        /// </summary>
        public Document Document
        {
            get { return _document; }
        }

        /// <summary>
        /// Gets the page.
        /// </summary>
        public Page Page
        {
            get { return _page; }
        }

        /// <summary>
        /// Gets the page index.
        /// </summary>
        public int PageIndex
        {
            get { return _pageIndex; }
        }

        /// <summary>
        /// Set only by the factories and never changed afterwards.
        /// </summary>
        private Document _document;
        private Page _page;
        private int _pageIndex;
        private DocumentPageType _documentPageType;
    }
}
