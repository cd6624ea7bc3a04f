using System.Collections.Generic;

namespace Alnonex.Taldetro.LineAnalysis
{
	/// <summary>
	/// This class represents a detected box.
	/// </summary>
	public class Box
	{
		private List<BoxColumn> _boxColumns;

		#region Construction

		/// <summary>
		/// Constructs a Box.
		/// </summary>
		public Box(int left, int top, int right, int bottom)
		{
			this.Top = top;
			// Header and footer bands start with zero height at the top and bottom edges.
			// HasHeader and HasFooter stay false until a caller sets them, so these bounds mean
			// nothing on their own.
			this.HeaderTop = top;
			this.HeaderBottom = top;
			this.Left = left;
			this.Right = right;
			this.Bottom = bottom;
			this.FooterTop = bottom;
			this.FooterBottom = bottom;
			_boxColumns = new List<BoxColumn>();
		}

		#endregion

		#region Public properties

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

		/// <summary>
		/// Gets the top coordinate of the header.
		/// </summary>
		public int HeaderTop { get; set; }

		/// <summary>
		/// Gets the bottom coordinate of the header.
		/// </summary>
		public int HeaderBottom { get; set; }

		/// <summary>
		/// Gets the top coordinate of the footer.
		/// </summary>
		public int FooterTop { get; set; }

		/// <summary>
		/// Gets the bottom coordinate of the footer.
		/// </summary>
		public int FooterBottom { get; set; }

		/// <summary>
		/// Gets a value indicating if the box has a header.
		/// </summary>
		public bool HasHeader { get; set; }

		/// <summary>
		/// Gets a value indicating if the box has a footer.
		/// </summary>
		public bool HasFooter { get; set; }

		/// <summary>
		/// Gets the columns in the box.
		/// </summary>
		public IList<BoxColumn> Columns
		{
			// Returns the live list, not a copy, so callers add columns to the box through this
			// property.
			get { return _boxColumns; }
		}

		#endregion
	}
}
