/*
 * Groups detected horizontal and vertical lines into boxes. DetectBoxes converts millimetre
 * minimum sizes to pixels, and InternalDetectBoxes walks the horizontal lines from top to bottom.
 * Each long, unclaimed line seeds FindBoxFromTopLine, which gathers vertical lines crossing it,
 * then horizontal lines crossing those, then more vertical lines crossing the new horizontals.
 * CreateBoxFromBoundingLines then takes the bounding rectangle and can add header, footer and
 * column splits. Line.Tag is the shared state: a line set to true belongs to one candidate box and
 * is skipped afterwards, and these tags stay on the caller's Line objects after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Taldetro.LineAnalysis
{
	/// <summary>
	/// Detects boxes.
	/// </summary>
	public class BoxFinder
	{
		#region Private fields

		/// <summary>
		/// Minimum box sizes in millimetres, turned into pixels per call through _mmPerInch.
		/// </summary>
		private double _minBoxHeight;
		private double _minBoxWidth;
		private bool _detectBoxColumns;
		private bool _detectTableHeaderAndFooter;

		private const double _mmPerInch = 25.4;

		#endregion

		#region Construction

		/// <summary>
		/// Constructs a BoxFinder.
		/// </summary>
		public BoxFinder()
		{
			// Defaults are 50 mm high and 100 mm wide; at 300 dpi these become round(590.55) = 591
			// and round(1181.1) = 1181 pixels.
			_detectBoxColumns = true;
			_detectTableHeaderAndFooter = true;
			_minBoxHeight = 50;
			_minBoxWidth = 100;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Detect boxes in an image, given the line detection results.
		/// </summary>
		/// <param name="lines">The line detection results.</param>
		/// <param name="xresolution">The horizontal image resolution (dpi).</param>
		/// <param name="yresolution">The vertical image resolution (dpi).</param>
		/// <returns>A collection of boxes, sorted by their top y-coordinates.</returns>
		public IList<Box> DetectBoxes(LineDetectionResult lines, double xresolution, double yresolution)
		{
			if (lines == null)
			{
				throw new ArgumentNullException("lines");
			}

			// Accepted resolutions are above 10 and at most 1200 dpi; both axes are checked
			// separately.
			if (xresolution <= 10 || xresolution > 1200)
			{
				throw new ArgumentOutOfRangeException("xresolution");
			}

			if (yresolution <= 10 || yresolution > 1200)
			{
				throw new ArgumentOutOfRangeException("yresolution");
			}

			int minBoxWidth = (int)Math.Round(xresolution * _minBoxWidth / _mmPerInch);
			int minBoxHeight = (int)Math.Round(yresolution * _minBoxHeight / _mmPerInch);

			return InternalDetectBoxes(lines, minBoxWidth, minBoxHeight);
		}

		#endregion

		#region Private methods

		private List<Box> InternalDetectBoxes(LineDetectionResult lines, int minBoxWidth, int minBoxHeight)
		{
			List<Box> boxes = new List<Box>();

			// A seed line must span 90% of the minimum width, e.g. 1181 * 0.9 = 1062.9, truncated
			// to 1062 pixels.
			int minBoxLineLength = (int)(minBoxWidth * 0.9);

			// Sorting a copy leaves the caller's list order unchanged, though the lines themselves
			// still get tagged.
			List<Line> sortedHorLines = new List<Line>(lines.HorizontalLines);
			sortedHorLines.Sort(delegate(Line l1, Line l2)
			{
				return l1.StartY.CompareTo(l2.StartY);
			});

			for (int i = 0; i < sortedHorLines.Count; i++)
			{
				Line topLine = sortedHorLines[i];
				// A line is considered as a seed only if its length is enough and no earlier box
				// claimed it.
				if (topLine.EndX - topLine.StartX >= minBoxLineLength && topLine.Tag == null)
				{
					Box newBox = FindBoxFromTopLine(topLine, sortedHorLines, lines.VerticalLines);
					// Sizes must strictly exceed the minimums; the lines of a rejected candidate
					// remain tagged and cannot seed or join a later box.
					if (newBox != null && (newBox.Bottom - newBox.Top > minBoxHeight) && (newBox.Right - newBox.Left > minBoxWidth))
					{
						boxes.Add(newBox);
					}
				}
			}

			return boxes;
		}

		private Box FindBoxFromTopLine(Line topLine, IList<Line> horLines, IList<Line> verLines)
		{
			List<Line> connectedVerticalLines = new List<Line>();

			int maxBoxBottom = 0;

			// The seed is tagged before the search so the scans below cannot collect it again.
			topLine.Tag = true;
			maxBoxBottom = FindCrossingVerticalLines(topLine, verLines, connectedVerticalLines, maxBoxBottom);

			// With no crossing vertical line there is no box, but the seed line stays tagged.
			if (connectedVerticalLines.Count == 0)
			{
				return null;
			}

			List<Line> connectedHorizontalLines = new List<Line>();
			connectedHorizontalLines.Add(topLine);

			// This single pass tests horizontals only against verticals found from the seed;
			// verticals gathered later in this method do not pull in further horizontals.
			for (int i = 0; i < horLines.Count; i++)
			{
				Line line = horLines[i];
				if (line.Tag == null)
				{
					for (int j = 0; j < connectedVerticalLines.Count; j++)
					{
						Line verline = connectedVerticalLines[j];
						if (AreLinesCrossing(line, verline))
						{
							connectedHorizontalLines.Add(line);
							line.Tag = true;
							break;
						}
					}
				}
			}

			// After sorting, index 0 holds the smallest StartY, which CreateBoxFromBoundingLines
			// takes as the box top.
			connectedHorizontalLines.Sort(delegate(Line l1, Line l2)
			{
				return l1.StartY.CompareTo(l2.StartY);
			});

			// Starts at 1, skipping the first sorted line, which is the seed when no collected
			// line lies above it.
			for (int i = 1; i < connectedHorizontalLines.Count; i++)
			{
				Line line = connectedHorizontalLines[i];
				maxBoxBottom = FindCrossingVerticalLines(line, verLines, connectedVerticalLines, maxBoxBottom);
			}

			return CreateBoxFromBoundingLines(connectedHorizontalLines, connectedVerticalLines);
		}

		private int FindCrossingVerticalLines(Line topLine, IList<Line> verLines, List<Line> connectedVerticalLines, int maxBoxBottom)
		{
			for (int i = 0; i < verLines.Count; i++)
			{
				Line verLine = verLines[i];
				if (verLine.Tag == null && AreLinesCrossing(topLine, verLine))
				{
					maxBoxBottom = Math.Max(maxBoxBottom, verLine.EndY);
					connectedVerticalLines.Add(verLine);
					verLine.Tag = true;
				}
			}

			return maxBoxBottom;
		}

		/// <summary>
		/// Solves the two segments parametrically: t is the position along the first (horizontal)
		/// segment and s along the second (vertical), each 0..1 inside its segment. The tolerances
		/// widen those ranges so lines that stop a little short of each other still count. For
		/// parallel segments the divisor is zero, s and t become infinite or NaN, every comparison
		/// fails and the result is false.
		/// </summary>
		private static bool GetLineIntersection(double p0_x, double p0_y, double p1_x, double p1_y,
			double p2_x, double p2_y, double p3_x, double p3_y, double horTolerance, double verTolerance, out double i_x, out double i_y)
		{
			double s1_x, s1_y, s2_x, s2_y;
			s1_x = p1_x - p0_x; s1_y = p1_y - p0_y;
			s2_x = p3_x - p2_x; s2_y = p3_y - p2_y;

			double s, t;
			s = (-s1_y * (p0_x - p2_x) + s1_x * (p0_y - p2_y)) / (-s2_x * s1_y + s1_x * s2_y);
			t = (s2_x * (p0_y - p2_y) - s2_y * (p0_x - p2_x)) / (-s2_x * s1_y + s1_x * s2_y);

			if (s >= 0 - verTolerance && s <= 1 + verTolerance && t >= 0 - horTolerance && t <= 1 + horTolerance)
			{
				// Collision detected
				i_x = p0_x + (t * s1_x);
				i_y = p0_y + (t * s1_y);
				return true;
			}

			i_x = 0;
			i_y = 0;
			return false; // No collision
		}

		private bool AreLinesCrossing(Line horLine, Line verLine)
		{
			double x;
			double y;

			// Tolerances are fractions of each line's length, allowing at least 20 pixels or the
			// line width past either end; a 1000-pixel line of width 5 gets 20 / 1000 = 0.02.
			double horTolerance = (double)Math.Max(20, horLine.Width) / (double)(horLine.EndX - horLine.StartX);
			double verTolerance = (double)Math.Max(20, verLine.Width) / (double)(verLine.EndY - verLine.StartY);

			bool belongs = GetLineIntersection(horLine.StartX, horLine.StartY, horLine.EndX, horLine.EndY,
				verLine.StartX, verLine.StartY, verLine.EndX, verLine.EndY, horTolerance, verTolerance, out x, out y);

			return belongs;
		}

		private Box CreateBoxFromBoundingLines(List<Line> connectedHorizontalLines, List<Line> connectedVerticalLines)
		{
			connectedVerticalLines.Sort(delegate(Line l1, Line l2) { return l1.StartX.CompareTo(l2.StartX); });

			Line topLine = connectedHorizontalLines[0];

			int left = topLine.StartX;
			// The top comes from the first sorted horizontal line; bottom grows from horizontal
			// StartY and vertical EndY values, and left and right from both sets.
			int top = topLine.StartY;
			int right = topLine.EndX;
			int bottom = topLine.StartY;

			for (int i = 1; i < connectedHorizontalLines.Count; i++)
			{
				Line line = connectedHorizontalLines[i];
				left = Math.Min(left, line.StartX);
				right = Math.Max(right, line.EndX);
				bottom = Math.Max(bottom, line.StartY);
			}

			for (int i = 0; i < connectedVerticalLines.Count; i++)
			{
				Line line = connectedVerticalLines[i];
				left = Math.Min(left, line.StartX);
				right = Math.Max(right, line.EndX);
				bottom = Math.Max(bottom, line.EndY);
			}

			Box newBox = new Box(left, top, right, bottom);

			if (_detectTableHeaderAndFooter)
			{
				DetectTableHeaderAndFooter(newBox, connectedHorizontalLines, connectedVerticalLines);
			}

			if (_detectBoxColumns)
			{
				DetectTableColumns(newBox, connectedVerticalLines);
			}

			return newBox;
		}

		private void DetectTableColumns(Box newBox, List<Line> connectedVerticalLines)
		{
			// Columns span from header bottom to footer top; without a header or footer these
			// equal the box top and bottom set by the Box constructor.
			int top = newBox.HeaderBottom;
			int bottom = newBox.FooterTop;

			List<Line> columnSeparatorLines = new List<Line>();

			// After clipping to that span, a vertical line must cover more than 90% of it to count
			// as a separator.
			int minSeparatorLineLength = (int)((bottom - top) * 0.9);
			for (int i = 0; i < connectedVerticalLines.Count; i++)
			{
				Line line = connectedVerticalLines[i];
				int lineTop = Math.Max(top, line.StartY);
				int lineBootom = Math.Min(bottom, line.EndY);
				if ((lineBootom - lineTop) > minSeparatorLineLength)
				{
					columnSeparatorLines.Add(line);
				}
			}

			// Fewer than four separators yields no columns; four give three columns between
			// neighbouring separators.
			if (columnSeparatorLines.Count < 4)
			{
				return;
			}

			columnSeparatorLines.Sort(delegate(Line l1, Line l2) { return l1.StartX.CompareTo(l2.StartX); });

			for (int i = 0; i < columnSeparatorLines.Count - 1; i++)
			{
				int left = columnSeparatorLines[i].StartX;
				int right = columnSeparatorLines[i + 1].StartX;
				BoxColumn newColumn = new BoxColumn(left, top, right, bottom);
				newBox.Columns.Add(newColumn);
			}

			// An extra column is added at an edge when the outer separator sits more than a
			// twentieth of the box width inside it, e.g. 100 pixels for a 2000-pixel box.
			if (Math.Abs(newBox.Columns[0].Left - newBox.Left) > (newBox.Right - newBox.Left) / 20)
			{
				BoxColumn newColumn = new BoxColumn(newBox.Left, top, newBox.Columns[0].Left, bottom);
				newBox.Columns.Insert(0, newColumn);
			}

			if (Math.Abs(newBox.Columns.Last().Right - newBox.Right) > (newBox.Right - newBox.Left) / 20)
			{
				BoxColumn newColumn = new BoxColumn(newBox.Columns.Last().Right, top, newBox.Right, bottom);
				newBox.Columns.Add(newColumn);
			}
		}

		private void DetectTableHeaderAndFooter(Box newBox, List<Line> horizontalBoxLines, List<Line> verticalBoxLines)
		{
			List<Line> topLines = new List<Line>();
			List<Line> bottomLines = new List<Line>();
			List<Line> middleLines = new List<Line>();

			// The box is split into thirds: Top 100 and Bottom 700 give a top region ending at 300
			// and a bottom region starting at 500.
			int topRegionBottom = newBox.Top + (newBox.Bottom - newBox.Top) / 3;
			int bottomRegionTop = newBox.Bottom - (newBox.Bottom - newBox.Top) / 3;

			int headerBottom = newBox.Top;
			int footerTop = newBox.Bottom;

			int minHeaderLength = (int)((newBox.Right - newBox.Left) * 0.7);

			int horizontalBoundaryTolerance = (newBox.Right - newBox.Left) / 10;

			int boundaryLeft = newBox.Left + horizontalBoundaryTolerance;
			int boundaryRight = newBox.Right - horizontalBoundaryTolerance;

			for (int i = 0; i < horizontalBoxLines.Count; i++)
			{
				Line horLine = horizontalBoxLines[i];
				// A line qualifies if it spans 70% of the box width or reaches into the outer
				// tenth on either side.
				if (horLine.EndX - horLine.StartX >= minHeaderLength || horLine.StartX <= boundaryLeft || horLine.EndX >= boundaryRight)
				{
					if (horLine.StartY <= topRegionBottom)
					{
						topLines.Add(horLine);
						headerBottom = Math.Max(headerBottom, horLine.StartY);
					}
					else if (horLine.StartY >= bottomRegionTop)
					{
						bottomLines.Add(horLine);
						footerTop = Math.Min(footerTop, horLine.StartY);
					}
					else
					{
						middleLines.Add(horLine);
					}
				}
			}

			// Any qualifying line in the middle third means neither a header nor a footer is set.
			if (middleLines.Count > 0)
			{
				return;
			}

			// A header needs at least two qualifying lines in the top third; its bottom is the
			// lowest of them. The footer rule mirrors this using the highest line in the bottom
			// third.
			if (topLines.Count > 1)
			{
				newBox.HasHeader = true;
				newBox.HeaderTop = newBox.Top;
				newBox.HeaderBottom = headerBottom;
			}

			if (bottomLines.Count > 1)
			{
				newBox.HasFooter = true;
				newBox.FooterTop = footerTop;
				newBox.FooterBottom = newBox.Bottom;
			}
		}

		#endregion
	}
}
