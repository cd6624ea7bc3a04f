namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Page-level classifier that a separator uses while structuring a document; see
	/// StructureDocument and TrainStructuring.
	/// </summary>
	public interface IPageClassifier
	{
		/// <summary>
		/// Run the classification for a given page.  This
		/// function is implemented by the specific classification code.
		/// </summary>
		/// <param name="doc">The document that is being classified.</param>
		/// <param name="pageIndex">The target page index of the document.</param>					
		/// <param name="ocrCallback">Callback that can be called when OCR should be done.</param>					
		ClassificationResult ClassifyPage(Document doc, int pageIndex, IOCROnDemand ocrCallback);

		/// <summary>
		/// Combines a document type id and a page type into one page type id.
		/// </summary>
		int MapDocTypeIDToPageTypeID(int docTypeID, PageType pageType);

		/// <summary>
		/// Returns the document type id behind a page type id produced by MapDocTypeIDToPageTypeID.
		/// </summary>
		int MapPageTypeIDToDocTypeID(int pageTypeID);

		/// <summary>
		/// Returns the page type behind a page type id produced by MapDocTypeIDToPageTypeID.
		/// </summary>
		PageType GetPageTypeFromPageTypeID(int pageTypeID);
	}
}
