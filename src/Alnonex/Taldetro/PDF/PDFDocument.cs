using System;
using System.IO;
using System.Security;
using System.Runtime.ExceptionServices;

namespace Alnonex.Taldetro.PDF
{
	/// <summary>This class represents a Portable Document Format (PDF) document opened in Alnonex.Taldetro.PDF.
	/// </summary>
	/// <example> The following example shows how to create an instance of 'PDFDocument' class from the specified file.
	/// <code>
	/// PDFDocument doc = new PDFDocument("example.pdf");
	/// </code>
	/// </example>
	public unsafe partial class PDFDocument : IDisposable
	{
		private int _pagecount;
		private PDFPage[] _pages;
		private void* _PDFDoc;
		private FPDF_FILEACCESS* _pFileAccess; 
		private PdfCustomLoader* _pCustomLoader;
		private static bool Destroyed;

		/// <summary>Initializes a new instance of the <b>PDFDocument</b> class.</summary>
		/// <remarks> Creates a new empty PDF document.</remarks>
		public PDFDocument() {
			CreateNewDocument();
		}

		/// <summary>Initializes a new instance of the <b>PDFDocument</b> class.</summary>
		/// <param name="stream">The stream containing the source PDF document.</param>
		/// <remarks>This object tries to load the specified <i>stream</i> as a PDF document. After successful loading, 
		/// a new PDF document has been created.</remarks>
		/// <param name="password">The user or owner password of PDF document, which will be used to 
		/// open an encrypted PDF file, or null for no password.</param>
		public PDFDocument(Stream stream, string password, bool doNotDispose)
		{
			// The stream is checked before InitializeFileStream reads its Length.
			if (stream == null) throw new ArgumentNullException("stream");
			_PDFDoc = null; _pagecount = 0;
			InitializeFileStream(stream, password, doNotDispose);
			SetDocumentPages();
		}

		/// <summary>
		/// Initializes a new instance of the <b>PDFDocument</b> class.
		/// </summary>
		/// <param name="stream">The stream containing the source PDF document.</param>
		/// <param name="password">The user or owner password of PDF document, which will be used to 
		/// open an encrypted PDF file, or null for no password.</param>
		/// <remarks>This object tries to load the specified <i>stream</i> as a PDF document. After successful loading, 
		/// a new PDF document has been created.</remarks>
		public PDFDocument(Stream stream, string password) : this(stream, password, false) {}
		

		/// <summary>
		/// Initializes a new instance of the <b>PDFDocument</b> class.
		/// </summary>
		/// <param name="stream"> The stream containing the source PDF document.</param>
		/// <remarks>This object tries to load the specified <i>stream</i> as a PDF document. After successful loading, 
		/// a new PDF document has been created.</remarks>
		public PDFDocument(Stream buffer) : this(buffer, null) {}

		/// <summary>
		/// Initializes a new instance of the <b>PDFDocument</b> class.
		/// </summary>
		/// <param name="path"> The full path of the PDF file.</param>
		/// <remarks>This method initializes an instance of PDFDocument class from the specified <i>path</i>.</remarks>
		public PDFDocument(string path) : this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {}

		/// <summary>
		/// With disposing false, only native resources are released and managed references are left
		/// untouched.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing == true) {
				CloseManaged();
				CloseUnmanaged();
			} else {
				CloseUnmanaged();
			}
		}	

		/// <summary>
		/// Releases resources allocated by this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Closes and releases resources allocated by this object.
		/// </summary>
		public void Close() {
			// Releases the same resources as Dispose, but finalization stays registered.
			CloseManaged();
			CloseUnmanaged();
		}

		[Obsolete("ImportPages() is deprecated, please use PDFDocumentCreator.AddPages() instead.", true)]
		public void ImportPages(PDFDocument sourceDoc, string pageRange, int destIndex)
		{
			// Marked as an error, so callers cannot compile against it.
			ImportPages_Internal(sourceDoc, pageRange, destIndex);
		}

		[Obsolete("PDFDocument is deprecated for PDF creation/modification, please use PDFDocumentCreator instead.")]
		public void SaveToFile(string path, SaveFlags flags)
		{
			SaveToFile_Internal(path, flags);
		}

		[Obsolete("PDFDocument is deprecated for PDF creation/modification, please use PDFDocumentCreator instead.")]
		public void SaveToFile(string path)
		{
			SaveToFile_Internal(path, SaveFlags.Default);
		}

		[Obsolete("PDFDocument is deprecated for PDF creation/modification, please use PDFDocumentCreator instead.")]
		public void SaveToStream(Stream stream, SaveFlags flags)
		{
			SaveToStream_Internal(stream, flags);
		}

		[Obsolete("PDFDocument is deprecated for PDF creation/modification, please use PDFDocumentCreator instead.")]
		public void SaveToStream(Stream stream)
		{
			SaveToStream_Internal(stream, SaveFlags.Default);
		}

		/// <summary>Gets the number of pages within this document. </summary>
		public int PageCount {
			get {return _pagecount;}
		}
		
		/// <summary>Gets the collection of 'PDFPage' object associated with this document instance.</summary>
		public PDFPage[] Pages {
			get { return _pages;}
		}
		
		private void CloseManaged() {
			_pages = null;
		}

		private void SetDocumentPages()
		{
			if(_PDFDoc == null) throw new Exception("_PDFDoc is null.");
			// Every page receives the native document pointer, which CloseUnmanaged frees.
			_pagecount = Module1.FPDF_GetPageCount(_PDFDoc);
			_pages = new PDFPage[_pagecount];
			for(int i = 0; i < _pagecount; i++)
				_pages[i] = new PDFPage(this, _PDFDoc, i);
		}
		
		private void SaveToFile_Internal(string path, SaveFlags flags)
		{
			FileStream stream = null;
			// FileMode.Create overwrites an existing file.
			using (stream = File.Open(path, FileMode.Create, FileAccess.Write))
			{
				SaveToStream_Internal(stream, flags);
			}
		}
	}
}
