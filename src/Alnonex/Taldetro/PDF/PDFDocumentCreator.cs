using System;
using System.IO;

namespace Alnonex.Taldetro.PDF
{
	/// <summary>Creates a new PDF document from pages of other PDF documents.</summary>
	public class PDFDocumentCreator : IDisposable
	{
		private PDFDocument _document = new PDFDocument();

		/// <summary>Appends <i>count</i> pages of the PDF file <i>path</i>, starting at the zero-based <i>startIndex</i>.</summary>
		public void AddPagesFromPdf(string path, int startIndex, int count)
		{
			// The source document and its file are closed right after the import.
			using (PDFDocument source = new PDFDocument(path)) {
				// PDF page ranges are one-based and inclusive. For example, startIndex 2 and count
				// 3 give "3-5". Pages are appended at the end.
				_document.ImportPages_Internal(source, String.Format("{0}-{1}", startIndex + 1, startIndex + count), _document.PageCount);
			}
		}

		/// <summary>Writes the created PDF document to <i>stream</i>.</summary>
		public void SaveToStream(Stream stream)
		{
			_document.SaveToStream_Internal(stream, SaveFlags.Default);
		}

		/// <summary>Releases resources allocated by this object.</summary>
		public void Dispose()
		{
			_document.Dispose();
		}
	}
}
