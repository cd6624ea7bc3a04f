using System;

namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// Creates the page thumbnails of the layout classifier.
    /// </summary>
    public static class ImageScaling
    {
        // The large thumbnail has twice the 6.25 dpi at which the classifier compares pages and zones
        // (it halves the large thumbnail with DownScaleThumbnailByFactor2).
        private const double _largeThumbnailResolution = 12.5;

        /// <summary>
        /// Thumbnail of the page at 12.5 dpi.
        /// </summary>
        public static ImageThumbnail CreateLargeThumbnailFromImage(Image image)
        {
            return fromImage(image, (int)Math.Round(image.Width * _largeThumbnailResolution / image.XResolution),
                (int)Math.Round(image.Height * _largeThumbnailResolution / image.YResolution));
        }

        /// <summary>
        /// Thumbnail of the given width, whatever the resolution of the image (its aspect ratio is kept).
        /// </summary>
        public static ImageThumbnail CreateLargeThumbnailFromImage(Image image, int targetWidth)
        {
            return fromImage(image, targetWidth, (int)Math.Round((double)image.Height * targetWidth / image.Width));
        }

        /// <summary>
        /// Half-size thumbnail: the mean of each 2x2 block, the blocks starting offsetX/offsetY pixels in
        /// (0 or 1, the thumbnails shifted by half a pixel of the result).
        /// </summary>
        public static ImageThumbnail DownScaleThumbnailByFactor2(ImageThumbnail thumbnail, int offsetX, int offsetY)
        {
            int width = (thumbnail.Width - offsetX) / 2, height = (thumbnail.Height - offsetY) / 2;
            double[] source = thumbnail.Pixels;
            double[] pixels = new double[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (offsetY + 2 * y) * thumbnail.Width + offsetX + 2 * x;
                    pixels[y * width + x] = (source[i] + source[i + 1] + source[i + thumbnail.Width] + source[i + thumbnail.Width + 1]) / 4;
                }
            }
            return new ImageThumbnail(width, height, pixels) { AvgIntensity = thumbnail.AvgIntensity };
        }

        private static ImageThumbnail fromImage(Image image, int width, int height)
        {
            if (image.PixelFormat.BitsPerPixel != 1 && image.PixelFormat.BitsPerPixel != 8)
            {
                image = image.ConvertToGrayscale();
            }
            Image scaled = image.ScaleImage(Math.Max(2, width), Math.Max(2, height));
            byte[] data = scaled.GetPixels();
            double[] pixels = new double[scaled.Width * scaled.Height];
            for (int y = 0; y < scaled.Height; y++)
            {
                for (int x = 0; x < scaled.Width; x++)
                {
                    pixels[y * scaled.Width + x] = data[y * scaled.Stride + x];
                }
            }
            return new ImageThumbnail(scaled.Width, scaled.Height, pixels);
        }
    }
}
