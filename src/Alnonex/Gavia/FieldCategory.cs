using System;
using System.Collections.Generic;
using System.Xml;
using System.IO.Packaging;
using System.IO;
using System.Text;
using System.Collections.ObjectModel;


namespace Alnonex.Gavia
{
    /// <summary>
    /// <para>Encapsulates an instance of a field category object.</para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A field category has a relation with the:</para>
    /// <list type="bullet">
    /// <item><description><see cref="Alnonex.Gavia.Field"/>: The fields which are contained in this field category.</description></item>
    /// <item><description><see cref="Alnonex.Gavia.SubfieldCategory"/>: The subfield categories which are linked to this field category.</description></item>
    /// </list>
    /// </remarks>
    /// <seealso cref="Alnonex.Gavia.Field"/>
    /// <seealso cref="Alnonex.Gavia.SubfieldCategory"/>
    public class FieldCategory
    {
        #region Public members

        /// <summary>
        /// <para>XML element which represents the <see cref="Alnonex.Gavia.FieldCategory"/> class.</para>
        /// </summary>
        public const string XML_ELEMENT_FIELDCATEGORY = "FieldCategory";

        #endregion Public members

        #region Data members

        private const string XML_ATTRIBUTE_CATEGORY_NAME = "name";
        internal const string XML_ELEMENT_FIELDS = "Fields";
        internal const string XML_ELEMENT_SUBFIELDCATEGORIES = "SubfieldCategories";
        private const string XML_ELEMENT_ROLES = "Roles";
        private const string XML_ELEMENT_ROLE = "Role";
        internal const string XML_ELEMENT_DELETEDFIELDS = "DeletedFields";

        private const string FieldCategoryEntryURL = "FieldCategoryMain.xml";

        private string _fieldCategoryName;
        private ObservableCollection<Field> _fields;
        private ReadOnlyObservableCollection<Field> _readOnlyFields;
        private ObservableCollection<Field> _deletedFields;
        private ReadOnlyObservableCollection<Field> _readOnlyDeletedFields;
        /// <summary>
        /// Stays null until SetRoleSchemaNames is called or a Roles element is loaded.
        /// </summary>
        private List<string> _roleSchemaNames;
        private Document _ownerDocument;
        private List<SubfieldCategory> _subfieldCategories; 

        #endregion Data members

        #region Constructor
        /// <summary>
        /// <para>Occurs when a <see cref="Alnonex.Gavia.RoleSchemaChangedEventArgs"/> is raised.</para>
        /// </summary>
        public event EventHandler<RoleSchemaChangedEventArgs> OnRoleSchemasChanged; 

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="Alnonex.Gavia.FieldCategory"/> class.</para>
        /// </summary>
        public FieldCategory()            
        {
            _ownerDocument = null;
            _fields = new ObservableCollection<Field>();
            _readOnlyFields = new ReadOnlyObservableCollection<Field>(_fields);
            _deletedFields = new ObservableCollection<Field>();
            _readOnlyDeletedFields = new ReadOnlyObservableCollection<Field>(_deletedFields);

            _subfieldCategories = new List<SubfieldCategory>();
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="Alnonex.Gavia.FieldCategory"/> class.</para>
        /// </summary>
        /// <param name="reader">
        /// <para>An <see cref="System.Xml.XmlTextReader"/>XmlTextReader</para>
        /// </param>
        /// <param name="ownerDocument">
        /// <para>Document owner of the output of Gavia analysis.</para>
        /// </param>
        internal FieldCategory(XmlTextReader reader, Document ownerDocument)
            : this()
        {
            _ownerDocument = ownerDocument;
            internalLoadXml(reader);
        }

        #endregion Constructor
        #region Public methods

        /// <summary>
        /// <para>Gets the list of fields (<see cref="Alnonex.Gavia.Field"/>) in the current category.</para>
        /// </summary>
        /// <value>
        /// <para>Fields attached to the current category.</para>
        /// </value>
        /// <remarks>
        /// <para>When <see cref="Alnonex.Gavia.Document.ChangeTrackingMode"/> is enabled also deleted fields are returned 
        /// when <see cref="Alnonex.Gavia.FieldCategory.Fields"/> is used.</para>
        /// <para>Use <see cref="Alnonex.Gavia.FieldChangeStatus"/> to discover the deleted fields.</para>
        /// <para>Add new fields using <see cref="Alnonex.Gavia.FieldCategory.AddField"/> to the <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </remarks>
        /// <seealso cref="Alnonex.Gavia.Field"/>
        /// <seealso cref="Alnonex.Gavia.Document.ChangeTrackingMode"/>
        /// <seealso cref="Alnonex.Gavia.FieldChangeStatus"/>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.AddField"/>
        public ReadOnlyObservableCollection<Field> Fields 
        { 
            get { return _readOnlyFields; } 
        } 

        /// <summary>
        /// <para>
        /// Gets a list of fields which were deleted when <see cref="Alnonex.Gavia.Document.ChangeTrackingMode"/> was enabled.
        /// </para>
        /// </summary>
        /// <seealso cref="FieldCategory.Fields"/>
        public ReadOnlyObservableCollection<Field> DeletedFields 
        { 
            get { return _readOnlyDeletedFields; } 
        } 

        /// <summary>
        /// <para>Gets or sets the name of the <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </summary>
        public string CategoryName
        {
            get { return _fieldCategoryName; }
            set { _fieldCategoryName = value; }
        }

        /// <summary>
        /// <para>Gets the role schema names which apply for the current <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.SetRoleSchemaNames"/>
        public IList<string> RoleSchemaNames
        {
            get { return _roleSchemaNames; }
        }

        /// <summary>
        /// <para>Gets the sub-field categories which are bound to the current <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.SetSubfieldCategories"/>
        public IList<SubfieldCategory> SubfieldCategories
        {
            get { return _subfieldCategories; }
        }

        /// <summary>
        /// <para>Gets or sets the document which contains the current <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </summary>
        /// <value><para>A reference to the <see cref="Alnonex.Gavia.Document"/> instance.</para></value>
        public Document OwnerDocument
        {
            get { return _ownerDocument; }
            set { _ownerDocument = value; }
        }

        /// <summary>
        /// <para>Sets the role schemas which are bound to the current <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </summary>
        /// <param name="roleSchemaNames">
        /// <para>A list of <see cref="Alnonex.Gavia.RoleSchema"/>s which consist of a list of roles on which matches for particular field can be performed.</para>
        /// </param>
        /// <seealso cref="Alnonex.Gavia.RoleSchema"/>
        /// <seealso cref="FieldCategory.RoleSchemaNames"/>
        public void SetRoleSchemaNames(List<string> roleSchemaNames)
        {
            // The caller's list is stored by reference, not copied, and subscribers are notified
            // after it is stored.
            _roleSchemaNames = roleSchemaNames;
            if (OnRoleSchemasChanged != null)
            {
                OnRoleSchemasChanged(this, new RoleSchemaChangedEventArgs());
            }
        }

        /// <summary>
        /// <para>Sets the subfield categories which are bound to the current <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </summary>
        /// <param name="subfieldCategories"><para>A list of <see cref="Alnonex.Gavia.SubfieldCategory"/> objects.</para></param>
        /// <seealso cref="Alnonex.Gavia.SubfieldCategory"/>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.SubfieldCategories"/>
        public void SetSubfieldCategories(List<SubfieldCategory> subfieldCategories)
        {
            // The reference is stored as given. Null is accepted, and saving skips the section in
            // that case.
            _subfieldCategories = subfieldCategories;
        }

        /// <summary>
        /// <para>Removes the specified field from the list of current <see cref="Alnonex.Gavia.FieldCategory.Fields"/>.</para>
        /// </summary>
        /// <param name="field">
        /// <para><see cref="Alnonex.Gavia.Field"/>, must be contained by the <see cref="Alnonex.Gavia.FieldCategory"/>.</para>
        /// </param>        
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="field"/> is null.</para>
        /// </exception>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.RemoveField(Alnonex.Gavia.Field,bool)"/>
        public void RemoveField(Field field)
        {
            RemoveField(field, false);
        }

        /// <summary>
        /// <para>Removes the specified field from the list of current <see cref="Alnonex.Gavia.FieldCategory.Fields"/>.</para>
        /// </summary>
        /// <param name="field"><para><see cref="Alnonex.Gavia.Field"/>, must be contained by the <see cref="Alnonex.Gavia.FieldCategory"/>.</para></param>
        /// <param name="suppressChangeTrackingMode"><para>Indicates whether change tracking mode should be suppressed or not. <c>true</c> 
        /// indicates that mode should be suppressed, <c>false</c> otherwise.</para></param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="field"/> is null.</para>
        /// </exception>
        /// <remarks>
        /// <para>When <paramref name="suppressChangeTrackingMode"/> is set to true, the field status is left to <see cref="Alnonex.Gavia.FieldChangeStatus.Unknown"/> which 
        /// can be change by the user manually.</para>
        /// <para>Otherwise, the field status is set to <see cref="Alnonex.Gavia.FieldChangeStatus.Deleted"/>, so that Gavia is able to determine the change tracking
        /// mode when working with two XDO documents with a different version. And therefore, on a deleted field <see cref="Alnonex.Gavia.Document.ChangeTrackingMode"/> must be disabled.</para>
        /// </remarks>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.RemoveField(Alnonex.Gavia.Field)"/>
        public void RemoveField(Field field, bool suppressChangeTrackingMode)
        {
            // A field that is not in the list is ignored, and no deleted copy is recorded.
            if (_fields.Contains(field))
            {
                _fields.Remove(field);
                field.OwnerCategory = null;
                if ((_ownerDocument != null) &&
                    (_ownerDocument.ChangeTrackingMode == true) &&
                    (suppressChangeTrackingMode == false))
                {
                    // The clone is taken after OwnerCategory was cleared, so it has no owner and
                    // cloning cannot flag it Modified. It is then marked Deleted explicitly. The
                    // original field itself keeps its status.
                    Field newField = field.Clone();
                    _deletedFields.Add(newField);
                    newField.ChangeStatus = FieldChangeStatus.Deleted;
                }
            }
        }

        /// <summary>
        /// <para>Adds the specified field to the list of current <see cref="Alnonex.Gavia.FieldCategory.Fields"/>.</para>
        /// </summary>
        /// <param name="field"><para><see cref="Alnonex.Gavia.Field"/>, must be contained by the <see cref="Alnonex.Gavia.FieldCategory"/>.</para></param>        
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="field"/> is null.</para>
        /// </exception>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.AddField(Alnonex.Gavia.Field,bool)"/>
        public void AddField(Field field)
        {
            AddField(field, false);
        }

        /// <summary>
        /// <para>Adds the specified field to the list of current <see cref="Alnonex.Gavia.FieldCategory.Fields"/>.</para>
        /// </summary>
        /// <param name="field"><para><see cref="Alnonex.Gavia.Field"/>, must be contained by the <see cref="Alnonex.Gavia.FieldCategory"/>.</para></param>
        /// <param name="suppressChangeTrackingMode"><para>Indicates whether change tracking mode should be suppressed or not. <c>true</c> 
        /// indicates that mode should be suppressed, <c>false</c> otherwise.</para></param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="field"/> is null.</para>
        /// </exception>
        /// <remarks>
        /// <para>When <paramref name="suppressChangeTrackingMode"/> is set to <c>true</c>, the status of the field is left as is. Otherwise, the field 
        /// status is set to <see cref="FieldChangeStatus.Added"/> when the field status was <c>Unknown</c>.</para>
        /// </remarks>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.AddField(Field)"/>
        public void AddField(Field field, bool suppressChangeTrackingMode)
        {
            // Adding a field twice does nothing. The field is not removed from another category it
            // may already be in.
            if (!_fields.Contains(field))
            {
                _fields.Add(field);
                field.OwnerCategory = this;
                if ((_ownerDocument != null) &&
                    (_ownerDocument.ChangeTrackingMode == true) &&
                    (suppressChangeTrackingMode == false) &&
                    (field.ChangeStatus == FieldChangeStatus.Extracted))
                {
                    field.ChangeStatus = FieldChangeStatus.Added;
                }
            }
        }

        /// <summary>
        /// <para>Clears the list of <see cref="Alnonex.Gavia.FieldCategory.Fields"/>.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.Fields"/>
        /// <seealso cref="Alnonex.Gavia.FieldCategory.AddField"/>
        /// <seealso cref="Alnonex.Gavia.Field"/>
        public void ClearFields()
        {
            // Clears both lists without recording any deletions.
            _fields.Clear();
            _deletedFields.Clear();
        }

        #endregion Public methods
        #region Internal methods

        /// <summary>
        /// <para>Saves the current <see cref="Alnonex.Gavia.FieldCategory"/> to the specified package.</para>
        /// </summary>
        /// <param name="package"><para><see cref="System.IO.Packaging.Package"/> .</para></param>
        /// <param name="categoryBasePath"><para>Relative path in package. Default: /FieldCategory/{CategoryName}/</para></param>
        internal void Save(Package package, string categoryBasePath)
        {            
            // For example, the base path "/FieldCategory/Invoice/" gives
            // "/FieldCategory/Invoice/FieldCategoryMain.xml".
            Uri partUriCategoryEntry = new Uri(categoryBasePath + FieldCategoryEntryURL, UriKind.Relative);
            package.DeletePart(partUriCategoryEntry);
            // CreatePart fails for a URI that already exists, which is why the previous entry is
            // deleted first.
            PackagePart packagePartCategoryEntry = package.CreatePart(partUriCategoryEntry, "text/xml", CompressionOption.Normal);
            InternalSaveCategoryEntry(packagePartCategoryEntry);
        }

        private void InternalSaveCategoryEntry(PackagePart packagePartCategoryEntry)
        {
            using (Stream partStream = packagePartCategoryEntry.GetStream(FileMode.Create, FileAccess.Write))
            {
                // The part is written as UTF-16 with no indentation.
                System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(partStream, System.Text.Encoding.Unicode);
                writer.Formatting = Formatting.None;
                writer.WriteStartDocument();
                internalSaveXml(writer);

                writer.WriteEndDocument();
                // Buffered output must be flushed before the using block disposes the stream, or
                // the tail of the document is lost.
                writer.Flush();
            }
        }

        internal void internalSaveXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_FIELDCATEGORY);
            writer.WriteAttributeString(FieldCategory.XML_ATTRIBUTE_CATEGORY_NAME, _fieldCategoryName);

            // Without role names no Roles element is written, so after a reload RoleSchemaNames
            // stays null rather than an empty list.
            if (_roleSchemaNames != null && _roleSchemaNames.Count > 0)
            {
                this.SaveRoleNames(writer);
            }

            // The sections are written in this order, but the loader accepts them in any order
            // because it dispatches on element name.
            if (_fields != null && _fields.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_FIELDS);
                foreach (Field field in _fields)
                {
                    field.internalSave(writer);
                }
                writer.WriteEndElement();            
            }

            if ((_deletedFields != null) && (_deletedFields.Count > 0))
            {
                writer.WriteStartElement(XML_ELEMENT_DELETEDFIELDS);
                foreach (Field field in _deletedFields)
                {
                    field.internalSave(writer);
                }
                writer.WriteEndElement();
            }

            if (_subfieldCategories != null && _subfieldCategories.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_SUBFIELDCATEGORIES);
                foreach (SubfieldCategory subfieldCategory in _subfieldCategories)
                {
                    subfieldCategory.internalSaveXml(writer);
                }
                writer.WriteEndElement();
            }
            
            writer.WriteEndElement();
        }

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

        private static void internalLoadEntityList(ObservableCollection<Field> entities, XmlTextReader reader, FieldCategory ownerCategory, Document ownerDocument)
        {
            string nodeName = reader.Name;
            if (reader.IsEmptyElement == false)
            {
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            {
                                string name = reader.Name;
                                // Only Field children are turned into fields. Other elements are
                                // read past.
                                if (name == Field.XML_ELEMENT_FIELD)
                                {
                                    Field field = new Field(reader, ownerCategory, ownerDocument);
                                    entities.Add(field);
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == nodeName)
                            {
                                return;
                            }
                            break;
                    }
                }

                throw new System.Xml.XmlException(string.Format("Missing XML end node for node '{0}'", nodeName));
            }
        }

        private void internalLoadXml(XmlTextReader reader)
        {
            // Retrieve all attributes for this entity
            string nodeName = reader.Name;
            bool result = false;
            result = reader.MoveToFirstAttribute();
            while (result)
            {
                string name = reader.Name;
                if (name == XML_ATTRIBUTE_CATEGORY_NAME)
                {
                    _fieldCategoryName = reader.ReadContentAsString();
                }
                
                result = reader.MoveToNextAttribute();
            }
            reader.MoveToElement();

            if (reader.IsEmptyElement == false)
            {
                bool mustSkipReadAfterHandling = false;
                while (mustSkipReadAfterHandling || reader.Read())
                {
                    mustSkipReadAfterHandling = false;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case XML_ELEMENT_FIELDS:
                                    // Fields loaded here go straight into the collection rather
                                    // than through AddField, so each keeps its stored
                                    // ChangeStatus.
                                    internalLoadEntityList(_fields, reader, this, _ownerDocument);
                                    break;
                                case XML_ELEMENT_DELETEDFIELDS:
                                    // Deleted fields read from XML get this category as their
                                    // owner. Deleted copies made by RemoveField have none.
                                    internalLoadEntityList(_deletedFields, reader, this, _ownerDocument);
                                    break;                                
                                case XML_ELEMENT_SUBFIELDCATEGORIES:
                                    this.internalLoadSubfieldCategoryList(_subfieldCategories, reader);
                                    break;                                             
                                case XML_ELEMENT_ROLES:
                                    _roleSchemaNames = new List<string>();
                                    break;
                                // Role relies on a preceding Roles element having created the
                                // list. Each Roles element starts a new list.
                                case XML_ELEMENT_ROLE:
                                    string roleName = reader.ReadElementContentAsString();
                                    // ReadElementContentAsString already leaves the reader on the
                                    // node after the Role end tag. Calling Read again would skip
                                    // that node, which may be the next Role.
                                    mustSkipReadAfterHandling = true;
                                    _roleSchemaNames.Add(roleName);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == nodeName)
                            {
                                return;
                            }
                            break;
                    }
                }

                throw new System.Xml.XmlException(string.Format("Missing XML end node for node '{0}'", nodeName));
            }
        }

        private void internalLoadSubfieldCategoryList(List<SubfieldCategory> subfieldCategories, XmlTextReader reader)
        {
            string nodeName = reader.Name;
            if (reader.IsEmptyElement == false)
            {
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            {
                                string name = reader.Name;
                                // Only SubfieldCategory children are loaded. Other elements are
                                // passed over.
                                if (name == "SubfieldCategory")
                                {
                                    SubfieldCategory sfc = new SubfieldCategory(reader);
                                    subfieldCategories.Add(sfc);
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == nodeName)
                            {
                                return;
                            }
                            break;
                    }
                }

                throw new System.Xml.XmlException(string.Format("Missing XML end node for node '{0}'", nodeName));
            }
        }

        internal void Load(Package package, string categoryBasePath, Document ownerDocument)
        {
            // The owner document is set before parsing so every field created during the load
            // receives it.
            _ownerDocument = ownerDocument;
            Uri partUriCategoryEntry = new Uri(categoryBasePath + FieldCategoryEntryURL, UriKind.Relative);
            // GetPart throws when the entry part does not exist in the package.
            PackagePart packagePartCategoryEntry = package.GetPart(partUriCategoryEntry);
            InternalLoadCategoryEntry(packagePartCategoryEntry);
        }

        private void InternalLoadCategoryEntry(PackagePart packagePartCategoryEntry)
        {
            System.IO.Stream stream = null;
            try
            {
                stream = packagePartCategoryEntry.GetStream(FileMode.Open, FileAccess.Read);
                using (XmlTextReader reader = new XmlTextReader(stream))
                {
                    // From here the reader owns the stream and closes it when disposed. Clearing
                    // the local stops the finally block from disposing it a second time.
                    stream = null;

                    // No resolver is set, so external DTDs and entities are not fetched while
                    // reading.
                    reader.XmlResolver = null;
                    // Whitespace nodes are never reported, so the loaders only see elements and
                    // text.
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    while (reader.Read())
                    {
                        XmlNodeType nType = reader.NodeType;
                        switch (nType)
                        {
                            case XmlNodeType.Element:
                                {
                                    string name = reader.Name;
                                    // Only the first FieldCategory element is loaded. If there is
                                    // none, nothing is loaded and no error is raised.
                                    if (name == XML_ELEMENT_FIELDCATEGORY)
                                    {
                                        this.internalLoadXml(reader);
                                        return;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }            
        }

        #endregion Internal methods
    }
}
