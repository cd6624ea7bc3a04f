using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents the zones of possible conflicts for text searching
    /// </summary>
    public class ConflictInfo
    {
        /// <summary>
        /// Layout: a ConflictInfo root with a Version attribute, holding Groups, then Group
        /// elements with a Name attribute, then Items, then Item elements.
        /// </summary>
        const string XML_ELEMENT_CONFLICT_INFO = "ConflictInfo";
        const string XML_ATTRIBUTE_VERSION = "Version";
        const string XML_ELEMENT_CONFLICT_GROUPS = "Groups";

        /// <summary>
        /// Value containing the version of ConflictInfo's XML layout
        /// </summary>
        private const int XML_VERSION_CURRENT = 1;

        private List<ConflictGroup> _conflictGroups;


        /// <summary>
        /// Creates a new empty instance of ConflictInfo
        /// </summary>
        public ConflictInfo()
        {
            _conflictGroups = new List<ConflictGroup>(); 
        }

        /// <summary>
        /// Creates a new instance of ConflictInfo by loading it from the given stream
        /// </summary>
        /// <param name="stream">Stream from which the ConflictInfo should be loaded</param>
        public ConflictInfo(Stream stream)
            : this()
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }

            using (XmlTextReader reader = new XmlTextReader(stream))
            {
                // With no resolver, the reader fetches no external DTDs or entities while loading.
                reader.XmlResolver = null;
                internalLoadXml(reader);
            }
        }

        /// <summary>
        /// Creates a new instance of ConflictInfo by loading it from the given file
        /// </summary>
        /// <param name="filename">File from which the ConflictInfo should be loaded</param>
        public ConflictInfo(string filename)
            : this()
        {
            // An empty filename is also reported as ArgumentNullException.
            if (String.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }

            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                reader.XmlResolver = null;
                internalLoadXml(reader);
            }
        }

        /// <summary>
        /// Every Groups element found anywhere in the document is loaded into the same list, and
        /// unknown elements are stepped over. The Version attribute is never read, so loading
        /// depends only on element names.
        /// </summary>
        private void internalLoadXml(XmlTextReader reader)
        {
            if (reader.IsEmptyElement) { return; }
            while (reader.Read())
            {
                XmlNodeType nodetype = reader.NodeType;
                switch (nodetype)
                {
                    case XmlNodeType.Element:
                        string name = reader.Name;
                        switch (name)
                        {
                            case XML_ELEMENT_CONFLICT_GROUPS:
                                internalLoadGroupList(_conflictGroups, reader);
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The reader must be on a Groups element. Groups with an empty or missing name are dropped
        /// silently. Duplicate names are not rejected here as they are in AddGroup, so a loaded
        /// file may hold two groups with one name.
        /// </summary>
        private void internalLoadGroupList(List<ConflictGroup> conflictGroups, XmlTextReader reader)
        {
            string nodeName = reader.Name;
            if (reader.IsEmptyElement) { return; }
            while (reader.Read())
            {
                XmlNodeType nodetype = reader.NodeType;
                switch (nodetype)
                {
                    case XmlNodeType.Element:
                        string name = reader.Name;
                        switch (name)
                        {
                            case ConflictGroup.XML_ELEMENT_CONFLICTGROUP:
                                ConflictGroup group = new ConflictGroup(reader);
                                if (!String.IsNullOrEmpty(group.Name))
                                {
                                    conflictGroups.Add(group);
                                }
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (reader.Name == nodeName) { return; }
                        break;
                }
            }

            throw new XmlException(string.Format("Missing XML end node for node '{0}'", nodeName));
        }

        /// <summary>
        /// File extension (including the '.' infront the extension) of ConflictInfo XMLs
        /// </summary>
        public static string DefaultFileExtension
        {
            get { return ".cflct"; }
        }

        /// <summary>
        /// Attachment type of ConflictInfo attachments in a batch
        /// </summary>
        public static string DefaultAttachmentType
        {
            get { return "CflInfo"; }
        }

        /// <summary>
        /// List of conflict groups contained within this ConflictInfo
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ConflictGroup> Groups
        {
            get { return _conflictGroups.AsReadOnly(); }
        }

        /// <summary>
        /// Returns a ConflictGroup for a given group name
        /// </summary>
        /// <param name="groupName">Name of the ConfilctGroup that should be returned</param>
        /// <returns>ConflictGroup matching the given group name, 
        /// or null if the given ConflictGroup is not part of this ConflictInfo</returns>
        public ConflictGroup GetGroupByName(string groupName)
        {
            // Returns the first group whose name matches with ordinal, case-sensitive ==. Stored
            // names are never empty, so a null or empty groupName returns null.
            foreach (ConflictGroup group in _conflictGroups)
            {
                if (group.Name == groupName)
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks whether this ConflictInfo object conains any conflicts
        /// </summary>
        /// <returns>true if no ConflictItems are contained within this object</returns>
        public bool IsEmpty()
        {
            // Ignored items count here, so an info whose only items are ignored is not empty.
            foreach (ConflictGroup group in _conflictGroups)
            {
                if (group.Items.Count > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks whether this ConflictInfo object has any conflict items that meet with the given ConflictFilter
        /// </summary>
        /// <param name="filter">ConflictFilter to check against, or null for all</param>
        /// <returns>true if any conflicts meet the filter's criteria, otherwise false</returns>
        public bool HasConflicts(ConflictFilter filter)
        {
            // Without a filter, any item at all counts, including ignored items and items at any
            // level.
            if (filter == null)
            {
                return !this.IsEmpty();
            }
            foreach (ConflictGroup group in _conflictGroups)
            {
                // The group name is checked before the items, so groups the filter excludes are
                // never scanned.
                if (filter.ContainsGroup(group.Name) && group.HasConflicts(filter))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a new ConflictGroup to this structure
        /// </summary>
        /// <param name="group">ConflictGroup that should be added</param>
        public void AddGroup(ConflictGroup group)
        {
            if (group == null) { throw new ArgumentNullException("group"); }
            // Keeps stored names non-empty and unique, which GetGroupByName relies on to find a
            // single group per name.
            if (string.IsNullOrEmpty(group.Name)) { throw new ArgumentException("group name must not be empty"); }
            foreach (ConflictGroup tmpGroup in _conflictGroups)
            {
                if (tmpGroup.Name == group.Name) { throw new ArgumentException("There is already a ConflictGroup with the same name inside: " + group.Name); }
            }

            _conflictGroups.Add(group);
        }

        /// <summary>
        /// Saves this ConflictOnfo structure to an XML file
        /// </summary>
        /// <param name="path">Full path to the XML file</param>
        public void SaveXML(string path)
        {
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            // XmlTextWriter creates the file or overwrites an existing one.
            using (XmlTextWriter writer = new XmlTextWriter(path, System.Text.Encoding.UTF8))
            {
                internalSaveXml(writer);
            }
        }

        /// <summary>
        /// Saves this ConflictInfo structure to an XML file in a given stream
        /// </summary>
        /// <param name="stream">Destination stream where the ConflictInfo XML should be stored</param>
        public void SaveXML(Stream stream)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }

            using (XmlTextWriter writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8))
            {
               internalSaveXml(writer);
            }

        }

        private void internalSaveXml(XmlTextWriter writer)
        {
            // Even an info with no groups writes the XML declaration and a root element with its
            // Version attribute.
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement(XML_ELEMENT_CONFLICT_INFO);
            // Version is written so the layout can be told apart later, although the loader here
            // does not check it.
            writer.WriteAttributeString(XML_ATTRIBUTE_VERSION, XML_VERSION_CURRENT.ToString());

            // Without groups no Groups element is written, which the loader reads back as no
            // groups.
            if (_conflictGroups.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_CONFLICT_GROUPS);

                foreach (ConflictGroup tmpConflictGroup in _conflictGroups)
                {
                    tmpConflictGroup.Save(writer);
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }
    }
}
