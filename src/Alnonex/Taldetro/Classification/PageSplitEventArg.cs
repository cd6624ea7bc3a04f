using System;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Callback function for supplying the current document type and page type to the caller and retrieving the
    /// corresponding pageTypeID.
    /// </summary>
    /// <param name="documentTypeName">Document type name to look up the registered page-type ID for.</param>
    /// <param name="pageType">Type of page to look up the page-type ID for.</param>
    /// <returns>The pageTypeID for the given combination of documentTypeID and page type.</returns>
    public delegate Int32 DocumentTypeNameToPageTypeIDHandler(string documentTypeName, PageType pageType);

    /// <summary>
    /// Callback function for supplying the current pageTypeID to the caller and retrieving the corresponding documentTypeName.
    /// </summary>
    /// <param name="pageTypeID">The pageTypeID to look up the documentTypeName for.</param>
    /// <returns>The documentTypeName for the specified pageTypeID.</returns>
    public delegate string PageTypeIDToNameHandler(Int32 pageTypeID);

    /// <summary>
    /// Callback function for supplying the current pageTypeID to the caller and retrieving the corresponding PageType.
    /// </summary>
    /// <param name="pageTypeID">The pageTypeID to look up the PageType for.</param>
    /// <returns>The PageType for the specified pageTypeID.</returns>
    public delegate PageType PageTypeIDToPageTypeHandler(Int32 pageTypeID);

	/// <summary>
	/// Contains custom event arguments for OnAfterPageSplit() function
	/// </summary>
	public class PageSplitEventArg
	{
		/// <summary>
		/// Initializes a new instance of the PageSplitEventArg class.
		/// </summary>
		/// <param name="splitBeforePage">Indicates if the supplied page is the first page of a new document, i.e. the document split occurs after/before the supplied page</param>
		/// <param name="splitConfidence">The confidence of the split, if available.</param>
		/// <param name="currentClassificationResult">Typename of calculated result document</param>
		/// <param name="currentPageType">Type of currently determined page - could be a start page, middle page, end page or single page.</param>
		/// <param name="classificationResult">Classification result structure</param>
		public PageSplitEventArg(Boolean splitBeforePage, Double splitConfidence, String currentClassificationResult,
		                         PageType currentPageType, ClassificationResult classificationResult)
		{
			// Only SplitBeforePage and SplitConfidence can be changed by a handler; the
			// classification fields stay as the caller passed them.
			this.SplitBeforePage = splitBeforePage;
			this.SplitConfidence = splitConfidence;
			this.CurrentClassificationResult = currentClassificationResult;
			this.CurrentPageType = currentPageType;
            this.ClassificationResult = classificationResult;
		}

        /// <summary>
        /// Indicates if the supplied page is the first page of a new document, i.e. the document split 
        /// occurs after/before the supplied page.
        /// </summary>
        public Boolean SplitBeforePage { get; set; }

		/// <summary>
		/// The confidence of the split, if available.
		/// </summary>
		public Double SplitConfidence { get; set; }

        /// <summary>
		/// The name of the classified document type for the current document page.
		/// </summary>
		public String CurrentClassificationResult { get; private set; }

		/// <summary>
		///  Type of currently determined page - could be a start page, middle page, end page or single page.
		/// </summary>
		public PageType CurrentPageType { get; private set; }

        /// <summary>
        /// Gets the classification result for a page
        /// </summary>
        public ClassificationResult ClassificationResult { get; private set; }

		/// <summary>
		/// These delegates return lookup values, so they cannot use the (sender, EventArgs) event
		/// signature.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
		public event DocumentTypeNameToPageTypeIDHandler GetPageTypeIDFromNameEvent;

		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
		public event PageTypeIDToNameHandler GetDocumentTypeNameFromPageTypeIDEvent;

		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
		public event PageTypeIDToPageTypeHandler GetPageTypeFromPageTypeIDEvent;

		/// <summary>
		/// Gets the page type id for a document type name and a page type
		/// </summary>
		/// <param name="documentTypeName">Name of document for which to get the unique page type id</param>
		/// <param name="pageType">Page type for which to get the unique document type id</param>
		/// <returns>Unique page type id for the given document type name and page type.</returns>
		public int GetPageTypeIDFromName(string documentTypeName, PageType pageType)
		{
			// Needs a subscribed handler; with none the null event invocation throws
			// NullReferenceException, and with several only the last handler's return value is
			// used.
			return GetPageTypeIDFromNameEvent(documentTypeName, pageType);
		}

		/// <summary>
		/// Gets the document type name for a document type id
		/// </summary>
		/// <param name="pageTypeID">Unique page type id for the document for which to get the document type name</param>
		/// <returns>Document type name for the given page type id.</returns>
		public string GetDocumentTypeNameFromPageTypeID(int pageTypeID)
		{
			// Same precondition: a handler must be subscribed, and with several the last result
			// wins.
			return GetDocumentTypeNameFromPageTypeIDEvent(pageTypeID);
		}

		/// <summary>
		/// Gets the page type for a specified page type id
		/// </summary>
		/// <param name="pageTypeID">Unique page type id for the document for which to get the page type</param>
		/// <returns>Page type for the given page type id.</returns>
		public PageType GetPageTypeFromPageTypeID(int pageTypeID)
		{
			// Same precondition: a handler must be subscribed, and with several the last result
			// wins.
			return GetPageTypeFromPageTypeIDEvent(pageTypeID);
		}
	}
}
