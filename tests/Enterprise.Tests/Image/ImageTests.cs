/*
 * Exercises the imaging layer with xUnit on images built in memory, either from seeded random
 * bytes or from explicit pixel bytes. Those images are encoded and decoded as TIFF, rotated,
 * inserted into one another, converted, scaled and measured. Each test checks the resulting pixel
 * bytes, pixel format, size and resolution against expected values. The tests share no state, and
 * the seeds keep every random image the same from run to run.
 */
using System;
using System.IO;
using System.Linq;
using Alnonex.Taldetro;
using Alnonex.Taldetro.ImageProcessing;
using Xunit;

namespace Enterprise.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// Builds a square-dpi image of the given format and overwrites its whole pixel buffer with
        /// bytes from a Random seeded by the caller, so a seed always gives the same content.
        /// </summary>
        private static Image Noise(int w, int h, PixelFormatEnum format, double dpi, int seed)
        {
            var img = new Image(w, h, dpi, dpi, format);
            new Random(seed).NextBytes(img.GetPixels());
            return img;
        }

        // Image(byte[], w, h, dpiX, dpiY, stride, format) can't be bound from outside Enterprise on Mono: it stands after Image(BitmapSource)
        private static Image Make(int w, int h, PixelFormatEnum format, params byte[] pixels)
        {
            // The resolution is fixed at 200 dpi. The conversion and scaling tests rely on that:
            // bitonal conversion keeps 200, and scaling to half the width expects 100. The given
            // bytes fill the buffer from its start, and Array.CopyTo throws if there are more
            // bytes than the buffer holds.
            var img = new Image(w, h, 200, 200, format);
            pixels.CopyTo(img.GetPixels(), 0);
            return img;
        }

        /// <summary>
        /// One byte per pixel, so for example Gray(3, 2, 1..6) has rows "1 2 3" and "4 5 6".
        /// </summary>
        private static Image Gray(int w, int h, params byte[] pixels) => Make(w, h, PixelFormatEnum.Gray8, pixels);

        [Fact]
        public void MultiPageTiffRoundTripsThroughThePlugIn()
        {
            // The three pages differ in format, size and dpi, so the round trip has to keep each
            // page's own properties rather than those of one page.
            var pages = new[] { Noise(16, 5, PixelFormatEnum.BlackWhite, 300, 1), Noise(7, 4, PixelFormatEnum.Gray8, 200, 2), Noise(5, 3, PixelFormatEnum.Bgr32, 150, 3) };
            var tif = new MemoryStream();
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                foreach (var page in pages) encoder.AddFrame(page);
                encoder.Save(tif);
            }

            // The encoded stream must be claimed by the LibTiff filter, which is checked by the
            // filter's class name.
            Assert.Equal("ImageFilterLibTiff", ImageFilterManager.GetImageFilter(tif).GetType().Name);
            // A fresh stream over a copy of the bytes starts at position zero, whatever position
            // filter detection left in tif.
            using (var decoder = new ImageDecoder(new MemoryStream(tif.ToArray())))
            {
                Assert.Equal(3, decoder.FrameCount);
                for (int i = 0; i < 3; i++)
                {
                    Image read = decoder.GetImageFromFrame(i);
                    Assert.Equal(pages[i].PixelFormat, read.PixelFormat);
                    Assert.Equal(new[] { pages[i].Width, pages[i].Height }, new[] { read.Width, read.Height });
                    Assert.Equal(pages[i].XResolution, read.XResolution);
                    Assert.Equal(pages[i].GetPixels(), read.GetPixels());
                }
            }
            // The single-frame Encode together with the byte-array constructor must also give the
            // gray page back unchanged.
            Assert.Equal(pages[1].GetPixels(), new Image(pages[1].Encode()).GetPixels());
        }

        /// <summary>
        /// Traced on the 3x2 image: clockwise, the first column read bottom-up (4, 1) becomes the
        /// first row of a 2-wide result. Counterclockwise, the last column read top-down (3, 6)
        /// comes first. Upside down reverses all six bytes.
        /// </summary>
        [Theory]
        [InlineData(RotationType.NoRotation, 3, "1 2 3 4 5 6")]
        [InlineData(RotationType.Clockwise, 2, "4 1 5 2 6 3")]
        [InlineData(RotationType.Counterclockwise, 2, "3 6 2 5 1 4")]
        [InlineData(RotationType.Upsidedown, 3, "6 5 4 3 2 1")]
        public void RotateByType(RotationType rotation, int width, string pixels)
        {
            Image rotated = Gray(3, 2, 1, 2, 3, 4, 5, 6).Rotate(rotation);
            Assert.Equal(width, rotated.Width);
            Assert.Equal(pixels, string.Join(" ", rotated.GetPixels()));

            // bitonal and 32-bit images turn the same way as gray ones
            foreach (var format in new[] { PixelFormatEnum.BlackWhite, PixelFormatEnum.Bgr32 })
            {
                // A width of 19 does not fill the last byte of a bitonal row, so the padding bits
                // are part of the test. Both sides are compared after grayscale conversion, so
                // only the turning itself has to agree.
                Image image = Noise(19, 5, format, 200, 4);
                Assert.Equal(image.ConvertToGrayscale().Rotate(rotation).GetPixels(), image.Rotate(rotation).ConvertToGrayscale().GetPixels());
            }
        }

        [Fact]
        public void InsertIntoOneByteKeepsTheBitsAroundIt()
        {
            // The row holds 8 white pixels (all bits set). Three black pixels inserted at x = 2
            // clear bits 2 to 4, counted from the most significant bit: 11000111 = 0xC7.
            Image page = Make(8, 1, PixelFormatEnum.BlackWhite, 0xFF);
            page.Insert(Make(3, 1, PixelFormatEnum.BlackWhite, 0x00), 2, 0);
            Assert.Equal(new byte[] { 0xC7 }, page.GetPixels());
        }

        [Theory]
        [InlineData(PixelFormatEnum.Bgr24, 300)] // A4 pages
        [InlineData(PixelFormatEnum.Gray8, 600)]
        public void BlacknessOfAWhiteFullPageScanIsZero(PixelFormatEnum format, int dpi)
        {
            // 8.27 x 11.69 inches is A4. That gives 2481 x 3507 pixels at 300 dpi and 4962 x 7014
            // at 600 dpi.
            int w = 827 * dpi / 100, h = 1169 * dpi / 100;
            Image page = new Image(w, h, dpi, dpi, format);
            byte[] pixels = page.GetPixels();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = 255;
            // Every byte is 255, which is white in both formats, so the blackness of the whole
            // page must be zero to six decimal places.
            Assert.Equal(0.0, page.CalculateBlackness(0, 0, w, h), 6);
        }

        [Fact]
        public void ConvertToBitonalThresholdsAtMiddleGray()
        {
            // The four pixels have gray levels 0, 127, 128 and 255. 0 and 127 become black (bit
            // clear) and 128 and 255 become white (bit set), so the first nibble is 0011 and the
            // unused low bits stay zero: 0x30.
            Image bitonal = ColorConversion.ConvertToBitonal(Make(4, 1, PixelFormatEnum.Bgr24, 0, 0, 0, 127, 127, 127, 128, 128, 128, 255, 255, 255));
            Assert.Equal(ImagePixelFormats.BlackWhite, bitonal.PixelFormat);
            Assert.Equal(new byte[] { 0x30 }, bitonal.GetPixels());
            Assert.Equal(200, bitonal.XResolution);
        }

        [Fact]
        public void ScaleImageAveragesAndKeepsPhysicalSize()
        {
            // The 4x2 image becomes 2x1, so each output pixel averages a 2x2 block: four zeros
            // give 0 and four 255s give 255. Halving the pixel count across the width halves the
            // dpi from 200 to 100, which keeps the physical size.
            Image gray = Gray(4, 2, 0, 0, 255, 255, 0, 0, 255, 255).ScaleImage(2, 1);
            Assert.Equal(new byte[] { 0, 255 }, gray.GetPixels());
            Assert.Equal(100, gray.XResolution);

            // bitonal 32x16, left half black: reduced by 16 to gray
            var bits = Enumerable.Range(0, 64).Select(i => (byte)(i % 4 < 2 ? 0x00 : 0xFF)).ToArray();
            // Each 32-pixel row is 4 bytes, and i % 4 < 2 makes the first two bytes of every row
            // black. A reduction by 16 gives two gray pixels, 0 and 255, and 200 / 16 = 12.5 dpi.
            Image fromBitonal = Make(32, 16, PixelFormatEnum.BlackWhite, bits).ScaleImage(2, 1);
            Assert.Equal(ImagePixelFormats.Gray8, fromBitonal.PixelFormat);
            Assert.Equal(new byte[] { 0, 255 }, fromBitonal.GetPixels());
            Assert.Equal(12.5, fromBitonal.XResolution);

            // The two Bgr32 pixels are averaged per channel into one Bgr24 pixel: (10+30)/2 = 20,
            // (20+40)/2 = 30, (30+50)/2 = 40. The fourth byte of each pixel is dropped.
            Image color = Make(2, 1, PixelFormatEnum.Bgr32, 10, 20, 30, 0, 30, 40, 50, 0).ScaleImage(1, 1);
            Assert.Equal(ImagePixelFormats.Bgr24, color.PixelFormat);
            Assert.Equal(new byte[] { 20, 30, 40 }, color.GetPixels());
        }

        [Theory]
        [InlineData(PixelFormatEnum.Rgb24, new byte[] { 10, 20, 30 })]
        [InlineData(PixelFormatEnum.Bgr24, new byte[] { 30, 20, 10 })]
        public void ColorTiffKeepsChannelOrder(PixelFormatEnum format, byte[] expectedRgb)
        {
            // The same three bytes mean R,G,B for Rgb24 but B,G,R for Bgr24. Both are read back as
            // Rgb24, so the Bgr24 pixel must come out reversed as 30, 20, 10.
            var image = Make(1, 1, format, 10, 20, 30);
            Image read = new Image(new MemoryStream(image.Encode()));
            Assert.Equal(ImagePixelFormats.Rgb24, read.PixelFormat);
            Assert.Equal(expectedRgb, read.GetPixels());
        }

        [Fact]
        public void FileNoFilterReadsIsRefused()
        {
            // The first eight bytes are the PNG signature, and no registered filter reads the
            // stream, so the constructor throws with this exact message.
            var png = new MemoryStream(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 });
            var error = Assert.Throws<NotSupportedException>(() => new Image(png));
            Assert.Equal("Unsupported image format", error.Message);
        }
    }
}
