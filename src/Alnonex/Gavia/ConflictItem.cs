using System.Xml;
using System.Globalization;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents an item in the list of possible text search conflicts
    /// </summary>
    public class ConflictItem
    {
        internal const string XML_ELEMENT_CONFLICT_ITEM = "Item";
        private const string XML_ATTRIBUTE_ID = "ID";
        private const string XML_ATTRIBUTE_Left = "Left";
        private const string XML_ATTRIBUTE_Top = "Top";
        private const string XML_ATTRIBUTE_Width = "Width";
        private const string XML_ATTRIBUTE_Height = "Height";
        private const string XML_ATTRIBUTE_ConflictLabel = "ConflictLabel";
        private const string XML_ATTRIBUTE_ConflictLevel = "ConflictLevel";
        private const string XML_ATTRIBUTE_Ignore = "Ignore";
        private const string XML_ATTRIBUTE_IsUnlabeled = "IsUnlabeled";
        
        private int _wordID;

        private int _left;
        private int _top;
        private int _width;
        private int _height;

        private string _conflictLabel;
        private double _conflictLevel;
        private bool _ignore;
        private bool _isUnlabeled;

        /// <summary>
        /// Creates a new instance of ConflictItem with a given wordId, conflictLevel and conflictLabel
        /// </summary>
        /// <param name="wordID">word ID of the ConflictItem</param>
        /// <param name="conflictLevel">conflict level of the ConflictItem</param>
        /// <param name="conflictLabel">conflict label of the ConflictItem</param>
        /// <param name="isUnlabeled">defines whether the conflict item only contains unlabeld entities</param>
        public ConflictItem(int wordID, double conflictLevel, string conflictLabel, bool isUnlabeled)
        {
            _wordID = wordID;
            // A width of -1 marks this as a word item, so Save writes the ID rather than a zone.
            _width = -1;

            _conflictLevel = conflictLevel;
            _conflictLabel = conflictLabel;
            _isUnlabeled = isUnlabeled;
        }

        /// <summary>
        /// Creates a new instance of ConflictItem with a given zone, conflictLevel and conflictLabel
        /// </summary>
        /// <param name="left">left property of the ConflictItem's zone</param>
        /// <param name="top">top property of the ConflictItem's zone</param>
        /// <param name="width">width property of the ConflictItem's zone</param>
        /// <param name="height">height property of the ConflictItem's zone</param>
        /// <param name="conflictLevel">conflict level of the ConflictItem</param>
        /// <param name="conflictLabel">conflict label of the ConflictItem</param>
        /// <param name="isUnlabeled">defines whether the conflict item only contains unlabeld entities</param>
        public ConflictItem(int left, int top, int width, int height, double conflictLevel, string conflictLabel, bool isUnlabeled)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;

            // -1 marks this as a zone, which is what WordID reports for zones.
            _wordID = -1;
            
            _conflictLevel = conflictLevel;
            _conflictLabel = conflictLabel;
            _isUnlabeled = isUnlabeled;

        }

        /// <summary>
        /// Expects the reader to be on the Item element. On return it is on the matching end
        /// element, or still on the element itself if it is empty.
        /// </summary>
        internal ConflictItem(XmlTextReader reader)
        {
            string nodeName = reader.Name;
            // Stays -1 when no ID attribute is present, as for a saved zone. Width then keeps its
            // value from the Width attribute, or 0 if that attribute is missing too.
            _wordID = -1;

            bool success = false;
            success = reader.MoveToFirstAttribute();
            while (success)
            {
                string attributeName = reader.Name;
                // Attributes with other names are skipped. Values that do not parse as the
                // expected type make the ReadContentAs call throw.
                switch (attributeName)
                {
                    case ConflictItem.XML_ATTRIBUTE_ID:
                        _wordID = reader.ReadContentAsInt();
                        break;
                    case ConflictItem.XML_ATTRIBUTE_ConflictLabel:
                        _conflictLabel = reader.ReadContentAsString();
                        break;
                    case ConflictItem.XML_ATTRIBUTE_ConflictLevel:
                        _conflictLevel = reader.ReadContentAsDouble();
                        break;
                    case ConflictItem.XML_ATTRIBUTE_Ignore:
                        // Only the value 1 sets the flag. Save writes "1" or leaves the attribute
                        // out, and a missing attribute leaves the flag false.
                        if (reader.ReadContentAsInt() == 1)
                        {
                            _ignore = true;
                        }
                        else
                        {
                            _ignore = false;
                        }
                        break;
                    case ConflictItem.XML_ATTRIBUTE_IsUnlabeled:
                        if (reader.ReadContentAsInt() == 1)
                        {
                            _isUnlabeled = true;
                        }
                        else
                        {
                            _isUnlabeled = false;
                        }
                        break;
                    case ConflictItem.XML_ATTRIBUTE_Left:
                        _left = reader.ReadContentAsInt();
                        break;
                    case ConflictItem.XML_ATTRIBUTE_Top:
                        _top = reader.ReadContentAsInt();
                        break;
                    case ConflictItem.XML_ATTRIBUTE_Width:
                        _width = reader.ReadContentAsInt();
                        break;
                    case ConflictItem.XML_ATTRIBUTE_Height:
                        _height = reader.ReadContentAsInt();
                        break;
                    
                }
                success = reader.MoveToNextAttribute();
            }
            // Moves back from the last attribute to the element node, so IsEmptyElement describes
            // the element.
            reader.MoveToElement();
            if (!reader.IsEmptyElement)
            {
                // Child content is read past and discarded until the end element with the same
                // name.
                while (reader.Read())
                {
                    XmlNodeType nodetype = reader.NodeType;
                    if ((nodetype == XmlNodeType.EndElement) && (reader.Name == nodeName))
                    {
                        return;
                    }
                }
                // The input ran out before the end element appeared.
                throw new XmlException(string.Format("Missing XML end node for node '{0}'", nodeName));
            }
        }

        /// <summary>
        /// Returns the word id of the ConflictItem. If the CoflictItem is a zone, then -1 is returned
        /// </summary>
        public int WordID
        {
            get { return _wordID; }
        }

        /// <summary>
        /// Returns the left property of the ConflictItem's zone.
        /// </summary>
        public int Left
        {
            get { return _left; }
        }
        /// <summary>
        /// Returns the top property of the ConflictItem's zone.
        /// </summary>
        public int Top
        {
            get { return _top; }
        }
        /// <summary>
        /// Returns the width property of the ConflictItem's zone.
        /// </summary>
        public int Width
        {
            get { return _width; }
        }
        /// <summary>
        /// Returns the heigt property of the ConflictItem's zone.
        /// </summary>
        public int Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Returns the conflict level of the ConflictItem
        /// </summary>
        public double ConflictLevel
        {
            get { return _conflictLevel; }
        }

        /// <summary>
        /// Defines whether the ConflictItem should be ignored when searching for text
        /// </summary>
        public bool Ignore
        {
            get { return _ignore; }
            set { _ignore = value; }
        }

        /// <summary>
        /// Defines whether the ConflictItem is contained within the associated ConflictInfo structure, 
        /// but had never been labeled (Meaning it does not accidently contain any conflict conflicts)
        /// </summary>
        public bool IsUnlabeled
        {
            get { return _isUnlabeled; }
            set { _isUnlabeled = value; }
        }

        /// <summary>
        /// Returns the conflict label of the ConflictItem, 
        /// if this ConflictItem contains a WordId rather than a zone
        /// </summary>
        public string ConflictLabel
        {
            get { return _conflictLabel; }
            set { _conflictLabel = value; }
        }
    
        internal void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_CONFLICT_ITEM);

            // Width alone decides the format: a positive width writes the zone attributes,
            // anything else writes only the word ID. A zone built with a width of zero or less is
            // therefore saved as the ID, which is -1.
            if (_width > 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_Left, _left.ToString());
                writer.WriteAttributeString(XML_ATTRIBUTE_Top, _top.ToString());
                writer.WriteAttributeString(XML_ATTRIBUTE_Width, _width.ToString());
                writer.WriteAttributeString(XML_ATTRIBUTE_Height, _height.ToString());
            }
            else
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_ID, _wordID.ToString());
            }

            // Written with four decimals in the invariant culture, so the decimal point is always
            // '.' and ReadContentAsDouble can read it back. Digits beyond four decimals are
            // rounded away, e.g. 0.123456 is stored as "0.1235".
            writer.WriteAttributeString(XML_ATTRIBUTE_ConflictLevel, _conflictLevel.ToString("F4", CultureInfo.InvariantCulture));
            // A null or empty label is left out, so an empty label reads back as null.
            if (!string.IsNullOrEmpty(_conflictLabel))
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_ConflictLabel, _conflictLabel);
            }
            // Only true values are written, and the reader treats a missing attribute as false.
            if (_ignore)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_Ignore, "1");
            }
            if (_isUnlabeled)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_IsUnlabeled, "1");
            }

            writer.WriteEndElement();
        }
    }
}
