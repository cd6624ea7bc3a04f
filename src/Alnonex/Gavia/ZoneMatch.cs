/*
 * Holds one located zone's text, box and confidence, with optional per-subfield results that carry
 * the same kinds of data. The constructor builds the subfield list once, and the private setter
 * stops callers from swapping it afterwards.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    public class ZoneMatch
    {
        public string LocatorMethod { get; set; }

        public string LocatorName { get; set; }

        public double Confidence { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string Text { get; set; }

        public List<ZoneMatchSubfield> Subfields { get; private set; }

        public bool HasSubfields
        {
            get
            {
                if (Subfields != null && Subfields.Count > 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Starts with an empty subfield list, so HasSubfields is false.
        /// </summary>
        public ZoneMatch()
            :this(0)
        {
        }

        /// <summary>
        /// Pre-fills subfieldCount blank entries; for example, 3 gives three subfields with null
        /// text and zero boxes. A negative count throws ArgumentException.
        /// </summary>
        public ZoneMatch(int subfieldCount)
        {
            if (subfieldCount < 0)
                throw new ArgumentException("Invalid subfield count specified");

            Subfields = new List<ZoneMatchSubfield>(subfieldCount);
            for (int i = 0; i < subfieldCount; i++)
            {
                Subfields.Add(new ZoneMatchSubfield());
            }
        }
    }//class ZoneMatch

    public class ZoneMatchSubfield
    {
        public string SubfieldName { get; set; }

        public double Confidence { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string Text { get; set; }
    }//class ZoneMatchSubfield
}
