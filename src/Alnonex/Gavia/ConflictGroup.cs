using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Defines a group of conflict items
    /// </summary>
    public class ConflictGroup
    {
        internal const string XML_ELEMENT_CONFLICTGROUP = "Group";
        private const string XML_ATTRIBUTE_GROUPNAME = "Name";
        private const string XML_ELEMENT_CONFLICT_ITEMS = "Items";

        private string _groupName;
        private List<ConflictItem> _conflictItems;

        /// <summary>
        /// Creates a new ConflictGroup with a given groupName
        /// </summary>
        /// <param name="groupName">Name of the group</param>
        public ConflictGroup(string groupName)
        {
            _groupName = groupName;
            _conflictItems = new List<ConflictItem>();
        }

        /// <summary>
        /// The reader must be on a Group element. Only the Name attribute is read, and other
        /// attributes and elements are skipped. Without a Name the group keeps the empty name from
        /// this(string.Empty), and ConflictInfo then drops it.
        /// </summary>
        internal ConflictGroup(XmlTextReader reader)
            : this(string.Empty)
        {
            string nodeName = reader.Name;

            bool success = false;
            success = reader.MoveToFirstAttribute();
            while (success)
            {
                string attributeName = reader.Name;
                switch (attributeName)
                {
                    case ConflictGroup.XML_ATTRIBUTE_GROUPNAME:
                        _groupName = reader.ReadContentAsString();
                        break;
                }
                success = reader.MoveToNextAttribute();
            }
            // This step back from the last attribute to the element is needed before
            // IsEmptyElement and Read can act on the element itself.
            reader.MoveToElement();
            if (!reader.IsEmptyElement)
            {
                while(reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case ConflictGroup.XML_ELEMENT_CONFLICT_ITEMS:
                                    internalLoadItemList(_conflictItems, reader);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // Returning here leaves the reader on the group's end element, so the
                            // caller's loop goes on with the next sibling.
                            if (reader.Name == nodeName) { return; }
                            break;
                    }
                }
                // The input ended before the group's end element.
                throw new XmlException(string.Format("Missing XML end node for node '{0}'", nodeName));
            }
        }

        /// <summary>
        /// The reader must be on an Items element. An empty Items element adds nothing, and several
        /// Items elements in one group all append to the same list.
        /// </summary>
        private void internalLoadItemList(List<ConflictItem> conflictItems, XmlTextReader reader)
        {
            string nodeName = reader.Name;
            if (reader.IsEmptyElement) { return; }
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case ConflictItem.XML_ELEMENT_CONFLICT_ITEM:
                                ConflictItem item = new ConflictItem(reader);
                                conflictItems.Add(item);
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
        /// Represents the name of this group
        /// </summary>
        public string Name
        {
            get { return _groupName; }
        }

        /// <summary>
        /// Represents the ConflictItems of this group
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ConflictItem> Items
        {
            // AsReadOnly wraps the list rather than copying it, so a view taken earlier still
            // shows later Add and Clear calls.
            get { return _conflictItems.AsReadOnly(); }
        }

        /// <summary>
        /// Adds a new conflict item to this group
        /// </summary>
        /// <param name="newItem">ConflictItem that should be added</param>
        public void AddConflictItem(ConflictItem newItem)
        {
            if (newItem == null) { throw new ArgumentNullException("newItem"); }
            _conflictItems.Add(newItem);
        }

        /// <summary>
        /// Removes all ConflictItems from this group
        /// </summary>
        public void Clear()
        {
            _conflictItems.Clear();
        }

        internal void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_CONFLICTGROUP);
            writer.WriteAttributeString(XML_ATTRIBUTE_GROUPNAME, _groupName);

            // A group without items writes no Items element. The loader reads that back as an
            // empty list.
            if (_conflictItems.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_CONFLICT_ITEMS);
                foreach (ConflictItem tmpItem in _conflictItems)
                {
                    tmpItem.Save(writer);
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Removes all non ignored conflict items
        /// </summary>
        public void CleanNonIgnoredItems()
        {
            // The loop walks backwards so RemoveAt does not shift the items still to be visited.
            for (int i = _conflictItems.Count - 1; i >= 0; i--)
            {
                if (!_conflictItems[i].Ignore)
                {
                    _conflictItems.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Checks whether this group contains any ignored conflicts for a given word id
        /// </summary>
        /// <param name="wordId">Word ID to check</param>
        /// <returns>true if an ignored conflict for the word id was found, otherwise false</returns>
        public bool ContainsIgnoredWordId(int wordId)
        {
            // Only ignored items match, so a non-ignored item with the same WordID gives false.
            if (Items.Any(x => x.WordID == wordId && x.Ignore))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether this group contains any ignored conflicts for a given zone
        /// </summary>
        /// <param name="left">Zone's left property to check</param>
        /// <param name="top">Zone's top property to check</param>
        /// <param name="width">Zone's width property to check</param>
        /// <param name="height">Zone's height property to check</param>
        /// <returns>true if an ignored conflict for the matching zone was found, otherwise false</returns>
        public bool ContainsIgnoredZone(int left, int top, int width, int height)
        {
            // All four values must be equal, so a zone that differs by one in any of them does not
            // match.
            if (Items.Any(x => x.Left == left && x.Top == top && x.Width == width && x.Height == height && x.Ignore))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if his group has any conflict items that meet with the given conflict filter
        /// </summary>
        /// <param name="filter">Conflict filter used to search for conflicts</param>
        /// <returns>true if this group has any conflict items that meet with the given conflict filter, otherwise false</returns>
        public bool HasConflicts(ConflictFilter filter)
        {
            // An item counts when it is not ignored, its level is at or above the threshold, and,
            // if FilterUnlabeled is set, it is not unlabeled. Group membership is checked by the
            // caller. An empty group returns false without touching filter.
            foreach (ConflictItem tmpConflict in _conflictItems)
            {
                if (!tmpConflict.Ignore && (tmpConflict.ConflictLevel >= filter.ConflictThreshold))
                {
                    if (filter.FilterUnlabeled == false || tmpConflict.IsUnlabeled == false)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
