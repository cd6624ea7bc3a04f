/*
 * Represents one named piece of a field's value: its text, its entity type string, and observable
 * lists of entity locations and role matches. A Subfield is created either by its owning Field
 * directly or from XML, where internalLoadSubfields reads a container element and builds one
 * Subfield per Subfield child; internalSave writes the same element shape back. Callers see the
 * two lists only through read-only wrappers, so changes go through AddLocation, RemoveLocation,
 * AddRoleMatch and ClearRoleMatches. Of all the mutators, only the SourceEntityType setter tells
 * the owner field that something changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

namespace Alnonex.Gavia
{
    public class Subfield
    {
        /// <summary>
        /// Loading and saving both use these names, so changing one changes the XML format in both
        /// directions.
        /// </summary>
        internal const string XML_ELEMENT_SUBFIELD = "Subfield";
        private const string XML_ATTRIBUTE_TEXT = "text";
        private const string XML_ATTRIBUTE_NAME = "name";
        private const string XML_ATTRIBUTE_ENTITY_TYPE = "enityType";

        private const string XML_ELEMENT_LOCATIONS = "Locations";
        internal const string XML_ELEMENT_ROLEMATCHES = "RoleMatches";

        private Field _ownerField;
        private string _fieldText;
        private string _fieldName;
        private string _sourceEntityType;
        /// <summary>
        /// Each read-only wrapper is built over its backing collection in the constructors and
        /// reflects that collection's later changes, so the wrappers are never rebuilt.
        /// </summary>
        private ObservableCollection<EntityLocation> _locations;
        private ReadOnlyObservableCollection<EntityLocation> _readOnlyLocations;
        private ObservableCollection<EntityRoleMatch> _roleMatches;
        private ReadOnlyObservableCollection<EntityRoleMatch> _readonlyRoleMatches;


        internal Subfield(Field ownerField, string fieldName)
        {
            _ownerField = ownerField;
            _fieldName = fieldName;
            _locations = new ObservableCollection<EntityLocation>();
            _readOnlyLocations = new ReadOnlyObservableCollection<EntityLocation>(_locations);
            _roleMatches = new ObservableCollection<EntityRoleMatch>();
            _readonlyRoleMatches = new ReadOnlyObservableCollection<EntityRoleMatch>(_roleMatches);
        }

        /// <summary>
        /// Expects the reader to be positioned on the Subfield start element. Attributes that are
        /// missing leave their fields null, and unknown attributes are ignored.
        /// </summary>
        internal Subfield(XmlTextReader reader, Field ownerField, Document ownerDocument)
        {
            string elementName = reader.Name;
            bool moreAttributes = false;
            _ownerField = ownerField;
            _locations = new ObservableCollection<EntityLocation>();
            _readOnlyLocations = new ReadOnlyObservableCollection<EntityLocation>(_locations);
            _roleMatches = new ObservableCollection<EntityRoleMatch>();
            _readonlyRoleMatches = new ReadOnlyObservableCollection<EntityRoleMatch>(_roleMatches);

            moreAttributes = reader.MoveToFirstAttribute();
            while (moreAttributes)
            {
                switch (reader.Name)
                {
                    case XML_ATTRIBUTE_NAME:
                        _fieldName = reader.ReadContentAsString();
                        break;
                    case XML_ATTRIBUTE_TEXT:
                        _fieldText = reader.ReadContentAsString();
                        break;
                    case XML_ATTRIBUTE_ENTITY_TYPE:
                        _sourceEntityType = reader.ReadContentAsString();
                        break;
                }
                moreAttributes = reader.MoveToNextAttribute();
            }
            // Read the end of the element
            // Move the reader back to the element node.
            reader.MoveToElement();
            // An empty element such as <Subfield .../> has no end node, so the loop is skipped and
            // the constructor returns with the reader still on the start element.
            if (!reader.IsEmptyElement)
            {
                // Child elements other than Locations and RoleMatches are read past node by node.
                // The nested loaders decide where the reader stands when this loop continues.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case XML_ELEMENT_LOCATIONS:
                                    EntityLocation.internalLoadLocations(_locations, reader, ownerDocument, null);
                                    break;
                                case XML_ELEMENT_ROLEMATCHES:
                                    EntityRoleMatch.internalLoadRoleMatches(_roleMatches, reader);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // The end tag that finishes the subfield is recognized by its name
                            // only, so the loop stops at the first end element named like the
                            // start element.
                            if (reader.Name == elementName)
                            {
                                return;
                            }
                            break;
                    }
                }
                // Reached only when the reader runs out of nodes before the matching end tag.
                throw new XmlException(string.Format("Missing XML end node for node '{0}'", elementName));
            }
        }

        /// <summary>
        /// Internals the load subfields.
        /// </summary>
        /// <param name="subfields">The subfields.</param>
        /// <param name="reader">The reader.</param>
        /// <param name="ownerField">The owner field.</param>
        /// <param name="ownerDocument">The owner document.</param>
        /// <returns></returns>
        internal static void internalLoadSubfields(List<Subfield> subfields, XmlTextReader reader, Field ownerField, Document ownerDocument)
        {
            // Expects the reader to be on the container element. Results are appended to the given
            // list, which is not cleared. Non-Subfield children are skipped, and an empty
            // container adds nothing.
            string elementName = reader.Name;

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            string nodeName = reader.Name;
                            if (nodeName == XML_ELEMENT_SUBFIELD)
                            {
                                // The Subfield constructor consumes the child up to its own end
                                // tag, so this loop resumes after it.
                                Subfield sf = new Subfield(reader, ownerField, ownerDocument);
                                subfields.Add(sf);
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == elementName)
                            {
                                return;
                            }
                            break;
                    }
                }
                throw new XmlException(string.Format("Missing XML end node for node '{0}'", elementName));
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Text
        {
            get { return _fieldText; }
            set { _fieldText = value; }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return _fieldName; }
        }

        /// <summary>
        /// Gets or sets the source entity.
        /// </summary>
        /// <value>
        /// The source entity.
        /// </value>
        public string SourceEntityType
        {
            get
            {
                return _sourceEntityType;
            }
            set
            {
                // The owner is flagged only when the value really changes, so assigning the same
                // value leaves the field unmodified. _ownerField must not be null here.
                if (_sourceEntityType != value)
                {
                    _sourceEntityType = value;
                    _ownerField.setFieldModifiedFlag();
                }
            }
        }

        /// <summary>
        /// Gets the owner field.
        /// </summary>
        /// <value>
        /// The owner field.
        /// </value>
        public Field OwnerField
        {
            get
            {
                return _ownerField;
            }
        }

        /// <summary>
        /// Gets a <see cref="EntityLocation"/> collection.
        /// </summary>
        /// <value>
        /// The locations.
        /// </value>
        public ReadOnlyObservableCollection<EntityLocation> Locations
        {
            get
            {
                return _readOnlyLocations;
            }
        }

        /// <summary>
        /// Gets a <see cref="EntityRoleMatch"/> collection.
        /// </summary>
        /// <value>
        /// The role matches.
        /// </value>
        public ReadOnlyObservableCollection<EntityRoleMatch> RoleMatches
        {
            get
            {
                return _readonlyRoleMatches;
            }
        }

        /// <summary>
        /// Removes the location.
        /// </summary>
        /// <param name="location">The location.</param>
        public void RemoveLocation(EntityLocation location)
        {
            // Removing a location that is not in the list does nothing.
            if (_locations.Contains(location))
            {
                _locations.Remove(location);
            }
        }

        /// <summary>
        /// Adds the location.
        /// </summary>
        /// <param name="location">The location.</param>
        public void AddLocation(EntityLocation location)
        {
            // Containment uses the collection's equality check, so adding the same location twice
            // leaves one entry.
            if (!_locations.Contains(location))
            {
                _locations.Add(location);
            }
        }

        /// <summary>
        /// Adds the role match. If any <see cref="EntityRoleMatch"/> objet has the same <see cref="EntityRoleMatch.RoleSchema"/> as the given role match, then the
        /// original match is removed.
        /// </summary>
        /// <param name="roleMatch">The role match.</param>
        public void AddRoleMatch(EntityRoleMatch roleMatch)
        {
            // Keeps at most one match per RoleSchema string. A null RoleSchema also replaces
            // existing matches whose schema is null.
            if (roleMatch == null) { throw new ArgumentNullException("roleMatch"); }
            string roleSchema = roleMatch.RoleSchema;
            // The loop runs backwards so that RemoveAt does not shift entries it has not checked
            // yet. For example, with schemas [A, B, A] and a new A, it removes index 2 and then
            // index 0, leaving [B]. The new match is then appended, giving [B, A].
            for (int i = _roleMatches.Count - 1; i >= 0; i--)
            {
                if (_roleMatches[i].RoleSchema == roleSchema)
                {
                    _roleMatches.RemoveAt(i);
                }
            }
            _roleMatches.Add(roleMatch);
        }

        /// <summary>
        /// Clears all <see cref="EntityRoleMatch"/>.
        /// </summary>
        public void ClearRoleMatches()
        {
            // Clearing fires the collection's reset notification to observers of RoleMatches. The
            // owner field is not flagged.
            _roleMatches.Clear();
        }

        internal void internalSave(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_SUBFIELD);
            // All three attributes are written on every save, so a reload restores name, text and
            // entity type through the constructor's attribute switch.
            writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, _fieldText);
            writer.WriteAttributeString(XML_ATTRIBUTE_NAME, _fieldName);
            writer.WriteAttributeString(XML_ATTRIBUTE_ENTITY_TYPE, _sourceEntityType);
            // Empty lists write no wrapper element at all. Loading still works because both
            // collections start empty.
            if (_locations.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_LOCATIONS);
                foreach (EntityLocation loc in _locations)
                {
                    loc.internalSave(writer);
                }
                writer.WriteEndElement();
            }
            if (_roleMatches.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_ROLEMATCHES);
                foreach (EntityRoleMatch roleMatch in _roleMatches)
                {
                    roleMatch.internalSave(writer);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
