using System;
using System.Collections.Generic;
using Alnonex.Taldetro;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Finds blobs (groups of nearby black connected components) in bitonal images; black pixels are the cleared bits.
    /// </summary>
    public static class BlobFinder
    {
        /// <summary>
        /// Returns a copy of a bitonal image with the given rectangles, enlarged by a margin, set to white.
        /// </summary>
        public static Image BlankImage(Image image, List<BoundingRectangle> rectangles, int margin)
        {
            // Cloned so the caller's image keeps its pixels. Set bits are white, so OR-ing a bit
            // blanks that pixel.
            byte[] pixels = (byte[])image.GetPixels().Clone();
            foreach (BoundingRectangle r in rectangles)
            {
                // Each rectangle grows by margin on every side and is clipped to the image; Right
                // and Bottom are exclusive.
                for (int y = Math.Max(0, r.Top - margin); y < Math.Min(image.Height, r.Bottom + margin); y++)
                {
                    for (int x = Math.Max(0, r.Left - margin); x < Math.Min(image.Width, r.Right + margin); x++)
                    {
                        pixels[y * image.Stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                    }
                }
            }

            return new Image(pixels, image.Width, image.Height, image.XResolution, image.YResolution, image.Stride, image.PixelFormat);
        }

        /// <summary>
        /// Finds blobs: 8-connected black components, joined when closer than mergeDistance pixels, and kept when
        /// they have at least minPixelCount black pixels, a size within the limits, a share of black pixels of at
        /// least minDensity and a height of at most maxAspectRatio times their width.
        /// </summary>
        public static List<BoundingRectangle> GetBlobs(Image image, int minPixelCount, int minHeight, int minWidth, int maxWidth, int maxHeight,
            double minDensity, double maxAspectRatio, int mergeDistance)
        {
            byte[] pixels = image.GetPixels();

            // Black runs per row, joined into components with union-find
            List<int[]> runs = new List<int[]>(); // startX, endX, y
            List<int> parent = new List<int>();
            int previousRowStart = 0;
            // Each maximal horizontal black run becomes a union-find node. The previous row's runs
            // sit at indexes previousRowStart to rowStart - 1.
            for (int y = 0; y < image.Height; y++)
            {
                int rowStart = runs.Count;
                for (int x = 0; x < image.Width; x++)
                {
                    if ((pixels[y * image.Stride + (x >> 3)] & (0x80 >> (x & 7))) != 0)
                    {
                        continue;
                    }

                    int start = x;
                    while (x + 1 < image.Width && (pixels[y * image.Stride + ((x + 1) >> 3)] & (0x80 >> ((x + 1) & 7))) == 0)
                    {
                        x++;
                    }

                    int index = runs.Count;
                    runs.Add(new int[] { start, x, y });
                    parent.Add(index);
                    for (int k = previousRowStart; k < rowStart; k++)
                    {
                        // Widening by one pixel on each side also joins runs that touch only
                        // diagonally, which gives 8-connectivity.
                        if (runs[k][0] <= x + 1 && runs[k][1] >= start - 1)
                        {
                            parent[find(parent, k)] = find(parent, index);
                        }
                    }
                }
                // This row's runs become the previous row for the next y.
                previousRowStart = rowStart;
            }

            Dictionary<int, Blob> components = new Dictionary<int, Blob>();
            for (int i = 0; i < runs.Count; i++)
            {
                int[] run = runs[i];
                Blob blob;
                if (!components.TryGetValue(find(parent, i), out blob))
                {
                    // The bounds start from the first run so Min and Max never pull in 0; Add then
                    // counts the run's pixels once.
                    blob = new Blob { Left = run[0], Top = run[2], Right = run[1] + 1, Bottom = run[2] + 1 };
                    components.Add(find(parent, i), blob);
                }
                blob.Add(run[0], run[2], run[1] + 1, run[2] + 1, run[1] - run[0] + 1);
            }

            // Join components that are closer than the merge distance
            List<Blob> blobs = new List<Blob>(components.Values);
            // Repeats until a pass merges nothing, because a grown blob may now reach blobs
            // already compared. j runs downward so RemoveAt(j) skips nothing.
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < blobs.Count; i++)
                {
                    for (int j = blobs.Count - 1; j > i; j--)
                    {
                        Blob a = blobs[i];
                        Blob b = blobs[j];
                        // True when both the horizontal and the vertical gap are smaller than
                        // mergeDistance.
                        if (a.Left - mergeDistance < b.Right && b.Left - mergeDistance < a.Right
                            && a.Top - mergeDistance < b.Bottom && b.Top - mergeDistance < a.Bottom)
                        {
                            a.Add(b.Left, b.Top, b.Right, b.Bottom, b.PixelCount);
                            blobs.RemoveAt(j);
                            merged = true;
                        }
                    }
                }
            }

            List<BoundingRectangle> result = new List<BoundingRectangle>();
            foreach (Blob b in blobs)
            {
                int width = b.Right - b.Left;
                int height = b.Bottom - b.Top;
                // Density is PixelCount over the bounding area: a 40 x 20 blob with 100 black
                // pixels has 0.125.
                if (b.PixelCount >= minPixelCount && width >= minWidth && width <= maxWidth && height >= minHeight && height <= maxHeight
                    && b.PixelCount >= minDensity * width * height && height <= maxAspectRatio * width)
                {
                    result.Add(new BoundingRectangle { Left = b.Left, Top = b.Top, Width = width, Height = height });
                }
            }

            return result;
        }

        /// <summary>
        /// Union-find root lookup with path halving.
        /// </summary>
        private static int find(List<int> parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private class Blob
        {
            public int Left, Top, Right, Bottom, PixelCount;

            public void Add(int left, int top, int right, int bottom, int pixelCount)
            {
                Left = Math.Min(Left, left);
                Top = Math.Min(Top, top);
                Right = Math.Max(Right, right);
                Bottom = Math.Max(Bottom, bottom);
                PixelCount += pixelCount;
            }
        }
    }
}
