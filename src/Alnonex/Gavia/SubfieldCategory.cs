using System.Collections.Generic;
using System.Xml;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Names a subfield and the role schema names it may have, persisted as a SubfieldCategory
    /// element with an optional Roles list.
    /// </summary>
    public class SubfieldCategory
    {
        /// <summary>
        /// The XML element for this type.
        /// </summary>
        public const string XML_ELEMENT_SUBFIELDCATEGORY = "SubfieldCategory";
        private const string XML_ATTRIBUTE_SUBFIELD_NAME = "name";
        private const string XML_ELEMENT_ROLES = "Roles";
        private const string XML_ELEMENT_ROLE = "Role";

        private string _subfieldName;

        private List<string> _roleSchemaNames;

        /// <summary>
        /// Raised, when the role schemas was changed.
        /// </summary>
        public event System.EventHandler<RoleSchemaChangedEventArgs> OnRoleSchemasChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubfieldCategory"/> class.
        /// </summary>
        public SubfieldCategory()
        {
            _roleSchemaNames = new List<string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubfieldCategory"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        internal SubfieldCategory(XmlTextReader reader) : this()
        {
            internalLoadXml(reader);
        }

        /// <summary>
        /// Gets or sets the name of the subfield.
        /// </summary>
        /// <value>
        /// The name of the subfield.
        /// </value>
        public string SubfieldName
        {
            get
            {
                return _subfieldName;
            }
            set
            {
                _subfieldName = value;
            }
        }

        /// <summary>
        /// Gets a list of role schema names this subfield may have.
        /// </summary>
        /// <value>
        /// The role schema names.
        /// </value>
        public IList<string> RoleSchemaNames
        {
            // Returns the internal list itself. Changes made through it are saved but raise no
            // OnRoleSchemasChanged, and it can be null after SetRoleSchemaNames(null).
            get
            {
                return _roleSchemaNames;
            }
        }

        /// <summary>
        /// Sets the role schema names.
        /// </summary>
        /// <param name="roleSchemaNames">The role schema names.</param>
        public void SetRoleSchemaNames(List<string> roleSchemaNames)
        {
            // The caller's list is kept by reference, so later changes to it show here without an
            // event. The event fires even when the same list is passed again.
            _roleSchemaNames = roleSchemaNames;
            if (OnRoleSchemasChanged != null)
            {
                OnRoleSchemasChanged.Invoke(this, new RoleSchemaChangedEventArgs());
            }
        }

        /// <summary>
        /// Internals the save XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        internal void internalSaveXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_SUBFIELDCATEGORY);
            writer.WriteAttributeString(XML_ATTRIBUTE_SUBFIELD_NAME, _subfieldName);
            // A null or empty list writes no Roles element, which loads back as an empty list.
            if (_roleSchemaNames != null && _roleSchemaNames.Count > 0)
            {
                SaveRoleNames(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Saves the role names.
        /// </summary>
        /// <param name="writer">The writer.</param>
        private void SaveRoleNames(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_ROLES);
            foreach (string roleName in _roleSchemaNames)
            {
                writer.WriteStartElement(XML_ELEMENT_ROLE);
                writer.WriteString(roleName);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Internals the load XML.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <exception cref="System.Xml.XmlException"></exception>
        private void internalLoadXml(XmlTextReader reader)
        {
            string elementName = reader.Name;
            bool moreAttributes = false;
            moreAttributes = reader.MoveToFirstAttribute();
            while (moreAttributes)
            {
                string attrName = reader.Name;
                if (attrName == XML_ATTRIBUTE_SUBFIELD_NAME)
                {
                    _subfieldName = reader.ReadContentAsString();
                }
                moreAttributes = reader.MoveToNextAttribute();
            }
            // Read the end of the element
            // Move the reader back to the element node.
            reader.MoveToElement();

            // The reader was moved back from the attributes first, since IsEmptyElement is false
            // on an attribute node.
            if (!reader.IsEmptyElement)
            {
                bool elementRead = false;
                // ReadElementContentAsString already moves the reader past the Role end tag onto
                // the next node, so elementRead skips the next Read. Calling Read again would skip
                // that node, such as an adjacent Role or the closing tag.
                while (elementRead || reader.Read())
                {
                    elementRead = false;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case XML_ELEMENT_ROLES:
                                    // Each Roles element starts a new list, so a second one
                                    // replaces the first. Loading raises no OnRoleSchemasChanged.
                                    _roleSchemaNames = new List<string>();
                                    break;
                                case XML_ELEMENT_ROLE:
                                    // element content is a string
                                    string roleName = reader.ReadElementContentAsString();
                                    elementRead = true;
                                    _roleSchemaNames.Add(roleName);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // The Roles end tag has a different name and is passed over; only this
                            // element's own end tag returns.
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
    }
}
