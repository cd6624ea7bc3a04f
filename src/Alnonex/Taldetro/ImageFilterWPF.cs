/*
 * Decodes and encodes raster images through the WPF imaging codecs, moving pixels between WPF
 * bitmaps and packed byte arrays. Decode rewinds the stream and picks one frame. It maps the WPF
 * pixel format to an ImagePixelFormats value, copies rows with no padding, and flips byte values
 * when the frame uses a palette whose first entry is white. Encode writes one image with an
 * encoder chosen per type. InitFrames, AddFrame and SaveFrames build a multi-frame output on the
 * shared _framesEncoder field and must be called in that order. CheckEncodingCapability answers up
 * front which compression choices the encoders accept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Alnonex.Taldetro
{
    /// <summary>
    /// Image Filter that supports below codecs: TIFF,BMP,GIF,JPEG,PNG.
    /// </summary>
    internal class ImageFilterWPF : IImageFilter
    {
        /// <summary>
        /// Null until InitFrames creates it; AddFrame and SaveFrames use it without a null check,
        /// so InitFrames must run first. InitFrames refuses to run twice, and nothing here clears
        /// the field, so one instance builds at most one multi-frame output.
        /// </summary>
        BitmapEncoder _framesEncoder;

        /// <summary>
        /// Static, so every instance shares this table; each listed type is ranked Low, and PDF has
        /// no entry.
        /// </summary>
        private static IDictionary<ImageEncodingType, ImageFilterImportance> _supportedTypes = new Dictionary<ImageEncodingType, ImageFilterImportance>()
        {
            { ImageEncodingType.ImageEncodingTypeTiff, ImageFilterImportance.Low },
            { ImageEncodingType.ImageEncodingTypeJpg, ImageFilterImportance.Low },
            {ImageEncodingType.ImageEncodingTypeBmp, ImageFilterImportance.Low },
            {ImageEncodingType.ImageEncodingTypePng, ImageFilterImportance.Low },
            {ImageEncodingType.ImageEncodingTypeGif, ImageFilterImportance.Low },
            {ImageEncodingType.ImageEncodingTypeWmp, ImageFilterImportance.Low },
        };

        #region IImageFilter Members

        /// <summary>
        /// Return supported codecs
        /// </summary>
        public IDictionary<ImageEncodingType, ImageFilterImportance> SupportedTypes
        {
            get
            {
                // Hands every caller the same static dictionary rather than a copy, so any change
                // made through it is seen by all instances.
                return _supportedTypes;
            }
        }

        /// <summary>
        /// Returns number of supported frames
        /// </summary>
        /// <param name="stream">The stream containing image data</param>
        /// <returns>Number of frames</returns>
        public int GetFrameCount(Stream stream)
        {
            // OnLoad decodes everything up front, so Frames.Count is known before returning; the
            // stream is read from its current position, since unlike Decode this method does not
            // rewind it.
            BitmapDecoder decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            return decoder.Frames.Count;
        }

        /// <summary>
        /// Decodes specified image page(frame) and returns raw data.
        /// </summary>
        /// <param name="stream">imput data stream</param>
        /// <param name="pageIndex">page index</param>
        /// <param name="width">width in pixels</param>
        /// <param name="height">height in pixels</param>
        /// <param name="stride">stride, number of bytes in the one line of bitonal raster</param>
        /// <param name="xresolution">horizontal resolution</param>
        /// <param name="yresolution">vertical resolution</param>
        /// <param name="pixelFormat">returned pixel format</param>
        /// <param name="imageData">raw image data in imageData</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.GC.Collect")]
        public void Decode(Stream stream, int pageIndex, out int width, out int height, out int stride, out double xresolution, out double yresolution, out ImagePixelFormat pixelFormat, out byte[] imageData)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Make sure that stream is position 0
            stream.Position = 0L;
            // Holds whichever frame the two branches below select; everything after this reads
            // only from it.
            BitmapSource bitmapSource = null;

            // Only pages above 0 need the full decoder and its bounds check; 0 or a negative index
            // goes to the else branch and yields the first frame. The two paths also differ in
            // create options: PreservePixelFormat here, None below.
            if (pageIndex > 0)
            {
                BitmapDecoder bitmapDecoder = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                if (pageIndex >= bitmapDecoder.Frames.Count)
                {
                    // For pageIndex 3 on a two-frame file the message reads "3>=2".
                    throw new ArgumentException(String.Format("{0}>={1}", pageIndex, bitmapDecoder.Frames.Count), "pageIndex");
                }

                bitmapSource = bitmapDecoder.Frames[pageIndex];
            }
            else
            {
                // BitmapFrame.Create on a stream returns the first frame, which is page 0.
                bitmapSource = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            // workaround !! Because Ccitt4 decompresion uses a lot unmanaged memory
            System.GC.Collect();

            // Width and height are in pixels; stride is worked out from them further down.
            width = bitmapSource.PixelWidth;
            height = bitmapSource.PixelHeight;

            // Resolution comes straight from the frame's DPI values and is not checked or rounded.
            xresolution = bitmapSource.DpiX;
            yresolution = bitmapSource.DpiY;

            // Becomes true only in the two palette branches below, and only when palette entry 0
            // is white.
            bool isInvertedGrayscale = false;

            // Direct formats map one to one; palette formats are accepted only when their palette
            // can be read as black-and-white or gray, and then the raw indices are reported as
            // pixel values.
            if (bitmapSource.Format == PixelFormats.BlackWhite)
            {
                pixelFormat = ImagePixelFormats.BlackWhite;
            }
            else if (bitmapSource.Format == PixelFormats.Gray8)
            {
                pixelFormat = ImagePixelFormats.Gray8;
            }
            else if (bitmapSource.Format == PixelFormats.Gray16)
            {
                pixelFormat = ImagePixelFormats.Gray16;
            }
            else if (bitmapSource.Format == PixelFormats.Rgb24)
            {
                pixelFormat = ImagePixelFormats.Rgb24;
            }
            else if (bitmapSource.Format == PixelFormats.Bgr24)
            {
                pixelFormat = ImagePixelFormats.Bgr24;
            }
            else if (bitmapSource.Format == PixelFormats.Bgr32)
            {
                pixelFormat = ImagePixelFormats.Bgr32;
            }
            else if (bitmapSource.Format == PixelFormats.Bgra32)
            {
                pixelFormat = ImagePixelFormats.Bgra32;
            }
            else if (bitmapSource.Format == PixelFormats.Indexed1)
            {
                // A 1-bit palette must be exactly opaque black plus opaque white, in either order;
                // the bits are then passed on as BlackWhite.
                if (!isBlackWhitePalette(bitmapSource.Palette))
                {
                    throw new NotSupportedException("Color palette is not supported. Palette must be BlackWhite");
                }
                pixelFormat = ImagePixelFormats.BlackWhite;
                isInvertedGrayscale = isInvertedGrayscalePalette(bitmapSource.Palette);
            }
            else if (bitmapSource.Format == PixelFormats.Indexed8)
            {
                // An 8-bit palette counts as gray when each entry has R = G = B. The index bytes
                // are then reported as Gray8 values, which equal the real gray levels only when
                // entry i is gray level i or, after the inversion below, 255 - i.
                if (!isGrayscalePalette(bitmapSource.Palette))
                {
                    throw new NotSupportedException("Color palette is not supported. Palette must be grayscale.");
                }
                pixelFormat = ImagePixelFormats.Gray8;
                isInvertedGrayscale = isInvertedGrayscalePalette(bitmapSource.Palette);
            }
            else
            {
                // Any other WPF format, for example a CMYK or 10-bit-per-channel one, stops the
                // decode here.
                throw new ArgumentException(String.Format("Unsupported pixel format {0}.", bitmapSource.Format.ToString()));
            }

            // Rows are packed with no padding. For example, width 10 at 1 bit gives (10 + 7) / 8 =
            // 2 bytes, and width 10 at 24 bits gives 30 bytes. A bit depth not listed gives stride
            // 0 and an empty buffer.
            switch (pixelFormat.BitsPerPixel)
            {
                case 1:
                    stride = (width + 7) / 8;
                    break;
                case 8:
                    stride = width;
                    break;
                case 16:
                    stride = width * 2;
                    break;
                case 24:
                    stride = width * 3;
                    break;
                case 32:
                    stride = width * 4;
                    break;
                default:
                    stride = 0;
                    break;
            }

            byte[] rawImageData = new byte[stride * height];
            // CopyPixels fills every row at exactly this stride, so the array holds stride *
            // height bytes in top-to-bottom row order.
            bitmapSource.CopyPixels(rawImageData, stride, 0);

            // Convert image with inverted color to 255 - value
            if (isInvertedGrayscale)
            {
                // The whole buffer is inverted byte by byte. For Gray8, 30 becomes 225. For 1-bit
                // data, 255 - b is a bitwise NOT, so all eight pixels in each byte flip, the
                // padding bits included.
                for (int i = (stride * height) - 1; i >= 0; i--)
                {
                    rawImageData[i] = (byte)(255 - rawImageData[i]);
                }
            }

            imageData = rawImageData;
        }

        /// <summary>
        /// Needs exactly two opaque entries, one pure white and one pure black, in either order;
        /// any other count or tint returns false.
        /// </summary>
        private static bool isBlackWhitePalette(BitmapPalette palette)
        {
            if (palette.Colors.Count != 2)
            {
                return false;
            }
            if (palette.Colors[0].A != 255 || palette.Colors[1].A != 255)
            {
                return false;
            }

            if (palette.Colors[0].R == 255 && palette.Colors[0].G == 255 && palette.Colors[0].B == 255
                && palette.Colors[1].R == 0 && palette.Colors[1].G == 0 && palette.Colors[1].B == 0)
            {
                return true;
            }
            if (palette.Colors[0].R == 0 && palette.Colors[0].G == 0 && palette.Colors[0].B == 0
                && palette.Colors[1].R == 255 && palette.Colors[1].G == 255 && palette.Colors[1].B == 255)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every entry must be opaque with equal R, G and B. Count and order are not checked, so an
        /// empty palette returns true.
        /// </summary>
        private static bool isGrayscalePalette(BitmapPalette palette)
        {
            foreach (Color color in palette.Colors)
            {
                if (color.A != 255)
                {
                    return false;
                }
                if (color.R != color.G || color.R != color.B)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks only at entry 0, and a 255 in any single channel counts. After the grayscale or
        /// black-and-white checks above, that means entry 0 is white, so index 0 is white and the
        /// values must be inverted.
        /// </summary>
        private static bool isInvertedGrayscalePalette(BitmapPalette palette)
        {
            if (palette.Colors != null && palette.Colors.Count > 0)
            {
                if (palette.Colors[0].R == 255 ||
                    palette.Colors[0].G == 255 ||
                    palette.Colors[0].B == 255
                   )
                {
                    // Inverted grayscale
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check if encoding is supported
        /// </summary>
        /// <param name="imageEncodingType">encoding type</param>
        /// <param name="property">compression property</param>
        /// <returns>true if the encoding is supported</returns>
        public bool CheckEncodingCapability(ImageEncodingType imageEncodingType, ImageFilterPropertyValue property)
        {
            // The null check comes before the PDF test, so a null property throws even for PDF.
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            // PDF is never encodable here, whatever the property says.
            if (imageEncodingType == ImageEncodingType.ImageEncodingTypePdf)
            {
                return false;
            }

            // Only the compression type is examined; any other property is reported as supported
            // for every non-PDF type, including types Encode does not handle.
            if (property.PropertyType == ImageFilterProperty.CompressionType)
            {
                switch (imageEncodingType)
                {
                    case ImageEncodingType.ImageEncodingTypeTiff:
                        // The int value is cast to the enum. A value matching none of these cases
                        // leaves the inner switch through the break and ends at the final return
                        // true.
                        switch ((ImageFilterCompressionType)property.Value)
                        {
                            case ImageFilterCompressionType.Default:
                                return true;
                            case ImageFilterCompressionType.None:
                                return true;
                            case ImageFilterCompressionType.LZW:
                                return true;
                            case ImageFilterCompressionType.Ccitt3:
                                return true;
                            case ImageFilterCompressionType.Ccitt4:
                                return true;
                            case ImageFilterCompressionType.Zip:
                                return true;
                            case ImageFilterCompressionType.Packbits:
                                return false;
                            case ImageFilterCompressionType.Jpeg:
                                return false;
                        }
                        break;
                    case ImageEncodingType.ImageEncodingTypeJpg:
                        switch ((ImageFilterCompressionType)property.Value)
                        {
                            case ImageFilterCompressionType.Default:
                                return true;
                            case ImageFilterCompressionType.Jpeg:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        // BMP, PNG, GIF, WMP and any other type accept only Default compression.
                        switch ((ImageFilterCompressionType)property.Value)
                        {
                            case ImageFilterCompressionType.Default:
                                return true;
                            default:
                                return false;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Save image to a file
        /// </summary>
        /// <param name="image">image to save</param>
        /// <param name="stream">output data stream</param>
        /// <param name="imageEncodingType">encoding type</param>
        /// <param name="properties">format properties</param>
        public void Encode(Image image, Stream stream, ImageEncodingType imageEncodingType, Dictionary<ImageFilterProperty, int> properties)
        {
            if (image == null)
            {
                throw new ArgumentException("missing image", "image");
            }

            if (image.GetPixels() == null)
            {
                throw new ArgumentException("Cannot save an uninitialized Image object");
            }

            // The conversion runs before the encoder is chosen, so an unsupported type is
            // converted first and only then rejected below.
            BitmapSource bitmapSource = image.ConvertToBitmapSource();

            BitmapEncoder encoder = null;
            switch (imageEncodingType)
            {
                case ImageEncodingType.ImageEncodingTypeTiff:
                    {
                        TiffBitmapEncoder tiffBitmapEncoder = new TiffBitmapEncoder();
                        // Compression is set on the encoder before the frame is added and saved;
                        // for TIFF, bitonal images default to CCITT4.
                        setTiffCompression(tiffBitmapEncoder, image, properties);
                        encoder = tiffBitmapEncoder;
                        break;
                    }
                case ImageEncodingType.ImageEncodingTypeJpg:
                    {
                        JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                        setJpegCompression(jpegBitmapEncoder, properties);
                        encoder = jpegBitmapEncoder;
                        break;
                    }
                case ImageEncodingType.ImageEncodingTypeBmp:
                    encoder = new BmpBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypePng:
                    encoder = new PngBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypeGif:
                    encoder = new GifBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypeWmp:
                    encoder = new WmpBitmapEncoder();
                    break;
                // PDF and any other unlisted type leave encoder null, which leads to the
                // NotSupportedException below.
                default:
                    break;
            }

            if (encoder == null)
            {
                throw new NotSupportedException();
            }

            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            // Writes from the stream's current position; the stream is neither rewound nor closed
            // here.
            encoder.Save(stream);
        }

        /// <summary>
        /// Initialize frames
        /// </summary>
        /// <param name="imageEncodingType">encoding type</param>
        public void InitFrames(ImageEncodingType imageEncodingType)
        {
            // Guards the one-shot rule described on _framesEncoder.
            if (_framesEncoder != null)
            {
                throw new System.NotSupportedException("Frames already initialized");
            }

            switch (imageEncodingType)
            {
                // Only the encoder is created here; compression is applied per AddFrame call from
                // that call's properties.
                case ImageEncodingType.ImageEncodingTypeTiff:
                    _framesEncoder = new TiffBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypeBmp:
                    _framesEncoder = new BmpBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypeJpg:
                    _framesEncoder = new JpegBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypePng:
                    _framesEncoder = new PngBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypeGif:
                    _framesEncoder = new GifBitmapEncoder();
                    break;
                case ImageEncodingType.ImageEncodingTypeWmp:
                    _framesEncoder = new WmpBitmapEncoder();
                    break;
                default:
                    throw new ArgumentException("Unsupported image encoding type specified.");
            }
        }

        /// <summary>
        /// Add frame for multipage image
        /// </summary>
        /// <param name="image">image to save</param>
        /// <param name="properties">format properties</param>
        public void AddFrame(Image image, Dictionary<ImageFilterProperty, int> properties)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            // A codec whose CodecInfo does not report multi-frame support takes one frame; the
            // second AddFrame throws.
            if (!_framesEncoder.CodecInfo.SupportsMultipleFrames && _framesEncoder.Frames.Count > 0)
            {
                throw new ArgumentException("Multiple frame are not supported by this image encoding type");
            }

            // Each call writes the encoder-wide compression or quality setting, so the value from
            // the last AddFrame is the one in place when SaveFrames runs.
            if (_framesEncoder is TiffBitmapEncoder)
            {
                setTiffCompression((TiffBitmapEncoder)_framesEncoder, image, properties);
            }
            else if (_framesEncoder is JpegBitmapEncoder)
            {
                setJpegCompression((JpegBitmapEncoder)_framesEncoder, properties);
            }

            // Frames keep the order of the AddFrame calls.
            BitmapFrame frame = BitmapFrame.Create(image.ConvertToBitmapSource());
            _framesEncoder.Frames.Add(frame);
        }

        /// <summary>
        /// Save image that contains multiple frames to file
        /// </summary>
        /// <param name="stream">output data stream</param>
        public void SaveFrames(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Writes every frame added so far, in one pass, to the given stream.
            _framesEncoder.Save(stream);
        }

        private static void setTiffCompression(TiffBitmapEncoder tiffBitmapEncoder, Image image, Dictionary<ImageFilterProperty, int> properties)
        {
            // In general TiffCompressOption.Default should be technically the best choice to use 
            //   but for some reason this is compiled into None
            // So just specify what we determine to be the best choice ourselves right away
            TiffCompressOption tiffCompressOption = TiffCompressOption.Default;
            // Default is the starting choice for images that are not 1 bit per pixel; bitonal
            // images start at CCITT4.
            if (image.PixelFormat.BitsPerPixel == 1)
            {
                // CCITT4 is the best option for bitonal data
                tiffCompressOption = TiffCompressOption.Ccitt4;
            }

            int intValue;
            // The int is read as a TIFF Compression tag code: 1 none, 3 CCITT3, 4 CCITT4, 5 LZW, 8
            // Zip. Any other code, or a missing key, keeps the choice made above. For example,
            // 32773 leaves a 1-bit image on CCITT4.
            if (properties != null && properties.TryGetValue(ImageFilterProperty.CompressionType, out intValue))
            {
                // According to http://www.awaresystems.be/imaging/tiff/extensions/colordfaxfiletype.htm
                //  value 5 is most likely LZW
                if (intValue == 5)
                {
                    tiffCompressOption = TiffCompressOption.Lzw;
                }
                else if (intValue == 1)
                {
                    tiffCompressOption = TiffCompressOption.None;
                }
                else if (intValue == 3)
                {
                    tiffCompressOption = TiffCompressOption.Ccitt3;
                }
                else if (intValue == 4)
                {
                    tiffCompressOption = TiffCompressOption.Ccitt4;
                }
                else if (intValue == 8)
                {
                    tiffCompressOption = TiffCompressOption.Zip;
                }
            }

            // Setting the encoder property here means the choice applies to whatever frames the
            // encoder writes when saved.
            tiffBitmapEncoder.Compression = tiffCompressOption;
        }

        private static void setJpegCompression(JpegBitmapEncoder jpegBitmapEncoder, Dictionary<ImageFilterProperty, int> properties)
        {
            int qualityLevel;
            // Only the CompressionLevel key is read, and its int is passed through unchanged as
            // the JPEG quality; if the key is absent, the encoder keeps its own default quality.
            if (properties != null && properties.TryGetValue(ImageFilterProperty.CompressionLevel, out qualityLevel))
            {
                jpegBitmapEncoder.QualityLevel = qualityLevel;
            }
        }

        #endregion
    }
}
