namespace Alnonex.Gavia
{
	using System.IO;


	/// <summary>
	/// Represents a single layout zone.
	/// Coordinates are stored in mm so the features are resolution-independent.
	/// </summary>
	internal class LayoutZone
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="zoneName">Name of the zone.</param>
		public LayoutZone(string zoneName)
		{
			// Only the name is set; coordinates and text lengths start at 0 until assigned.
			_zoneName = zoneName;
		}


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="binReader"></param>
		/// <param name="version"></param>
		public LayoutZone(BinaryReader binReader, int version)
		{
			_zoneName = binReader.ReadString();
			_leftMM = binReader.ReadDouble();
			_topMM = binReader.ReadDouble();
			_widthMM = binReader.ReadDouble();
			_heightMM = binReader.ReadDouble();
			_minTextLength = binReader.ReadInt32();
			_maxTextLength = binReader.ReadInt32();
			// Files before version 3 lack this field, so it stays 0.0 here, not the -1 marker used
			// for "no value".
			if (version >= 3)
			{
				_maxWidthInclWhiteSpaceMM = binReader.ReadDouble();
			}
		}


		/// <summary>
		/// Serializes the layout zone to a binary format.
		/// </summary>
		/// <param name="binWriter">Writer object to receive the serialized data.</param>
		public void Save(BinaryWriter binWriter)
		{
			// Field order must match the loading constructor. The max width is always written, so
			// output always has the version 3 layout.
			binWriter.Write(_zoneName);
			binWriter.Write(_leftMM);
			binWriter.Write(_topMM);
			binWriter.Write(_widthMM);
			binWriter.Write(_heightMM);
			binWriter.Write(_minTextLength);
			binWriter.Write(_maxTextLength);
			binWriter.Write(_maxWidthInclWhiteSpaceMM);
		}


		/// <summary>
		/// Gets the name of the zone.
		/// </summary>
		public string ZoneName
		{
			get { return _zoneName; }
		}


		/// <summary>
		/// Gets or sets the left coordinate.
		/// </summary>
		public double LeftMM
		{
			get { return _leftMM; }
			set { _leftMM = value; }
		}


		/// <summary>
		/// Gets or sets the top coordinate.
		/// </summary>
		public double TopMM
		{
			get { return _topMM; }
			set { _topMM = value; }
		}


		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		public double WidthMM
		{
			get { return _widthMM; }
			set { _widthMM = value; }
		}


		/// <summary>
		/// Gets or sets the maxWidthInclWhiteSpace.
		/// </summary>
		public double MaxWidthInclWhiteSpaceMM
		{
			get { return _maxWidthInclWhiteSpaceMM; }
			set { _maxWidthInclWhiteSpaceMM = value; }
		}


		/// <summary>
		/// Gets or sets the height.
		/// </summary>
		public double HeightMM
		{
			get { return _heightMM; }
			set { _heightMM = value; }
		}

		/// <summary>
		/// Gets the right coordinate
		/// </summary>
		public double RightMM
		{
			// For example, left 10 mm and width 25 mm give right 35 mm.
			get { return _leftMM + _widthMM; }
		}


		/// <summary>
		/// Gets the bottom coordinate
		/// </summary>
		public double BottomMM
		{
			get { return _topMM + _heightMM; }
		}


		/// <summary>
		/// Gets or sets the minimum length of the extracted text (for quality control).
		/// </summary>
		public int MinTextLength
		{
			get { return _minTextLength; }
			set { _minTextLength = value; }
		}


		/// <summary>
		/// Gets or sets the maximum length of the extracted text (for quality control).
		/// </summary>
		public int MaxTextLength
		{
			get { return _maxTextLength; }
			set { _maxTextLength = value; }
		}


		private string _zoneName;
		private double _leftMM;
		private double _topMM;
		private double _widthMM;
		private double _heightMM;
		private double _maxWidthInclWhiteSpaceMM;
		private int _minTextLength;
		private int _maxTextLength;
	}
}
