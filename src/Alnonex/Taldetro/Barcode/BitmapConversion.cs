using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Alnonex.Taldetro.Barcode
{
    /// <summary>Turns a Taldetro image into a System.Drawing bitmap for the engine's DIB (without WPF).</summary>
    internal static class BitmapConversion
    {
        /// <summary>
        /// The indexed formats get no palette here. BitmapToDib writes its own black-and-white or
        /// gray palette into the DIB.
        /// </summary>
        internal static Bitmap ToBitmap(Alnonex.Taldetro.Image image)
        {
            PixelFormat format;
            switch (image.PixelFormat.PixelFormatType)
            {
                case PixelFormatEnum.BlackWhite: format = PixelFormat.Format1bppIndexed; break;
                case PixelFormatEnum.Gray8: format = PixelFormat.Format8bppIndexed; break;
                case PixelFormatEnum.Bgr24: format = PixelFormat.Format24bppRgb; break;
                case PixelFormatEnum.Bgr32: format = PixelFormat.Format32bppRgb; break;
                case PixelFormatEnum.Bgra32: format = PixelFormat.Format32bppArgb; break;
                // Any other format is turned to gray first. The recursion ends only if
                // ConvertToGrayscale returns one of the formats above.
                default: return ToBitmap(image.ConvertToGrayscale());
            }
            Bitmap bitmap = new Bitmap(image.Width, image.Height, format);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, format);
            byte[] pixels = image.GetPixels();
            for (int y = 0; y < image.Height; y++)
            {
                // Rows are copied one at a time because the strides can differ in padding. The
                // smaller stride keeps both buffers in bounds.
                Marshal.Copy(pixels, y * image.Stride, data.Scan0 + y * data.Stride, System.Math.Min(image.Stride, data.Stride));
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
