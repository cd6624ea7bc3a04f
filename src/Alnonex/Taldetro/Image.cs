/*
 * Holds one raster image as a byte buffer together with its width, height, row stride, resolution
 * and pixel format, and provides loading, saving, conversion, rotation, scaling, cropping and
 * channel operations on it. Loading passes a stream to a caller-supplied IImageFilter or to an
 * ImageDecoder, and either one writes every field through out parameters. Saving and encoding take
 * their filter from ImageFilterManager when the caller gives none. Most operations build a new
 * Image through the buffer-taking constructor, which keeps the passed array rather than copying
 * it; Invert and Insert change this object's own buffer in place. Pixel-walking code finds row y
 * at offset y * _stride. CODE_ANALYSIS is defined so that the conditional SuppressMessage
 * attribute is kept in the compiled metadata.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace Alnonex.Taldetro
{
    /// <summary>
    /// In-memory image representation
    /// </summary>
    public class Image
    {
        /// <summary>
        /// Packed pixel rows, null until a constructor or ScaleImage&lt;T&gt; fills it, which is
        /// what IsLoaded reports. The buffer constructor and GetPixels share this same array with
        /// callers, so writes made outside show up here.
        /// </summary>
        private byte[] _imageData;
        private int _width;
        private int _height;
        /// <summary>
        /// Bytes per row. The constructors that compute it here use the tight minimum (10 pixels of
        /// Bgr24 give 30), but decoders and the buffer constructor supply their own value, so it
        /// can be larger than the pixels need.
        /// </summary>
        private int _stride;
        /// <summary>
        /// Resolution in dots per inch; the quarter-turn rotations swap the two values along with
        /// width and height.
        /// </summary>
        private double _dpiX;
        private double _dpiY;
        /// <summary>
        /// Stays Unknown after the parameterless constructor, so such an object has neither a
        /// format nor data until ScaleImage&lt;T&gt; or another constructor assigns them.
        /// </summary>
        private ImagePixelFormat _pixelFormat = ImagePixelFormats.Unknown;

        /// <summary>
        /// default constructor
        /// </summary>
        public Image()
        {
        }

        /// <summary>
        /// Create Image object from image file
        /// </summary>
        /// <param name="filename"></param>
        /// <exception cref="ImageShotException"></exception>
        public Image(string filename)
            : this(filename, null)
        {
        }

        /// <summary>
        /// Create Image object from byte array containing file data
        /// </summary>
        /// <param name="buffer"></param>
        public Image(byte[] buffer) :
            this(buffer, null)
        {
        }

        /// <summary>
        /// Create Image object from file stream
        /// </summary>
        /// <param name="stream"></param>
        public Image(Stream stream) :
            this(stream, null)
        {
        }

        /// <summary>
        /// Create Image object from image file using custom decoder
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="imageFilter"></param>
        /// <exception cref="ImageShotException"></exception>
        public Image(string filename, IImageFilter imageFilter)
            : this()
        {
            // File.OpenRead opens the file read-only, and the using block closes it as soon as
            // decoding returns or throws, so the Image keeps no handle on the file.
            using (FileStream fs = File.OpenRead(filename))
            {
                InternalLoadFromStream(fs, imageFilter);
            }
        }

        /// <summary>
        /// Create Image object from byte array containing file data using custom decoder
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="imageFilter"></param>
        public Image(byte[] buffer, IImageFilter imageFilter)
            : this()
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            // The MemoryStream wraps the caller's array without copying it. It is not writable,
            // and publiclyVisible is true, so a decoder may reach the underlying array through
            // GetBuffer.
            using (MemoryStream ms =
                    new MemoryStream(buffer, 0, buffer.Length, false, true))
            {
                InternalLoadFromStream(ms, imageFilter);
            }
        }

        /// <summary>
        /// Create Image object from file stream using custom decoder
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="imageFilter"></param>
        public Image(Stream stream, IImageFilter imageFilter)
            : this()
        {
            // The stream is not disposed here, so the caller still owns it and must close it.
            InternalLoadFromStream(stream, imageFilter);
        }

        /// <summary>
        /// Fills all seven fields from one decoding call. A custom filter is used when one is
        /// given; otherwise a temporary ImageDecoder is used and disposed right after. An exception
        /// from either one leaves the constructor, so no object is returned.
        /// </summary>
        private void InternalLoadFromStream(Stream stream,
            IImageFilter imageFilter)
        {
            if (imageFilter != null)
            {
                // The out arguments are the fields themselves, so the filter writes the size,
                // stride, resolution, format and buffer straight into this object.
                imageFilter.Decode(stream, 0, out _width, out _height, out _stride, out _dpiX, out _dpiY, out _pixelFormat, out _imageData);
            }
            else
            {
                using (ImageDecoder imageDecoder = new ImageDecoder(stream))
                {
                    // Frame index 0 is requested, so only the first frame of a multi-frame source
                    // is loaded.
                    imageDecoder.GetImageFromFrame(0, out _width, out _height, out _stride, out _dpiX, out _dpiY, out _pixelFormat, out _imageData);
                }
            }
        }

        /// <summary>
        /// Create a default, all-black, uncompressed image object with the given dimensions and pixel format
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="dpiX"></param>
        /// <param name="dpiY"></param>
        /// <param name="pixelFormatEnum"></param>
        public Image(int width, int height, double dpiX, double dpiY, PixelFormatEnum pixelFormatEnum)
            : this()
        {
            // Validation runs before any field is set. A zero or negative size, a negative dpiX or
            // an Unknown format throws ArgumentException.
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("wrong dimensions");
            }
            if (dpiX < 0 || dpiX < 0)
            {
                throw new ArgumentException("wrong resolution");
            }
            if (pixelFormatEnum == PixelFormatEnum.Unknown)
            {
                throw new ArgumentException("unsupported color format");
            }

            _width = width;
            _height = height;
            _dpiX = dpiX;
            _dpiY = dpiY;
            _pixelFormat = new ImagePixelFormat(pixelFormatEnum);
            // Rows are rounded up to whole bytes with no further padding: (width * bits + 7) / 8
            // gives 2 bytes for 10 pixels at 1 bpp, 10 bytes at 8 bpp and 30 bytes at 24 bpp.
            _stride = (_width * _pixelFormat.BitsPerPixel + 7) / 8;
            // A new array is zero-filled, so every pixel starts with all its bits cleared.
            _imageData = new byte[_stride * _height];
        }

        /// <summary>
        /// Create Image object from a WPF BitmapSource
        /// </summary>
        /// <param name="bitmapSource"></param>
        public Image(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
            {
                throw new ArgumentNullException("bitmapSource");
            }

            _width = bitmapSource.PixelWidth;
            _height = bitmapSource.PixelHeight;
            _dpiX = bitmapSource.DpiX;
            _dpiY = bitmapSource.DpiY;

            // Maps WPF formats onto the supported set. Any format not listed, such as
            // premultiplied or 48-bit ones, throws ArgumentException before a buffer is allocated.
            if (bitmapSource.Format == System.Windows.Media.PixelFormats.BlackWhite)
            {
                _pixelFormat = ImagePixelFormats.BlackWhite;
            }
            else if (bitmapSource.Format == System.Windows.Media.PixelFormats.Gray8)
            {
                _pixelFormat = ImagePixelFormats.Gray8;
            }
            else if (bitmapSource.Format == System.Windows.Media.PixelFormats.Gray16)
            {
                _pixelFormat = ImagePixelFormats.Gray16;
            }
            else if (bitmapSource.Format == System.Windows.Media.PixelFormats.Rgb24)
            {
                _pixelFormat = ImagePixelFormats.Rgb24;
            }
            else if (bitmapSource.Format == System.Windows.Media.PixelFormats.Bgr24)
            {
                _pixelFormat = ImagePixelFormats.Bgr24;
            }
            else if (bitmapSource.Format == System.Windows.Media.PixelFormats.Bgr32)
            {
                _pixelFormat = ImagePixelFormats.Bgr32;
            }
            else if (bitmapSource.Format == System.Windows.Media.PixelFormats.Bgra32)
            {
                _pixelFormat = ImagePixelFormats.Bgra32;
            }
            else if (bitmapSource.Format == PixelFormats.Indexed1)
            {
                // Indexed1 and Indexed8 are labelled BlackWhite and Gray8. CopyPixels then copies
                // the palette indices unchanged and the palette is never read, so the pixels match
                // the source only when its palette is an ordered black/white pair or gray ramp.
                _pixelFormat = ImagePixelFormats.BlackWhite;
            }
            else if (bitmapSource.Format == PixelFormats.Indexed8)
            {
                _pixelFormat = ImagePixelFormats.Gray8;
            }
            else
            {
                throw new ArgumentException(string.Format("Unsupported pixel format {0}.", bitmapSource.Format.ToString()));
            }

            // Stride is recomputed as the tight row length for the mapped depth; for example, 100
            // pixels at 1 bpp give 13 bytes. A depth outside these five cases leaves _stride at 0.
            switch (_pixelFormat.BitsPerPixel)
            {
                case 1:
                    _stride = (_width + 7) / 8;
                    break;
                case 8:
                    _stride = _width;
                    break;
                case 16:
                    _stride = _width * 2;
                    break;
                case 24:
                    _stride = _width * 3;
                    break;
                case 32:
                    _stride = _width * 4;
                    break;
            }
            _imageData = new byte[_stride * _height];
            // WPF writes every row into _imageData at the stride given here, so the buffer gets
            // this tight layout whatever row layout the source used.
            bitmapSource.CopyPixels(_imageData, _stride, 0);
        }

        /// <summary>
        /// Create Image object from a given pixel buffer
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="dpiX"></param>
        /// <param name="dpiY"></param>
        /// <param name="stride"></param>
        /// <param name="pixelFormat"></param>
        public Image(byte[] imageData, 
            int width, int height, double dpiX, double dpiY, int stride, 
            ImagePixelFormat pixelFormat)
            : this()
        {
            // The array is stored by reference, not copied, and none of the other values are
            // checked. The caller must keep them consistent: at least stride * height bytes, and a
            // stride wide enough for width pixels of the format.
            _imageData = imageData ?? throw new ArgumentNullException("imageData");
            _width = width;
            _height = height;
            _stride = stride;
            _dpiX = dpiX;
            _dpiY = dpiY;
            _pixelFormat = pixelFormat;
        }

        /// <summary>
        /// gets flag indicating whether the object contains pixel data
        /// </summary>
        public bool IsLoaded
        {
            // True whenever a buffer is present, even for a zero-sized one; only the parameterless
            // constructor leaves this false.
            get { return (this._imageData != null) ? true : false; }
        }

        /// <summary>
        /// Saves image to TIFF file
        /// </summary>
        /// <param name="filename"></param>
        /// <exception cref="ImageShotException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public void SaveAs(string filename)
        {
            SaveAs(filename, ImageEncodingType.ImageEncodingTypeTiff, null);
        }

        /// <summary>
        /// Save image to file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="imageEncodingType"></param>
        /// <exception cref="ImageShotException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public void SaveAs(string filename, ImageEncodingType imageEncodingType)
        {
            SaveAs(filename, imageEncodingType, null);
        }

        /// <summary>
        /// Save image to file using custom encoder
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="imageEncodingType"></param>
        /// <param name="imageFilter"></param>
        /// <exception cref="ImageShotException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public void SaveAs(string filename, ImageEncodingType imageEncodingType, IImageFilter imageFilter)
        {
            // Both checks run before File.Create, so a rejected call leaves no empty or truncated
            // file behind.
            if (_imageData == null)
            {
                throw new InvalidOperationException("Cannot save an uninitialized Image object");
            }
            if (imageEncodingType == ImageEncodingType.ImageEncodingTypeUnknown)
            {
                throw new ArgumentException("imageEncodingType must not be Unknown");
            }

            // A caller-supplied filter is used as-is. Without one, ImageFilterManager chooses a
            // filter by encoding type, and a null result throws NotSupportedException before the
            // file is touched.
            if (imageFilter == null)
            {
                imageFilter = ImageFilterManager.GetImageFilter(imageEncodingType);
                if (imageFilter == null)
                {
                    throw new NotSupportedException("Unsupported image format");
                }
            }

            // File.Create overwrites an existing file. If Encode throws, the using block still
            // closes the stream, and whatever was written so far stays on disk.
            using (FileStream fs = File.Create(filename))
            {
                // Every Encode call in this class passes null as the fourth argument.
                imageFilter.Encode(this, fs, imageEncodingType, null);
            }
        }

        /// <summary>
        /// Encode the image object into a typical TIFF-formatted array
        /// </summary>
        /// <returns>byte array containing TIFF-encoded data</returns>
        public byte[] Encode()
        {
            return this.Encode(ImageEncodingType.ImageEncodingTypeTiff);
        }

        /// <summary>
        /// Encode the image object into desired format
        /// </summary>
        /// <param name="imageEncodingType"></param>
        /// <returns>encoded byte array</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public byte[] Encode(ImageEncodingType imageEncodingType)
        {
            return this.Encode(imageEncodingType, null);
        }

        /// <summary>
        /// Encode image using a custom image filter
        /// </summary>
        /// <param name="imageEncodingType"></param>
        /// <param name="imageFilter"></param>
        /// <returns>encoded byte array</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public byte[] Encode(ImageEncodingType imageEncodingType, IImageFilter imageFilter)
        {
            if (this._imageData == null)
            {
                throw new InvalidOperationException("Cannot encode an uninitialized Image object");
            }
            if (imageFilter == null)
            {
                imageFilter = ImageFilterManager.GetImageFilter(imageEncodingType);
                if (imageFilter == null)
                {
                    throw new NotSupportedException("Unsupported image format");
                }
            }

            // Resolves the filter the same way as SaveAs, but the encoder writes into a growable
            // MemoryStream. ToArray copies its contents out, so the returned array does not depend
            // on the disposed stream.
            using (MemoryStream ms = new MemoryStream())
            {
                imageFilter.Encode(this, ms, imageEncodingType, null);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Convert the internal image representation to a WPF BitmapSource.  Note that this may involve copying data as no underlying bit map is maintained
        /// </summary>
        /// <returns>image BitmapSource</returns>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public BitmapSource ConvertToBitmapSource()
        {
            BitmapSource outputBitmovSource = null;

            // When there is no pixel data the method returns null rather than throwing.
            if (_imageData != null)
            {
                switch (_pixelFormat.PixelFormatType)
                {
                    case PixelFormatEnum.BlackWhite:
                        // BitmapSource.Create reads _imageData using _stride and builds a separate
                        // bitmap, so later changes to this Image do not reach the returned object.
                        outputBitmovSource = BitmapSource.Create(_width, _height, _dpiX, _dpiY,
                            PixelFormats.BlackWhite, BitmapPalettes.BlackAndWhite, _imageData, _stride);
                        break;
                    case PixelFormatEnum.Gray8:
                        // Gray8 is presented as Indexed8 with the 256-entry gray palette, so a
                        // byte value n shows as gray level n.
                        outputBitmovSource = BitmapSource.Create(_width, _height,
                            _dpiX, _dpiY, PixelFormats.Indexed8, BitmapPalettes.Gray256,
                            _imageData, _stride);
                        break;
                    case PixelFormatEnum.Rgb24:
                        outputBitmovSource = BitmapSource.Create(_width, _height,
                            _dpiX, _dpiY, PixelFormats.Rgb24, null,
                            _imageData, _stride);
                        break;
                    case PixelFormatEnum.Bgr24:
                        outputBitmovSource = BitmapSource.Create(_width, _height,
                            _dpiX, _dpiY, PixelFormats.Bgr24, null,
                            _imageData, _stride);
                        break;
                    case PixelFormatEnum.Bgr32:
                        outputBitmovSource = BitmapSource.Create(_width, _height,
                            _dpiX, _dpiY, PixelFormats.Bgr32, null,
                            _imageData, _stride);
                        break;
                    case PixelFormatEnum.Bgra32:
                        outputBitmovSource = BitmapSource.Create(_width, _height,
                            _dpiX, _dpiY, PixelFormats.Bgra32, null,
                            _imageData, _stride);
                        break;
                    case PixelFormatEnum.Gray16:
                        outputBitmovSource = BitmapSource.Create(_width, _height,
                            _dpiX, _dpiY,
                            PixelFormats.Gray16, BitmapPalettes.Gray16,
                            _imageData, _stride);
                        break;
                    // Any other format type, Unknown included, throws NotSupportedException.
                    default:
                        throw new NotSupportedException();
                }
            }

            return outputBitmovSource;
        }


        /// <summary>
        /// Get image width
        /// </summary>
        public int Width { get { return _width; } }

        /// <summary>
        /// Get image height
        /// </summary>
        public int Height { get { return _height; } }

        /// <summary>
        /// Get the resolution in the Width dimension
        /// </summary>
        public double XResolution { get { return _dpiX; } }

        /// <summary>
        /// Get the resolution in the Height dimension
        /// </summary>
        public double YResolution { get { return _dpiY; } }

        /// <summary>
        /// Get the pixel format of the image
        /// </summary>
        public ImagePixelFormat PixelFormat { get { return _pixelFormat; } }

        /// <summary>
        /// Get pixel stride of the image data
        /// </summary>
        public int Stride { get { return _stride; } }

        /// <summary>
        /// Copy the image pixels into a target array
        /// </summary>
        /// <param name="targetBuffer"></param>
        /// <param name="targetStride"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public void CopyPixels(byte[] targetBuffer, int targetStride)
        {
            if (targetBuffer == null)
            {
                throw new ArgumentNullException("targetBuffer");
            }

            // minStride is the tight row length the target needs for the image width: width 10
            // needs 30 bytes for 24-bit and 2 bytes for bitonal. Any depth other than 1, 8, 16, 24
            // or 32 throws InvalidOperationException.
            int minStride;
            switch (_pixelFormat.BitsPerPixel)
            {
                case 1:
                    minStride = (this.Width + 7) / 8;
                    break;
                case 8:
                    minStride = this.Width;
                    break;
                case 16:
                    minStride = this.Width * 2;
                    break;
                case 24:
                    minStride = this.Width * 3;
                    break;
                case 32:
                    minStride = this.Width * 4;
                    break;
                default:
                    throw new InvalidOperationException("Unsupported BitsPerPixel value");
            }

            if (targetStride < minStride)
            {
                throw new ArgumentException("Stride is too small for the current image width", "targetStride");
            }
            // When the strides match, one bulk copy moves all _height * _stride bytes, row padding
            // included.
            if (targetStride == _stride)
            {
                Array.Copy(_imageData, targetBuffer, _height * _stride);
                return;
            }

            int sourceStride = _stride;

            int sourcePos = 0;
            int targetPos = 0;
            // Otherwise each row copies the smaller of the two strides. Example: source stride 32
            // and target stride 30 copy 30 bytes per row, read from offsets 0, 32, 64 and written
            // to 0, 30, 60. With a wider target, the extra bytes of each target row are left as
            // they were.
            int copyStride = Math.Min(targetStride, sourceStride);
            for (int y = 0; y < _height; y++)
            {
                Array.Copy(_imageData, sourcePos, targetBuffer, targetPos, copyStride);

                sourcePos += sourceStride;
                targetPos += targetStride;
            }
        }

        /// <summary>
        /// Get access to internal pixel buffer
        /// </summary>
        /// <returns></returns>
        public byte[] GetPixels()
        {
            // Returns the live buffer, not a copy. Writes through it change this image, and
            // several methods here rely on that to fill a newly constructed Image after creating
            // it.
            return _imageData;
        }

        /// <summary>
        /// Invert a grayscale image
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public void Invert()
        {
            // Any format that is not Gray8 throws, BlackWhite and Gray16 included.
            if (_pixelFormat != ImagePixelFormats.Gray8)
            {
                throw new NotSupportedException("Image negativize only supported for gray scale images");
            }

            InvertGray8();
        }

        /// <summary>
        /// Walks the whole buffer from its last byte at Stride * Height - 1 down to index 0 and
        /// replaces each byte b with 255 - b, so 200 becomes 55; row padding bytes are changed as
        /// well. The fixed statement pins the array during the pointer loop, and &amp;pixelData[0]
        /// throws IndexOutOfRangeException on an empty array.
        /// </summary>
        private unsafe void InvertGray8()
        {
            byte[] pixelData = GetPixels();
            fixed (byte* p = &pixelData[0])
            {
                for (byte* pp = p + (Stride * Height - 1); pp >= p; pp--)
                {
                    *pp = (byte)(255 - *pp);
                }
            }
        }

        /// <summary>
        /// Converts image to grayscale
        /// </summary>
        /// <returns></returns>
        public Image ConvertToGrayscale()
        {
            // ImageColorHelper produces the result. The Rotate overloads for arbitrary angles pass
            // its buffer, size and stride straight to Gray8 routines.
            return ImageColorHelper.ConvertToGrayscale(this);
        }

        /// <summary>
        /// Rotate an image 
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="xposition"></param>
        /// <param name="yposition"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        /// <exception cref="SystemException"></exception>
        public Image Rotate(double angle, int xposition, int yposition, int width, int height)
        {
            // Every arbitrary-angle rotation starts from the grayscale conversion, so the result
            // is always labelled Gray8 whatever the source format.
            Image grayScaledImage = this.ConvertToGrayscale();

            // Output rows are tight, with one byte per pixel, so the stride equals the requested
            // width.
            int newStride = width;
            // When the angle is zero and the rectangle lies fully inside the image, the operation
            // is just a crop. Example: on a 100x50 image, x 10, y 5, width 20, height 10 copies 10
            // rows of 20 bytes, the first starting at offset 5 * stride + 10.
            if (angle == 0 && xposition >= 0 && xposition < _width
                && yposition >= 0 && yposition < _height
                && width > 0 && xposition + width <= _width
                && height > 0 && yposition + height <= _height)
            {
                // if the requested dimensions fall within the source image and do
                // not require any rotation, then we just return a copy of the region
                byte[] targetData = new byte[width * height];
                CopyImageRectangleGray8(grayScaledImage.GetPixels(), grayScaledImage.Width, grayScaledImage.Height, grayScaledImage.Stride, targetData, width, height, newStride, xposition, yposition, 0, 0, width, height);
                return new Image(targetData, width, height, this.XResolution, this.YResolution, newStride, ImagePixelFormats.Gray8);
            }

            // All other cases hand the whole gray buffer to ImageRotationHelper.RotateGray8 with
            // the requested origin and output size. The array it returns becomes the new image's
            // buffer without a copy.
            Image targetImage = new Image(
                ImageRotationHelper.RotateGray8(grayScaledImage.GetPixels(), grayScaledImage.Width, grayScaledImage.Height, grayScaledImage.Stride,
                angle, xposition, yposition, width, height), 
                width, height, this.XResolution, this.YResolution, 
                newStride, 
                ImagePixelFormats.Gray8);
            return targetImage;
        }

        /// <summary>
        /// Rotate an image by any angle
        /// </summary>
        /// <param name="angle"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        /// <exception cref="SystemException"></exception>
        public Image Rotate(double angle)
        {
            Image grayScaledImage = this.ConvertToGrayscale();

            // Convert the angle to radians
            double sine = Math.Sin(angle * Math.PI / 180);
            double cosine = Math.Cos(angle * Math.PI / 180);

            // Calculate the width and height of the rotated image
            int width = (int)Math.Round(Math.Abs(sine * this.Height) + Math.Abs(cosine * this.Width));
            // Size of the bounding box of the rotated rectangle, rounded to the nearest integer.
            // Example: a 100x50 image at 30 degrees (sine 0.5, cosine about 0.866) gives width
            // round(25 + 86.6) = 112 and height round(50 + 43.3) = 93. At 90 degrees the size
            // becomes 50x100.
            int height = (int)Math.Round(Math.Abs(sine * this.Width) + Math.Abs(cosine * this.Height));

            // Determine where to start the resulting image, in order to center
            // the image when we perform the rotation
            int xposition, yposition;

            // C# % keeps the sign of the dividend, so -30 % 360 is -30, and adding 360 turns it
            // into 330, which leaves actualAngle in [0, 360). The angle passed to RotateGray8 is
            // still the original one.
            double actualAngle = angle % 360;

            if (actualAngle < 0)
                actualAngle = 360 + actualAngle;

            // Each quadrant computes the start position for RotateGray8 from the original width
            // and height. Example: 100x50 at 30 degrees gives xposition = -round(0.5 * 0.866 * 50)
            // = -round(21.65) = -22 and yposition = round(0.25 * 50) = round(12.5) = 12, because
            // Math.Round rounds halves to the even neighbour.
            if (actualAngle < 90)
            {
                xposition = -(int)Math.Round(sine * cosine * this.Height);
                yposition = (int)Math.Round(sine * sine * this.Height);
            }
            else if (actualAngle < 180)
            {
                // This quadrant recomputes sine and cosine for the angle minus 90. Example: 120
                // degrees uses 30 degrees, giving xposition = round(0.25 * 100) = 25 and yposition
                // = round(0.866 * 0.5 * 100) + 50 = 43 + 50 = 93 on a 100x50 image.
                sine = Math.Sin((actualAngle - 90) * Math.PI / 180);
                cosine = Math.Cos((actualAngle - 90) * Math.PI / 180);
                xposition = (int)Math.Round(sine * sine * this.Width);
                yposition = (int)Math.Round(cosine * sine * this.Width) + this.Height;
            }
            else if (actualAngle < 270)
            {
                // This quadrant keeps the sine and cosine of the original angle, which equal those
                // of actualAngle because both functions repeat every 360 degrees. Example: 210
                // degrees on 100x50 gives sine -0.5 and cosine about -0.866, so xposition =
                // round(21.65) + 100 = 122 and yposition = 50 - round(12.5) = 38.
                xposition = (int)Math.Round(sine * cosine * this.Height) + this.Width;
                yposition = this.Height - (int)Math.Round(sine * sine * this.Height);
            }
            else
            {
                // The last quadrant again shifts by 90 degrees. Example: 300 degrees uses 210,
                // with sine -0.5 and cosine about -0.866, giving xposition = 100 - round(0.25 *
                // 100) = 75 and yposition = -round(43.3) = -43 on a 100x50 image.
                sine = Math.Sin((actualAngle - 90) * Math.PI / 180);
                cosine = Math.Cos((actualAngle - 90) * Math.PI / 180);
                xposition = this.Width - (int)Math.Round(sine * sine * this.Width);
                yposition = -(int)Math.Round(cosine * sine * this.Width);
            }

            // The output stride equals the bounding-box width, one byte per Gray8 pixel.
            int newStride = width;
            Image targetImage = new Image(
                ImageRotationHelper.RotateGray8(
                grayScaledImage.GetPixels(),
                this.Width, this.Height, 
                grayScaledImage.Stride, angle, xposition, yposition, width, height), 
                width, height, 
                this.XResolution, this.YResolution, 
                newStride, 
                ImagePixelFormats.Gray8);
            return targetImage;
        }

        /// <summary>
        /// Rotate an image under a multiple of 90 degress
        /// </summary>
        /// <param name="rotationType"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        /// <exception cref="SystemException"></exception>
        public Image Rotate(RotationType rotationType)
        {
            // NoRotation and Unknown return this same instance, not a copy, so changes made to the
            // result also change the original.
            if (rotationType == RotationType.NoRotation || rotationType == RotationType.Unknown)
                return this;

            // Dispatches by format. Unlike the arbitrary-angle overloads, these paths keep the
            // source format; Gray16 and Unknown reach the final throw.
            if (_pixelFormat == ImagePixelFormats.Gray8)
                return RotateGray8(rotationType);

            if (_pixelFormat == ImagePixelFormats.BlackWhite)
                return RotateBitonal(rotationType);

            if (_pixelFormat == ImagePixelFormats.Rgb24 || _pixelFormat == ImagePixelFormats.Bgr24)
                return Rotate24BitImage(rotationType);

            if (_pixelFormat == ImagePixelFormats.Bgr32 || _pixelFormat == ImagePixelFormats.Bgra32)
                return Rotate32BitImage(rotationType);

            throw new NotSupportedException("Image rotate not supported for this image type");
        }

        private Image RotateBitonal(RotationType rotationType)
        {
            // Starts from this, so a rotation type that matches no branch returns the original
            // instance.
            Image result = this;

            if (rotationType == RotationType.Upsidedown)
            {
                // An upside-down turn keeps the dimensions, so the helper reads and writes with
                // the same stride.
                int newStride = Stride;
                result = new Image(ImageRotationHelper.RotateUpsidedownBitonal(GetPixels(), Width, Height, Stride, newStride), 
                    Width, Height, XResolution, YResolution, Stride, PixelFormat);
            }
            else if (rotationType == RotationType.Clockwise)
            {
                // A quarter turn makes each new row as long as the old height, rounded up to whole
                // bytes at 1 bpp; for example, height 20 gives 3 bytes. The result swaps width
                // with height and the two resolutions.
                int newStride = (Height + 7) / 8; ;
                result = new Image(ImageRotationHelper.RotateClockwiseBitonal(GetPixels(), Width, Height, Stride, newStride), Height, Width, YResolution, XResolution, newStride, PixelFormat);
            }
            else if (rotationType == RotationType.Counterclockwise)
            {
                int newStride = (Height + 7) / 8; ;
                result = new Image(ImageRotationHelper.RotateCounterclockwiseBitonal(GetPixels(), Width, Height, Stride, newStride), Height, Width, YResolution, XResolution, newStride, PixelFormat);
            }

            return result;
        }

        private Image RotateGray8(RotationType rotationType)
        {
            Image result = this;

            if (rotationType == RotationType.Upsidedown)
            {
                // Upside down keeps the stride and dimensions; the helper returns a new array for
                // the result.
                result = new Image(ImageRotationHelper.RotateUpsidedownGray8(GetPixels(), Width, Height, Stride), Width, Height, XResolution, YResolution, Stride, PixelFormat);
            }
            else if (rotationType == RotationType.Clockwise)
            {
                // For Gray8 the new stride is simply the old height, one byte per pixel, and the
                // dimensions and resolutions swap.
                result = new Image(ImageRotationHelper.RotateClockwiseGray8(GetPixels(), Width, Height, Stride), Height, Width, YResolution, XResolution, Height, PixelFormat);
            }
            else if (rotationType == RotationType.Counterclockwise)
            {
                result = new Image(ImageRotationHelper.RotateCounterclockwiseGray8(GetPixels(), Width, Height, Stride), Height, Width, YResolution, XResolution, Height, PixelFormat);
            }

            return result;
        }

        private Image Rotate24BitImage(RotationType rotationType)
        {
            Image result = this;
            // Computed up front for the quarter turns as 3 bytes per pixel times the old height,
            // so 50 rows give 150 bytes. The upside-down case does not use it and reuses Stride.
            int newStride = Height * 3;

            if (rotationType == RotationType.Upsidedown)
            {
                result = new Image(ImageRotationHelper.RotateUpsidedown24bitImage(GetPixels(), Width, Height, Stride), Width, Height, XResolution, YResolution, Stride, PixelFormat);
            }
            else if (rotationType == RotationType.Clockwise)
            {
                result = new Image(ImageRotationHelper.RotateClockwise24bitImage(GetPixels(), Width, Height, Stride, newStride), Height, Width, YResolution, XResolution, newStride, PixelFormat);
            }
            else if (rotationType == RotationType.Counterclockwise)
            {
                result = new Image(ImageRotationHelper.RotateCounterclockwise24bitImage(GetPixels(), Width, Height, Stride, newStride), Height, Width, YResolution, XResolution, newStride, PixelFormat);
            }

            return result;
        }

        private Image Rotate32BitImage(RotationType rotationType)
        {
            Image result = this;
            // Computed up front for the quarter turns as 4 bytes per pixel times the old height,
            // so 50 rows give 200 bytes. The upside-down case does not use it and reuses Stride.
            int newStride = Height * 4;

            if (rotationType == RotationType.Upsidedown)
            {
                result = new Image(ImageRotationHelper.RotateUpsidedown32bitImage(GetPixels(), Width, Height, Stride), Width, Height, XResolution, YResolution, Stride, PixelFormat);
            }
            else if (rotationType == RotationType.Clockwise)
            {
                result = new Image(ImageRotationHelper.RotateClockwise32bitImage(GetPixels(), Width, Height, Stride, newStride), Height, Width, YResolution, XResolution, newStride, PixelFormat);
            }
            else if (rotationType == RotationType.Counterclockwise)
            {
                result = new Image(ImageRotationHelper.RotateCounterclockwise32bitImage(GetPixels(), Width, Height, Stride, newStride), Height, Width, YResolution, XResolution, newStride, PixelFormat);
            }

            return result;
        }

        /// <summary>
        /// Scale an image to the target size (may modify one axis of the aspect ratio)
        /// </summary>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public virtual Image ScaleImage(int newWidth, int newHeight)
        {
            // The public entry fixes T to Image. Subclasses can override it and call ScaleImage<T>
            // with their own type, so the result keeps that type.
            return ScaleImage<Image>(newWidth, newHeight);
        }

        /// <summary>
        /// Builds the result with new T() and sets its private fields directly, which is why T
        /// needs a parameterless constructor. Gray8 and BlackWhite sources end in one Gray8 result
        /// at the bottom; 24- and 32-bit sources are scaled channel by channel and return early;
        /// every other format throws.
        /// </summary>
        protected T ScaleImage<T>(int newWidth, int newHeight) where T: Image, new()
        {
            if (newWidth <= 0)
            {
                throw new ArgumentException("Invalid range for new image width", "newWidth");
            }
            if (newHeight <= 0)
            {
                throw new ArgumentException("Invalid range for new image height", "newHeight");
            }

            byte[] sourceData = GetPixels();
            int sourceWidth = this._width;
            int sourceHeight = this._height;
            // Runs after the size checks, so an invalid target size is reported before a missing
            // buffer.
            if (sourceData == null || _width == 0 || this._height == 0)
            {
                throw new NotSupportedException("Invalid image data for scaling");
            }

            byte[] scaledData;
            int scaledStride;
            double scaledDpiX, scaledDpiY;
            if (_pixelFormat == ImagePixelFormats.Gray8)
            {
                // IF source is 8bit grayscale, directly scale the image

                scaledData = ImageScalingHelper.ScaleGrayscaleImage(sourceData, sourceWidth, sourceHeight, _stride, _dpiX, _dpiY, newWidth, newHeight,
                    out scaledStride, out scaledDpiX, out scaledDpiY);
            }
            else if (_pixelFormat == ImagePixelFormats.BlackWhite)
            {
                int tempWidth, tempHeight, tempStride;
                double tempDpiX, tempDpiY;
                byte[] tempGrayscaleImage;

                // We need to reduce the image first if we have a large downscaling factor
                // This will make things faster and create better results
                int downscaleFactor = Math.Min(sourceWidth / newWidth, sourceHeight / newHeight);
                // The reduced output goes to ScaleGrayscaleImage just as Gray8 data does.
                // Resolution is divided by the same factor as the pixel counts, so that scaling
                // step starts from consistent DPI.
                if (downscaleFactor >= 16)
                {
                    tempGrayscaleImage = ImageScalingHelper.DownScaleByFactor16Bitonal(sourceData, sourceWidth, sourceHeight, _stride, 
                        out tempWidth, out tempHeight, out tempStride);
                    tempDpiX = _dpiX / 16;
                    tempDpiY = _dpiY / 16;
                }
                else if (downscaleFactor >= 8)
                {
                    tempGrayscaleImage = ImageScalingHelper.DownScaleByFactor8Bitonal(sourceData, sourceWidth, sourceHeight, _stride, 
                        out tempWidth, out tempHeight, out tempStride);
                    tempDpiX = _dpiX / 8;
                    tempDpiY = _dpiY / 8;
                }
                else if (downscaleFactor >= 4)
                {
                    tempGrayscaleImage = ImageScalingHelper.DownScaleByFactor4Bitonal(sourceData, sourceWidth, sourceHeight, _stride, 
                        out tempWidth, out tempHeight, out tempStride);
                    tempDpiX = _dpiX / 4;
                    tempDpiY = _dpiY / 4;
                }
                else
                {
                    // Factors below 4 keep the full size and only convert bitonal to grayscale,
                    // using the stride the converter reports.
                    tempWidth = sourceWidth;
                    tempHeight = sourceHeight;
                    tempGrayscaleImage = ImageColorHelper.ConvertBitonalToGrayScale(sourceData, tempWidth, tempHeight, _stride, out tempStride);
                    tempDpiX = _dpiX;
                    tempDpiY = _dpiY;
                }

                // The helper returns the scaled stride and resolution; the result is labelled
                // Gray8 even though the source was bitonal.
                scaledData = ImageScalingHelper.ScaleGrayscaleImage(tempGrayscaleImage, tempWidth, tempHeight, tempStride, tempDpiX, tempDpiY, newWidth, newHeight, 
                    out scaledStride, out scaledDpiX, out scaledDpiY);
            }
            else if (_pixelFormat == ImagePixelFormats.Bgra32 || _pixelFormat == ImagePixelFormats.Bgr32)
            {
                // We need to split the color image into three grayscale images and scale each of them
                List<Image> splitedImages = this.SplitRGBChannels();

                // Each channel is a Gray8 image, so these recursive calls take the Gray8 branch.
                // The channels are merged in the order SplitRGBChannels produced them, so the byte
                // order within each pixel is kept. The fourth byte of a 32-bit pixel was skipped
                // during the split and does not survive.
                Image redImage = splitedImages[0].ScaleImage(newWidth, newHeight);
                Image greenImage = splitedImages[1].ScaleImage(newWidth, newHeight);
                Image blueImage = splitedImages[2].ScaleImage(newWidth, newHeight);

                // Then we merge the three grayscale images into one BGR24 image
                Image newImage = Image.MergeRGBChannels(redImage, greenImage, blueImage);

                // The merged buffer holds three bytes per pixel, so the result is labelled Bgr24.
                // Because byte order is preserved, the first three bytes of each Bgr32 or Bgra32
                // pixel keep their meaning.
                T scaledImage = new T();
                scaledImage._imageData = newImage.GetPixels();
                scaledImage._width = newWidth;
                scaledImage._height = newHeight;
                // Resolution comes from the merged image, which takes it from the scaled first
                // channel.
                scaledImage._dpiX = newImage.XResolution;
                scaledImage._dpiY = newImage.YResolution;
                scaledImage._stride = newImage.Stride;
                scaledImage._pixelFormat = ImagePixelFormats.Bgr24;

                return scaledImage;
            }
            else if (_pixelFormat == ImagePixelFormats.Rgb24 || _pixelFormat == ImagePixelFormats.Bgr24)
            {
                // We need to split the color image into three grayscale images and scale each of them
                List<Image> splitedImages = this.SplitRGBChannels();

                Image redImage = splitedImages[0].ScaleImage(newWidth, newHeight);
                Image greenImage = splitedImages[1].ScaleImage(newWidth, newHeight);
                Image blueImage = splitedImages[2].ScaleImage(newWidth, newHeight);

                // Then we merge the three grayscale images into one image of the original format
                Image newImage = Image.MergeRGBChannels(redImage, greenImage, blueImage);

                // 24-bit sources keep their own format label, Rgb24 or Bgr24, because the merge
                // preserves byte order.
                ImagePixelFormat originalPixelFormat = this.PixelFormat;

                T scaledImage = new T();
                scaledImage._imageData = newImage.GetPixels();
                scaledImage._width = newWidth;
                scaledImage._height = newHeight;
                scaledImage._dpiX = newImage.XResolution;
                scaledImage._dpiY = newImage.YResolution;
                scaledImage._stride = newImage.Stride;
                scaledImage._pixelFormat = originalPixelFormat;

                return scaledImage;
            }
            else
            {
                throw new NotSupportedException(string.Format("Image scaling not supported for this format ({0})", this._pixelFormat.ToString()));
            }

            // Reached only from the Gray8 and BlackWhite branches; every other branch returns or
            // throws.
            T result = new T();
            result._imageData = scaledData;
            result._width = newWidth;
            result._height = newHeight;
            result._dpiX = scaledDpiX;
            result._dpiY = scaledDpiY;
            result._stride = scaledStride;
            result._pixelFormat = ImagePixelFormats.Gray8;


            return result;
        }

        /// <summary>
        /// Copy a rectangular region from the image and return it as an Image object
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public Image CopyRectangle(int x, int y, int width, int height)
        {
            Image resultingImage = null;
            byte[] pixels = GetPixels();
            int imageWidth = _width;
            int imageHeight = _height;
            int imageStride = _stride;

            // All checks run before anything is allocated. The rectangle must start inside the
            // image and end at or before its edge; on a 100-wide image, x 90 allows a width of at
            // most 10.
            if (pixels == null || _width == 0 || _height == 0)
            {
                throw new NotSupportedException("Cannot call CopyRectangle on uninitialized image");
            }
            if (x < 0 || x >= _width)
            {
                throw new ArgumentException("CopyRectangle: parameter is out of range", "x");
            }
            if (y < 0 || y >= _height)
            {
                throw new ArgumentException("CopyRectangle: parameter is out of range", "y");
            }
            if (width <= 0 || x + width > _width)
            {
                throw new ArgumentException("CopyRectangle: parameter is out of range", "width");
            }
            if (height <= 0 || y + height > _height)
            {
                throw new ArgumentException("CopyRectangle: parameter is out of range", "height");
            }

            byte[] targetBuffer;
            int targetStride;

            // Each case first wraps a new tight buffer in the result Image and then fills that
            // buffer. This works because the Image keeps a reference to the array, not a copy.
            // 16-bit images have no case and throw NotSupportedException.
            switch (_pixelFormat.BitsPerPixel)
            {
                case 1:
                    // Target rows start at bit 0, while the source column x can fall in the middle
                    // of a byte, so the bit-level copier shifts bits as needed.
                    targetStride = (width + 7) / 8;
                    targetBuffer = new byte[targetStride * height];
                    resultingImage = new Image(targetBuffer, width, height, _dpiX, _dpiY, targetStride, _pixelFormat);
                    CopyImageRectangleBitonal(pixels, imageWidth, imageHeight, imageStride, targetBuffer, width, height, targetStride, x, y, 0, 0, width, height);
                    break;

                case 8:
                    targetBuffer = new byte[width * height];
                    targetStride = width;
                    resultingImage = new Image(targetBuffer, width, height, _dpiX, _dpiY, targetStride, _pixelFormat);
                    CopyImageRectangleGray8(pixels, imageWidth, imageHeight, imageStride, targetBuffer, width, height, targetStride, x, y, 0, 0, width, height);
                    break;

                case 24:
                    targetStride = width * 3;
                    targetBuffer = new byte[targetStride * height];
                    resultingImage = new Image(targetBuffer, width, height, _dpiX, _dpiY, targetStride, _pixelFormat);
                    CopyImageRectangleRgb24(pixels, imageWidth, imageHeight, imageStride, targetBuffer, width, height, targetStride, x, y, 0, 0, width, height);
                    break;
                case 32:
                    targetStride = width * 4;
                    targetBuffer = new byte[targetStride * height];
                    resultingImage = new Image(targetBuffer, width, height, _dpiX, _dpiY, targetStride, _pixelFormat);
                    CopyImageRectangleRgb32(pixels, imageWidth, imageHeight, imageStride, targetBuffer, width, height, targetStride, x, y, 0, 0, width, height);
                    break;

                default:
                    throw new NotSupportedException("CopyRectangle not supported for this image format");
            }

            return resultingImage;
        }

        /// <summary>
        /// Insert an image into an existing image
        /// </summary>
        /// <param name="imageToInsert"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public void Insert(Image imageToInsert, int x, int y)
        {
            // A missing image and a zero-sized one both raise ArgumentNullException.
            if (imageToInsert == null || imageToInsert.Width == 0 || imageToInsert.Height == 0)
            {
                throw new ArgumentNullException("imageToInsert");
            }
            // Formats must match exactly, because pixels are moved as raw bytes or bits with no
            // conversion.
            if (_pixelFormat != imageToInsert._pixelFormat)
            {
                throw new ArgumentException("Insert: images must have same pixel format", "imageToInsert");
            }

            int inputWidth = imageToInsert.Width;
            int inputHeight = imageToInsert.Height;
            int inputStride = imageToInsert.Stride;
            if (x < 0 || x >= _width)
            {
                throw new ArgumentException("Insert: parameter is out of range", "x");
            }
            if (y < 0 || y >= _height)
            {
                throw new ArgumentException("Insert: parameter is out of range", "y");
            }
            // The whole inserted image must fit: placed at x 60 in a 100-wide image, it may be at
            // most 40 pixels wide.
            if (x + inputWidth > _width || y + inputHeight > _height)
            {
                throw new ArgumentException("Insert: insert image too large");
            }

            byte[] sourceData = imageToInsert.GetPixels();
            byte[] pixels = GetPixels();
            // The copy writes straight into this image's own buffer, so anyone holding that array
            // sees the change. The source rectangle is the whole inserted image, starting at (0,
            // 0).
            switch (_pixelFormat.BitsPerPixel)
            {
                case 1:
                    CopyImageRectangleBitonal(sourceData, inputWidth, inputHeight, inputStride, pixels, _width, _height, _stride, 0, 0, x, y, inputWidth, inputHeight);
                    break;
                case 8:
                    CopyImageRectangleGray8(sourceData, inputWidth, inputHeight, inputStride, pixels, _width, _height, _stride, 0, 0, x, y, inputWidth, inputHeight);
                    break;
                case 24:
                    CopyImageRectangleRgb24(sourceData, inputWidth, inputHeight, inputStride, pixels, _width, _height, _stride, 0, 0, x, y, inputWidth, inputHeight);
                    break;
                case 32:
                    CopyImageRectangleRgb32(sourceData, inputWidth, inputHeight, inputStride, pixels, _width, _height, _stride, 0, 0, x, y, inputWidth, inputHeight);
                    break;
                default:
                    throw new NotSupportedException("Insert is not supported for this image format");
            }
        }

        /// <summary>
        /// Copies copyHeight rows of copyWidth bytes with Buffer.BlockCopy, finding pixel (x, y) at
        /// y * stride + x in each buffer. It checks only that the rectangle ends inside both images
        /// and relies on callers for non-negative coordinates, which CopyRectangle, Insert and
        /// Rotate enforce. Example: srcCopyX 10, srcCopyY 5 and input stride 100 start the first
        /// row at byte 510.
        /// </summary>
        private static void CopyImageRectangleGray8(byte[] sourceData, int inputWidth, int inputHeight, int inputStride, byte[] destinationData, int destinationWidth, int destinationHeight, int destinationStride, int srcCopyX, int srcCopyY, int targetCopyX, int targetCopyY, int copyWidth, int copyHeight)
        {
            if (srcCopyX + copyWidth > inputWidth || srcCopyY + copyHeight > inputHeight)
            {
                throw new ArgumentException("CopyImageRectangleGray8: Invalid rectangle size for input image");
            }
            if (targetCopyX + copyWidth > destinationWidth || targetCopyY + copyHeight > destinationHeight)
            {
                throw new ArgumentException("CopyImageRectangleGray8: Invalid rectangle size for output image");
            }

            for (int j = 0; j < copyHeight; j++)
            {
                int sourceStartIndex = ((srcCopyY + j) * inputStride) + srcCopyX;
                int destinationStartIndex = ((targetCopyY + j) * destinationStride) + targetCopyX;
                Buffer.BlockCopy(sourceData, sourceStartIndex, destinationData, destinationStartIndex, copyWidth);
            }
        }

        /// <summary>
        /// Works like the Gray8 copier with 3 bytes per pixel: x is scaled by 3, so column 10
        /// starts at byte 30 of its row, and each row moves copyWidth * 3 bytes.
        /// </summary>
        private static void CopyImageRectangleRgb24(byte[] sourceData, int inputWidth, int inputHeight, int inputStride, byte[] destinationData, int destinationWidth, int destinationHeight, int destinationStride, int srcCopyX, int srcCopyY, int targetCopyX, int targetCopyY, int copyWidth, int copyHeight)
        {
            if (srcCopyX + copyWidth > inputWidth || srcCopyY + copyHeight > inputHeight)
            {
                throw new ArgumentException("CopyImageRectangleRgb24: Invalid rectangle size for input image");
            }
            if (targetCopyX + copyWidth > destinationWidth || targetCopyY + copyHeight > destinationHeight)
            {
                throw new ArgumentException("CopyImageRectangleRgb24: Invalid rectangle size for output image");
            }

            int copySizeInBytes = copyWidth * 3;
            for (int j = 0; j < copyHeight; j++)
            {
                int sourceStartIndex = ((srcCopyY + j) * inputStride) + (srcCopyX * 3);
                int destinationStartIndex = ((targetCopyY + j) * destinationStride) + (targetCopyX * 3);

                Buffer.BlockCopy(sourceData, sourceStartIndex, destinationData, destinationStartIndex, copySizeInBytes);
            }
        }

        /// <summary>
        /// Works like the Gray8 copier with 4 bytes per pixel: column 10 starts at byte 40 of its
        /// row, and each row moves copyWidth * 4 bytes, the fourth byte of each pixel included.
        /// </summary>
        private static void CopyImageRectangleRgb32(byte[] sourceData, int inputWidth, int inputHeight, int inputStride, byte[] destinationData, int destinationWidth, int destinationHeight, int destinationStride, int srcCopyX, int srcCopyY, int targetCopyX, int targetCopyY, int copyWidth, int copyHeight)
        {
            if (srcCopyX + copyWidth > inputWidth || srcCopyY + copyHeight > inputHeight)
            {
                throw new ArgumentException("CopyImageRectangleRgb32: Invalid rectangle size for input image");
            }
            if (targetCopyX + copyWidth > destinationWidth || targetCopyY + copyHeight > destinationHeight)
            {
                throw new ArgumentException("CopyImageRectangleRgb32: Invalid rectangle size for output image");
            }

            int copySizeInBytes = copyWidth * 4;
            for (int j = 0; j < copyHeight; j++)
            {
                int sourceStartIndex = ((srcCopyY + j) * inputStride) + (srcCopyX * 4);
                int destinationStartIndex = ((targetCopyY + j) * destinationStride) + (targetCopyX * 4);

                Buffer.BlockCopy(sourceData, sourceStartIndex, destinationData, destinationStartIndex, copySizeInBytes);
            }
        }

        /// <summary>
        /// Copies a bit-aligned rectangle of 1-bpp rows. When the start bit differs between source
        /// and target, each source row is first copied into a scratch buffer and shifted into line.
        /// The partial first and last target bytes are then combined with
        /// ImageBitHelper.MergeBytes, and whole bytes in between are block-copied.
        /// </summary>
        private static unsafe void CopyImageRectangleBitonal(byte[] sourceData, int inputWidth, int inputHeight, int inputStride, byte[] destinationData, int destinationWidth, int destinationHeight, int destinationStride, int srcCopyX, int srcCopyY, int targetCopyX, int targetCopyY, int copyWidth, int copyHeight)
        {
            if (srcCopyX + copyWidth > inputWidth || srcCopyY + copyHeight > inputHeight)
            {
                throw new ArgumentException("CopyImageRectangleBitonal: Invalid rectangle size for input image");
            }
            if (targetCopyX + copyWidth > destinationWidth || targetCopyY + copyHeight > destinationHeight)
            {
                throw new ArgumentException("CopyImageRectangleBitonal: Invalid rectangle size for output image");
            }

            // Byte and bit coordinates of the run. Example: srcCopyX 3, copyWidth 10 and
            // targetCopyX 5 give source bytes 0 and 1 (sizeInBytes 2), target bytes 0 and 1
            // (targetSizeInBytes 2), sourceBitX 3, targetBitX 5, and targetBitWidth 15 % 8 = 7,
            // the number of run bits that end in the last target byte.
            int sourceByteX = srcCopyX / 8;
            int sourceByteWidth = (srcCopyX + copyWidth + 7) / 8;
            int targetByteX = targetCopyX / 8;
            int targetByteWidth = (targetCopyX + copyWidth + 7) / 8;
            int sourceBitX = srcCopyX % 8;
            int targetBitX = targetCopyX % 8;
            int targetBitWidth = (targetCopyX + copyWidth) % 8;
            int sizeInBytes = sourceByteWidth - sourceByteX;
            int targetSizeInBytes = targetByteWidth - targetByteX;
            bool sourceBitPosNotEqualTargetBitPos = (sourceBitX != targetBitX);
            int bufferSize = 0;
            // A scratch buffer is needed only when the start bits differ. It takes the larger byte
            // count so a shifted row fits even when the target spans more bytes than the source,
            // as with srcCopyX 0 and width 8 (1 byte) placed at targetCopyX 4 (2 bytes). With
            // equal offsets the buffer is empty and fixed yields a null pointer, which is never
            // used because rows are then read from sourceData.
            if (sourceBitPosNotEqualTargetBitPos)
            {
                bufferSize = Math.Max(sizeInBytes, targetSizeInBytes);
            }
            byte[] buffer = new byte[bufferSize];
            // Counts the whole target bytes between a partial first byte and a partial last byte.
            // In the example above it is 2 - 1 - 1 = 0, so only the two edge bytes are merged. It
            // drops below 0 when the run starts and ends inside one byte: targetCopyX 2 with
            // copyWidth 3 gives 1 - 1 - 1 = -1.
            int effectiveTargetSizeInBytes = targetSizeInBytes;
            if (targetBitX > 0)
            {
                effectiveTargetSizeInBytes--;
            }
            if (targetBitWidth > 0)
            {
                effectiveTargetSizeInBytes--;
            }

            // temp is where each row is read from after alignment: the shifted scratch buffer when
            // a shift was needed, otherwise the source array itself.
            byte[] temp = sourceBitPosNotEqualTargetBitPos ? buffer : sourceData;
            fixed (byte* bufferPtr = buffer)
            {
                for (int j = 0; j < copyHeight; j++)
                {
                    int sourceStartIndex = (((j + srcCopyY) * inputStride)) + sourceByteX;
                    int destinationStartIndex = (((j + targetCopyY) * destinationStride)) + targetByteX;
                    // Shifts left by sourceBitX - targetBitX when the source offset is larger and
                    // right by the difference when it is smaller, so with 3 and 5 the shift is
                    // right by 2. After a shift, reading restarts at index 0 of the scratch
                    // buffer.
                    if (sourceBitX > targetBitX)
                    {
                        Buffer.BlockCopy(sourceData, sourceStartIndex, buffer, 0, sizeInBytes);
                        ImageBitHelper.ShiftArrayLeft(bufferPtr, bufferSize, sourceBitX - targetBitX);
                        sourceStartIndex = 0;
                    }
                    else if (sourceBitX < targetBitX)
                    {
                        Buffer.BlockCopy(sourceData, sourceStartIndex, buffer, 0, sizeInBytes);
                        ImageBitHelper.ShiftArrayRight(bufferPtr, bufferSize, targetBitX - sourceBitX);
                        sourceStartIndex = 0;
                    }

                    // Normal case: merge a partial first byte using targetBitX, block-copy the
                    // whole bytes, then merge a partial last byte using targetBitWidth. The two
                    // MergeBytes calls pass the destination byte and the data byte in opposite
                    // order.
                    if (effectiveTargetSizeInBytes >= 0)
                    {
                        if (targetBitX > 0)
                        {
                            destinationData[destinationStartIndex] = ImageBitHelper.MergeBytes(destinationData[destinationStartIndex], temp[sourceStartIndex], targetBitX);
                            sourceStartIndex++;
                            destinationStartIndex++;
                        }
                        if (effectiveTargetSizeInBytes > 0)
                        {
                            Buffer.BlockCopy(temp, sourceStartIndex, destinationData, destinationStartIndex, effectiveTargetSizeInBytes);
                        }
                        if (targetBitWidth > 0)
                        {
                            // Both indexes move past the whole bytes just copied and land on the
                            // partial last byte.
                            sourceStartIndex += effectiveTargetSizeInBytes;
                            destinationStartIndex += effectiveTargetSizeInBytes;
                            destinationData[destinationStartIndex] = ImageBitHelper.MergeBytes(temp[sourceStartIndex], destinationData[destinationStartIndex], targetBitWidth);
                        }
                    }
                    else
                    {
                        // When the run lies inside a single target byte, one four-argument merge
                        // uses both the start offset and the end offset; targetCopyX 2 with
                        // copyWidth 3 gives 2 and 5.
                        destinationData[destinationStartIndex] = ImageBitHelper.MergeBytes(destinationData[destinationStartIndex], temp[sourceStartIndex], targetBitX, targetBitWidth);
                    }
                }
            }
        }

        /// <summary>
        /// Calculate the percentage of pixels in the image which are considered "black" according to their grayscale value
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public double CalculateBlackness(int x, int y, int width, int height)
        {
            // Applies the same bounds rules as CopyRectangle, then lets the helper for the pixel
            // depth compute the value over the rectangle using _stride. 16-bit and other depths
            // throw NotSupportedException.
            byte[] pixels = GetPixels();

            if (pixels == null || _width == 0 || _height == 0)
            {
                throw new NotSupportedException("Cannot call Blackness on uninitialized image");
            }
            if (x < 0 || x >= _width)
            {
                throw new ArgumentException("Blackness: parameter is out of range", "x");
            }
            if (y < 0 || y >= _height)
            {
                throw new ArgumentException("Blackness: parameter is out of range", "y");
            }
            if (width <= 0 || x + width > _width)
            {
                throw new ArgumentException("Blackness: parameter is out of range", "width");
            }
            if (height <= 0 || y + height > _height)
            {
                throw new ArgumentException("Blackness: parameter is out of range", "height");
            }

            switch (_pixelFormat.BitsPerPixel)
            {
                case 1:
                    return ImageColorHelper.GetBlacknessBitonal(pixels, _stride, x, y, width, height);

                case 8:
                    return ImageColorHelper.GetBlacknessGrayscale(pixels, _stride, x, y, width, height);

                case 24:
                    return ImageColorHelper.GetBlacknessRgb24(pixels, _stride, x, y, width, height);

                case 32:
                    return ImageColorHelper.GetBlacknessRgb32(pixels, _stride, x, y, width, height);

                default:
                    throw new NotSupportedException("Blackness not supported for this image format");
            }
        }

        /// <summary>
        /// Split a color image into red, green and blue channels (not yet supporting Indexed formats)
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public unsafe List<Image> SplitRGBChannels()
        {
            // Only the bit depth is checked, so any format that reports 24 or 32 bits per pixel is
            // accepted.
            if (this.PixelFormat.BitsPerPixel != 24 &&
                this.PixelFormat.BitsPerPixel != 32)
            {
                throw new ArgumentException("Unsupport input format. Input image must be 24bit or 32bit per pixel.");
            }

            List<Image> splitedImages = new List<Image>(3);
            // Each channel is a new zero-filled Gray8 image with the same size and resolution, so
            // its stride is exactly Width.
            Image redImage = new Image(this.Width, this.Height, this.XResolution, this.YResolution, PixelFormatEnum.Gray8);
            Image greenImage = new Image(this.Width, this.Height, this.XResolution, this.YResolution, PixelFormatEnum.Gray8);
            Image blueImage = new Image(this.Width, this.Height, this.XResolution, this.YResolution, PixelFormatEnum.Gray8);

            int orginalStride = this.Stride;
            int targetStride = redImage.Stride;
            byte[] originalPixels = this.GetPixels();
            byte[] redPixelData = redImage.GetPixels();
            byte[] greenPixelData = greenImage.GetPixels();
            byte[] bluePixelData = blueImage.GetPixels();

            // 32-bit pixels carry a fourth byte, which is stepped over and not copied.
            bool withPadByte = false;
            if (this.PixelFormat.BitsPerPixel == 32)
            {
                withPadByte = true;
            }

            // All four arrays are pinned for the pointer loop. The channel constructors reject
            // zero sizes, so element 0 exists in the channel buffers; the source buffer must be
            // non-empty as well.
            fixed (byte* pData = &originalPixels[0], pRData = &redPixelData[0], pGData = &greenPixelData[0], pBData = &bluePixelData[0])
            {
                for (int i = 0; i < this.Height; i++)
                {
                    // Row pointers are recomputed from each stride at every row, so any source
                    // padding past Width pixels is skipped. The first, second and third byte of
                    // each pixel go, in that order, into the buffers of list entries 0, 1 and 2.
                    byte* pColorData = pData + i * orginalStride;
                    byte* pR = pRData + i * targetStride;
                    byte* pB = pGData + i * targetStride;
                    byte* pG = pBData + i * targetStride;

                    for (int j = 0; j < this.Width; j++)
                    {
                        *pR++ = *pColorData++;
                        *pB++ = *pColorData++;
                        *pG++ = *pColorData++;

                        if (withPadByte)
                        {// For 32bpp color
                            pColorData++;
                        }
                    }
                }
            }

            // Entries 0, 1 and 2 line up with the first, second and third parameters of
            // MergeRGBChannels, which is the order ScaleImage uses when it merges the channels
            // back.
            splitedImages.Add(redImage);
            splitedImages.Add(greenImage);
            splitedImages.Add(blueImage);

            return splitedImages;
        }

        /// <summary>
        /// Merge red, green and blue grayscale channels into a 24-bit color image
        /// </summary>
        /// <param name="redImage"></param>
        /// <param name="greenImage"></param>
        /// <param name="blueImage"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public unsafe static Image MergeRGBChannels(Image redImage, Image greenImage, Image blueImage)
        {
            if (redImage == null)
                throw new ArgumentNullException("redImage");
            if (greenImage == null)
                throw new ArgumentNullException("greenImage");
            if (blueImage == null)
                throw new ArgumentNullException("blueImage");

            // Sizes must match, but strides are not compared: all three inputs are read using the
            // red image's stride.
            if (redImage.Width != greenImage.Width ||
                redImage.Width != blueImage.Width)
                throw new ArgumentException("Image width is different");

            if (redImage.Height != greenImage.Height ||
                redImage.Height != blueImage.Height)
                throw new ArgumentException("Image height is different");

            // The output is a zero-filled image labelled Rgb24 with stride Width * 3; ScaleImage
            // relabels it when the bytes belong to another format.
            Image outputImage = new Image(redImage.Width, redImage.Height, redImage.XResolution,
                redImage.YResolution, PixelFormatEnum.Rgb24);

            int inputStride = redImage.Stride;
            int outputStride = outputImage.Stride;
            byte[] redData = redImage.GetPixels();
            byte[] greenData = greenImage.GetPixels();
            byte[] blueData = blueImage.GetPixels();
            byte[] outputData = outputImage.GetPixels();

            fixed (byte* pRData = &redData[0], pGData = &greenData[0], pBData = &blueData[0], pOutputData = &outputData[0])
            {
                for (int i = 0; i < redImage.Height; i++)
                {
                    byte* pR = pRData + i * inputStride;
                    byte* pG = pGData + i * inputStride;
                    byte* pB = pBData + i * inputStride;
                    byte* pRGB = pOutputData + i * outputStride;
                    // Writes the red, green and blue bytes in that order for each pixel; values
                    // 10, 20 and 30 at column 4 of a row land at bytes 12, 13 and 14 of that
                    // output row.
                    for (int j = 0; j < redImage.Width; j++)
                    {
                        *pRGB++ = *pR++;
                        *pRGB++ = *pG++;
                        *pRGB++ = *pB++;
                    }
                }
            }
            return outputImage;
        }
    }
}
