namespace Alnonex.Gavia
{
	/// <summary>
	/// Represents one written zone region in projects standard coordinates: left, top, width, height, page index.
	/// Stores the textlength of the contained text.  
	/// </summary>
	internal class TrainingLayoutZone
	{
		public string ZoneName
		{
			get;
			set;
		}


		/// <summary>
		/// Left, Top, Width and Height are in image units; LayoutPage divides them by the page
		/// resolution.
		/// </summary>
		public int Left
		{
			get;
			set;
		}


		public int Top
		{
			get;
			set;
		}


		public int Width
		{
			get;
			set;
		}


		public int Height
		{
			get;
			set;
		}


		public int PageIndex
		{
			get;
			set;
		}


		public int TextLength
		{
			get;
			set;
		}


		/// <summary>
		/// -1 means no value; LayoutPage keeps it as -1 instead of converting it.
		/// </summary>
		public int MaxWidthInclWhiteSpace
		{
			get;
			set;
		}

	}
}
