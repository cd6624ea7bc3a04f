using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// A layout cluster: the running mean of the thumbnails trained into it, its document type and, for clusters
    /// trained from zones, the zones (thumbnail pixels) that alone are compared.
    /// </summary>
    public class ClusterThumbnail
    {
        /// <summary>
        /// Version 2 stores the zones (the layout classifier saves its zoned clusters from version 2 on).
        /// </summary>
        public const int CurrentStorageVersion = 2;

        // Page content is searched within 1/25 of the smaller thumbnail side around its trained place, 1 to 2 pixels
        // (8 mm at the 6.25 dpi of the page thumbnails).
        private const int _shiftRangeDivisor = 25;
        private const int _maxShift = 2;

        // Side of the square regions reported as layout features.
        private const int _featureSize = 8;

        private double[] _sum;
        private int[] _count;
        private readonly List<Rectangle> _rectangles = new List<Rectangle>();

        public ClusterThumbnail()
        {
        }

        public ClusterThumbnail(BinaryReader reader, int version)
        {
            DocTypeID = reader.ReadInt32();
            Width = reader.ReadInt32();
            Height = reader.ReadInt32();
            _sum = new double[Width * Height];
            _count = new int[Width * Height];
            for (int i = 0; i < _sum.Length; i++)
            {
                _count[i] = reader.ReadInt32();
                _sum[i] = reader.ReadDouble();
            }
            if (version >= 2)
            {
                int rectangleCount = reader.ReadInt32();
                for (int i = 0; i < rectangleCount; i++)
                {
                    _rectangles.Add(new Rectangle(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
                }
            }
        }

        public int DocTypeID { get; set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public IEnumerable<Rectangle> Rectangles { get { return _rectangles; } }

        public void Save(BinaryWriter writer)
        {
            writer.Write(DocTypeID);
            writer.Write(Width);
            writer.Write(Height);
            for (int i = 0; i < Width * Height; i++)
            {
                writer.Write(_count[i]);
                writer.Write(_sum[i]);
            }
            writer.Write(_rectangles.Count);
            foreach (Rectangle r in _rectangles)
            {
                writer.Write(r.Left);
                writer.Write(r.Top);
                writer.Write(r.Width);
                writer.Write(r.Height);
            }
        }

        public void AddRectangle(Rectangle rectangle)
        {
            _rectangles.Add(rectangle);
        }

        /// <summary>
        /// Adds the thumbnail to the mean, its pixel (x, y) at (x + shiftX, y + shiftY). The first thumbnail sets the size.
        /// </summary>
        public void AddImageThumbnail(ImageThumbnail thumbnail, int shiftX, int shiftY)
        {
            accumulate(thumbnail, shiftX, shiftY, 1);
        }

        /// <summary>
        /// Takes a thumbnail added with these shifts out of the mean again; returns whether any image is left.
        /// </summary>
        internal bool RemoveImageThumbnail(ImageThumbnail thumbnail, int shiftX, int shiftY)
        {
            accumulate(thumbnail, shiftX, shiftY, -1);
            return Array.Exists(_count, c => c > 0);
        }

        /// <summary>
        /// Similarity (0..1) of the whole page. shiftX/shiftY return where the page content lies against the
        /// cluster: the thumbnail pixel (x + shiftX, y + shiftY) matched the cluster pixel (x, y).
        /// </summary>
        public double MatchFullPage(ImageThumbnail thumbnail, DocumentLayout layout, double minAccuracy, ref int shiftX, ref int shiftY, List<LayoutFeature> features)
        {
            return match(thumbnail, layout, minAccuracy, null, ref shiftX, ref shiftY, features);
        }

        /// <summary>
        /// Similarity (0..1) within the zones only (0 without zones). shiftX/shiftY return the shift that brings the
        /// thumbnail onto the cluster (its pixel (x, y) matched the cluster pixel (x + shiftX, y + shiftY)), the
        /// shift AddImageThumbnail takes.
        /// </summary>
        public double MatchWithZones(ImageThumbnail thumbnail, double minAccuracy, ref int shiftX, ref int shiftY, List<LayoutFeature> features)
        {
            int dx = 0, dy = 0;
            double score = _rectangles.Count == 0 ? 0 : match(thumbnail, DocumentLayout.Form, minAccuracy, _rectangles, ref dx, ref dy, features);
            shiftX = -dx;
            shiftY = -dy;
            return score;
        }

        internal double[] GetMeanPixels()
        {
            double[] mean = new double[Width * Height];
            for (int i = 0; i < mean.Length; i++)
            {
                mean[i] = _count[i] > 0 ? _sum[i] / _count[i] : 255;
            }
            return mean;
        }

        private void accumulate(ImageThumbnail thumbnail, int shiftX, int shiftY, int weight)
        {
            if (_sum == null)
            {
                Width = thumbnail.Width;
                Height = thumbnail.Height;
                _sum = new double[Width * Height];
                _count = new int[Width * Height];
            }
            for (int y = 0; y < thumbnail.Height; y++)
            {
                for (int x = 0; x < thumbnail.Width; x++)
                {
                    int cx = x + shiftX, cy = y + shiftY;
                    if (cx >= 0 && cy >= 0 && cx < Width && cy < Height)
                    {
                        _sum[cy * Width + cx] += weight * thumbnail.Pixels[y * thumbnail.Width + x];
                        _count[cy * Width + cx] += weight;
                    }
                }
            }
        }

        /// <summary>
        /// Tries the shifts from the smallest outwards (of equal scores the smallest shift wins) and returns the best score.
        /// </summary>
        private double match(ImageThumbnail thumbnail, DocumentLayout layout, double minAccuracy, List<Rectangle> zones,
            ref int shiftX, ref int shiftY, List<LayoutFeature> features)
        {
            double[] mean = GetMeanPixels();
            bool[] mask = null;
            if (zones != null)
            {
                mask = new bool[mean.Length];
                foreach (Rectangle r in zones)
                {
                    for (int y = Math.Max(0, r.Top); y < Math.Min(Height, r.Top + r.Height); y++)
                    {
                        for (int x = Math.Max(0, r.Left); x < Math.Min(Width, r.Left + r.Width); x++)
                        {
                            mask[y * Width + x] = true;
                        }
                    }
                }
            }

            int range = Math.Min(_maxShift, Math.Max(1, Math.Min(Width, Height) / _shiftRangeDivisor));
            double best = -1;
            int bestX = 0, bestY = 0;
            for (int r = 0; r <= range; r++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r)
                        {
                            continue;
                        }
                        double score = compare(mean, thumbnail, dx, dy, layout, minAccuracy, mask, null);
                        if (score > best)
                        {
                            best = score;
                            bestX = dx;
                            bestY = dy;
                        }
                    }
                }
            }
            shiftX = bestX;
            shiftY = bestY;
            if (features != null)
            {
                compare(mean, thumbnail, bestX, bestY, layout, minAccuracy, mask, features);
            }
            return Math.Max(0, best);
        }

        /// <summary>
        /// Correlation of the ink (255 - gray) of cluster and thumbnail, ink below minAccuracy of the full range counting
        /// as paper (the upper half of an invoice weighs double); ID cards: correlation of the gray values around their
        /// mean intensities. Pixels outside an image count as white; the area compared spans both images (or the zones
        /// only). Layout features: the share of ink both have in common per square region.
        /// </summary>
        private double compare(double[] mean, ImageThumbnail thumbnail, int dx, int dy, DocumentLayout layout, double minAccuracy,
            bool[] mask, List<LayoutFeature> features)
        {
            int width = mask == null ? Math.Max(Width, thumbnail.Width - dx) : Width;
            int height = mask == null ? Math.Max(Height, thumbnail.Height - dy) : Height;
            int tilesX = (width + _featureSize - 1) / _featureSize;
            double[] tileShared = new double[tilesX * ((height + _featureSize - 1) / _featureSize)];
            double[] tileTotal = new double[tileShared.Length];
            double floor = minAccuracy * 255;
            double meanAverage = 0;
            if (layout == DocumentLayout.IDCard)
            {
                foreach (double p in mean)
                {
                    meanAverage += p;
                }
                meanAverage /= mean.Length;
            }

            double sw = 0, sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            for (int y = 0; y < height; y++)
            {
                double w = layout == DocumentLayout.Invoice && y < Height / 2 ? 2 : 1;
                for (int x = 0; x < width; x++)
                {
                    if (mask != null && !mask[y * Width + x])
                    {
                        continue;
                    }
                    int tx = x + dx, ty = y + dy;
                    double a = x < Width && y < Height ? mean[y * Width + x] : 255;
                    double b = tx >= 0 && ty >= 0 && tx < thumbnail.Width && ty < thumbnail.Height ? thumbnail.Pixels[ty * thumbnail.Width + tx] : 255;
                    if (layout == DocumentLayout.IDCard)
                    {
                        a -= meanAverage;
                        b -= thumbnail.AvgIntensity;
                    }
                    else
                    {
                        a = 255 - a < floor ? 0 : 255 - a;
                        b = 255 - b < floor ? 0 : 255 - b;
                        int tile = (y / _featureSize) * tilesX + x / _featureSize;
                        tileShared[tile] += Math.Min(a, b);
                        tileTotal[tile] += Math.Max(a, b);
                    }
                    sw += w;
                    sa += w * a;
                    sb += w * b;
                    saa += w * a * a;
                    sbb += w * b * b;
                    sab += w * a * b;
                }
            }

            if (features != null)
            {
                for (int tile = 0; tile < tileTotal.Length; tile++)
                {
                    if (tileTotal[tile] > 0)
                    {
                        features.Add(new LayoutFeature
                        {
                            x = (tile % tilesX) * _featureSize,
                            y = (tile / tilesX) * _featureSize,
                            width = _featureSize,
                            height = _featureSize,
                            totalWidth = Width,
                            totalHeight = Height,
                            confidence = tileShared[tile] / tileTotal[tile]
                        });
                    }
                }
            }

            if (layout != DocumentLayout.IDCard && sw > 0)
            {
                sab -= sa * sb / sw;
                saa -= sa * sa / sw;
                sbb -= sb * sb / sw;
            }
            return saa > 1e-6 * sw && sbb > 1e-6 * sw ? sab / Math.Sqrt(saa * sbb) : 0;
        }
    }
}
