namespace Alnonex.Taldetro.PDF
{
	/// <summary>One character of a PDF page with its box in pixels, collected into a 'PDFWord'.</summary>
	internal struct MyChar
	{
		/// <summary>
		/// Box in pixels, with left &lt;= right and top &lt;= bottom as GetPageText orders them.
		/// </summary>
		public char character;
		public int left;
		public int right;
		public int top;
		public int bottom;
	}
}
