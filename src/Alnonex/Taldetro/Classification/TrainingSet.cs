/*
 * Holds one tagged revision's metadata (ID, comment, user, time and manual flag) and moves it to
 * and from a single rev XML element whose attributes carry those values. Save writes the element
 * at the writer's current position. Load expects a reader already positioned on such an element
 * and fills the same backing fields the properties expose.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

namespace Alnonex.Taldetro.Classification
{
    public class TaggedRevision
    {
        internal const string _xmlTag = "rev";
        private const string _datetimeFormat = "s";

        /// <summary>
        /// Fixed culture used by Load to parse the time attribute, so parsing does not depend on
        /// the machine's current culture.
        /// </summary>
        private static CultureInfo _enUS = new CultureInfo("en-US");

        private int _id;
        private string _comment;
        private string _username;
        private DateTime _datetime;
        private bool _isManual;
        /// <summary>
        /// Neither Save nor Load touches this flag, so its value exists only in memory.
        /// </summary>
        private bool _forceSave;

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Comment
        {
            get { return _comment; }
            set { _comment = value; }
        }

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public DateTime Datetime
        {
            get { return _datetime; }
            set { _datetime = value; }
        }

        public bool IsManual
        {
            get { return _isManual; }
            set { _isManual = value; }
        }

        public bool ForceSave
        {
            get { return _forceSave; }
            set { _forceSave = value; }
        }

        internal void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(_xmlTag);
            writer.WriteAttributeString("id", ID.ToString());
            // The sortable pattern writes yyyy-MM-ddTHH:mm:ss and drops fractional seconds and the
            // DateTimeKind, so a save and load round trip keeps the time only to the whole second.
            writer.WriteAttributeString("time", Datetime.ToString("s"));
            writer.WriteAttributeString("comment", Comment);
            writer.WriteAttributeString("user", Username);
            // Boolean ToString writes True or False, which bool.TryParse in Load accepts
            // regardless of case.
            writer.WriteAttributeString("manual", IsManual.ToString());
            writer.WriteEndElement();
        }

        internal void Load(XmlTextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Attributes are visited in document order. Names other than the five handled here are
            // ignored, and an attribute missing from the element leaves its field at its previous
            // value.
            for (bool hasAttribute = reader.MoveToFirstAttribute(); hasAttribute; hasAttribute = reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    // A non-integer id, an unparsable time or a manual value other than true or
                    // false stops loading with InvalidDataException; fields already set from
                    // earlier attributes keep their new values.
                    case "id":
                        if (!int.TryParse(reader.Value, out _id))
                        {
                            throw new InvalidDataException("Invalid xml id attribute");
                        }
                        break;
                    case "time":
                        // attributes always in en-US date/datetime format
                        if (!DateTime.TryParseExact(reader.Value, "s", _enUS, DateTimeStyles.None, out _datetime))
                        {
                            throw new InvalidDataException("Invalid xml time attribute");
                        }
                        break;
                    case "comment":
                        _comment = reader.Value;
                        break;
                    case "user":
                        _username = reader.Value;
                        break;
                    case "manual":
                        if (!bool.TryParse(reader.Value, out _isManual))
                        {
                            throw new InvalidDataException("Invalid xml 'manual' attribute");
                        }
                        break;
                }
            }
        }
    }
}
