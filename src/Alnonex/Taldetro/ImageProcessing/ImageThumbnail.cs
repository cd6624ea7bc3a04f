using System;

namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// A small gray page thumbnail (0 black .. 255 white), as the layout classifier compares pages.
    /// </summary>
    public class ImageThumbnail
    {
        // Skew below this (degrees) is left alone: at thumbnail resolution it moves nothing by a pixel.
        private const double _minDeskewAngle = 0.5;

        internal ImageThumbnail(int width, int height, double[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        /// <summary>
        /// Thumbnail of the mean image of a cluster.
        /// </summary>
        public ImageThumbnail(ClusterThumbnail cluster) : this(cluster.Width, cluster.Height, cluster.GetMeanPixels())
        {
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        internal double[] Pixels { get; private set; }

        /// <summary>
        /// Mean gray value, set by CalculateAvgIntensity (ID card comparison).
        /// </summary>
        internal double AvgIntensity { get; set; }

        /// <summary>
        /// Straightens the thumbnail when its content is skewed.
        /// </summary>
        public void Deskew()
        {
            double[] ink = new double[Pixels.Length];
            for (int i = 0; i < ink.Length; i++)
            {
                ink[i] = 255 - Pixels[i];
            }
            double angle = ThumbnailProjection.DetectSkewAngle(ink, Width, Height);
            if (Math.Abs(angle) * 180 / Math.PI < _minDeskewAngle)
            {
                return;
            }

            // Each straight pixel is taken from its skewed position (bilinear, white outside)
            double sin = Math.Sin(angle), cos = Math.Cos(angle), cx = (Width - 1) / 2.0, cy = (Height - 1) / 2.0;
            double[] result = new double[Pixels.Length];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    double sx = cx + (x - cx) * cos - (y - cy) * sin;
                    double sy = cy + (x - cx) * sin + (y - cy) * cos;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    double fx = sx - x0, fy = sy - y0;
                    result[y * Width + x] = (1 - fy) * ((1 - fx) * pixel(x0, y0) + fx * pixel(x0 + 1, y0))
                        + fy * ((1 - fx) * pixel(x0, y0 + 1) + fx * pixel(x0 + 1, y0 + 1));
                }
            }
            Pixels = result;
        }

        /// <summary>
        /// Stretches the gray values to 0..255: pages between their darkest and brightest pixel, ID cards (photos
        /// without paper white) between the 2% and 98% quantiles.
        /// </summary>
        public void RescaleIntensity(bool idCardMode)
        {
            double[] sorted = (double[])Pixels.Clone();
            Array.Sort(sorted);
            int cut = idCardMode ? sorted.Length / 50 : 0;
            double low = sorted[cut], high = sorted[sorted.Length - 1 - cut];
            if (high - low < 1)
            {
                return;
            }
            for (int i = 0; i < Pixels.Length; i++)
            {
                Pixels[i] = Math.Max(0, Math.Min(255, (Pixels[i] - low) * 255 / (high - low)));
            }
        }

        public void CalculateAvgIntensity()
        {
            double sum = 0;
            foreach (double p in Pixels)
            {
                sum += p;
            }
            AvgIntensity = sum / Pixels.Length;
        }

        public ImageThumbnail Rotate90CW()
        {
            return rotate(Height, Width, (x, y) => (Height - 1 - x) * Width + y);
        }

        public ImageThumbnail Rotate90CCW()
        {
            return rotate(Height, Width, (x, y) => x * Width + Width - 1 - y);
        }

        public ImageThumbnail RotateUpsideDown()
        {
            return rotate(Width, Height, (x, y) => (Height - 1 - y) * Width + Width - 1 - x);
        }

        private ImageThumbnail rotate(int width, int height, Func<int, int, int> sourceIndex)
        {
            double[] pixels = new double[Pixels.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = Pixels[sourceIndex(x, y)];
                }
            }
            return new ImageThumbnail(width, height, pixels) { AvgIntensity = AvgIntensity };
        }

        private double pixel(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Width && y < Height ? Pixels[y * Width + x] : 255;
        }
    }
}
