/*
 * A named OMR zone holding its checkbox rectangles in millimetres. It is either created with
 * zeroed rectangles for the caller to fill or read from a binary stream. Save writes the name, the
 * rectangle count, and then left, top, width and height for each rectangle.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia
{
    class LayoutOMRZone
    {
        string _zoneName;
        List<LayoutOMRRectangle> _zoneRectangles;

        /// <summary>
        /// Creates checkboxCount rectangles with all values at zero, so a caller can set each one
        /// by index, as LayoutOMRPage does.
        /// </summary>
        public LayoutOMRZone(string zoneName, int checkboxCount)
        {
            _zoneName = zoneName;
            _zoneRectangles = new List<LayoutOMRRectangle>(checkboxCount);
            for (int i = 0; i < checkboxCount; i++)
            {
                _zoneRectangles.Add(new LayoutOMRRectangle());
            }
        }

        public LayoutOMRZone(BinaryReader binReader, int version)
        {
            _zoneName = binReader.ReadString();
            // Streams of version 2 or lower hold exactly one rectangle with no count in front of
            // it; later versions start with a rectangle count.
            if (version <= 2)
            {
                _zoneRectangles = new List<LayoutOMRRectangle>(1);
                _zoneRectangles.Add(new LayoutOMRRectangle());
                _zoneRectangles[0].LeftMM = binReader.ReadDouble();
                _zoneRectangles[0].TopMM = binReader.ReadDouble();
                _zoneRectangles[0].WidthMM = binReader.ReadDouble();
                _zoneRectangles[0].HeightMM = binReader.ReadDouble();
            }
            else
            {
                int rectsCount = binReader.ReadInt32();
                _zoneRectangles = new List<LayoutOMRRectangle>(rectsCount);
                for (int i = 0; i < rectsCount; i++)
                {
                    LayoutOMRRectangle rect = new LayoutOMRRectangle();
                    _zoneRectangles.Add(rect);

                    rect.LeftMM = binReader.ReadDouble();
                    rect.TopMM = binReader.ReadDouble();
                    rect.WidthMM = binReader.ReadDouble();
                    rect.HeightMM = binReader.ReadDouble();
                }
            }
        }

        /// <summary>
        /// Save always writes the rectangle count, so its output must be read with a version above
        /// 2.
        /// </summary>
        public void Save(BinaryWriter binWriter)
        {
            binWriter.Write(_zoneName);
            int rectsCount = _zoneRectangles.Count;
            binWriter.Write(rectsCount);
            for (int i = 0; i < rectsCount; i++)
            {
                binWriter.Write(_zoneRectangles[i].LeftMM);
                binWriter.Write(_zoneRectangles[i].TopMM);
                binWriter.Write(_zoneRectangles[i].WidthMM);
                binWriter.Write(_zoneRectangles[i].HeightMM);
            }
        }

        public string ZoneName
        {
            get
            {
                return _zoneName;
            }
        }

        public List<LayoutOMRRectangle> ZoneRectangles
        {
            get 
            { 
                return _zoneRectangles; 
            }
        }
    }
}
