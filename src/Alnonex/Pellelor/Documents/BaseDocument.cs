/*
 * Holds a document as a list of pages, either handed in ready-made or derived from stored PDF or
 * TIFF bytes. Pages built from bytes get this document as owner and image provider, so
 * Page.GetPageImage calls back into LoadPageImage, which reopens the bytes and renders or decodes
 * just that page. OCR words come later through SetOCRData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alnonex.Taldetro;
using Alnonex.Taldetro.PDF;

namespace Alnonex.Pellelor.Documents
{
	public class BaseDocument : IImageProvider
	{
		/// <summary>
		/// Every page built from bytes gets 200 by 200 dpi as its resolution, and PDF pages are
		/// rendered at that same resolution.
		/// </summary>
		const int DEFAULT_DPI_X = 200;
		const int DEFAULT_DPI_Y = 200;

		string _originalDocumentFileName;
		byte[] _originalDocumentRawData;
		FileType _originalDocumentFileType;
		IList<Page> _pages;
		bool _hasOCRData;

		/// <summary>
		/// Pages passed in are only given this owner: no raw data is kept, the type stays Unknown
		/// and no image provider is set on them.
		/// </summary>
		public BaseDocument( string originalDocumentFileName,
			IList<Page> pages )
		{
			_hasOCRData = false;
			_originalDocumentFileName = originalDocumentFileName;
			_originalDocumentRawData = null;
			_originalDocumentFileType = FileType.Unknown;
			_pages = pages;

			foreach( Page page in _pages )
			{
				page.OwnerDocument = this;
			}
		}


		public BaseDocument( string originalDocumentFileName,
			Stream originalDocumentRawData,
			FileType originalDocumentFileType )
		{
			_hasOCRData = false;
			_originalDocumentFileName = originalDocumentFileName;
			// The input is copied from its current position to the end into a byte array, so the
			// caller keeps ownership of the stream and may close it afterwards.
			using( MemoryStream oStream = new MemoryStream() )
			{
				originalDocumentRawData.CopyTo( oStream );
				oStream.Seek( 0, SeekOrigin.Begin );
				_originalDocumentRawData = oStream.ToArray();
			}
			_originalDocumentFileType = originalDocumentFileType;

			// Any type other than Pdf or Tif yields an empty page list, and LoadPageImage then
			// returns null.
			switch( _originalDocumentFileType )
			{
				case FileType.Pdf:
					_pages = CreatePagesFromPdf( _originalDocumentRawData );
					break;
				case FileType.Tif:
					_pages = CreatePagesFromTif( _originalDocumentRawData );
					break;
				default:
					_pages = new List<Page>();
					break;
			}
		}


		/// <summary>
		/// Word lists are matched to pages by position: pagesWords[i] goes to page i, so it needs
		/// at least as many entries as there are pages. Null clears every page to an empty list and
		/// marks the document as having no OCR data.
		/// </summary>
		public void SetOCRData( List<List<Word>> pagesWords )
		{
			if( pagesWords != null )
			{
				for( int i = 0; i < _pages.Count; i++ )
				{
					_pages[i].SetOCRData( pagesWords[i] );
				}
				_hasOCRData = true;
			}
			else
			{
				for( int i = 0; i < _pages.Count; i++ )
				{
					_pages[i].SetOCRData( new List<Word>() );
				}
				_hasOCRData = false;
			}
		}


		public bool HasOCRData
		{
			get
			{
				return _hasOCRData;
			}
		}

		public string OriginalDocumentFileName
		{
			get
			{
				return _originalDocumentFileName;
			}
		}


		public byte[] OriginalDocumentRawData
		{
			get
			{
				return _originalDocumentRawData;
			}
		}


		public FileType OriginalDocumentFileType
		{
			get
			{
				return _originalDocumentFileType;
			}
		}


		public IList<Page> Pages
		{
			get
			{
				return _pages;
			}
		}



		public Alnonex.Taldetro.Image LoadPageImage( int pageIndex,
			string documentTag )
		{
			Alnonex.Taldetro.Image skilImage = null;
			switch( _originalDocumentFileType )
			{
				case FileType.Pdf:
					// Each call opens a fresh read-only stream over the stored bytes without
					// copying them, then renders only the requested page as BGRA32.
					using( MemoryStream dataStream = new MemoryStream( _originalDocumentRawData, 0, _originalDocumentRawData.Length, false, true ) )
					{
						using( PDFDocument doc = new PDFDocument( dataStream ) )
						{
							PDFImage pdfImg = doc.Pages[pageIndex].CreatePageImage( DEFAULT_DPI_X, DEFAULT_DPI_Y );
							skilImage = new Alnonex.Taldetro.Image( pdfImg.Pixels, pdfImg.Width, pdfImg.Height, pdfImg.DpiX, pdfImg.DpiY, pdfImg.Stride, Alnonex.Taldetro.ImagePixelFormats.Bgra32 );
						}
					}
					break;

				case FileType.Tif:
					using( MemoryStream dataStream = new MemoryStream( _originalDocumentRawData, 0, _originalDocumentRawData.Length, false, true ) )
					{
						using( ImageDecoder decoder = new ImageDecoder( dataStream ) )
						{
							skilImage = decoder.GetImageFromFrame( pageIndex );
						}
					}
					break;
			}
			return skilImage;
		}


		List<Page> CreatePagesFromPdf( byte[] documentRawData )
		{
			List<Page> pageList = new List<Page>();
			using( MemoryStream dataStream = new MemoryStream( documentRawData, 0, documentRawData.Length, false, true ) )
			{
				using( PDFDocument doc = new PDFDocument( dataStream ) )
				{
					// One Page per PDF page, indexed from zero. The PDF is opened only to count
					// pages, and no image is rendered here.
					pageList = new List<Page>( doc.PageCount );
					for( int i = 0; i < doc.PageCount; i++ )
					{
						Page p = new Page( i, DEFAULT_DPI_X, DEFAULT_DPI_Y );
						p.OwnerDocument = this;
						p.SetImageProvider( this );
						pageList.Add( p );
					}
				}
			}
			return pageList;
		}


		List<Page> CreatePagesFromTif( byte[] documentRawData )
		{
			List<Page> pageList = new List<Page>();
			using( MemoryStream dataStream = new MemoryStream( documentRawData, 0, documentRawData.Length, false, true ) )
			{
				using( ImageDecoder decoder = new ImageDecoder( dataStream ) )
				{
					// One Page per TIFF frame; the frame number becomes the page index that
					// LoadPageImage later passes to GetImageFromFrame.
					for( int i = 0, size = decoder.FrameCount; i < size; i++ )
					{
						Page p = new Page( i, DEFAULT_DPI_X, DEFAULT_DPI_Y );
						p.OwnerDocument = this;
						p.SetImageProvider( this );
						pageList.Add( p );
					}
				}
			}
			return pageList;
		}
	}
}
