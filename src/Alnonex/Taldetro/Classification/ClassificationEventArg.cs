using System;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Callback function for retrieving the document type id for a document type name.
	/// </summary>
	/// <param name="documentTypeName">Document type name to look up the id for.</param>
	/// <returns>The document type id for the given name.</returns>
	public delegate int DocumentTypeIDFromNameHandler(string documentTypeName);

	/// <summary>
	/// Callback function for retrieving the document type name for a document type id.
	/// </summary>
	/// <param name="documentTypeID">Document type id to look up the name for.</param>
	/// <returns>The document type name for the given id.</returns>
	public delegate string DocumentTypeNameFromIDHandler(int documentTypeID);

	/// <summary>
	/// Contains custom event arguments for OnBeforeClassification() and OnAfterClassification() functions
	/// </summary>
	public class ClassificationEventArg
	{
		/// <summary>
		/// Initializes a new instance of the ClassificationEventArg class.
		/// </summary>
		/// <param name="status">Workflow status that can be used to control the classification</param>
		/// <param name="classifierType">Type of installed classifier</param>
		public ClassificationEventArg(WorkflowStatus status, GeneralClassifierType classifierType)
        : this(status, classifierType, null)
        {
		}

        /// <summary>
        /// Initializes a new instance of the ClassificationEventArg class.
        /// </summary>
        /// <param name="status">Workflow status that can be used to control the classification</param>
        /// <param name="classifierType">Type of installed classifier</param>
        /// <param name="clsResult">Classification result structure</param>
        public ClassificationEventArg(WorkflowStatus status, GeneralClassifierType classifierType, ClassificationResult clsResult)
		{
			// Result text and confidence start empty and 0 until a handler sets them;
			// IsConfidentClassification keeps its default false.
			this.Status = status;
			this.ClassifierType = classifierType;
			this.CurrentClassificationResult = string.Empty;
			this.CurrentConfidence = 0;
            // May be null when the two-argument constructor was used.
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
		/// Can give the current classification if available
		/// </summary>
		public String CurrentClassificationResult { get; set; }
	
		/// <summary>
		/// Can give the current confidence if available
		/// </summary>
		public double CurrentConfidence { get; set; }

		/// <summary>
		/// Determines if current classification is confident
		/// </summary>
		public bool IsConfidentClassification { get; set; }

        /// <summary>
        /// Classification result structure
        /// </summary>
        public ClassificationResult ClassificationResult { get; private set; }

		/// <summary>
		/// Functionality to override current classification result with certain Document Type name and confidence value 
		/// </summary>
		/// <param name="documentTypeName">Post-classification result type id</param>
		/// <param name="confidence">Post-classification confidence</param>
		/// <param name="isConfident">Determines if current classification is confident</param>
		public void SetClassificationResult(string documentTypeName, double confidence, bool isConfident)
		{
			// Overriding the result also sets Status to StopClassification, so a handler that
			// supplies its own result halts further classification by the caller.
			CurrentClassificationResult = documentTypeName;
			CurrentConfidence = confidence;
			IsConfidentClassification = isConfident;
			Status = WorkflowStatus.StopClassification;
		}

		/// <summary>
		/// Functionality to reset the current classification result (e.g. when using a different classifier analysis to detect prime result type ambiguity
		/// <seealso cref="SetClassificationResult"/>
		/// </summary>
		public void ClearClassificationResult()
		{
			// Undoes SetClassificationResult field by field, including putting Status back to
			// ContinueClassification; ClassificationResult is left untouched.
			CurrentClassificationResult = string.Empty;
			CurrentConfidence = 0;
			IsConfidentClassification = false;
			Status = WorkflowStatus.ContinueClassification;
		}

		/// <summary>
		/// These delegates return a lookup value, so they cannot follow the (sender, EventArgs)
		/// event pattern the rule asks for.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
		public event DocumentTypeIDFromNameHandler GetDocumentTypeIDFromNameEvent;

		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
		public event DocumentTypeNameFromIDHandler GetDocumentTypeNameFromIDEvent;

        /// <summary>
        /// Gets the document type id for a document type name
        /// </summary>
        /// <param name="documentTypeName">Name of document for which to get the unique document type id</param>
        /// <returns>Unique document type id for the given document type name</returns>
        public int GetDocumentTypeIDFromName(string documentTypeName)
        {
            // A handler must be subscribed before this is called; with none, invoking the null
            // event throws NullReferenceException. With several handlers only the last one's
            // return value comes back.
            return GetDocumentTypeIDFromNameEvent(documentTypeName);
        }

        /// <summary>
        /// Gets the document type name for a document type id
        /// </summary>
        /// <param name="documentTypeID">Unique document type id for the document for which to get the document type name</param>
        /// <returns>Document type name for the given document type id</returns>
        public string GetDocumentTypeNameFromID(int documentTypeID)
        {
            // Same precondition as GetDocumentTypeIDFromName: at least one subscriber, and with
            // several the last handler's result wins.
            return GetDocumentTypeNameFromIDEvent(documentTypeID);
        }
	}
}
