/*
 * Holds one page of a training document for zone merging: its document index and display name, a
 * slice of a shared zone list, and the bitonal page image with that image's resolutions, which
 * FormsRegistration uses to convert zone pixels to millimetres.
 */
namespace Alnonex.Gavia
{
	using System.Collections.Generic;
	using Taldetro.Classification;


	/// <summary>
	/// Represents a page of a training document with layout zones.
	/// </summary>
	internal class TrainingLayoutPage
	{
		public TrainingLayoutPage(Document trainingDoc, int documentIndex, int pageIndex, List<TrainingLayoutZone> layoutZones, int startIndex, int endIndex)
		{
			this.DocumentIndex = documentIndex;
			this.DocumentDescription = trainingDoc.DisplayFilename;

			this.PageIndex = pageIndex;
			// Takes zones from startIndex up to but not including endIndex, e.g. 4 and 7 give
			// zones 4, 5 and 6.
			this.Zones = new List<TrainingLayoutZone>(endIndex - startIndex);
			for (int i = startIndex; i < endIndex; i++)
			{
				this.Zones.Add(layoutZones[i]);
			}

			this.Image  = trainingDoc.Pages[pageIndex].GetBitonalPageImage();
			this.XResolution = this.Image.XResolution;
			this.YResolution = this.Image.YResolution;
		}


		public int DocumentIndex
		{
			get;
			private set;
		}


		public string DocumentDescription
		{
			get;
			private set;
		}


		public int PageIndex
		{
			get;
			private set;
		}


		public List<TrainingLayoutZone> Zones
		{
			get;
			private set;
		}


		public Taldetro.Image Image
		{
			get;
			set;
		}


		public double XResolution
		{
			get;
			set;
		}


		public double YResolution
		{
			get;
			set;
		}
	}
}
