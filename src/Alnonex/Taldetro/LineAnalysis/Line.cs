using System;
using System.Linq;
using Alnonex.Taldetro.ImageAnalysis;

namespace Alnonex.Taldetro.LineAnalysis
{
	/// <summary>
	/// This class represents a horizontal or vertical line.
	/// </summary>
	public class Line
	{
		/// <summary>
		/// Creates a new instance of Line without initializing any of its properties.
		/// </summary>
		public Line()
		{
		}

		/// <summary>
		/// Creates a new instance of Line.
		/// </summary>
		internal Line(Run startRun)
		{
			// The parameterless constructor leaves every coordinate at zero; only this one derives
			// them from a chain of runs.
			CalculateAverageHorizontalBoundingRectange(startRun);
		}

		/// <summary>
		/// Gets or sets the start x-coordinate of the line.
		/// </summary>
		public int StartX { get; set; }

		/// <summary>
		/// Gets or sets the start y-coordinate of the line.
		/// </summary>
		public int StartY { get; set; }

		/// <summary>
		/// Gets or sets the end x-coordinate of the line.
		/// </summary>
		public int EndX { get; set; }

		/// <summary>
		/// Gets or sets the end y-coordinate of the line.
		/// </summary>
		public int EndY { get; set; }

		/// <summary>
		/// Gets or sets the width of the line.
		/// </summary>
		public int Width { get; set; }

		/// <summary>
		/// Gets or sets extra information associated with the line.
		/// </summary>
		public object Tag { get; set; }

		/// <summary>
		/// Measures the run chain's vertical extent at five evenly spaced x positions and trims
		/// samples that are much taller than the average.
		/// </summary>
		private void CalculateAverageHorizontalBoundingRectange(Run startRun)
		{
			int left;
			int right;
			int top;
			int bottom;
			startRun.CalculateBoundingRectangle(out left, out right, out top, out bottom);

			int[] xpoint = new int[5];
			int[] ymin = new int[5];
			int[] ymax = new int[5];
			int[] height = new int[5];

			// Integer division: left 0 and right 100 give a step of 20 and samples at x = 10, 30,
			// 50, 70, 90. A span under 5 gives a step of 0, so every sample sits at left.
			int width = (right - left) / 5;
			for (int i = 0; i < 5; i++)
			{
				xpoint[i] = left + (int)((i + 0.5) * width);
				// A sample no run covers keeps ymin = bottom and ymax = top, so it counts as the
				// full box height.
				ymin[i] = bottom;
				ymax[i] = top;
			}

			for (Run cr = startRun; cr != null; cr = cr.ConnectedRun)
			{
				for (int i = 0; i < 5; i++)
				{
					if (cr.StartX <= xpoint[i] && cr.EndX >= xpoint[i])
					{
						ymin[i] = Math.Min(ymin[i], cr.StartY);
						// Only each run's StartY is used, so every run counts as a single row.
						ymax[i] = Math.Max(ymax[i], cr.StartY);
					}
				}
			}

			int recalculationSteps = 5;
			bool recalculate = false;
			int averageHeight = 0;

			do
			{
				int ymax_avg = 0;
				int ymin_avg = 0;
				int h_min = 0;
				int h_max = 0;
				int d = 0;

				averageHeight = 0;

				for (int i = 0; i < 5; i++)
				{
					ymax_avg += ymax[i];
					ymin_avg += ymin[i];
					height[i] = Math.Abs(ymax[i] - ymin[i]) + 1;
					averageHeight += height[i];

					if (i == 0)
					{
						h_min = height[0];
						h_max = height[0];
					}
					else
					{
						if (height[i] < h_min)
						{
							h_min = height[i];
						}

						if (height[i] > h_max)
						{
							h_max = height[i];
							d = i;
						}
					}
				}

				averageHeight /= 5;
				ymax_avg /= 5;
				ymin_avg /= 5;

				recalculate = false;

				// A sample taller than twice the integer average is treated as an outlier. d is
				// the first sample with the largest height.
				if (h_max > averageHeight * 2)
				{
					if (Math.Abs(ymin_avg - ymin[d]) < averageHeight)
					{
						ymax[d] = ymin[d] + averageHeight;
						if (ymax[d] < ymin[d])
						{
							int tmp = ymax[d];
							ymax[d] = ymin[d];
							ymin[d] = tmp;
						}
					}
					else if (Math.Abs(ymax_avg - ymax[d]) < averageHeight)
					{
						ymin[d] = ymax[d] - averageHeight;
						if (ymax[d] < ymin[d])
						{
							int tmp = ymax[d];
							ymax[d] = ymin[d];
							ymin[d] = tmp;
						}

					}
					else
					{
						ymin[d] = Math.Min(ymax_avg, ymin_avg);
						ymax[d] = Math.Max(ymax_avg, ymin_avg);
					}

					recalculate = true;
				}
			}
			while (recalculate == true && recalculationSteps-- > 0);

			// StartY and EndY are the midpoints of the first and last samples, not the ends of the
			// runs.
			this.Width = averageHeight;
			this.StartX = left;
			this.StartY = ymin[0] + (ymax[0] - ymin[0]) / 2;
			this.EndX = right;
			this.EndY = ymin[4] + (ymax[4] - ymin[4]) / 2;
		}
	}
}
