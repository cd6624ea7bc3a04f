/*
 * Holds the data gathered for OMR training layouts. A cluster groups pages under a classification
 * ID, each page keeps its slice of zones with its bitonal image and resolutions, and each zone
 * keeps one rectangle per checkbox with its checked state, subfield name and text line index.
 */
using System.Collections.Generic;
using Taldetro.Image;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Members of this class represent a OmrZoneLayout
    /// </summary>
    internal class TrainingLayoutOMRCluster
    {
        
        public TrainingLayoutOMRCluster(int classificationID, List<TrainingLayoutOMRPage> pages)
        {
            ClassificationID = classificationID;
            // Stores the caller's list itself, so later changes to that list show here.
            Pages = pages;
        }
        

        public List<TrainingLayoutOMRPage> Pages
        {
            get;
            private set;
        }

        public int ClassificationID
        {
            get;
            private set;
        }
    }

    internal class TrainingLayoutOMRPage
    {
        public TrainingLayoutOMRPage(Document trainingDoc, int documentIndex, int pageIndex, List<TrainingLayoutOMRZone> layoutZones, int startIndex, int endIndex)
        {
            this.DocumentIndex = documentIndex;
            this.DocumentDescription = trainingDoc.DisplayFilename;
            this.PageIndex = pageIndex;

            // Copies zones from startIndex up to but not including endIndex; startIndex must not
            // exceed endIndex, since a negative capacity throws, and endIndex must not exceed
            // layoutZones.Count.
            this.Zones = new List<TrainingLayoutOMRZone>(endIndex - startIndex);
            for (int i = startIndex; i < endIndex; ++i)
            {
                this.Zones.Add(layoutZones[i]);
            }            

            // Loads the page's bitonal image once and copies its resolutions into the properties.
            this.Image = trainingDoc.Pages[pageIndex].GetBitonalPageImage();
            this.XResolution = this.Image.XResolution;
            this.YResolution = this.Image.YResolution;
        }

        public int DocumentIndex { get; private set; }

        public string DocumentDescription { get; private set; }

        public int PageIndex { get; private set; }

        public List<TrainingLayoutOMRZone> Zones { get; private set; }

        public Alnonex.Taldetro.Image Image { get; set; }

        public double XResolution { get; set; }

        public double YResolution { get; set; }
    }

    internal class TrainingLayoutOMRZone
    {
        public TrainingLayoutOMRZone(int checkboxCount)
        {
            // Starts with one empty rectangle per checkbox; a count of 0 gives an empty list.
            this.ZoneRectangles = new List<ZoneRectangle>(checkboxCount);

            for (int chkBoxIdx = 0; chkBoxIdx < checkboxCount; ++chkBoxIdx)
            {
                ZoneRectangles.Add(new ZoneRectangle());
            }
        }

        public string ZoneName { get; set; }

        public List<ZoneRectangle> ZoneRectangles { get; private set; }

        public int PageIndex { get; set; }
    }

    internal class ZoneRectangle : BoundingRectangle
    {
        public bool IsChecked { get; set; }

        public string Subfield { get; set; }

        public int TextLineIndex { get; set; }
    }
}
