using System;
using System.Collections.Generic;

namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// Ink projection profiles of an image, per column (X) and per row (Y), framed on both sides by empty margins in
    /// which the profile of another image can be shifted (forms registration).
    /// </summary>
    public class ThumbnailProjection
    {
        /// <summary>
        /// Shift of a tile that could not be matched.
        /// </summary>
        public const int InvalidValue = int.MinValue;

        private double[] _columns = new double[0];
        private double[] _rows = new double[0];

        public ThumbnailProjection(int marginX, int marginY)
        {
            MarginLeft = marginX;
            MarginTop = marginY;
        }

        public ThumbnailProjection(int marginX, int marginY, Image image) : this(marginX, marginY)
        {
            double[] ink = GetInk(image);
            _columns = new double[image.Width];
            _rows = new double[image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    _columns[x] += ink[y * image.Width + x];
                    _rows[y] += ink[y * image.Width + x];
                }
            }
        }

        public int Width { get { return _columns.Length; } }

        public int Height { get { return _rows.Length; } }

        public int WidthTotal { get { return Width + 2 * MarginLeft; } }

        public int HeightTotal { get { return Height + 2 * MarginTop; } }

        public int MarginLeft { get; private set; }

        public int MarginTop { get; private set; }

        /// <summary>
        /// Skew of the image content in radians, positive when it is turned clockwise (Image.Rotate(-angle in degrees) straightens it).
        /// </summary>
        public static double DetectSkewAngle(Image image)
        {
            return DetectSkewAngle(GetInk(image), image.Width, image.Height);
        }

        /// <summary>
        /// Sets the profiles of this projection to those of <paramref name="source"/> resampled to the new size (margins stay).
        /// </summary>
        public void DownscaleProjection(ThumbnailProjection source, int newWidth, int newHeight)
        {
            _columns = resample(source._columns, newWidth);
            _rows = resample(source._rows, newHeight);
        }

        public List<ProjectionTileSize> CreateTilesX(uint tileCount, uint minTileSize)
        {
            return createTiles(Width, tileCount, minTileSize);
        }

        public List<ProjectionTileSize> CreateTilesY(uint tileCount, uint minTileSize)
        {
            return createTiles(Height, tileCount, minTileSize);
        }

        /// <summary>
        /// Searches each tile of the moving column profile in this (still) column profile.
        /// </summary>
        public void MatchX(ThumbnailProjection moving, List<ProjectionTileData> tiles)
        {
            match(_columns, MarginLeft, moving._columns, tiles);
        }

        /// <summary>
        /// Searches each tile of the moving row profile in this (still) row profile.
        /// </summary>
        public void MatchY(ThumbnailProjection moving, List<ProjectionTileData> tiles)
        {
            match(_rows, MarginTop, moving._rows, tiles);
        }

        /// <summary>
        /// Ink (255 - gray value; black bitonal pixels 255) per pixel, row by row.
        /// </summary>
        internal static double[] GetInk(Image image)
        {
            double[] ink = new double[image.Width * image.Height];
            if (image.PixelFormat.BitsPerPixel != 1 && image.PixelFormat.BitsPerPixel != 8)
            {
                image = image.ConvertToGrayscale();
            }
            byte[] pixels = image.GetPixels();
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    ink[y * image.Width + x] = image.PixelFormat.BitsPerPixel == 1
                        ? ((pixels[y * image.Stride + (x >> 3)] & (0x80 >> (x & 7))) == 0 ? 255 : 0)
                        : 255 - pixels[y * image.Stride + x];
                }
            }
            return ink;
        }

        /// <summary>
        /// The angle (radians, clockwise positive) along which the rows of the ink are the most concentrated:
        /// coarse steps of 0.5 degrees within +-5 degrees, then steps of 0.05 degrees around the best.
        /// </summary>
        internal static double DetectSkewAngle(double[] ink, int width, int height)
        {
            var points = new List<double[]>();
            for (int i = 0; i < ink.Length; i++)
            {
                if (ink[i] > 32)
                {
                    points.Add(new double[] { i % width - width / 2.0, i / width, ink[i] });
                }
            }

            double bestAngle = 0;
            double bestEnergy = rowEnergy(points, 0, width, height);
            for (int fine = 0; fine < 2; fine++)
            {
                double step = fine == 0 ? 0.5 : 0.05;
                double center = bestAngle;
                for (int k = -10; k <= 10; k++)
                {
                    double angle = center + k * step;
                    double energy = rowEnergy(points, angle, width, height);
                    if (energy > bestEnergy)
                    {
                        bestEnergy = energy;
                        bestAngle = angle;
                    }
                }
            }
            return bestAngle * Math.PI / 180;
        }

        private static double rowEnergy(List<double[]> points, double angleDegrees, int width, int height)
        {
            double tan = Math.Tan(angleDegrees * Math.PI / 180);
            int offset = (int)Math.Ceiling(Math.Abs(tan) * width / 2) + 1;
            double[] bins = new double[height + 2 * offset + 2];
            foreach (double[] p in points)
            {
                double row = p[1] - p[0] * tan + offset;
                int k = (int)Math.Floor(row);
                double f = row - k;
                bins[k] += p[2] * (1 - f);
                bins[k + 1] += p[2] * f;
            }
            double energy = 0;
            foreach (double b in bins)
            {
                energy += b * b;
            }
            return energy;
        }

        private static double[] resample(double[] source, int length)
        {
            double[] result = new double[Math.Max(0, length)];
            double ratio = (double)source.Length / length;
            for (int i = 0; i < result.Length; i++)
            {
                double a = i * ratio, b = a + ratio, sum = 0;
                for (int k = (int)a; k < b && k < source.Length; k++)
                {
                    sum += source[k] * (Math.Min(b, k + 1) - Math.Max(a, k));
                }
                result[i] = sum / ratio;
            }
            return result;
        }

        private static List<ProjectionTileSize> createTiles(int length, uint tileCount, uint minTileSize)
        {
            int count = (int)Math.Max(1, Math.Min(tileCount, length / Math.Max(1, minTileSize)));
            var tiles = new List<ProjectionTileSize>(count);
            for (int i = 0; i < count; i++)
            {
                int start = i * length / count, end = (i + 1) * length / count;
                tiles.Add(new ProjectionTileSize { Start = start, End = end, Center = (start + end) / 2 });
            }
            return tiles;
        }

        /// <summary>
        /// Places every tile of the moving profile at each allowed start position in the still profile (margins
        /// included, zero there) and keeps the position of the highest positive correlation.
        /// </summary>
        private static void match(double[] still, int margin, double[] moving, List<ProjectionTileData> tiles)
        {
            int stillTotal = still.Length + 2 * margin;
            foreach (ProjectionTileData tile in tiles)
            {
                tile.ResultShift = InvalidValue;
                tile.ResultConfidence = 0;
                int length = tile.MovingEnd - tile.MovingStart;
                for (int position = tile.StillShiftStart; position <= tile.StillShiftEnd; position++)
                {
                    if (length < 2 || position < 0 || position + length > stillTotal)
                    {
                        continue;
                    }
                    double sm = 0, ss = 0, smm = 0, sss = 0, sms = 0;
                    for (int t = 0; t < length; t++)
                    {
                        int s = position + t - margin;
                        double vs = s >= 0 && s < still.Length ? still[s] : 0;
                        double vm = moving[tile.MovingStart + t];
                        sm += vm;
                        ss += vs;
                        smm += vm * vm;
                        sss += vs * vs;
                        sms += vm * vs;
                    }
                    double varianceProduct = (smm - sm * sm / length) * (sss - ss * ss / length);
                    double correlation = varianceProduct > 1e-9 ? (sms - sm * ss / length) / Math.Sqrt(varianceProduct) : 0;
                    if (correlation > tile.ResultConfidence)
                    {
                        tile.ResultConfidence = correlation;
                        tile.ResultShift = margin + tile.MovingStart - position;
                    }
                }
            }
        }
    }
}
