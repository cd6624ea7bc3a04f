using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Contains custom event arguments for OnAfterPageSplit() function
	/// </summary>
	public class ClassificationStructuringEventArg
	{
		/// <summary>
		/// Initializes a new instance of the ClassificationStructuringEventArg class.
		/// </summary>
		/// <param name="status">Workflow status that can be used to control the classification</param>
		/// <param name="classifierType">Type of installed classifier</param>
		/// <param name="clsResult">Classification result structure</param>
		/// <param name="currentResult">The name of the currently classified document type for the current document page</param>
		/// <param name="currentConfidence">Currently calculated confidence for the proposed document type for the current document page</param>
		/// <param name="currentPageType">The type of the currently proposed document type for the current document page</param>
		public ClassificationStructuringEventArg(WorkflowStatus status, GeneralClassifierType classifierType,
			ClassificationResult clsResult, string currentResult, double currentConfidence, PageType currentPageType)
		{
			// The current result, confidence and page type come from the caller here, unlike
			// ClassificationEventArg, which starts them empty.
			this.Status = status;
			this.ClassifierType = classifierType;
			this.CurrentClassificationResult = currentResult;
			this.CurrentConfidence = currentConfidence;
			this.CurrentPageType = currentPageType;
            this.ClassificationResult = clsResult;
		}

		/// <summary>
		/// Workflow status that can be used to control the classification
		/// </summary>
		public WorkflowStatus Status { get; set; }

		/// <summary>
		/// Type of installed classifier
		/// </summary>
		public GeneralClassifierType ClassifierType { get; private set; }

		/// <summary>
		/// The name of the currently classified document type for the current document page
		/// </summary>
		public string CurrentClassificationResult { get; set; }

		/// <summary>
		/// Currently calculated confidence for the proposed document type for the current document page
		/// </summary>
		public double CurrentConfidence { get; set; }

		/// <summary>
		/// The type of the currently proposed document type for the current document page
		/// </summary>
		public PageType CurrentPageType { get; set; }

        /// <summary>
        /// Classification result structure
        /// </summary>
        public ClassificationResult ClassificationResult { get; private set; }

		/// <summary>
		/// Functionality to override current classification result with certain Document Type name, page type and confidence value 
		/// </summary>
		/// <param name="documentTypeName">Post-classification result type name</param>
		/// <param name="pageType">Post-classification result page type</param>
		/// <param name="confidence">Post-classification confidence</param>
		public void SetClassificationResult(string documentTypeName, PageType pageType, double confidence)
		{
			// Overriding the page result also sets Status to StopClassification, so the caller
			// stops classifying this page after the handler returns.
			CurrentClassificationResult = documentTypeName;
			CurrentConfidence = confidence;
			CurrentPageType = pageType;
			Status = WorkflowStatus.StopClassification;
		}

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
