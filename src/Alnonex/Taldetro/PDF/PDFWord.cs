namespace Alnonex.Taldetro.PDF
{
	/// <summary>One word on a PDF page with its bounding box, in pixels at the resolution it was read with.</summary>
	public class PDFWord
	{
		private string _text;
		private int _top;
		private int _left;
		private int _width;
		private int _height;

		/// <summary>
		/// Note the argument order: top comes before left. All values are in pixels.
		/// </summary>
		public PDFWord(string text, int top, int left, int width, int height) {
			_text = text;
			_top = top;
			_left = left;
			_width = width;
			_height = height;
		}

		/// <summary>Gets the text of the word.</summary>
		public string Text {
			get { return _text; }
		}

		/// <summary>Gets the left edge of the word, in pixels.</summary>
		public int Left {
			get { return _left; }
		}

		/// <summary>Gets the top edge of the word, in pixels.</summary>
		public int Top {
			get { return _top; }
		}

		/// <summary>Gets the width of the word, in pixels.</summary>
		public int Width {
			get { return _width; }
		}

		/// <summary>Gets the height of the word, in pixels.</summary>
		public int Height {
			get { return _height; }
		}
	}
}
