namespace Alnonex.Taldetro.PDF
{
	/// <summary>  
	/// The PDFImage class represents an image in Alnonex.Taldetro.PDF. The image data is internal to the SDK and 
	/// is encoded using the pixel-based (uncompressed) format and stored in memory.
	/// </summary>     
	public class PDFImage
	{
		private int _width;
		private int _height;
		private double _dpiX;
		private double _dpiY;
		private int _bitDepth;
		private byte[] _pixels;
		private int _stride;
		private PDFImagePixelFormatEnum _pixelFormat;

		/// <summary>Initializes a new instance of the 'PDFImage' class.</summary> 
		/// <param name="image"> The source 'PDFImage' object.</param>
		public PDFImage(PDFImage image) {
			// The copy shares the source's pixel array rather than cloning it, so writes through
			// Pixels on either instance show in both.
			_width = image._width;
			_height = image._height;
			_dpiX = image._dpiX;
			_dpiY = image._dpiY;
			_bitDepth = image._bitDepth;
			_stride = image._stride;
			_pixels = image._pixels;
			_pixelFormat = image._pixelFormat;
		}

		/// <summary>Initializes a new instance of the 'PDFImage' class.</summary> 
		/// <param name="width"> Initializes the width of the image</param>
		/// <param name="height"> Initializes the height of the image</param>
		/// <param name="dpiX"> Initializes the horizontal resolution of the image, in dpi</param>
		/// <param name="dpiY"> Initializes the vertical resolution of the image, in dpi</param>
		/// <param name="stride"> Initializes the stride (length of each image scanline) for the image</param>
		/// <param name="bitDepth"> Initializes the bit depth of each pixel in the image</param>
		/// <param name="imageFormat"> Initializes the pixel format of the image</param>
		/// <param name="pixels"> Initializes the buffer containing the uncompressed image data</param>
		public PDFImage(int width, int height, double dpiX, double dpiY, int stride, int bitDepth, PDFImagePixelFormatEnum imageFormat, byte[] pixels) {
			_width = width;
			_height = height;
			_dpiX = dpiX;
			_dpiY = dpiY;
			_stride = stride;
			_bitDepth = bitDepth;
			// The array is kept by reference, so later changes the caller makes to it show in this
			// image. It should hold at least stride * height bytes; for example, stride 304 and
			// height 200 need 60800.
			_pixels = pixels;
			_pixelFormat = imageFormat;
		}

		/// <summary>
		/// Gets the width of this image, in pixels.
		/// </summary>
		public int Width {
			get {return _width; }
		}
		
		/// <summary>
		/// Gets the height of this image, in pixels.
		/// </summary>
		public int Height {
			get { return _height; }
		}
		
		/// <summary>
		/// Gets the horizontal resolution of this image, in dots per inch (dpi).
		/// </summary>
		public double DpiX {
			get { return _dpiX; }
		}
		
		/// <summary>
		/// Gets the vertical resolution of this image, in dots per inch (dpi).
		/// </summary>
		public double DpiY {
			get { return _dpiY; }
		}
		
		/// <summary>
		/// Gets the bit depth (bits per pixel) of this image.
		/// </summary>
		public int BitDepth {
			get { return _bitDepth; }
		}

		/// <summary>
		/// Gets the raw image data.
		/// </summary>
		public byte[] Pixels {
			// This returns the internal array itself, not a copy.
			get { return _pixels; }
		}
		
		/// <summary>
		/// Gets the length of each image scanline. The stride might be bigger than the enough space for one scanline     
		/// in order to align memory to multiple of 4.
		/// </summary>
		public int Stride {
			// Row y starts at byte y * Stride. For example, width 101 at 24 bits needs 303 bytes
			// per row, and aligning to a multiple of 4 gives a stride of 304.
			get { return _stride; }
		}
		
		/// <summary>
		/// Gets the pixel format of this image. Alnonex.Taldetro.PDF will decide the pixel format automatically when 
		/// rendering PDF page.
		/// </summary>
		public PDFImagePixelFormatEnum PixelFormat {
			get { return _pixelFormat;}
		}
	}
}
