/*
 * Represents one document page: its index, resolution, owner document and OCR words. The image is
 * fetched on demand from an image provider, which must be set before GetPageImage is called.
 */
using System.Collections.Generic;
using System.Text;
using Alnonex.Taldetro;

namespace Alnonex.Pellelor.Documents
{
	public class Page
	{
		int _pageIndex;

		IImageProvider _imageProvider;
		List<Word> _words;
		

		double _xResolution;
		double _yResolution;

		BaseDocument _ownerDocument;

		public Page( int pageIndex,
			double xResolution,
			double yResolution )
		{
			_pageIndex = pageIndex;
			_xResolution = xResolution;
			_yResolution = yResolution;
			_words = new List<Word>();
		}


		/// <summary>
		/// Keeps the given list itself, not a copy.
		/// </summary>
		internal void SetOCRData( List<Word> words )
		{
			_words = words;
		}

		public void SetImageProvider( IImageProvider imageProvider )
		{
			_imageProvider = imageProvider;
		}


		public int PageIndex
		{
			get
			{
				return _pageIndex;
			}
		}


		/// <summary>
		/// Each call asks the provider to load the image again; nothing is cached here.
		/// </summary>
		public Alnonex.Taldetro.Image GetPageImage()
		{
			return _imageProvider.LoadPageImage( _pageIndex, "" );
		}


		public List<Alnonex.Pellelor.Documents.Word> Words
		{
			get
			{
				return _words;
			}
		}


		/// <summary>
		/// Joins word texts in list order and adds one space after each word flagged with following
		/// whitespace: Total with the flag then 12.00 gives Total 12.00.
		/// </summary>
		public string GetPageText( bool addSpaces = false )
		{
			StringBuilder pageText = new StringBuilder();
			foreach( var w in _words )
			{
				pageText.Append( w.Text );
				if(w.HasFollowingWhiteSpace)
				{
					pageText.Append( " " );
				}
			}
			return pageText.ToString();
		}


		public double XResolution
		{
			get
			{
				return _xResolution;
			}
		}


		public double YResolution
		{
			get
			{
				return _yResolution;
			}
		}


		public BaseDocument OwnerDocument
		{
			get
			{
				return _ownerDocument;
			}

			internal set
			{
				_ownerDocument = value;
			}
		}

	}
}
