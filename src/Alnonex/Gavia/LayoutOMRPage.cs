/*
 * Holds a classification ID, a trained page index and the page's OMR zones in millimetres. A page
 * is built either from a training page, dividing its pixel coordinates by the page resolution, or
 * from a binary stream. Save writes the class ID, the page index, the zone count and then each
 * zone, which is the same order the reading constructor expects; the stream version is passed on
 * to each zone.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia
{
    class LayoutOMRPage
    {
        int _clsID;
        List<LayoutOMRZone> _layoutZones;
        int _trainedPageIndex;
        const double _mmPerInch = 25.4;

        /// <summary>
        /// Rectangles are copied index by index, with x values divided by XResolution and y values
        /// by YResolution; a width of 150 px at 300 dpi becomes 12.7 mm. Subfield and checked state
        /// are not carried over.
        /// </summary>
        public LayoutOMRPage(int clsID, TrainingLayoutOMRPage trainingLayoutPage)
        {
            _clsID = clsID;
            _layoutZones = new List<LayoutOMRZone>();
            _trainedPageIndex = trainingLayoutPage.PageIndex;
            foreach (TrainingLayoutOMRZone trainingZone in trainingLayoutPage.Zones)
            {
                int checkboxCount = trainingZone.ZoneRectangles.Count;
                LayoutOMRZone layoutZone = new LayoutOMRZone(trainingZone.ZoneName, checkboxCount);
                for (int i = 0; i < checkboxCount; i++)
                {
                    layoutZone.ZoneRectangles[i].LeftMM = trainingZone.ZoneRectangles[i].Left * _mmPerInch / trainingLayoutPage.XResolution;
                    layoutZone.ZoneRectangles[i].TopMM = trainingZone.ZoneRectangles[i].Top * _mmPerInch / trainingLayoutPage.YResolution;
                    layoutZone.ZoneRectangles[i].WidthMM = trainingZone.ZoneRectangles[i].Width * _mmPerInch / trainingLayoutPage.XResolution;
                    layoutZone.ZoneRectangles[i].HeightMM = trainingZone.ZoneRectangles[i].Height * _mmPerInch / trainingLayoutPage.YResolution;
                }
                _layoutZones.Add(layoutZone);
            }
        }

        /// <summary>
        /// Must read in the same order that Save writes, and the zone count read here also sets the
        /// list capacity.
        /// </summary>
        public LayoutOMRPage(BinaryReader binReader, int version)
        {
            _clsID = binReader.ReadInt32();
            _trainedPageIndex = binReader.ReadInt32();
            int zonesCount = binReader.ReadInt32();
            _layoutZones = new List<LayoutOMRZone>(zonesCount);
            for (int i = 0; i < zonesCount; i++)
            {
                _layoutZones.Add(new LayoutOMRZone(binReader, version));
            }
        }

        public void Save(BinaryWriter binWriter)
        {
            binWriter.Write(_clsID);
            binWriter.Write(_trainedPageIndex);

            int zonesCount = _layoutZones.Count;
            binWriter.Write(zonesCount);
            for (int i = 0; i < zonesCount; i++)
            {
                _layoutZones[i].Save(binWriter);
            }
        }

        public int ClassificationID
        {
            get
            {
                return _clsID;
            }
        }

        /// <summary>
        /// Returns the live list, so changes made through it are written by Save.
        /// </summary>
        public List<LayoutOMRZone> LayoutZones
        {
            get
            {
                return _layoutZones;
            }
        }

        public int TrainedPageIndex
        {
            get { return _trainedPageIndex; }
            set { _trainedPageIndex = value; }
        }
    }
}
