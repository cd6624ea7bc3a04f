/*
 * Manages the native FPDF_ document handle and the unmanaged memory that lets it read from a
 * managed stream. The static constructor initialises the native library once, before any document
 * is created or loaded. InitializeFileStream allocates a loader and a file-access struct. A
 * GCHandle in the loader keeps the stream reachable while the native reader calls back into it.
 * CloseUnmanaged releases all of these and runs on every failed load. Import and save wrap single
 * native calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Alnonex.Taldetro.PDF
{
	public unsafe partial class PDFDocument
	{
		private const uint FPDF_ERR_PASSWORD = 4;
		private const uint FPDF_ERR_SECURITY = 5;

		static PDFDocument() {
			Module1.FPDF_InitLibrary();
		}

		private void CreateNewDocument()
		{
			_PDFDoc = Module1.FPDF_CreateNewDocument();
			SetDocumentPages();
		}

		private void InitializeFileStream(Stream stream, string password, bool doNotDispose)
		{
			// These structs go in unmanaged memory because the native library keeps pointers to
			// them, and the garbage collector would move managed objects.
			_pCustomLoader = (PdfCustomLoader*)Marshal.AllocHGlobal(sizeof(PdfCustomLoader));
			_pCustomLoader->stream = GCHandle.ToIntPtr(GCHandle.Alloc(stream));
			_pCustomLoader->doNotDispose = doNotDispose;
			_pFileAccess = (FPDF_FILEACCESS*)Marshal.AllocHGlobal(sizeof(FPDF_FILEACCESS));
			_pFileAccess->m_FileLen = (nuint)stream.Length;
			_pFileAccess->m_GetBlock = Marshal.GetFunctionPointerForDelegate(PdfCustomLoader.GetBlockDelegate);
			_pFileAccess->m_Param = _pCustomLoader;

			_PDFDoc = Module1.FPDF_LoadCustomDocument(_pFileAccess, password);
			// Resources are released before throwing, so a failed load leaves nothing allocated.
			if (_PDFDoc == null) {
				uint error = Module1.FPDF_GetLastError();
				CloseUnmanaged();
				if (error == FPDF_ERR_PASSWORD || error == FPDF_ERR_SECURITY)
					throw new PDFSecurityException("The PDF document is protected and cannot be opened with the specified password.");
				throw new PDFParsingException(String.Format("The stream cannot be parsed as a PDF document (error {0}).", error));
			}
		}

		private void CloseUnmanaged()
		{
			if (_PDFDoc != null) {
				// The document is closed before the file access and stream it reads from are
				// freed. Each pointer is nulled, so a repeated call does nothing.
				Module1.FPDF_CloseDocument(_PDFDoc);
				_PDFDoc = null;
			}
			if (_pFileAccess != null) {
				Marshal.FreeHGlobal((IntPtr)_pFileAccess);
				_pFileAccess = null;
			}
			if (_pCustomLoader != null) {
				GCHandle stream = GCHandle.FromIntPtr(_pCustomLoader->stream);
				if (!_pCustomLoader->doNotDispose)
					((Stream)stream.Target).Dispose();
				// The handle is always freed, but the stream is disposed only when it was not
				// marked doNotDispose.
				stream.Free();
				Marshal.FreeHGlobal((IntPtr)_pCustomLoader);
				_pCustomLoader = null;
			}
		}

		internal void ImportPages_Internal(PDFDocument sourceDoc, string pageRange, int destIndex)
		{
			if (Module1.FPDF_ImportPages(_PDFDoc, sourceDoc._PDFDoc, pageRange, destIndex) == 0)
				throw new ArgumentException(String.Format("The pages '{0}' cannot be imported.", pageRange));
			// The page list is re-read because the import changed the native page count.
			SetDocumentPages();
		}

		internal void SaveToStream_Internal(Stream stream, SaveFlags flags)
		{
			GCHandle target = GCHandle.Alloc(stream);
			try {
				FPDF_FILEWRITE fileWrite;
				fileWrite.version = 1;
				fileWrite.WriteBlock = Marshal.GetFunctionPointerForDelegate(FPDF_FILEWRITE.WriteBlockDelegate);
				fileWrite.stream = GCHandle.ToIntPtr(target);
				if (Module1.FPDF_SaveAsCopy(_PDFDoc, &fileWrite, (uint)flags) == 0)
					throw new IOException("The PDF document cannot be saved.");
			} finally {
				// The handle is needed only during the save call and is freed even when saving
				// throws.
				target.Free();
			}
		}
	}
}
