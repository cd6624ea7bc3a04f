/*
 * Immutable rectangle given by its left and top edges, width and height, together with the index
 * of the page it is shown on; a Field can hold several of these.
 */
namespace Alnonex.Pellelor.Documents
{
	public class FieldLocation
	{
		int _left;
		int _top;
		int _width;
		int _height;
		int _displayPageIndex;


		public FieldLocation(
			int left,
			int top,
			int width,
			int height,
			int displayPageIndex )
		{
			_left = left;
			_top = top;
			_width = width;
			_height = height;
			_displayPageIndex = displayPageIndex;
		}


		public int DisplayPageIndex
		{
			get
			{
				return _displayPageIndex;
			}
		}

		public int Left
		{
			get
			{
				return _left;
			}
		}

		public int Top
		{
			get
			{
				return _top;
			}
		}

		public int Width
		{
			get
			{
				return _width;
			}
		}

		public int Height
		{
			get
			{
				return _height;
			}
		}
	}
}
