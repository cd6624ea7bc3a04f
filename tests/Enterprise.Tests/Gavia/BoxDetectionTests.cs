using System.Collections.Generic;
using System.Linq;
using Alnonex.Taldetro;
using Alnonex.Taldetro.LineAnalysis;
using Xunit;

namespace Enterprise.Tests.Gavia
{
    /// <summary>
    /// Line and box detection on drawn bitonal images and on hand-built line lists, all at 100 dpi.
    /// </summary>
    public class BoxDetectionTests
    {
        // A white bitonal image (black = cleared bit) with the given black rectangles (left, top, width, height).
        internal static Image Bitonal(int width, int height, double dpi, params int[][] blackRects)
        {
            var image = new Image(width, height, dpi, dpi, PixelFormatEnum.BlackWhite);
            byte[] pixels = image.GetPixels();
            // Fills the whole buffer white, row padding included, before the black rectangles are
            // cleared in.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = 0xFF;
            foreach (int[] r in blackRects)
                for (int y = r[1]; y < r[1] + r[3]; y++)
                    for (int x = r[0]; x < r[0] + r[2]; x++)
                        pixels[y * image.Stride + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
            return image;
        }

        // A grid of 3 columns and 2 rows, lines 3 px thick, from (50,50) to (552,352) at 100 dpi.
        internal static int[][] Grid()
        {
            var rects = new List<int[]>();
            foreach (int y in new[] { 50, 200, 350 }) rects.Add(new[] { 50, y, 503, 3 });
            foreach (int x in new[] { 50, 216, 383, 550 }) rects.Add(new[] { x, 50, 3, 303 });
            return rects.ToArray();
        }

        private static Line H(int startX, int endX, int y) => new Line { StartX = startX, EndX = endX, StartY = y, EndY = y, Width = 3 };
        private static Line V(int x, int startY, int endY) => new Line { StartX = x, EndX = x, StartY = startY, EndY = endY, Width = 3 };

        [Fact]
        public void DrawnGridYieldsItsLinesAndOneTableBoxWithThreeColumns()
        {
            LineDetectionResult lines = new LineFinder().DetectLines(Bitonal(620, 420, 100, Grid()));

            // A 3 px line drawn from y = 50 is reported at its middle row, 51.
            Assert.Equal(new[] { 51, 201, 351 }, lines.HorizontalLines.Select(l => l.StartY));
            Assert.All(lines.HorizontalLines, l => Assert.Equal(new[] { 50, 552, 3 }, new[] { l.StartX, l.EndX, l.Width }));
            Assert.Equal(new[] { 51, 217, 384, 551 }, lines.VerticalLines.Select(l => l.StartX).OrderBy(x => x));
            Assert.All(lines.VerticalLines, l => Assert.Equal(new[] { 50, 352, 3 }, new[] { l.StartY, l.EndY, l.Width }));

            // Left 50 and right 552 match the horizontal lines' ends, top 51 the top line's middle
            // row, bottom 352 the vertical lines' end.
            Box box = Assert.Single(new BoxFinder().DetectBoxes(lines, 100, 100));
            Assert.Equal(new[] { 50, 51, 552, 352 }, new[] { box.Left, box.Top, box.Right, box.Bottom });
            Assert.False(box.HasHeader || box.HasFooter);
            // The fourth vertical line only closes the last column, so three columns start at the
            // first three.
            Assert.Equal(new[] { 51, 217, 384 }, box.Columns.Select(c => c.Left));
        }

        [Theory]
        [InlineData(true, 14, 0)]   // 14 mm horizontal line: shorter than MinHorizontalLineLength (15 mm)
        [InlineData(true, 16, 1)]
        [InlineData(false, 8, 0)]   // vertical: MinVerticalLineLength is 9 mm
        [InlineData(false, 10, 1)]
        public void LinesShorterThanTheMinimumLengthAreDropped(bool horizontal, int lengthMm, int expected)
        {
            // 100 / 25 = 4 px per mm is slightly more than 100 dpi gives, hence the - 1: 14 mm
            // gives 55 px (13.97 mm), 16 mm gives 63 px (16.0 mm).
            int length = lengthMm * 100 / 25 - 1; // about lengthMm at 100 dpi
            Image image = Bitonal(200, 200, 100, horizontal ? new[] { 10, 100, length, 2 } : new[] { 100, 10, 2, length });

            LineDetectionResult lines = new LineFinder().DetectLines(image);

            Assert.Equal(expected, (horizontal ? lines.HorizontalLines : lines.VerticalLines).Count);
            Assert.Empty(horizontal ? lines.VerticalLines : lines.HorizontalLines);
        }

        [Fact]
        public void ShortRunsSuchAsTextStrokesAndGapsBreakLines()
        {
            // 5 mm strokes (below MinHorizontalRunLength, 6 mm) side by side, and a 152 px line with a 2 px gap
            Image image = Bitonal(400, 100, 100, new[] { 10, 10, 19, 3 }, new[] { 31, 10, 19, 3 }, new[] { 10, 50, 70, 2 }, new[] { 82, 50, 70, 2 });

            LineDetectionResult lines = new LineFinder { DetectVerticalLines = false }.DetectLines(image);

            // Each 70 px piece (about 17.8 mm) passes the 15 mm minimum, so the 2 px gap yields
            // two lines; the strokes, 40 px together, yield none.
            Assert.Equal(new[] { 10, 82 }, lines.HorizontalLines.Select(l => l.StartX));
            Assert.Empty(lines.VerticalLines);
        }

        [Fact]
        public void BoxesComeSortedByTopWhateverTheOrderOfTheLines()
        {
            // two tables, 500 x 250 px at 100 dpi; the lower table's lines come first
            var hor = new List<Line> { H(50, 550, 700), H(50, 550, 950), H(50, 550, 100), H(50, 550, 350) };
            var ver = new List<Line> { V(50, 700, 950), V(550, 700, 950), V(50, 100, 350), V(550, 100, 350) };

            IList<Box> boxes = new BoxFinder().DetectBoxes(new LineDetectionResult(hor, ver), 100, 100);

            Assert.Equal(new[] { 100, 700 }, boxes.Select(b => b.Top));
        }

        [Theory]
        [InlineData(300, 0)]  // lines don't reach the vertical ones (beyond the tolerance): no box
        [InlineData(60, 1)]
        [InlineData(110, 1)]  // short of the top line by 10 px, within the 20 px tolerance
        public void BoxNeedsVerticalLinesCrossingTheTopLine(int verticalTop, int expected)
        {
            var hor = new List<Line> { H(50, 550, 100), H(50, 550, 350) };
            var ver = new List<Line> { V(50, verticalTop, 350), V(550, verticalTop, 350) };

            Assert.Equal(expected, new BoxFinder().DetectBoxes(new LineDetectionResult(hor, ver), 100, 100).Count);
        }

        [Fact]
        public void TableWithHeaderAndFooterLines()
        {
            // two lines in the top third and two in the bottom third, none in the middle
            var hor = new List<Line> { H(50, 550, 100), H(50, 550, 130), H(50, 550, 370), H(50, 550, 400) };
            var ver = new List<Line> { V(50, 100, 400), V(550, 100, 400) };

            Box box = Assert.Single(new BoxFinder().DetectBoxes(new LineDetectionResult(hor, ver), 100, 100));

            // The box spans 100 to 400, so its top third ends at 200 and its bottom third starts
            // at 300; the lines at 130 and 370 fall inside them.
            Assert.Equal(new[] { 100, 130, 370, 400 }, new[] { box.HeaderTop, box.HeaderBottom, box.FooterTop, box.FooterBottom });
            Assert.True(box.HasHeader && box.HasFooter);
        }
    }
}
