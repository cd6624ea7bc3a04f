/*
 * Locates rectangular boxes on bitonal document images in three ways: the largest near-empty
 * square inside blob zones, near-square boxes traced from corner patterns in the raw bits, and
 * boxes formed where detected horizontal and vertical lines cross. Size limits are held in
 * millimetres and turned into pixels from the image or caller resolution at each public call, so a
 * changed limit affects only later calls. Square detection scans every row once and collects
 * corner candidates into per-column maps. It prunes them, then chains top-left, top-right,
 * bottom-right and bottom-left corners through the CornerByX and CornerByY helpers. Both box
 * detectors finish in resolveOverlaps, whose behaviour OverlapMode selects.
 */
using System.Linq;
using System.Collections.Generic;
using System;

using Alnonex.Taldetro;
using Alnonex.Taldetro.ImageProcessing;
using Alnonex.Taldetro.LineAnalysis;

namespace Alnonex.Gavia
{
    public class BoxFinder
    {
        /// <summary>
        /// Millimetres per inch; a length in mm divided by this and multiplied by dots per inch
        /// gives pixels.
        /// </summary>
        private const double _mmPerInch = 25.4;

        /// <summary>
        /// Size limits in millimetres, converted to pixels by DetectSquares and DetectBoxes; the
        /// constructor sets 10 mm minimum sides, 200 mm maximum sides and a 2200 square mm maximum
        /// area.
        /// </summary>
        double _minBoxHeight;
        double _minBoxWidth;
        double _maxBoxHeight;
        double _maxBoxWidth;
        double _maxBoxArea;

        /// <summary>
        /// Selects what resolveOverlaps does with overlapping results; LeaveAll, the constructor
        /// default, returns them untouched.
        /// </summary>
        BoxOverlapMode _overlapMode;

        public BoxFinder()
        {
            _minBoxHeight = 10.0;
            _minBoxWidth = 10.0;
            _maxBoxHeight = 200.0;
            _maxBoxWidth = 200.0;
            _maxBoxArea = 2200.0;
            _overlapMode = BoxOverlapMode.LeaveAll;
        }

        public BoxOverlapMode OverlapMode
        {
            get
            {
                return _overlapMode;
            }
            set
            {
                _overlapMode = value;
            }
        }


        /// <summary>
        /// Setters store values as given with no range check; a minimum above its maximum makes the
        /// size filter in internalDetectBoxes reject every box.
        /// </summary>
        public double MinBoxHeight
        {
            get
            {
                return _minBoxHeight;
            }
            set
            {
                _minBoxHeight = value;
            }
        }

        public double MinBoxWidth
        {
            get
            {
                return _minBoxWidth;
            }
            set
            {
                _minBoxWidth = value;
            }
        }

        public double MaxBoxHeight
        {
            get
            {
                return _maxBoxHeight;
            }
            set
            {
                _maxBoxHeight = value;
            }
        }

        public double MaxBoxWidth
        {
            get
            {
                return _maxBoxWidth;
            }
            set
            {
                _maxBoxWidth = value;
            }
        }

        public double MaxBoxArea
        {
            get
            {
                return _maxBoxArea;
            }
            set
            {
                _maxBoxArea = value;
            }
        }

        /// <summary>
        /// Searches a sub-rectangle of a bitonal image for the largest square whose integral-image
        /// sum stays within threshold, limited to blob zones found in that sub-rectangle. The
        /// rectangle must lie wholly inside the image. The result is moved back to full-image
        /// coordinates, or has zero width and height when nothing was found.
        /// </summary>
        public BoundingRectangle DetectMaxWhiteBox(
            Image image,
            int left, int top, int width, int height, 
            int threshold, int minSize)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            if (image.PixelFormat.BitsPerPixel != 1)
            {
                throw new ArgumentException("image must be bitonal");
            }

            if (left < 0 || left >= image.Width)
            {
                throw new ArgumentException("parameter is out of range", "left");
            }
            if (top < 0 || top >= image.Height)
            {
                throw new ArgumentException("parameter is out of range", "top");
            }
            if (width <= 0 || left + width > image.Width)
            {
                throw new ArgumentException("parameter is out of range", "width");
            }
            if (height <= 0 || top + height > image.Height)
            {
                throw new ArgumentException("parameter is out of range", "height");
            }

            // The blob search and the square search both work in the copy's coordinates, where
            // (0,0) is (left, top) of the image.
            Image subImage = image.CopyRectangle(left, top, width, height);

            List<BoundingRectangle> blobs = BlobFinder.GetBlobs(subImage, 100, 5, 5, width, height, 0.048, 2.6, 10);
            BoundingRectangle areaRect = DetectMaxWhiteBox(subImage, blobs, threshold, minSize);

            // Only a real hit is shifted; the empty result keeps its default Left and Top, so
            // callers test Width and Height.
            if (areaRect.Width > 0 && areaRect.Height > 0)
            {
                areaRect.Left = areaRect.Left + left;
                areaRect.Top = areaRect.Top + top;
            }

            return areaRect;
        }

        /// <summary>
        /// Tries every top-left position in every zone and grows a square from minSize one pixel at
        /// a time until its sum exceeds threshold; the biggest square seen wins, the first found on
        /// ties. A zero-sized rectangle comes back for an empty zone list or when no square
        /// qualifies.
        /// </summary>
        public BoundingRectangle DetectMaxWhiteBox(
            Image image,
            IList<BoundingRectangle> zones,
            int threshold, int minSize)
        {
            if (zones == null)
            {
                throw new ArgumentNullException("zones");
            }
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            if (image.PixelFormat.BitsPerPixel != 1)
            {
                throw new ArgumentException("image must be bitonal");
            }

            if (zones.Count == 0)
            {
                return new BoundingRectangle() { Width = 0, Height = 0 };
            }

            // The integral image gives each square's sum from GetRectValue instead of counting
            // pixels, which keeps the four nested loops affordable.
            IntegralImage img = new IntegralImage(image);

            int outWidth = -1;
            int outLeft = 0;
            int outTop = 0;

            foreach (BoundingRectangle r in zones)
            {
                // The y and x bounds use the current minSize, so after a large square is found,
                // positions too close to the zone's right or bottom edge to hold a bigger one are
                // skipped.
                for (int y = r.Top; y < r.Bottom - minSize; ++y)
                {
                    for (int x = r.Left; x < r.Right - minSize; ++x)
                    {
                        // Largest side that still fits in the zone from (x, y); e.g. zone Right
                        // 50, Bottom 40 with x = 10, y = 10 gives min(40, 30) = 30, so w runs from
                        // minSize to 29.
                        int maxZoneWidth = Math.Min(r.Right - x, r.Bottom - y);

                        for (int w = minSize; w < maxZoneWidth; ++w)
                        {
                            double sum = img.GetRectValue(x, y, x + w, y + w);
                            // Growth stops at the first side whose sum passes threshold; larger
                            // sides at this position are not tried.
                            if (sum > threshold)
                            {
                                break;
                            }
                            if (outWidth < w)
                            {
                                outWidth = w;
                                outLeft = x;
                                outTop = y;
                                // Raising minSize to the best side means later positions start
                                // growing at that side and can only replace the result with a
                                // strictly larger square. minSize is a value parameter, so the
                                // caller's variable is unchanged.
                                minSize = w;
                            }
                        }
                    }
                }
            }

            if (outWidth > 0)
            {
                return new BoundingRectangle() { Left = outLeft, Top = outTop, Width = outWidth, Height = outWidth };
            }

            return new BoundingRectangle() { Width = 0, Height = 0 };
        }

        /// <summary>
        /// Finds near-square boxes straight from the image bits. Limits are converted with
        /// XResolution for both axes; e.g. at 300 dpi, 10 mm gives round(300 * 10 / 25.4) = 118
        /// pixels and 200 mm gives 2362.
        /// </summary>
        public IList<BoundingRectangle> DetectSquares(Image image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            if (image.PixelFormat.BitsPerPixel != 1)
            {
                throw new ArgumentException("image must be bitonal");
            }

            int minBoxWidth = (int)Math.Round(image.XResolution * _minBoxWidth / _mmPerInch);
            int minBoxHeight = (int)Math.Round(image.XResolution * _minBoxHeight / _mmPerInch);
            int maxBoxWidth = (int)Math.Round(image.XResolution * _maxBoxWidth / _mmPerInch);
            int maxBoxHeight = (int)Math.Round(image.XResolution * _maxBoxHeight / _mmPerInch);
            // 645.16 is 25.4 squared, square millimetres per square inch; 2200 square mm at 300
            // dpi gives round(90000 * 2200 / 645.16) = 306901 pixels.
            int maxBoxArea = (int)Math.Round(image.XResolution * image.XResolution * _maxBoxArea / 645.16);

            return internalDetectSquares(image, minBoxWidth, minBoxHeight, maxBoxWidth, maxBoxHeight, maxBoxArea);
        }

        /// <summary>
        /// One pass over the rows treats each pixel whose bit is zero as a possible corner, probing
        /// 6 rows up, 6 rows down, one byte left and one byte right. Per row the four candidate
        /// lists are pruned and appended to per-column maps of row numbers, so each row list in
        /// those maps is ascending. After the pass the maps are pruned again and corners are
        /// chained into boxes, which are checked by validateBlackness.
        /// </summary>
        unsafe List<BoundingRectangle> internalDetectSquares(Image image, int minBoxWidth, int minBoxHeight, int maxBoxWidth, int maxBoxHeight, int maxBoxArea)
        {
            List<BoundingRectangle> result = new List<BoundingRectangle>();

            // Keyed by column x, each value lists the rows where a kept candidate of one kind
            // sits: leftByX top-left, rightByX top-right, bottomByX bottom-left, topByX
            // bottom-right.
            Dictionary<int, List<int>> leftByX = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> rightByX = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> bottomByX = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> topByX = new Dictionary<int, List<int>>();
            int stride = image.Stride;

            fixed (byte* dataFixed = image.GetPixels())
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // Near the top and bottom edges these pointers can lie outside the buffer;
                    // they are dereferenced only after the y >= 6 or y < Height - 6 test succeeds,
                    // because && short-circuits.
                    byte* prev = dataFixed + stride * (y - 6);
                    byte* next = dataFixed + stride * (y + 6);

                    byte* dataCur = dataFixed + stride * y;
                    // Using the current mask on the neighbouring byte probes the pixel 8 columns
                    // away, not the adjacent one; the x >= 8 and x < Width - 8 guards keep those
                    // reads inside the row.
                    byte* iLeft = dataCur - 1;
                    byte* iRight = dataCur + 1;

                    // Pixels are packed most significant bit first, so mask 128 is the first pixel
                    // of each byte.
                    byte mask = (byte)128;
                    // Starting a full maxBoxWidth left of column 0 makes x - lastLeft <
                    // maxBoxWidth fail until a top-left candidate has been seen in this row.
                    int lastLeft = -maxBoxWidth;
                    int lastRight = -maxBoxWidth;
                    List<int> lefts = new List<int>();
                    List<int> rights = new List<int>();
                    List<int> bottoms = new List<int>();
                    List<int> tops = new List<int>();

                    for (int x = 0; x < image.Width; x++)
                    {
                        // A zero bit is treated as a line pixel throughout this scan.
                        if ((*dataCur & mask) == 0)
                        {
                            bool isPrev = y >= 6 && (*prev & mask) == 0;
                            bool isNext = y < image.Height - 6 && ((*next) & mask) == 0;
                            bool isLeft = x >= 8 && (*iLeft & mask) == 0;
                            bool isRight = x < image.Width - 8 && ((*iRight) & mask) == 0;

                            if (!isPrev)
                            {
                                if (isNext)
                                {
                                    // No line to the left and line to the right: top-left
                                    // candidate, accepted when the next minBoxWidth - 1 pixels to
                                    // the right contain at most 2 gaps.
                                    if (!isLeft)
                                    {
                                        if (isRight && checkRight(dataCur, minBoxWidth, stride, mask) <= 2)
                                        {
                                            lastLeft = x;
                                            lefts.Add(x);
                                        }
                                    }
                                    else if (!isRight)
                                    {
                                        // Line to the left only: top-right candidate, kept when a
                                        // top-left was seen less than maxBoxWidth to its left on
                                        // this row and the line running left has at most 2 gaps;
                                        // Math.Min(x, minBoxWidth) stops the leftward walk at
                                        // column 0.
                                        if (x - lastLeft < maxBoxWidth && checkLeft(dataCur, Math.Min(x, minBoxWidth), stride, mask) <= 2)
                                        {
                                            bottoms.Add(x);
                                        }
                                    }
                                }
                            }
                            else if (!isNext)
                            {
                                // Line above but not below is a bottom corner; the same left/right
                                // tests split bottom-left (rights list) from bottom-right (tops
                                // list), the latter checked against lastRight.
                                if (!isLeft)
                                {
                                    if (isRight && checkRight(dataCur, minBoxWidth, stride, mask) <= 2)
                                    {
                                        lastRight = x;
                                        rights.Add(x);
                                    }
                                }
                                else if (!isRight)
                                {
                                    if (x - lastRight < maxBoxWidth && checkLeft(dataCur, Math.Min(x, minBoxWidth), stride, mask) <= 2)
                                    {
                                        tops.Add(x);
                                    }
                                }
                            }
                        }

                        // Move to the next pixel; after the eighth bit every row pointer steps to
                        // the next byte together.
                        mask >>= 1;
                        if (mask == 0)
                        {
                            mask = (byte)128;
                            ++prev; ++next; ++iLeft; ++iRight; ++dataCur;
                        }
                    } //for x

                    // Drop top-left candidates with no top-right within maxBoxWidth to their right
                    // on this row, and likewise bottom-left candidates with no bottom-right.
                    cleanupLeftCandidates(lefts, bottoms, maxBoxWidth);
                    cleanupLeftCandidates(rights, tops, maxBoxWidth);

                    foreach (int valueX in lefts)
                    {
                        List<int> valuesY;
                        if (leftByX.TryGetValue(valueX, out valuesY))
                        {
                            valuesY.Add(y);
                        }
                        else
                        {
                            leftByX.Add(valueX, new List<int>() { y });
                        }
                    }

                    foreach (int valueX in bottoms)
                    {
                        List<int> valuesY;
                        if (rightByX.TryGetValue(valueX, out valuesY))
                        {
                            valuesY.Add(y);
                        }
                        else
                        {
                            rightByX.Add(valueX, new List<int>() { y });
                        }
                    }

                    // A bottom corner needs a top corner in the same column less than maxBoxHeight
                    // rows above; the top maps are updated first, so a top corner on this same row
                    // also counts.
                    cleanupBottomCandidates(rights, leftByX, y, maxBoxHeight);
                    cleanupBottomCandidates(tops, rightByX, y, maxBoxHeight);

                    foreach (int valueX in rights)
                    {
                        List<int> valuesY;
                        if (bottomByX.TryGetValue(valueX, out valuesY))
                        {
                            valuesY.Add(y);
                        }
                        else
                        {
                            bottomByX.Add(valueX, new List<int>() { y });
                        }
                    }

                    foreach (int valueX in tops)
                    {
                        List<int> valuesY;
                        if (topByX.TryGetValue(valueX, out valuesY))
                        {
                            valuesY.Add(y);
                        }
                        else
                        {
                            topByX.Add(valueX, new List<int>() { y });
                        }
                    }

                } //for y

                // After all rows, top corners with no bottom corner below them within maxBoxHeight
                // in the same column are dropped.
                cleanupTopCandidates(leftByX, bottomByX, maxBoxHeight);
                cleanupTopCandidates(rightByX, topByX, maxBoxHeight);

                // The CornerByY views invert their maps to row-to-columns. Four separate instances
                // are needed because each holds only its latest query result, and the loops below
                // read one while querying the next.
                CornerByX topLeftByX = new CornerByX(leftByX);
                CornerByY topLeftByY = new CornerByY(rightByX);
                CornerByX topRightByX = new CornerByX(topByX);
                CornerByY topRightByY = new CornerByY(bottomByX);

                foreach (var kv2 in topLeftByX.Dictionary)
                {
                    int refX = kv2.Key;
                    // A top-right corner must lie strictly between minBoxWidth and maxBoxWidth
                    // pixels right of the top-left.
                    int xFrom = refX + minBoxWidth;
                    int xTo = refX + maxBoxWidth;

                    foreach (int topLeftY in kv2.Value)
                    {
                        bool found = false;
                        if (topLeftByY.SetValuesX(topLeftY, xFrom, xTo))
                        {
                            foreach (int topRightX in topLeftByY.ValuesX)
                            {
                                // Height must be within 0.88 to 1.2 of the width, which keeps
                                // results near square; e.g. refX 100 and topRightX 200 give minW
                                // 88 and maxW 120, so the bottom-right is sought in rows topLeftY
                                // + 89 to topLeftY + 119.
                                int minW = (int)Math.Round((topRightX - refX) * 0.88);
                                int maxW = (int)Math.Round((topRightX - refX) * 1.2);

                                if (topRightByX.SetValuesY(topRightX, topLeftY + minW, topLeftY + maxW))
                                {
                                    foreach (int bottomRightY in topRightByX.ValuesY)
                                    {
                                        if (topRightByY.SetValuesX(bottomRightY, topRightX - maxW, topRightX - minW))
                                        {
                                            foreach (int bottomLeftX in topRightByY.ValuesX)
                                            {
                                                // Bottom-left x is already limited to the open range
                                                // (topRightX - maxW, topRightX - minW), here (80,
                                                // 112); it must also be less than maxW - minW = 32
                                                // from refX.
                                                if (Math.Abs(bottomLeftX - refX) < maxW - minW)
                                                {
                                                    int w = topRightX - refX;
                                                    int h = bottomRightY - topLeftY;

                                                    var box = new BoundingRectangle() { Left = refX, Top = topLeftY, Width = w, Height = h };

                                                    if (validateBlackness(dataFixed, stride, box))
                                                    {
                                                        result.Add(box);
                                                    }

                                                    // found is set whether or not validation accepted
                                                    // the box, so each top-left corner row gets at most
                                                    // one geometric match and no further corners are
                                                    // tried for it.
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (found)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    if (found)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            } //fixed (byte* dataFixed = image.GetPixels())

            result = resolveOverlaps(result);

            return result;
        }

        /// <summary>
        /// Rejects a box when too many positions along its edges are gaps, where the pixel and both
        /// neighbours across the edge have set bits. The limit is (Width + Height) / 5, e.g. 36 for
        /// a 100 by 80 box. The count carries over from the horizontal edges to the vertical ones,
        /// so both share one budget.
        /// </summary>
        unsafe bool validateBlackness(byte* dataFixed, int stride, BoundingRectangle box)
        {
            int maxBlackPointCount = (box.Width + box.Height) / 5;
            int blackPointCount = 0;

            //Hor lines at top and bottom.
            byte* pos0 = dataFixed + (stride * box.Top) + (box.Left / 8);
            // The top and bottom rows are walked together with one mask, starting at the bit for
            // box.Left.
            byte* pos1 = dataFixed + (stride * box.Bottom) + (box.Left / 8);
            byte mask = (byte)128;
            mask >>= (box.Left % 8);
            for (int i = 0; i < box.Width; ++i)
            {
                if ((*pos0 & mask) != 0 && (*(pos0 - stride) & mask) != 0 && (*(pos0 + stride) & mask) != 0)
                {
                    ++blackPointCount;
                }
                if ((*pos1 & mask) != 0 && (*(pos1 - stride) & mask) != 0 && (*(pos1 + stride) & mask) != 0)
                {
                    ++blackPointCount;
                }
                mask >>= 1;
                if (mask == 0)
                {
                    mask = (byte)128;
                    ++pos0;
                    ++pos1;
                }
            }
            if (blackPointCount > maxBlackPointCount)
            {
                return false;
            }

            //Ver lines at left and right.
            byte* fixPos0 = dataFixed + (stride * box.Top) + ((box.Left - 1) / 8);
            // Three neighbouring columns at each side edge are tested together, each with its own
            // byte offset and bit mask since they can fall in different bytes; all six pointers
            // then step down one row at a time.
            byte* fixPos1 = dataFixed + (stride * box.Top) + ((box.Left + 0) / 8);
            byte* fixPos2 = dataFixed + (stride * box.Top) + ((box.Left + 1) / 8);
            byte* fixPos3 = dataFixed + (stride * box.Top) + ((box.Right - 1) / 8);
            byte* fixPos4 = dataFixed + (stride * box.Top) + ((box.Right + 0) / 8);
            byte* fixPos5 = dataFixed + (stride * box.Top) + ((box.Right + 1) / 8);

            byte mask0 = 128, mask1 = 128, mask2 = 128, mask3 = 128, mask4 = 128, mask5 = 128;

            int n0 = (box.Left - 1) % 8;
            int n1 = (box.Left + 0) % 8;
            int n2 = (box.Left + 1) % 8;
            int n3 = (box.Right - 1) % 8;
            int n4 = (box.Right + 0) % 8;
            int n5 = (box.Right + 1) % 8;

            mask0 >>= n0; mask1 >>= n1; mask2 >>= n2;
            mask3 >>= n3; mask4 >>= n4; mask5 >>= n5;

            for (int i = 0; i < box.Height; ++i)
            {
                if ((*fixPos1 & mask1) != 0 && (*fixPos0 & mask0) != 0 && (*fixPos2 & mask2) != 0)
                {
                    ++blackPointCount;
                }
                if ((*fixPos4 & mask4) != 0 && (*fixPos3 & mask3) != 0 && (*fixPos5 & mask5) != 0)
                {
                    ++blackPointCount;
                }

                fixPos0 += stride;
                fixPos1 += stride;
                fixPos2 += stride;
                fixPos3 += stride;
                fixPos4 += stride;
                fixPos5 += stride;
            }
            if (blackPointCount > maxBlackPointCount)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each column, a top row is kept only if some bottom row in that column lies at or
        /// below it by less than maxBoxHeight; columns with no bottom entry lose all their tops.
        /// Lists are edited in place, which enumeration allows because no dictionary keys change.
        /// </summary>
        void cleanupTopCandidates(Dictionary<int, List<int>> allTops, Dictionary<int, List<int>> allBottoms, int maxBoxHeight)
        {
            foreach (KeyValuePair<int, List<int>> kv in allTops)
            {
                int key = kv.Key;
                List<int> tops = kv.Value;
                List<int> bottoms;

                if (allBottoms.TryGetValue(key, out bottoms))
                {
                    //Coming from bottom to top.
                    for (int i = tops.Count - 1; i >= 0; --i)
                    {
                        int top = tops[i];
                        bool strongEnough = false;

                        //Also from bottom to top from a sorted bottoms array to break early once possible
                        for (int j = bottoms.Count - 1; j >= 0; --j)
                        {
                            int bottom = bottoms[j];
                            // Bottoms are ascending, so once one is above the top, no earlier one
                            // can be below it.
                            if (bottom < top)
                            {
                                break;
                            }
                            // E.g. top 100, bottoms [50, 160, 300], maxBoxHeight 200: 300 is 200
                            // away and fails, 160 passes, so the top stays.
                            if (bottom - top < maxBoxHeight)
                            {
                                strongEnough = true;
                                break;
                            }
                        }

                        if (!strongEnough)
                        {
                            tops.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    tops.Clear();
                }
            }
        }

        /// <summary>
        /// Removes bottom-corner columns of row y that have no top corner in the same column less
        /// than maxBoxHeight rows above. Tops are ascending, so the scan stops at the first row
        /// below y.
        /// </summary>
        void cleanupBottomCandidates(List<int> bottom, Dictionary<int, List<int>> allTop, int y, int maxBoxHeight)
        {
            for (int i = bottom.Count - 1; i >= 0; --i)
            {
                int x = bottom[i];
                bool strongEnough = false;

                List<int> tops;
                if (allTop.TryGetValue(x, out tops))
                {
                    foreach (int px in tops)
                    {
                        if (px > y)
                        {
                            break;
                        }
                        if (y - px < maxBoxHeight)
                        {
                            strongEnough = true;
                            break;
                        }
                    }

                    if (!strongEnough)
                    {
                        bottom.RemoveAt(i);
                    }
                }
                else
                {
                    bottom.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Both lists hold ascending x from one row. Walking lefts from right to left, the inner
        /// loop moves down rights to the smallest value not below the current left, resuming from
        /// its last stop index. A left is removed when that right is more than maxBoxWidth away, or
        /// when none exists, since bottomLeft then stays int.MaxValue. E.g. lefts [10, 50], rights
        /// [40, 300], maxBoxWidth 100: 50 pairs with 300 and is removed, 10 pairs with 40 and
        /// stays.
        /// </summary>
        void cleanupLeftCandidates(List<int> lefts, List<int> rights, int maxBoxWidth)
        {
            int bottomLeftIndex = rights.Count - 1;
            int bottomLeft = int.MaxValue;

            //k goes from high to low
            for (int k = lefts.Count - 1; k >= 0; --k)
            {
                //j goes from high to low
                {
                    for (int j = bottomLeftIndex; j >= 0; --j)
                    {
                        int candidate = rights[j];
                        if (candidate < lefts[k])
                        {
                            break;
                        }
                        else
                        {
                            bottomLeft = candidate;
                            bottomLeftIndex = j;
                        }
                    }
                    if (bottomLeft - lefts[k] > maxBoxWidth)
                    {
                        lefts.RemoveAt(k);
                    }
                }
            } //for (int k=left
        }

        /// <summary>
        /// Walks minBoxWidth - 1 pixels right of currPos and counts gaps, where the pixel and the
        /// ones directly above and below all have set bits, so a one-row wobble in the line is not
        /// counted. mask is a copy, so the caller's bit position is untouched.
        /// </summary>
        unsafe int checkRight(byte* currPos, int minBoxWidth, int stride, byte mask)
        {
            int result = 0;
            for (int i = 1; i < minBoxWidth; ++i)
            {
                mask >>= 1;
                if (mask == 0)
                {
                    mask = (byte)128;
                    ++currPos;
                }

                if ((*currPos & mask) != 0 && (*(currPos - stride) & mask) != 0 && (*(currPos + stride) & mask) != 0)
                {
                    result += 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Mirror of checkRight walking left; shifting the byte mask past 128 gives 0, which
        /// signals a move to bit 1 of the previous byte.
        /// </summary>
        unsafe int checkLeft(byte* currPos, int minBoxWidth, int stride, byte mask)
        {
            int result = 0;
            for (int i = 1; i < minBoxWidth; ++i)
            {
                mask <<= 1;
                if (mask == 0)
                {
                    mask = (byte)1;
                    --currPos;
                }
                if ((*currPos & mask) != 0 && (*(currPos - stride) & mask) != 0 && (*(currPos + stride) & mask) != 0)
                {
                    result += 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds boxes from lines detected elsewhere. Resolutions must be in (10, 1200] and null
        /// lists throw, but an empty list returns null rather than an empty result, so callers must
        /// handle both. Width limits use xresolution and height limits yresolution.
        /// </summary>
        public IList<BoundingRectangle> DetectBoxes(IList<Line> horLines, IList<Line> verLines, double xresolution, double yresolution)
        {
            if (xresolution <= 10 || xresolution > 1200)
            {
                throw new ArgumentOutOfRangeException("xresolution");
            }
            if (yresolution <= 10 || yresolution > 1200)
            {
                throw new ArgumentOutOfRangeException("yresolution");
            }
            if (horLines == null)
            {
                throw new ArgumentNullException("horLines");
            }
            if (verLines == null)
            {
                throw new ArgumentNullException("verLines");
            }

            if (horLines.Count == 0 || verLines.Count == 0)
            {
                return null;
            }

            int minBoxWidth = (int)Math.Round(xresolution * _minBoxWidth / _mmPerInch);
            int minBoxHeight = (int)Math.Round(yresolution * _minBoxHeight / _mmPerInch);
            int maxBoxWidth = (int)Math.Round(xresolution * _maxBoxWidth / _mmPerInch);
            int maxBoxHeight = (int)Math.Round(yresolution * _maxBoxHeight / _mmPerInch);
            int maxBoxArea = (int)Math.Round(xresolution * yresolution * _maxBoxArea / 645.16);

            return internalDetectBoxes(horLines, verLines, minBoxWidth, minBoxHeight, maxBoxWidth, maxBoxHeight, maxBoxArea);
        }

        /// <summary>
        /// Vertical lines are sorted by StartX, so the crossing list for each top line runs left to
        /// right and each pair i &lt; j gives a left and a right side. Every horizontal line is
        /// tried as a top; boxes outside the size and area limits are dropped before overlaps are
        /// resolved.
        /// </summary>
        List<BoundingRectangle> internalDetectBoxes(IList<Line> horLines, IList<Line> verLines, int minBoxWidth, int minBoxHeight, int maxBoxWidth, int maxBoxHeight, int maxBoxArea)
        {
            verLines = verLines.OrderBy(x => x.StartX).ToList();
            List<BoundingRectangle> result = new List<BoundingRectangle>();

            // 90% - possible bad line detection due to noise or scanner degradation
            int minBoxWidth90 = (int)(minBoxWidth * 0.9);

            foreach (Line topLine in horLines)
            {
                // E.g. minBoxWidth 118 gives (int)106.2 = 106, so a top line spanning 105 pixels
                // is skipped.
                if (topLine.EndX - topLine.StartX < minBoxWidth90)
                {
                    continue;
                }

                var boxes = findBoxesFromTopLine(topLine, horLines, verLines);
                if (boxes == null)
                {
                    continue;
                }

                foreach (var b in boxes)
                {
                    if (b.Height < minBoxHeight
                        || b.Width < minBoxWidth
                        || b.Height > maxBoxHeight
                        || b.Width > maxBoxWidth
                        || b.Width * b.Height > maxBoxArea)
                    {
                        continue;
                    }

                    result.Add(b);
                }
            }

            result = resolveOverlaps(result);

            return result;
        }

        /// <summary>
        /// Pairs the top line with every horizontal line wholly below it and every pair of vertical
        /// lines crossing both, not only neighbouring ones, so nested and side-by-side boxes all
        /// appear and are left to the size filter and resolveOverlaps. Returns null when no
        /// vertical line crosses the top line.
        /// </summary>
        List<BoundingRectangle> findBoxesFromTopLine(Line topLine, IList<Line> horLines, IList<Line> verLines)
        {
            var crossingVerticalLines = findCrossingVerticalLines(topLine, verLines);
            if (crossingVerticalLines.Count == 0)
            {
                return null;
            }

            // The lower end of the top line is the cut-off, so a sloped bottom line needs both
            // ends below it; the top line itself always fails this.
            int topLineY = Math.Max(topLine.StartY, topLine.EndY);

            var result = new List<BoundingRectangle>();

            foreach (var bottomLine in horLines)
            {
                //Line above the boxes
                if (bottomLine.StartY <= topLineY)
                {
                    continue;
                }
                if (bottomLine.EndY <= topLineY)
                {
                    continue;
                }

                for (int i = 0; i < crossingVerticalLines.Count - 1; i++)
                {
                    var leftLine = crossingVerticalLines[i];
                    if (!areLinesCrossing(bottomLine, leftLine))
                    {
                        continue;
                    }

                    for (int j = i + 1; j < crossingVerticalLines.Count; j++)
                    {
                        var rightLine = crossingVerticalLines[j];
                        if (!areLinesCrossing(bottomLine, rightLine))
                        {
                            continue;
                        }

                        // The box spans the outer extremes of the four lines, which absorbs small
                        // slopes.
                        result.Add(new BoundingRectangle()
                        {
                            Left = Math.Min(leftLine.StartX, leftLine.EndX),
                            Right = Math.Max(rightLine.StartX, rightLine.EndX),
                            Top = Math.Min(topLine.StartY, topLine.EndY),
                            Bottom = Math.Max(bottomLine.StartY, bottomLine.EndY),
                        });
                    }
                }
            }

            return result;
        }

        List<Line> findCrossingVerticalLines(Line horLine, IList<Line> verLines)
        {
            var result = new List<Line>();
            foreach (var verLine in verLines)
            {
                if (areLinesCrossing(horLine, verLine))
                {
                    result.Add(verLine);
                }
            }
            return result;
        }

        /// <summary>
        /// Each line's tolerance is its width, at least 20, as a fraction of its length, clamped to
        /// 2%–10%. E.g. a 500-pixel horizontal line of width 3 gives 20 / 500 = 0.04; a 100-pixel
        /// one gives 0.2, clamped to 0.1; a zero-length line divides to infinity and also ends at
        /// 0.1.
        /// </summary>
        bool areLinesCrossing(Line horLine, Line verLine)
        {
            double ix, iy;

            double horTolerance = (double)Math.Max(20, horLine.Width) / (double)(horLine.EndX - horLine.StartX);
            double verTolerance = (double)Math.Max(20, verLine.Width) / (double)(verLine.EndY - verLine.StartY);

            // 2% rule of thumb
            horTolerance = Math.Max(0.02, Math.Min(0.1, horTolerance));
            verTolerance = Math.Max(0.02, Math.Min(0.1, verTolerance));

            return getLineIntersection(horLine.StartX, horLine.StartY, horLine.EndX, horLine.EndY,
                                       verLine.StartX, verLine.StartY, verLine.EndX, verLine.EndY,
                                       horTolerance, verTolerance, out ix, out iy);
        }

        /// <summary>
        /// Parametric segment intersection: t is the position along the first segment and s along
        /// the second, 0 at each start and 1 at each end. Widening the accepted range by the
        /// tolerances lets lines that stop just short of each other count as crossing. Parallel or
        /// collinear segments give a zero denominator, so s and t become infinite or NaN and a
        /// comparison fails, returning false.
        /// </summary>
        static bool getLineIntersection(double p0_x, double p0_y, double p1_x, double p1_y,
            double p2_x, double p2_y, double p3_x, double p3_y, double horTolerance, double verTolerance,
            out double i_x, out double i_y)
        {
            double s1_x = p1_x - p0_x;
            double s1_y = p1_y - p0_y;
            double s2_x = p3_x - p2_x;
            double s2_y = p3_y - p2_y;

            double s, t;
            s = (-s1_y * (p0_x - p2_x) + s1_x * (p0_y - p2_y)) / (-s2_x * s1_y + s1_x * s2_y);
            t = (s2_x * (p0_y - p2_y) - s2_y * (p0_x - p2_x)) / (-s2_x * s1_y + s1_x * s2_y);

            if (s >= 0 - verTolerance && s <= 1 + verTolerance && t >= 0 - horTolerance && t <= 1 + horTolerance)
            {
                // Collision detected
                i_x = p0_x + (t * s1_x);
                // areLinesCrossing reads only the return value, not this point.
                i_y = p0_y + (t * s1_y);
                return true;
            }

            i_x = 0;
            i_y = 0;
            return false; // No collision
        }

        /// <summary>
        /// LeaveAll returns the same list in build order. Other modes sort it in place by ascending
        /// area before pruning; List.Sort is not stable, so boxes of equal area may change order.
        /// </summary>
        List<BoundingRectangle> resolveOverlaps(List<BoundingRectangle> boxes)
        {
            if (_overlapMode == BoxOverlapMode.LeaveAll)
            {
                return boxes;
            }

            boxes.Sort(delegate (BoundingRectangle l, BoundingRectangle r)
            {
                return l.Width * l.Height - r.Width * r.Height;
            });

            if (_overlapMode == BoxOverlapMode.LeaveSmallest)
            {
                resolveOverlapsLeaveSmallest(boxes);
            }
            else if (_overlapMode == BoxOverlapMode.LeaveBiggest)
            {
                resolveOverlapsLeaveBiggest(boxes);
            }

            return boxes;
        }

        /// <summary>
        /// Takes each box from largest down and removes it if any box before it in the sorted list,
        /// so no larger, overlaps it by at least 95% of the smaller width and height. Removing
        /// index i while i falls leaves the lower indices unchanged.
        /// </summary>
        void resolveOverlapsLeaveSmallest(List<BoundingRectangle> boxes)
        {
            //i goes from high to low
            for (int i = boxes.Count - 1; i > 0; --i)
            {
                BoundingRectangle right = boxes[i];
                for (int k = 0; k < i; ++k)
                {
                    BoundingRectangle left = boxes[k];
                    if (left.Intersects(right))
                    {
                        if (overalpByPercent(left, right, 0.95))
                        {
                            boxes.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes each box from second largest down and removes it if any later, no smaller, box
        /// overlaps it by at least 75% of the smaller dimensions; the inner bound is re-read from
        /// Count after removals.
        /// </summary>
        void resolveOverlapsLeaveBiggest(List<BoundingRectangle> boxes)
        {
            //i goes from high to low
            for (int i = boxes.Count - 2; i >= 0; --i)
            {
                BoundingRectangle left = boxes[i];
                for (int k = i + 1; k < boxes.Count; ++k)
                {
                    BoundingRectangle right = boxes[k];
                    if (left.Intersects(right))
                    {
                        if (overalpByPercent(left, right, 0.75))
                        {
                            boxes.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overlap is compared per axis with the given fraction of the smaller box's side, not as
        /// an area ratio. E.g. boxes spanning x 0–100 and 10–110 overlap by 90: with 0.95 the
        /// needed 95 fails, with 0.75 the needed 75 passes and the height is checked next.
        /// </summary>
        bool overalpByPercent(BoundingRectangle left, BoundingRectangle right, double minOverlapPercent)
        {
            int overlapWidth = Math.Min(left.Right, right.Right) - Math.Max(left.Left, right.Left);
            if (Math.Min(left.Width, right.Width) * minOverlapPercent > overlapWidth)
            {
                return false;
            }

            int overlapHeight = Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top);
            if (Math.Min(left.Height, right.Height) * minOverlapPercent > overlapHeight)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read-only view of a column-to-rows map. SetValuesY keeps the rows of column refX
        /// strictly between yFrom and yTo in ValuesY, falling back to column refX - 1 and then refX
        /// + 1 when the exact column has none, so a one-pixel misalignment still matches.
        /// </summary>
        internal class CornerByX
        {
            Dictionary<int, List<int>> _byX;
            List<int> _valuesY;

            public CornerByX(Dictionary<int, List<int>> byX)
            {
                _byX = byX;
            }

            public Dictionary<int, List<int>> Dictionary
            {
                get
                {
                    return _byX;
                }
            }

            public bool SetValuesY(int refX, int yFrom, int yTo)
            {
                if (_byX.TryGetValue(refX, out _valuesY))
                {
                    // ToList builds a new list, so filtering never alters the shared map.
                    _valuesY = _valuesY.Where(y => y > yFrom && y < yTo).ToList();
                    if (_valuesY.Count > 0)
                    {
                        return true;
                    }
                }
                if (_byX.TryGetValue(refX - 1, out _valuesY))
                {
                    _valuesY = _valuesY.Where(y => y > yFrom && y < yTo).ToList();
                    if (_valuesY.Count > 0)
                    {
                        return true;
                    }
                }
                if (_byX.TryGetValue(refX + 1, out _valuesY))
                {
                    _valuesY = _valuesY.Where(y => y > yFrom && y < yTo).ToList();
                    if (_valuesY.Count > 0)
                    {
                        return true;
                    }
                }

                // ValuesY is null after a failed call, so it is read only after SetValuesY
                // returned true.
                _valuesY = null;
                return false;
            }

            public IEnumerable<int> ValuesY
            {
                get
                {
                    return _valuesY;
                }
            }
        }

        /// <summary>
        /// Same query shape as CornerByX over rows: the column-to-rows map is inverted on
        /// construction so SetValuesX can look up a row and keep its columns in the open range
        /// (xFrom, xTo), with the same refY - 1, then refY + 1 fallback.
        /// </summary>
        internal class CornerByY
        {
            Dictionary<int, List<int>> _byY;
            List<int> _valuesX;

            public CornerByY(Dictionary<int, List<int>> byX)
            {
                _byY = convertFromXtoY(byX);
            }

            /// <summary>
            /// Builds a new dictionary and only reads the input; each row's column list follows the
            /// input dictionary's enumeration order, with no sorting applied.
            /// </summary>
            Dictionary<int, List<int>> convertFromXtoY(Dictionary<int, List<int>> byX)
            {
                Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();

                foreach (var kv in byX)
                {
                    int x = kv.Key;
                    foreach (int y in kv.Value)
                    {
                        List<int> allXs;
                        if (result.TryGetValue(y, out allXs))
                        {
                            allXs.Add(x);
                        }
                        else
                        {
                            result.Add(y, new List<int>() { x });
                        }
                    }
                }

                return result;
            }

            public bool SetValuesX(int refY, int xFrom, int xTo)
            {
                if (_byY.TryGetValue(refY, out _valuesX))
                {
                    _valuesX = _valuesX.Where(x => x > xFrom && x < xTo).ToList();
                    if (_valuesX.Count > 0)
                    {
                        return true;
                    }
                }
                if (_byY.TryGetValue(refY - 1, out _valuesX))
                {
                    _valuesX = _valuesX.Where(x => x > xFrom && x < xTo).ToList();
                    if (_valuesX.Count > 0)
                    {
                        return true;
                    }
                }
                if (_byY.TryGetValue(refY + 1, out _valuesX))
                {
                    _valuesX = _valuesX.Where(x => x > xFrom && x < xTo).ToList();
                    if (_valuesX.Count > 0)
                    {
                        return true;
                    }
                }

                _valuesX = null;
                return false;
            }

            public IEnumerable<int> ValuesX
            {
                get
                {
                    return _valuesX;
                }
            }
        }
    }
}
