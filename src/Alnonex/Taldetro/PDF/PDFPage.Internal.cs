using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Alnonex.Taldetro.PDF
{
	public unsafe partial class PDFPage
	{
		private const int FPDF_ANNOT = 0x01;
		private const int FPDFBitmap_BGRA = 4;

		/// <summary>Loads the page and reads its size (in millimetres) and rotation; the caller closes it.</summary>
		private void* LoadPage()
		{
			void* page = Module1.FPDF_LoadPage(_document, _pageIndex);
			if (page == null) throw new PDFParsingException(String.Format("Page {0} cannot be loaded.", _pageIndex));
			// PDF units are points of 1/72 inch. For example, 612 pt is 215.9 mm.
			_width = Module1.FPDF_GetPageWidth(page) * 25.4 / 72.0;
			_height = Module1.FPDF_GetPageHeight(page) * 25.4 / 72.0;
			// The rotation is returned in quarter turns and converted to degrees.
			_angle = Module1.FPDFPage_GetRotation(page) * 90;
			return page;
		}

		/// <summary>Renders the page into a Bgra32 image on white.</summary>
		/// <param name="dpiX"> Horizontal resolution, in dpi (dots per inch).</param>
		/// <param name="dpiY"> Vertical resolution, in dpi (dots per inch).</param>
		/// <param name="drawAnnotations"> Whether the page's annotations are drawn as well.</param>
		public PDFImage CreatePageImage(double dpiX, double dpiY, bool drawAnnotations)
		{
			void* page = LoadPage();
			try {
				// Points to pixels: for example, 612 pt at 300 dpi gives 2550 px.
				int width = (int)Math.Round(Module1.FPDF_GetPageWidth(page) * dpiX / 72.0);
				int height = (int)Math.Round(Module1.FPDF_GetPageHeight(page) * dpiY / 72.0);
				// The null buffer and stride 0 let the library allocate the pixels. They are freed
				// in the finally block.
				void* bitmap = Module1.FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, null, 0);
				try {
					// Areas the page does not paint stay white.
					Module1.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
					Module1.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, drawAnnotations ? FPDF_ANNOT : 0);
					int stride = Module1.FPDFBitmap_GetStride(bitmap);
					// The stride can exceed width * 4, so the copy covers stride * height bytes.
					byte[] pixels = new byte[stride * height];
					Marshal.Copy((IntPtr)Module1.FPDFBitmap_GetBuffer(bitmap), pixels, 0, pixels.Length);
					return new PDFImage(width, height, dpiX, dpiY, stride, 32, PDFImagePixelFormatEnum.Bgra32, pixels);
				} finally {
					Module1.FPDFBitmap_Destroy(bitmap);
				}
			} finally {
				Module1.FPDF_ClosePage(page);
			}
		}

		/// <summary>Gets the words of the page with their boxes in pixels at the given resolution.</summary>
		/// <param name="keepDelimiters"> Whether delimiter and whitespace characters are kept as words of their own
		/// (SentenceParser reads the spaces and line breaks between the words from them).</param>
		/// <param name="delimiters"> The characters that end a word besides whitespace.</param>
		public List<PDFWord> GetPageText(double dpiX, double dpiY, bool keepDelimiters, char[] delimiters)
		{
			List<PDFWord> words = new List<PDFWord>();
			List<MyChar> word = new List<MyChar>();
			void* page = LoadPage();
			void* textPage = Module1.FPDFText_LoadPage(page);
			try {
				int width = (int)Math.Round(Module1.FPDF_GetPageWidth(page) * dpiX / 72.0);
				int height = (int)Math.Round(Module1.FPDF_GetPageHeight(page) * dpiY / 72.0);
				int count = Module1.FPDFText_CountChars(textPage);
				for (int i = 0; i < count; i++) {
					char c = (char)Module1.FPDFText_GetUnicode(textPage, i);
					bool isDelimiter = char.IsWhiteSpace(c) || Array.IndexOf(delimiters, c) >= 0;
					// A delimiter first ends the word collected so far.
					if (isDelimiter && word.Count > 0) {
						words.Add(CreatePDFWord(word));
						word.Clear();
					}
					if (isDelimiter && !keepDelimiters)
						continue;

					double left, right, bottom, top;
					int x1, y1, x2, y2;
					Module1.FPDFText_GetCharBox(textPage, i, &left, &right, &bottom, &top);
					// Page space has y pointing up, so both corners are mapped to device pixels
					// and ordered with Min and Max.
					Module1.FPDF_PageToDevice(page, 0, 0, width, height, 0, left, top, &x1, &y1);
					Module1.FPDF_PageToDevice(page, 0, 0, width, height, 0, right, bottom, &x2, &y2);
					MyChar myChar;
					myChar.character = c;
					myChar.left = Math.Min(x1, x2);
					myChar.right = Math.Max(x1, x2);
					myChar.top = Math.Min(y1, y2);
					myChar.bottom = Math.Max(y1, y2);
					word.Add(myChar);
					// A kept delimiter becomes a word of its own.
					if (isDelimiter) {
						words.Add(CreatePDFWord(word));
						word.Clear();
					}
				}
				// The last word may not be followed by a delimiter.
				if (word.Count > 0)
					words.Add(CreatePDFWord(word));
			} finally {
				// The text page is closed before the page it was loaded from.
				Module1.FPDFText_ClosePage(textPage);
				Module1.FPDF_ClosePage(page);
			}
			return words;
		}
	}
}
