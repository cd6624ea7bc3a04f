/*
 * Declares the native PDFium calls used by the PDF classes, plus the structs that let PDFium read
 * a document from a managed Stream and write a copy into one. Both callbacks find their Stream
 * through a GCHandle stored as an IntPtr in the struct that PDFium passes back to them. Static
 * fields keep the callback delegates reachable while PDFium holds their function pointers.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>The native calls into PDFium (fpdfview.h, fpdf_edit.h, fpdf_ppo.h, fpdf_save.h, fpdf_text.h);
/// libpdfium.so is copied beside the assembly at build time.</summary>
internal static unsafe class Module1
{
	/// <summary>
	/// DllImport resolves this bare name by adding the platform's library prefix and extension.
	/// </summary>
	private const string Pdfium = "pdfium";

	/// <summary>
	/// Cdecl matches PDFium's C callback; a nonzero return means the block was delivered, and 0
	/// means failure.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int GetBlockCallback(void* param, nuint position, byte* pBuf, nuint size);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int WriteBlockCallback(FPDF_FILEWRITE* pThis, void* pData, nuint size);

	[DllImport(Pdfium)] internal static extern void FPDF_InitLibrary();
	[DllImport(Pdfium)] internal static extern uint FPDF_GetLastError();
	[DllImport(Pdfium)] internal static extern void* FPDF_LoadCustomDocument(FPDF_FILEACCESS* pFileAccess, string password);
	[DllImport(Pdfium)] internal static extern void* FPDF_CreateNewDocument();
	[DllImport(Pdfium)] internal static extern void FPDF_CloseDocument(void* document);
	[DllImport(Pdfium)] internal static extern int FPDF_GetPageCount(void* document);
	[DllImport(Pdfium)] internal static extern int FPDF_ImportPages(void* destDoc, void* srcDoc, string pagerange, int index);
	[DllImport(Pdfium)] internal static extern int FPDF_SaveAsCopy(void* document, FPDF_FILEWRITE* pFileWrite, uint flags);
	[DllImport(Pdfium)] internal static extern void* FPDF_LoadPage(void* document, int page_index);
	[DllImport(Pdfium)] internal static extern void FPDF_ClosePage(void* page);
	[DllImport(Pdfium)] internal static extern double FPDF_GetPageWidth(void* page);
	[DllImport(Pdfium)] internal static extern double FPDF_GetPageHeight(void* page);
	[DllImport(Pdfium)] internal static extern int FPDFPage_GetRotation(void* page);
	[DllImport(Pdfium)] internal static extern void FPDFPage_SetRotation(void* page, int rotate);
	/// <summary>
	/// Maps a point in page coordinates (PDF points, origin at bottom left) to pixels of the given
	/// device area; the results are written through the two int pointers.
	/// </summary>
	[DllImport(Pdfium)] internal static extern int FPDF_PageToDevice(void* page, int start_x, int start_y, int size_x, int size_y, int rotate, double page_x, double page_y, int* device_x, int* device_y);
	/// <summary>
	/// With first_scan null and stride 0, PDFium allocates the buffer and chooses the stride
	/// itself, which is why callers query FPDFBitmap_GetStride.
	/// </summary>
	[DllImport(Pdfium)] internal static extern void* FPDFBitmap_CreateEx(int width, int height, int format, void* first_scan, int stride);
	[DllImport(Pdfium)] internal static extern int FPDFBitmap_FillRect(void* bitmap, int left, int top, int width, int height, uint color);
	[DllImport(Pdfium)] internal static extern void* FPDFBitmap_GetBuffer(void* bitmap);
	[DllImport(Pdfium)] internal static extern int FPDFBitmap_GetStride(void* bitmap);
	[DllImport(Pdfium)] internal static extern void FPDFBitmap_Destroy(void* bitmap);
	[DllImport(Pdfium)] internal static extern void FPDF_RenderPageBitmap(void* bitmap, void* page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
	[DllImport(Pdfium)] internal static extern void* FPDFText_LoadPage(void* page);
	[DllImport(Pdfium)] internal static extern void FPDFText_ClosePage(void* text_page);
	[DllImport(Pdfium)] internal static extern int FPDFText_CountChars(void* text_page);
	[DllImport(Pdfium)] internal static extern uint FPDFText_GetUnicode(void* text_page, int index);
	[DllImport(Pdfium)] internal static extern int FPDFText_GetCharBox(void* text_page, int index, double* left, double* right, double* bottom, double* top);
}

/// <summary>PDFium's custom file access (fpdfview.h): the file length and a callback reading blocks of it.</summary>
internal unsafe struct FPDF_FILEACCESS
{
	public nuint m_FileLen;
	public IntPtr m_GetBlock;
	/// <summary>
	/// PDFium passes this pointer back to m_GetBlock unchanged; GetBlock treats it as a pointer to
	/// a PdfCustomLoader.
	/// </summary>
	public void* m_Param;
}

/// <summary>PDFium's file write interface (fpdf_save.h), followed by the GCHandle of the target Stream.</summary>
internal unsafe struct FPDF_FILEWRITE
{
	public int version;
	public IntPtr WriteBlock;
	/// <summary>
	/// PDFium knows only the first two fields, but it passes a pointer to the whole struct back to
	/// WriteBlock, so this trailing field is reachable in the callback.
	/// </summary>
	public IntPtr stream;

	/// <summary>
	/// Kept in a static field so the delegate is not collected while its function pointer may still
	/// be called.
	/// </summary>
	internal static readonly Module1.WriteBlockCallback WriteBlockDelegate = WriteBlockToStream;

	/// <summary>
	/// Copies the native block into a managed buffer, writes it to the stream and reports success.
	/// </summary>
	private static int WriteBlockToStream(FPDF_FILEWRITE* pThis, void* pData, nuint size)
	{
		byte[] buffer = new byte[(int)size];
		Marshal.Copy((IntPtr)pData, buffer, 0, buffer.Length);
		((Stream)GCHandle.FromIntPtr(pThis->stream).Target).Write(buffer, 0, buffer.Length);
		return 1;
	}
}

/// <summary>Serves PDFium's block reads (FPDF_FILEACCESS.m_GetBlock) from a managed Stream.</summary>
internal unsafe struct PdfCustomLoader
{
	/// <summary>
	/// GCHandle of the source Stream, stored as an IntPtr.
	/// </summary>
	public IntPtr stream;
	public bool doNotDispose;

	internal static readonly Module1.GetBlockCallback GetBlockDelegate = GetBlock;

	/// <summary>
	/// PDFium asks for size bytes at position; the stream must be seekable because Position is set
	/// for every request.
	/// </summary>
	private static int GetBlock(void* param, nuint position, byte* pBuf, nuint size)
	{
		Stream stream = (Stream)GCHandle.FromIntPtr(((PdfCustomLoader*)param)->stream).Target;
		byte[] buffer = new byte[(int)size];
		stream.Position = (long)position;
		int read = 0, n;
		// Stream.Read may return fewer bytes than asked, so this loops until the block is full or
		// the stream ends.
		while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
			read += n;
		// A short block, for example 100 bytes asked at position 950 of a 1000-byte stream with
		// only 50 left, returns 0 (failure) and copies nothing.
		if (read < buffer.Length) return 0;
		Marshal.Copy(buffer, 0, (IntPtr)pBuf, read);
		return 1;
	}
}
