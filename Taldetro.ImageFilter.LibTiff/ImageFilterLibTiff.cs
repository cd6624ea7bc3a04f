using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Alnonex.Taldetro.ImageFilter
{
  /// <summary>
  /// Provides an implementation of the image filter based on the LibTiff.Net library (http://bitmiracle.com/libtiff.net).
  /// </summary>
  public partial class ImageFilterLibTiff : IImageFilter, IDisposable
  {
    private static IDictionary<ImageEncodingType, ImageFilterImportance> _supportedTypes;
    private static MyErrorHandler _errorHandler;
    private MemoryStream _tifEncoderMemoryStream;

    /// <summary>
    /// Gets the dictionary of supported image encoding types.
    /// </summary>
    /// <value>
    /// The dictionary of supported image encoding types.
    /// </value>
    public IDictionary<ImageEncodingType, ImageFilterImportance> SupportedTypes
    {
      get { return _supportedTypes; }
    }

    [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Keep supported image formats together")]
    static ImageFilterLibTiff()
    {
      _supportedTypes = new Dictionary<ImageEncodingType, ImageFilterImportance>
      {
        { ImageEncodingType.ImageEncodingTypeTiff, ImageFilterImportance.Low }
      };

      _errorHandler = new MyErrorHandler();
      Tiff.SetErrorHandler(_errorHandler);
    }

    #region Dispose

    /// <summary>
    /// Releases all resources used by this instance.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the resources used by this instance.
    /// </summary>
    /// <param name="disposing">if set to <c>true</c> [disposing].</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (_tifEncoderMemoryStream != null)
        {
          _tifEncoderMemoryStream.Dispose();
          _tifEncoderMemoryStream = null;
        }
      }
    }

    #endregion

    /// <summary>
    /// Gets the number of frames (pages) in the TIFF file.
    /// </summary>
    /// <param name="stream">The stream containing the image file. The stream must be seekable.</param>
    /// <returns>
    /// The number of frames (pages) in the image.
    /// </returns>
    public int GetFrameCount(Stream stream)
    {
      stream.Position = 0; // Reset the stream position

      using (Tiff tif = Tiff.ClientOpen("in-memory-framecount", "r", stream, new MyTiffStream()))
      {
        if (tif == null)
        {
          throw new ArgumentException("Invalid TIFF data");
        }

        return tif.NumberOfDirectories();
      }
    }

    /// <summary>
    /// Decodes a TIFF image that has been stored in a stream.
    /// </summary>
    /// <param name="stream">The stream containing the image file. The stream must be seekable.</param>
    /// <param name="pageIndex">The zero-based index of the frame.</param>
    /// <param name="width">The width of the decoded image.</param>
    /// <param name="height">The height of the decoded image.</param>
    /// <param name="stride">Number of bytes per row.</param>
    /// <param name="xresolution">The horizontal dots per inch (DPI) of the decoded image.</param>
    /// <param name="yresolution">The vertical dots per inch (DPI) of the decoded image.</param>
    /// <param name="pixelFormat">The pixel format of the pixels.</param>
    /// <param name="imageData">The pixels in an array with the specifiedFormat.</param>
    /// <exception cref="System.NotSupportedException">
    /// Missing IMAGELENGTH tag
    /// or Missing IMAGEWIDTH tag
    /// or Unsupported TIFF orientation ({0})
    /// or Unsupported photoMetric ({0})
    /// or Unsupported format (Gray16 and MINISWHITE)
    /// </exception>
    /// <exception cref="System.ArgumentException">
    /// Invalid TIFF data
    /// or Invalid page index {0}
    /// or Invalid TIFF file
    /// </exception>
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
    public void Decode(Stream stream, int pageIndex, out int width, out int height, out int stride, out double xresolution, out double yresolution, out ImagePixelFormat pixelFormat, out byte[] imageData)
    {
      if (stream == null)
      {
        throw new ArgumentNullException("stream");
      }

      xresolution = 0;
      yresolution = 0;

      short bps = 1; // BitsPerSample
      short spp = 1; // SamplesPerPixel
      int[] scanlineRgba = null;

      stream.Position = 0; // Reset the stream position

      using (Tiff tif = Tiff.ClientOpen("in-memory-decode", "r", stream, new MyTiffStream()))
      {
        if (tif == null)
        {
          throw new ArgumentException("Invalid TIFF file");
        }

        if (!tif.SetDirectory((short)pageIndex))
        {
          throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, "Invalid page index {0}", pageIndex));
        }

        FieldValue[] value = tif.GetField(TiffTag.IMAGELENGTH);
        if (value == null)
        {
          throw new NotSupportedException("Missing IMAGELENGTH tag");
        }
        height = value[0].ToInt();

        value = tif.GetField(TiffTag.IMAGEWIDTH);
        if (value == null)
        {
          throw new NotSupportedException("Missing IMAGEWIDTH tag");
        }
        width = value[0].ToInt();

        value = tif.GetField(TiffTag.XRESOLUTION);
        if (value != null)
        {
          xresolution = value[0].ToDouble();
        }

        value = tif.GetField(TiffTag.YRESOLUTION);
        if (value != null)
        {
          yresolution = value[0].ToDouble();
        }

        value = tif.GetField(TiffTag.BITSPERSAMPLE);
        if (value != null)
        {
          bps = value[0].ToShort();
        }

        value = tif.GetField(TiffTag.SAMPLESPERPIXEL);
        if (value != null)
        {
          spp = value[0].ToShort();
        }

        value = tif.GetField(TiffTag.ORIENTATION);
        Orientation orientation = Orientation.TOPLEFT;
        if (value != null)
        {
          orientation = (Orientation)value[0].ToInt();
          if (orientation != Orientation.TOPLEFT)
          {
            throw new NotSupportedException(String.Format(CultureInfo.CurrentCulture, "Unsupported TIFF orientation ({0})", orientation));
          }
        }

        pixelFormat = getPixelFormat(bps, spp);

        bool isWhiteZero = true;
        value = tif.GetField(TiffTag.PHOTOMETRIC);
        if (value != null)
        {
          Photometric photo = (Photometric)value[0].ToInt();

          if (pixelFormat.PixelFormatType == PixelFormatEnum.BlackWhite || pixelFormat.PixelFormatType == PixelFormatEnum.Gray8 || pixelFormat.PixelFormatType == PixelFormatEnum.Gray16)
          {
            if (photo != Photometric.MINISWHITE && photo != Photometric.MINISBLACK)
            {
              throw new NotSupportedException(String.Format(CultureInfo.CurrentCulture, "Unsupported photoMetric ({0})", photo));
            }

            if (photo == Photometric.MINISWHITE && pixelFormat.PixelFormatType == PixelFormatEnum.Gray16)
            {
              throw new NotSupportedException("Unsupported format (Gray16 and MINISWHITE)");
            }

            if (photo == Photometric.MINISBLACK)
            {
              isWhiteZero = false;
            }
          }
          else
          {
            isWhiteZero = false;
          }

          if (photo == Photometric.YCBCR)
          {
            scanlineRgba = new int[width * height];
            tif.ReadRGBAImageOriented(width, height, scanlineRgba, orientation);
          }
        }

        if (scanlineRgba == null)
        {
          stride = tif.ScanlineSize();
          imageData = new byte[stride * height];

          if (isWhiteZero)
          {
            byte[] tempBuffer = new byte[stride];

            for (int y = 0; y < height; y++)
            {
              tif.ReadScanline(tempBuffer, y);

              for (int i = 0; i < stride; i++)
              {
                tempBuffer[i] = (byte)(255 - tempBuffer[i]);
              }

              Array.Copy(tempBuffer, 0, imageData, y * stride, stride);
            }
          }
          else
          {
            for (int y = 0; y < height; y++)
            {
              tif.ReadScanline(imageData, y * stride, y, 0);
            }

            if (pixelFormat.PixelFormatType == PixelFormatEnum.Bgr32)
            {
              imageData = swapBGR32(imageData, width, height, stride);
            }
          }
        }
        else
        {
          stride = width * 3;
          imageData = new byte[stride * height];
          convertRGB32toRGB24(scanlineRgba, imageData, width, height);
          pixelFormat = ImagePixelFormats.Rgb24;
        }
      }
    }

    /// <summary>
    /// Encodes an image as a TIFF file.
    /// </summary>
    /// <param name="image">The image.</param>
    /// <param name="stream">The stream.</param>
    /// <param name="imageEncodingType">Type of the image encoding.</param>
    /// <param name="properties">The properties.</param>
    /// <exception cref="System.NotSupportedException">Format not supported</exception>
    public void Encode(Image image, Stream stream, ImageEncodingType imageEncodingType, Dictionary<ImageFilterProperty, int> properties)
    {
      if (imageEncodingType != ImageEncodingType.ImageEncodingTypeTiff)
      {
        throw new NotSupportedException("Format not supported");
      }

      addFrame(image, properties, stream, "w");
    }

    private static ImagePixelFormat getPixelFormat(int bps, int spp)
    {
      ImagePixelFormat fmt = ImagePixelFormats.Unknown;

      if (bps == 1 && spp == 1)
      {
        fmt = ImagePixelFormats.BlackWhite;
      }
      else if (bps == 8 && spp == 1)
      {
        fmt = ImagePixelFormats.Gray8;
      }
      else if (bps == 16 && spp == 1)
      {
        fmt = ImagePixelFormats.Gray16;
      }
      else if (bps == 8 && spp == 3)
      {
        fmt = ImagePixelFormats.Rgb24;
      }
      else if (bps == 8 && spp == 4)
      {
        fmt = ImagePixelFormats.Bgr32;
      }

      if (fmt.PixelFormatType == PixelFormatEnum.Unknown)
      {
        throw new NotSupportedException(String.Format(CultureInfo.CurrentCulture, "Unsupported TIFF format (bps={0}, spp={1})", bps, spp));
      }

      return fmt;
    }

    private static unsafe byte[] swapBGR24(byte[] sourceData, int width, int height, int stride)
    {
      byte[] returnBuffer = new byte[sourceData.Length];

      fixed (byte* bytePtr = &sourceData[0], returnPtr = &returnBuffer[0])
      {
        for (int y = 0; y < height; y++)
        {
          byte* source = bytePtr + (y * stride);
          byte* source1 = source + 1;
          byte* source2 = source1 + 1;

          byte* dest = returnPtr + (y * stride);
          byte* dest1 = dest + 1;
          byte* dest2 = dest1 + 1;

          for (int x = 0; x < width; x++)
          {
            *dest = *source2;
            *dest1 = *source1;
            *dest2 = *source;

            dest += 3;
            dest1 += 3;
            dest2 += 3;

            source2 += 3;
            source1 += 3;
            source += 3;
          }
        }
      }

      return returnBuffer;
    }

    private static unsafe byte[] swapBGR32(byte[] sourceData, int width, int height, int stride)
    {
      byte[] returnBuffer = new byte[sourceData.Length];

      fixed (byte* bytePtr = &sourceData[0], returnPtr = &returnBuffer[0])
      {
        for (int y = 0; y < height; y++)
        {
          byte* source = bytePtr + (y * stride);
          byte* source1 = source + 1;
          byte* source2 = source1 + 1;
          byte* source3 = source2 + 1;

          byte* dest = returnPtr + (y * stride);
          byte* dest1 = dest + 1;
          byte* dest2 = dest1 + 1;
          byte* dest3 = dest2 + 1;

          for (int x = 0; x < width; x++)
          {
            *dest = *source2;
            *dest1 = *source1;
            *dest2 = *source;
            *dest3 = *source3;

            dest += 4;
            dest1 += 4;
            dest2 += 4;
            dest3 += 4;

            source2 += 4;
            source1 += 4;
            source += 4;
            source3 += 4;
          }
        }
      }

      return returnBuffer;
    }

    private static void addFrame(Image image, Dictionary<ImageFilterProperty, int> properties, Stream stream, string mode)
    {
      if (image == null)
      {
        throw new ArgumentNullException("image");
      }

      byte[] imageData = image.GetPixels();
      if (imageData == null)
      {
        throw new ArgumentException("Cannot save an uninitialized Image object");
      }

      Compression compressionScheme = Compression.LZW;
      if (image.PixelFormat.BitsPerPixel == 1)
      {
        compressionScheme = Compression.CCITTFAX4;
      }

      int encoding;
      bool jpegEncoding = false;
      int jpegQuality = 20;

      if (properties != null && properties.TryGetValue(ImageFilterProperty.CompressionType, out encoding))
      {
        if (encoding == (int)ImageFilterCompressionType.LZW)
        {
          compressionScheme = Compression.LZW;
        }
        else if (encoding == (int)ImageFilterCompressionType.Ccitt3)
        {
          compressionScheme = Compression.CCITTFAX3;
        }
        else if (encoding == (int)ImageFilterCompressionType.Ccitt4)
        {
          compressionScheme = Compression.CCITTFAX4;
        }
        else if (encoding == (int)ImageFilterCompressionType.None)
        {
          compressionScheme = Compression.NONE;
        }
        else if (encoding == (int)ImageFilterCompressionType.Packbits)
        {
          compressionScheme = Compression.PACKBITS;
        }
        else if (encoding == (int)ImageFilterCompressionType.Zip)
        {
          compressionScheme = Compression.DEFLATE;
        }
        else if (encoding == (int)ImageFilterCompressionType.Jpeg)
        {
          compressionScheme = Compression.JPEG;
          jpegEncoding = true;
        }
      }

      Photometric photoScheme = Photometric.RGB;
      if (image.PixelFormat.ColorsPerPixel == 1)
      {
        photoScheme = Photometric.MINISBLACK;
      }
      else if (image.PixelFormat.PixelFormatType == PixelFormatEnum.Bgr24)
      {
        imageData = swapBGR24(imageData, image.Width, image.Height, image.Stride);
      }
      else if (image.PixelFormat.PixelFormatType == PixelFormatEnum.Bgr32 || image.PixelFormat.PixelFormatType == PixelFormatEnum.Bgra32)
      {
        imageData = swapBGR32(imageData, image.Width, image.Height, image.Stride);
      }
      else if (image.PixelFormat.ColorsPerPixel == 0)
      {
        throw new NotSupportedException("Unknown pixel format");
      }

      using (Tiff tif = Tiff.ClientOpen("in-memory-addframe", mode, stream, new MyTiffStream()))
      {
        tif.SetField(TiffTag.IMAGEWIDTH, image.Width);
        tif.SetField(TiffTag.IMAGELENGTH, image.Height);
        tif.SetField(TiffTag.SAMPLESPERPIXEL, image.PixelFormat.ColorsPerPixel);
        tif.SetField(TiffTag.BITSPERSAMPLE, image.PixelFormat.BitsPerColorChannel);
        tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
        tif.SetField(TiffTag.ROWSPERSTRIP, image.Height);
        tif.SetField(TiffTag.XRESOLUTION, image.XResolution);
        tif.SetField(TiffTag.YRESOLUTION, image.YResolution);
        tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tif.SetField(TiffTag.PHOTOMETRIC, photoScheme);
        tif.SetField(TiffTag.COMPRESSION, compressionScheme);
        if (jpegEncoding)
        {
          tif.SetField(TiffTag.JPEGQUALITY, jpegQuality);
        }

        tif.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
        tif.SetField(TiffTag.SOFTWARE, ImageFilterManager.ImageProducerEndorseString);

        for (int i = 0; i < image.Height; i++)
        {
          tif.WriteScanline(imageData, i * image.Stride, i, 0);
        }
      }
    }

    /// <summary>
    /// Determines whether the image filter can encode the specified image with the specified property.
    /// </summary>
    /// <param name="imageEncodingType">Type of the image encoding.</param>
    /// <param name="property">The property.</param>
    /// <returns>
    ///   <c>true</c> if the image filter can encode the image; otherwise, <c>false</c>.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">property</exception>
    public bool CheckEncodingCapability(ImageEncodingType imageEncodingType, ImageFilterPropertyValue property)
    {
      if (property == null)
      {
        throw new ArgumentNullException("property");
      }

      if (imageEncodingType != ImageEncodingType.ImageEncodingTypeTiff)
      {
        return false;
      }

      switch (property.PropertyType)
      {
        case ImageFilterProperty.None:
        case ImageFilterProperty.CompressionType:
        default:
          return true;
      }
    }

    /// <summary>
    /// Initializes the TIFF encoder frames for the specified image encoding type (currently only supports Tif).
    /// </summary>
    /// <param name="imageEncodingType">Type of the image encoding.</param>
    /// <exception cref="System.InvalidOperationException">Frames already initialized</exception>
    /// <exception cref="System.NotSupportedException">Format not supported</exception>
    public void InitFrames(ImageEncodingType imageEncodingType)
    {
      if (_tifEncoderMemoryStream != null)
      {
        throw new InvalidOperationException("Frames already initialized");
      }

      if (imageEncodingType != ImageEncodingType.ImageEncodingTypeTiff)
      {
        throw new NotSupportedException("Format not supported");
      }

      _tifEncoderMemoryStream = new MemoryStream();
    }

    /// <summary>
    /// Adds the image frame using the specified properties.
    /// </summary>
    /// <param name="image">The image.</param>
    /// <param name="properties">The properties.</param>
    /// <exception cref="System.InvalidOperationException">Frames not initialized</exception>
    public void AddFrame(Image image, Dictionary<ImageFilterProperty, int> properties)
    {
      if (_tifEncoderMemoryStream == null)
      {
        throw new InvalidOperationException("Frames not initialized");
      }

      addFrame(image, properties, _tifEncoderMemoryStream, "a");
      _tifEncoderMemoryStream.Position = 0; // Reset to enable an AddFrame next
    }

    /// <summary>
    /// Saves the frames to the specified stream as a TIFF file.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <exception cref="System.InvalidOperationException">Frames not initialized</exception>
    public void SaveFrames(Stream stream)
    {
      if (_tifEncoderMemoryStream == null)
      {
        throw new InvalidOperationException("Frames not initialized");
      }

      _tifEncoderMemoryStream.WriteTo(stream);
      _tifEncoderMemoryStream.Dispose();
      _tifEncoderMemoryStream = null;
    }
  }
}
