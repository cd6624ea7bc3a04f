namespace Alnonex.Taldetro.LineAnalysis
{
	/// <summary>
	/// This class represents a box column.
	/// </summary>
	public class BoxColumn
	{
		/// <summary>
		/// Constructs a BoxColumn.
		/// </summary>
		public BoxColumn(int left, int top, int right, int bottom)
		{
			// Coordinates are stored as given, with no check that left <= right or top <= bottom.
			this.Top = top;
			this.Left = left;
			this.Right = right;
			this.Bottom = bottom;
		}

		/// <summary>
		/// Gets the top coordinate.
		/// </summary>
		public int Top { get; set; }

		/// <summary>
		/// Gets the bottom coordinate.
		/// </summary>
		public int Bottom { get; set; }

		/// <summary>
		/// Gets the left coordinate.
		/// </summary>
		public int Left { get; set; }

		/// <summary>
		/// Gets the right coordinate.
		/// </summary>
		public int Right { get; set; }
	}
}
