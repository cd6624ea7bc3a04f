using System;
using System.Collections.Generic;
using Alnonex.Taldetro.ImageAnalysis;

namespace Alnonex.Taldetro.LineAnalysis
{
	/// <summary>
	/// Detects horizontal and vertical lines in a bitonal image (black pixels are the cleared bits).
	/// Black runs of at least the minimum run length that touch from row to row (column to column for
	/// vertical lines) form one line; lines shorter than the minimum line length are dropped.
	/// Lengths are given in millimetres and converted to pixels with the image resolution.
	/// </summary>
	public class LineFinder
	{
		private const double _mmPerInch = 25.4;

		/// <summary>
		/// Constructs a LineFinder.
		/// </summary>
		public LineFinder()
		{
			MinHorizontalLineLength = 15;
			MinVerticalLineLength = 9;
			MinHorizontalRunLength = 6;
			MinVerticalRunLength = 6;
			DetectHorizontalLines = true;
			DetectVerticalLines = true;
		}

		/// <summary>
		/// Gets or sets the minimum length of a horizontal line (mm).
		/// </summary>
		public int MinHorizontalLineLength { get; set; }

		/// <summary>
		/// Gets or sets the minimum length of a vertical line (mm).
		/// </summary>
		public int MinVerticalLineLength { get; set; }

		/// <summary>
		/// Gets or sets the minimum length of a horizontal black run that may belong to a line (mm).
		/// </summary>
		public int MinHorizontalRunLength { get; set; }

		/// <summary>
		/// Gets or sets the minimum length of a vertical black run that may belong to a line (mm).
		/// </summary>
		public int MinVerticalRunLength { get; set; }

		/// <summary>
		/// Gets or sets whether horizontal lines are detected.
		/// </summary>
		public bool DetectHorizontalLines { get; set; }

		/// <summary>
		/// Gets or sets whether vertical lines are detected.
		/// </summary>
		public bool DetectVerticalLines { get; set; }

		/// <summary>
		/// Detects lines in a bitonal image.
		/// </summary>
		/// <param name="bitonalImage">The image (1 bit per pixel).</param>
		/// <returns>The horizontal and vertical lines, each sorted by their first row (column).</returns>
		public LineDetectionResult DetectLines(Image bitonalImage)
		{
			if (bitonalImage == null)
			{
				throw new ArgumentNullException("bitonalImage");
			}

			if (bitonalImage.PixelFormat.BitsPerPixel != 1)
			{
				throw new ArgumentException("image must be bitonal");
			}

			byte[] pixels = bitonalImage.GetPixels();
			int stride = bitonalImage.Stride;
			// Pixels are packed 8 per byte, most significant bit first. For example, x=10 reads
			// byte 1 with mask 0x20. A cleared bit is black.
			Func<int, int, bool> isBlack = (x, y) => (pixels[y * stride + (x >> 3)] & (0x80 >> (x & 7))) == 0;

			List<Line> horizontalLines = new List<Line>();
			List<Line> verticalLines = new List<Line>();

			if (DetectHorizontalLines)
			{
				// Horizontal run and line lengths are converted with the horizontal resolution.
				// For example, 15 mm at 300 dpi is round(177.17) = 177 px.
				horizontalLines = FindLines(bitonalImage.Height, bitonalImage.Width, isBlack,
					ToPixels(MinHorizontalRunLength, bitonalImage.XResolution), ToPixels(MinHorizontalLineLength, bitonalImage.XResolution));
			}

			if (DetectVerticalLines)
			{
				// Columns are scanned as rows of the transposed image; the lines found are transposed back.
				foreach (Line line in FindLines(bitonalImage.Width, bitonalImage.Height, (y, x) => isBlack(x, y),
					ToPixels(MinVerticalRunLength, bitonalImage.YResolution), ToPixels(MinVerticalLineLength, bitonalImage.YResolution)))
				{
					verticalLines.Add(new Line { StartX = line.StartY, StartY = line.StartX, EndX = line.EndY, EndY = line.EndX, Width = line.Width });
				}
			}

			return new LineDetectionResult(horizontalLines, verticalLines);
		}

		private static int ToPixels(int mm, double resolution)
		{
			// Rounds to the nearest pixel.
			return (int)Math.Round(resolution * mm / _mmPerInch);
		}

		/// <summary>
		/// Joins the black runs of consecutive rows into chains. Chains touching the same run are
		/// merged. Each surviving chain becomes one line if it is long enough.
		/// </summary>
		private static List<Line> FindLines(int rowCount, int rowLength, Func<int, int, bool> isBlack, int minRunLength, int minLineLength)
		{
			List<Chain> chains = new List<Chain>();
			List<KeyValuePair<Run, Chain>> previousRow = new List<KeyValuePair<Run, Chain>>();

			for (int y = 0; y < rowCount; y++)
			{
				List<KeyValuePair<Run, Chain>> currentRow = new List<KeyValuePair<Run, Chain>>();
				int x = 0;
				while (x < rowLength)
				{
					if (!isBlack(x, y))
					{
						x++;
						continue;
					}

					int start = x;
					while (x < rowLength && isBlack(x, y))
					{
						x++;
					}

					// Runs that are too short are ignored, so they also break the connection
					// between rows.
					if (x - start < minRunLength)
					{
						continue;
					}

					Run run = new Run(start, x - 1, y);
					Chain chain = null;
					foreach (KeyValuePair<Run, Chain> previous in previousRow)
					{
						// Runs connect when they overlap or touch within one pixel, including
						// diagonally.
						if (previous.Key.StartX <= run.EndX + 1 && previous.Key.EndX >= run.StartX - 1)
						{
							// The stored chain may have been merged since its row was scanned, so
							// Root gives the chain still in use.
							Chain other = previous.Value.Root;
							if (chain == null)
							{
								chain = other;
								chain.Append(run, run);
							}
							else if (other != chain)
							{
								// Splices the other chain's runs after this chain's tail. The
								// other chain is then marked merged, so it produces no line of its
								// own.
								chain.Append(other.Head, other.Tail);
								other.MergedInto = chain;
							}
						}
					}

					if (chain == null)
					{
						chain = new Chain { Head = run, Tail = run };
						chains.Add(chain);
					}

					currentRow.Add(new KeyValuePair<Run, Chain>(run, chain));
				}

				previousRow = currentRow;
			}

			List<Line> lines = new List<Line>();
			foreach (Chain chain in chains)
			{
				// Only unmerged chains hold a Head from which all their runs are reachable.
				if (chain.MergedInto == null)
				{
					Line line = new Line(chain.Head);
					if (line.EndX - line.StartX >= minLineLength)
					{
						lines.Add(line);
					}
				}
			}

			return lines;
		}

		/// <summary>
		/// The runs of a chain are linked from Head to Tail through ConnectedRun.
		/// </summary>
		private class Chain
		{
			public Run Head;
			public Run Tail;
			public Chain MergedInto;

			public Chain Root
			{
				get { return MergedInto == null ? this : MergedInto.Root; }
			}

			public void Append(Run head, Run tail)
			{
				Tail.ConnectedRun = head;
				Tail = tail;
			}
		}
	}
}
