using System;
using System.Collections.Generic;

internal struct Delimiter
{
	public char character;
	public bool remove;

	public Delimiter(char c, bool r) {
		character = c;
		remove = r;
	}
}

namespace Alnonex.Taldetro.PDF
{
	/// <summary>Represents one single page containing data of a PDF document.</summary>
	public unsafe partial class PDFPage 
	{
		private double _width;
		private double _height;
		private int _pageIndex;
		private void* _document;
		private object _ownerDocument;
		private int _angle;
		/// <summary>
		/// GetPageText(dpiX, dpiY) uses this shared static array for every page, so changing its
		/// contents affects all instances.
		/// </summary>
		private static char[] _defaultDelimiter = new char[] {'(', ')', '[', ']', '{', '}', '/', '\\', ',', '.'};
		/// <summary>Initializes a new instance of 'PDFPage' class.</summary>
		/// <param name="page"> A 'PDFPage' source instance.</param>
		public PDFPage( PDFPage page) {
			// The copy points at the same native document and takes over the cached size and
			// angle, so it needs no reload for values already read.
			_ownerDocument = page._ownerDocument;
			_document = page._document;
			_pageIndex = page._pageIndex;
			_width = page._width;
			_height = page._height;
			_angle = page._angle;
		}

		internal PDFPage(object ownerDocument, void* document, int pageIndex) {
			_ownerDocument = ownerDocument;
			_document = document;
			_pageIndex = pageIndex;
			// Zero size and angle -1 mean "not read yet", and the getters load the page on first
			// access. -1 is used for the angle because 0 is a valid rotation.
			_width = 0;
			_height = 0;
			_angle = -1;
		}
		
		/// <summary>Creates a snapshot of the contents of a PDF page in this instance of class 'PDFPage'.</summary>
		/// <param name="dpiX"> Horizontal resolution, in dpi (dots per inch).</param>
		/// <param name="dpiY"> Vertical resolution, in dpi (dots per inch).</param>
		/// <returns>A rendered PDF page image.</returns>
		public PDFImage CreatePageImage(double dpiX, double dpiY) {
			return CreatePageImage(dpiX, dpiY, true);
		}

		/// <summary>This method gets the words displayed on a PDF page.</summary>
		/// <param name="dpiX"> Horizontal resolution, in dpi (dots per inch).</param>
		/// <param name="dpiY"> Vertical resolution, in dpi (dots per inch).</param>
		/// <returns>A collection of 'PDFWord' objects in which each object represents one word on a PDF page.</returns>
		/// <remarks>Though, all the words on a PDF page can be extracted this way, the result is not	                  
		/// always satisfactory. The discrepancy is most obvious in language where a single 	              
		/// word can be written in parts, for example Arabic and Hebrew. This is caused by 	                  
		/// the way the PDF file is structured; namely, the string value provided is not one 	              
		/// single string comprising the entire word but rather each letter of the word can 	                  
		/// have different rotation angle, be rendered in different typeface, and even be 	
		/// provided as separate strings.</remarks>
		public List<PDFWord> GetPageText(double dpiX, double dpiY) {
			return GetPageText(dpiX, dpiY, false, _defaultDelimiter);
		}

		/// <summary> Gets the page width.</summary>
		public double Width {
			// This relies on LoadPage to fill _width, and the page handle is closed at once. A
			// page whose real width is 0 looks unread, so every read loads it again.
			get{ if(_width == 0) Module1.FPDF_ClosePage(LoadPage()); return _width;}
		}

		/// <summary> Gets the page height.</summary>
		public double Height {
			get{ if(_height == 0) Module1.FPDF_ClosePage(LoadPage()); return _height;}
		}
		
		/// <summary> Gets the page rotation in 90 degree increments.</summary>
		public int RotationAngle {
			get{ if (_angle == -1) Module1.FPDF_ClosePage(LoadPage()); return _angle;}
			// Assigning the current angle skips the native call.
			set{ if (_angle != value) SetRotationAngle(value); }
		} 

		/// <summary>
		/// The word must not be empty, because word[0] throws otherwise. Left comes from the first
		/// character and right from the last, so characters are expected in left-to-right order.
		/// Top and bottom are the minimum and maximum over all characters; for example, tops 10 and
		/// 12 with bottoms 20 and 22 give top 10 and height 12.
		/// </summary>
		private PDFWord CreatePDFWord(List<MyChar> word) {
			int top, bottom;
			List<char> chars = null;
			MyChar character = word[0];
			int left = character.left;
			character = word[word.Count - 1];
			int right = character.right;
			top = Int32.MaxValue;
			bottom = Int32.MinValue;
			chars = new List<char>();
			foreach(MyChar c in word){
				chars.Add(c.character);
				if(top > c.top) top = c.top;
				if(bottom < c.bottom) bottom = c.bottom;
			}
			
			PDFWord pdfword = new PDFWord(new String(chars.ToArray()), top, left, right - left, bottom - top);
			return pdfword;
		}
		
		private void SetRotationAngle(int angle)
		{
			// Only these four values are accepted, and anything else throws before the page is
			// touched.
			switch(angle) {
			case 0:
			case 90:
			case 180:
			case 270:
				void* page = LoadPage();
				// The native call takes quarter turns, so 270 becomes 3.
				Module1.FPDFPage_SetRotation(page, angle/90);
				// The cached angle is updated only after the native call returns.
				_angle = angle;
				break;
			default:
				throw new ArgumentException("rotation angle value can be 0, 90, 180 or 270.");
			}
		}
	}
}
