namespace Alnonex.Taldetro.ImageAnalysis
{
	/// <summary>
	/// A run of black pixels in one image row (StartX..EndX inclusive, at StartY).
	/// Runs that touch each other from row to row are chained through ConnectedRun.
	/// </summary>
	public class Run
	{
		internal Run(int startX, int endX, int startY)
		{
			StartX = startX;
			EndX = endX;
			StartY = startY;
		}

		/// <summary>
		/// Gets the first x-coordinate of the run.
		/// </summary>
		public int StartX { get; private set; }

		/// <summary>
		/// Gets the last x-coordinate of the run.
		/// </summary>
		public int EndX { get; private set; }

		/// <summary>
		/// Gets the row of the run.
		/// </summary>
		public int StartY { get; private set; }

		/// <summary>
		/// Gets the next run of the chain this run starts, or null.
		/// </summary>
		public Run ConnectedRun { get; internal set; }

		/// <summary>
		/// Calculates the bounding rectangle of this run and all runs connected to it.
		/// </summary>
		public void CalculateBoundingRectangle(out int left, out int right, out int top, out int bottom)
		{
			// Bounds start at this run, so a run with no ConnectedRun gives its own extent; a lone
			// run 3..7 at row 10 gives left 3, right 7, top 10, bottom 10.
			left = StartX;
			right = EndX;
			top = StartY;
			bottom = StartY;
			for (Run run = ConnectedRun; run != null; run = run.ConnectedRun)
			{
				left = System.Math.Min(left, run.StartX);
				right = System.Math.Max(right, run.EndX);
				// Top uses Min too, so the chain does not have to be ordered by row.
				top = System.Math.Min(top, run.StartY);
				bottom = System.Math.Max(bottom, run.StartY);
			}
		}
	}
}
