namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// This interface is used by document structuring separator implementations to do on demand OCR recognition
	/// of individual pages.
	/// </summary>
	public interface IOCROnDemand
	{
        /// <summary>
        /// Recognizes the specified page of the document with the callbacks function if the page is not recognized yet. 
        /// </summary>
        /// <param name="doc">Document to use</param>
        /// <param name="pageIndex">Page index to check</param>
		void RecognizePage(Document doc, int pageIndex);
	}
}
