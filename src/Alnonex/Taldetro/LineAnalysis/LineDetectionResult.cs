using System.Collections.Generic;

namespace Alnonex.Taldetro.LineAnalysis
{
	/// <summary>
	/// Contains line detection results.
	/// </summary>
	public class LineDetectionResult
	{
		/// <summary>
		/// The parameterless constructor leaves both lists null, so both properties return null.
		/// </summary>
		private List<Line> _horizontalLines;
		private List<Line> _verticalLines;

		/// <summary>
		/// Constructs LineDetectionResult.
		/// </summary>
		public LineDetectionResult()
		{
		}

		/// <summary>
		/// Constructs LineDetectionResult.
		/// </summary>
		/// <param name="horizontalLines">Detected horizontal lines.</param>
		/// <param name="verticalLines">Detected vertical lines.</param>
		public LineDetectionResult(IEnumerable<Line> horizontalLines, IEnumerable<Line> verticalLines)
		{
			// Copies the sequences, so later changes to the source collections are not seen here;
			// the Line objects themselves are shared. Null arguments throw.
			_horizontalLines = new List<Line>(horizontalLines);
			_verticalLines = new List<Line>(verticalLines);
		}

		/// <summary>
		/// Gets the detected horizontal lines.
		/// </summary>
		public IList<Line> HorizontalLines
		{
			get { return _horizontalLines; }
		}

		/// <summary>
		/// Gets the detected vertical lines.
		/// </summary>
		public IList<Line> VerticalLines
		{
			get { return _verticalLines; }
		}
	}
}
