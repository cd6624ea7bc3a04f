namespace Alnonex.Gavia
{
	/// <summary>
	/// Enumeration of paragraph types. Primarily meant as outputs of a paragraph classifier.
	/// </summary>
	public enum ParagraphType
	{
		/// <summary>
		/// Default value not matching any other classification criterias.
		/// <para/>Should be placed at index 0.
		/// </summary>
		Undefined = 0,
		/// <summary>
		/// Sentences in paragraph may end with terminating characters.
		/// </summary>
		RunningText,
		/// <summary>
		/// Every sentence in paragraph starts with X-space or begins with a list symbol such as * or -.
		/// </summary>
		List,
		/// <summary>
		/// The paragraph appears in a table.
		/// </summary>
		Table,
		/// <summary>
		/// The paragraph consists of a sentence or words appearing  in the topmost part of the page.
		/// </summary>
		Header,
		/// <summary>
		/// The paragraph consists of a sentence or words appearing at the bottom of the page.
		/// </summary>
		Footer,
		/// <summary>
		/// The paragraph consists of a sentence or words appearing immediately preceding a paragraph 
		/// that appears as RunningText and similar to list paragraphs no sentences in paragraph end with 
		/// terminating characters.
		/// </summary>
		Title,
		/// <summary>
		/// The paragraph is a block of a form.
		/// </summary>
		FormBlock
	}//ParagraphType
}
