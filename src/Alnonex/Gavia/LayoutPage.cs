namespace Alnonex.Gavia
{
	using System.Collections.Generic;
	using System.IO;


	/// <summary>
	/// Training representation of a document page with layout zones.
	/// </summary>
	internal class LayoutPage
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="clsID">Classification ID to which this page belongs.</param>
		/// <param name="trainingLayoutPage">Training layout page to take information from.</param>
		public LayoutPage(int clsID, TrainingLayoutPage trainingLayoutPage)
		{
			_clsID = clsID;
			_layoutZones = new List<LayoutZone>();

			_trainedPageIndex = trainingLayoutPage.PageIndex;

			foreach (TrainingLayoutZone layoutZone in trainingLayoutPage.Zones)
			{
				LayoutZone zone = new LayoutZone(layoutZone.ZoneName);
				// Min and max both start at this one sample's length, so the allowed range is a
				// single value.
				zone.MinTextLength = layoutZone.TextLength;
				zone.MaxTextLength = layoutZone.TextLength;
				// Pixels become mm as value * 25.4 / dpi, for example 300 px at 300 dpi gives 25.4
				// mm. X values use XResolution and Y values use YResolution, so pages with
				// different horizontal and vertical dpi still convert correctly.
				zone.LeftMM = layoutZone.Left * _mmPerInch / trainingLayoutPage.XResolution;
				zone.TopMM = layoutZone.Top * _mmPerInch / trainingLayoutPage.YResolution;
				zone.WidthMM = layoutZone.Width * _mmPerInch / trainingLayoutPage.XResolution;
				zone.HeightMM = layoutZone.Height * _mmPerInch / trainingLayoutPage.YResolution;

				// -1 is kept as a marker rather than converted, since converting it would give a
				// small negative width.
				if (layoutZone.MaxWidthInclWhiteSpace == -1)
				{
					zone.MaxWidthInclWhiteSpaceMM = -1;
				}
				else
				{
					zone.MaxWidthInclWhiteSpaceMM = layoutZone.MaxWidthInclWhiteSpace * _mmPerInch / trainingLayoutPage.XResolution;
				}
				
				_layoutZones.Add(zone);
			}
		}


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="binReader"></param>
		/// <param name="version"></param>
		public LayoutPage(BinaryReader binReader, int version)
		{
			// Read order must match Save: class ID, page index, zone count, then each zone.
			_clsID = binReader.ReadInt32();
			_trainedPageIndex = binReader.ReadInt32();
			int layoutZonesCount = binReader.ReadInt32();

			_layoutZones = new List<LayoutZone>(layoutZonesCount);
			for (int i = 0; i < layoutZonesCount; ++i)
			{
				// The file version is passed on so each zone knows whether its newer fields are
				// present.
				_layoutZones.Add(new LayoutZone(binReader, version));
			}
		}


		/// <summary>
		/// Creates a binary representation and stores it in the writer object.
		/// </summary>
		/// <param name="binWriter">Binary data representation of the doc page.</param>
		public void Save(BinaryWriter binWriter)
		{
			binWriter.Write(_clsID);
			binWriter.Write(_trainedPageIndex);

			int layoutZonesCount = _layoutZones.Count;
			binWriter.Write(layoutZonesCount);
			for (int i = 0; i < layoutZonesCount; ++i)
			{
				_layoutZones[i].Save(binWriter);
			}
		}


		/// <summary>
		/// Gets the id of the classification to which this page belongs.
		/// </summary>
		public int ClassificationID
		{
			get { return _clsID; }
		}


		/// <summary>
		/// Gets collection of layout zones on this page.
		/// </summary>
		public List<LayoutZone> LayoutZones
		{
			get { return _layoutZones; }
		}


		/// <summary>
		/// Gets or sets the page index of the trained page.
		/// </summary>
		/// <remarks>This is 1-based.</remarks>
		public int TrainedPageIndex
		{
			get { return _trainedPageIndex; }
			set { _trainedPageIndex = value; }
		}


		private int _clsID;
		private List<LayoutZone> _layoutZones;
		private int _trainedPageIndex;
		private const double _mmPerInch = 25.4;
	}
}
