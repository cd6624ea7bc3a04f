using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections.ObjectModel;
using System.Linq;

namespace Alnonex.Gavia
{
    /// <summary>
    /// <para>Encapsulates a field</para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A field has several states:</para>
    /// <list type="bullet">
    /// <item><description><see cref="Alnonex.Gavia.FieldChangeStatus.Added"/>: Indicates that a field has recently been created.</description></item>
    /// <item><description><see cref="Alnonex.Gavia.FieldChangeStatus.Modified"/>: Indicates that the field has been detected during the analysis step. If this result is present in a new version of the XDO, it is detected that the field results have changed.</description></item>
    /// <item><description><see cref="Alnonex.Gavia.FieldChangeStatus.Deleted"/>: Indicates that the field no longer exists.</description></item>
    /// <item><description><see cref="Alnonex.Gavia.FieldChangeStatus.Identical"/>: Indicates that the field is detected in an equal way in the current and previous XDO version.</description></item>
    /// </list>
    /// <para>A field has a relation with:</para>
    /// <list type="bullet">
    /// <item><description><see cref="Alnonex.Gavia.EntityLocation"/>: The location of the field.</description></item>
    /// <item><description><see cref="Alnonex.Gavia.Subfield"/>: The sub-field of the field.</description></item>
    /// <item><description><see cref="Alnonex.Gavia.EntityRoleMatch"/>: The role that the field fulfills. </description></item>
    /// </list>
    /// </remarks>
    /// <seealso cref="Alnonex.Gavia.EntityLocation"/>
    /// <seealso cref="Alnonex.Gavia.Subfield"/>
    /// <seealso cref="Alnonex.Gavia.EntityRoleMatch"/>
    /// <seealso cref="Alnonex.Gavia.FieldChangeStatus"/>
    public class Field
    {
        #region Members

        internal const string XML_ELEMENT_FIELD = "Field";
        private const string XML_ATTRIBUTE_TEXT = "text";
        private const string XML_ATTRIBUTE_ENTITY_TYPE = "enityType";
        private const string XML_ATTRIBUTE_TRAINED_SUBFIELD = "trainedSubField";
        private const string XML_ATTRIBUTE_EXTERNAL_ID = "extID";
        private const string XML_ATTRIBUTE_CONFIRMED = "confirmed";
        private const string XML_ATTRIBUTE_ROLE = "role";
        private const string XML_ATTRIBUTE_CONFIDENCE = "conf";
        private const string XML_ATTRIBUTE_CHANGESTATUS = "changeStat";
        private const string XML_ELEMENT_LOCATIONS = "Locations";
        internal const string XML_ELEMENT_ROLEMATCHES = "RoleMatches";
        private const string XML_ELEMENT_SUBFIELDS = "Subfields";
        private string _fieldText;
        private string _externalID;
                                        
        private bool _isConfirmed;

        private FieldCategory _ownerCategory;

        private double _confidence;

        private string _sourceEntityType;
        private string _trainingSubfieldName;
        
        private FieldChangeStatus _changeStatus;

        #region Locations
               
        private ObservableCollection<EntityLocation> _locations;
        private ReadOnlyObservableCollection<EntityLocation> _readOnlyLocations;

        #endregion Locations

        #region RoleMatches

        private ObservableCollection<EntityRoleMatch> _roleMatches;
        private ReadOnlyObservableCollection<EntityRoleMatch> _readonlyRoleMatches;

        #endregion RoleMatches

        #region Subfields

        private List<Subfield> _subfields;

        #endregion Subfields

        #endregion Members

        #region Constructor

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="Alnonex.Gavia.Field"/> class.</para>
        /// </summary>
        public Field()            
        {
            _isConfirmed = false;
            _locations = new ObservableCollection<EntityLocation>();
            _readOnlyLocations = new ReadOnlyObservableCollection<EntityLocation>(_locations);
            _roleMatches = new ObservableCollection<EntityRoleMatch>();
            _readonlyRoleMatches = new ReadOnlyObservableCollection<EntityRoleMatch>(_roleMatches);
        }

        /// <summary>
        /// <para>Load a instance of the <see cref="Alnonex.Gavia.Field"/> class form a Textreader object.</para>
        /// </summary>
        /// <param name="reader"><para>Textreader object used to read the xml file which form the base for this this instance of entity</para></param>
        /// <param name="ownerCategory"><para>The category that hold this field.</para></param>
        /// <param name="ownerDocument"><para>The document that hold this field.</para></param>
        internal Field(XmlTextReader reader, FieldCategory ownerCategory, Document ownerDocument)
            : this()
        {
            string nodeName = reader.Name;
            bool result = false;
            _ownerCategory = ownerCategory; 
            result = reader.MoveToFirstAttribute();
            
            // Retrieve all attributes for this entity
            while (result)
            {
                switch (reader.Name)
                {
                    case Field.XML_ATTRIBUTE_EXTERNAL_ID: _externalID = reader.ReadContentAsString(); break;
                    case Field.XML_ATTRIBUTE_TEXT: _fieldText = reader.ReadContentAsString(); break;
                    // Attributes are read in document order. Whichever of entityType and
                    // trainedSubField comes later sets the training subfield name.
                    case Field.XML_ATTRIBUTE_ENTITY_TYPE: SetSourceEntityType(reader.ReadContentAsString()); break;
                    case Field.XML_ATTRIBUTE_TRAINED_SUBFIELD: _trainingSubfieldName = reader.ReadContentAsString(); break;
                    // Accepts "1"/"0" as well as "true"/"false", which matches the "1"/"0" that
                    // internalSave writes.
                    case Field.XML_ATTRIBUTE_CONFIRMED: _isConfirmed = reader.ReadContentAsBoolean(); break;
                    // Stored as the enum's integer value, the same form internalSave writes.
                    case Field.XML_ATTRIBUTE_CHANGESTATUS: _changeStatus = (FieldChangeStatus)reader.ReadContentAsInt(); break;
                    case Field.XML_ATTRIBUTE_CONFIDENCE: _confidence = reader.ReadContentAsDouble(); break;
                }
                result = reader.MoveToNextAttribute();
            }
            // Returns from the attributes to the element node so IsEmptyElement and Read act on
            // the element itself.
            reader.MoveToElement();

            // A self-closing Field element has no children and ends here.
            if (reader.IsEmptyElement == false)
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case Field.XML_ELEMENT_LOCATIONS:
                                    EntityLocation.internalLoadLocations(_locations, reader, ownerDocument, this); 
                                    break;
                                case Field.XML_ELEMENT_ROLEMATCHES:
                                    EntityRoleMatch.internalLoadRoleMatches(_roleMatches, reader);
                                    break;
                                case Field.XML_ELEMENT_SUBFIELDS:
                                    // HasSubfields is true from here on, even if no subfield is
                                    // loaded.
                                    _subfields = new List<Subfield>();
                                    Subfield.internalLoadSubfields(_subfields, reader, this, ownerDocument);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // Only the end tag with this element's own name finishes the field.
                            // Running out of input first throws below.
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

        #endregion Constructor

        #region Properties

        /// <summary>
        /// <para>Gets or sets the textual representation of this field.</para>
        /// </summary>
        public string Text
        {
            get { return _fieldText; }
            set
            {
                // The status is only touched when the value actually changes.
                if (_fieldText != value)
                {
                    _fieldText = value;
                    setFieldModifiedFlag();
                }
            }
        }
                        
        /// <summary>
        /// <para>Gets or sets the reference identification to other document.</para>
        /// </summary>
        public string ExternalID
        {
            get { return _externalID; }
            set { _externalID = value; }
        }

        /// <summary>
        /// <para>Gets or sets the <see cref="Alnonex.Gavia.FieldCategory"/> in which this <see cref="Alnonex.Gavia.Field"/> is stored.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.FieldCategory"/>
        public FieldCategory OwnerCategory
        {
            get { return _ownerCategory; }
            set { _ownerCategory = value; }
        }

        /// <summary>
        /// <para>Gets or sets the entity type name.</para>
        /// </summary>
        /// <remarks>
        /// <para>In the current version of Gavia this property is used for training.</para>
        /// </remarks>
        public string SourceEntityType
        {
            get { return _sourceEntityType; }
            set 
            {
                if (_sourceEntityType != value)
                {
                    _sourceEntityType = value;
                    setFieldModifiedFlag();
                }
            }
        }

        public string TrainingSubfieldName
        {
            get { return _trainingSubfieldName; }
            set
            {
                if (_trainingSubfieldName != value)
                {
                    _trainingSubfieldName = value;
                    setFieldModifiedFlag();
                }
            }
        }

        /// <summary>
        /// <para>Gets the locations associated with this field.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.EntityLocation"/> 
        public ReadOnlyObservableCollection<EntityLocation> Locations
        { 
            get { return _readOnlyLocations; } 
        } 

        /// <summary>
        /// <para>Gets the role matches associated with this field.</para>
        /// </summary>        
        public ReadOnlyObservableCollection<EntityRoleMatch> RoleMatches 
        { 
            get { return _readonlyRoleMatches; } 
        } 
                
        public bool IsConfirmed
        {
            get { return _isConfirmed; }
            set { _isConfirmed = value; }
        }

        /// <summary>
        /// <para>Get or set the <see cref="Alnonex.Gavia.FieldChangeStatus"/>.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.FieldChangeStatus"/>
        public FieldChangeStatus ChangeStatus
        {
            get { return _changeStatus; }
            internal set { _changeStatus = value; }
        }

        /// <summary>
        /// <para>Gets or sets the confidence of the field.</para>
        /// </summary>
        public double Confidence
        {
            get { return _confidence; }
            set { _confidence = value; }
        }

        /// <summary>
        /// <para> Gets whether the current <see cref="Alnonex.Gavia.Field"/> has <see cref="Alnonex.Gavia.Subfield"/> . </para>
        /// </summary>
        public bool HasSubfields
        {
            get 
            {
                // True whenever the list exists, even when it is empty.
                return _subfields != null;
            }
        }

        /// <summary>
        /// <para>Gets the subfields.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.Subfield"/>
        /// <remarks>
        /// <para>This property is available only when <see cref="Alnonex.Gavia.Field.HasSubfields"/> returns true.</para>
        /// </remarks>
        public IList<Subfield> Subfields 
        {
            get
            {                
                return _subfields;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// <para>Remove the specified <see cref="Alnonex.Gavia.EntityLocation"/> object.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.EntityLocation"/>
        /// <param name="location"><para>The location to remove.</para></param>
        public void RemoveLocation(EntityLocation location)
        {
            if (_locations.Contains(location))
            {
                _locations.Remove(location);
            }
        }

        /// <summary>
        /// <para>Add an <see cref="Alnonex.Gavia.EntityLocation"/> object to the current <see cref="Alnonex.Gavia.Field"/> object.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.EntityLocation"/>
        /// <param name="location"><para>The location to add.</para></param>
        public void AddLocation(EntityLocation location)
        {
            // Adding a location that is already present does nothing. OwnerField is only set when
            // the location is actually added.
            if (!_locations.Contains(location))
            {
                _locations.Add(location);
                location.OwnerField = this;
            }
        }

        /// <summary>
        /// <para>Add an <see cref="Alnonex.Gavia.EntityRoleMatch"/> object to the current <see cref="Alnonex.Gavia.Field"/> object.</para>
        /// <para>Add a new role match to the role match list.</para>
        /// </summary>
        /// <seealso cref="Alnonex.Gavia.EntityRoleMatch"/>
        /// <param name="roleMatch"><para>The role match to add.</para></param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="roleMatch"/> is null.</para>
        /// </exception>
        /// <remarks>
        /// <para>If a role match for the same <see cref="Alnonex.Gavia.EntityRoleMatch.RoleSchema"/> is still present in this <see cref="Alnonex.Gavia.Field"/> instance, 
        /// this role match will be replaced by the new <paramref name="roleMatch"/> instance.</para>
        /// </remarks>
        public void AddRoleMatch(EntityRoleMatch roleMatch)
        {
            if (roleMatch == null)
            {
                throw new ArgumentNullException("roleMatch");
            }

            string roleMatchSchema = roleMatch.RoleSchema;

            // The loop walks backwards so RemoveAt does not shift entries not yet visited. Every
            // match with the same schema is removed, which leaves at most one per schema.
            for (int index = _roleMatches.Count - 1; index >= 0; index--)
            {
                if (_roleMatches[index].RoleSchema == roleMatchSchema)
                {
                    _roleMatches.RemoveAt(index);                    
                }
            }

            _roleMatches.Add(roleMatch);
            setFieldModifiedFlag();
        }

        /// <summary>
        /// <para>Clear the current list of <see cref="Alnonex.Gavia.EntityRoleMatch"/></para>
        /// </summary>        
        public void ClearRoleMatches()
        {
            // Unlike AddRoleMatch, this leaves ChangeStatus unchanged.
            _roleMatches.Clear();
        }

        /// <summary>
        /// <para>Initialize the field with a new set of <see cref="Alnonex.Gavia.Subfield"/>s.</para>
        /// </summary>
        /// <param name="subfieldNames"><para>The names of subfields to create.</para></param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="subfieldNames"/> parameter is null.</para>
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// <para>Thrown when <paramref name="subfieldNames"/> parameter contains null or empty string items or duplicate items.</para>
        /// </exception>
        public void InitializeSubfields(IList<string> subfieldNames)
        {
            // An empty list is rejected as well as null, and both throw ArgumentNullException.
            if (subfieldNames == null || subfieldNames.Count == 0)
            {
                throw new ArgumentNullException("subfieldNames");
            }

            HashSet<string> nameHash = new HashSet<string>();

            // The list is replaced before the names are validated.
            _subfields = new List<Subfield>(subfieldNames.Count);
            foreach (string name in subfieldNames)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("Empty subfield names are not allowed.");
                }

                if (nameHash.Contains(name))
                {
                    throw new ArgumentException(
                        String.Format("Duplicate subfield names are not allowed: {0}.", name));
                }
                nameHash.Add(name);

                _subfields.Add(new Subfield(this, name));
            }
        }

        /// <summary>
        /// <para>Updates the subfields.</para>
        /// </summary>
        /// <param name="subfieldNames">The subfield names.</param>
        /// <param name="subfieldNamesMapping">The subfield names mapping.</param>
        public void UpdateSubfields(IList<string> subfieldNames, Dictionary<string, string> subfieldNamesMapping)
        {
            if (subfieldNames == null || subfieldNames.Count == 0)
            {
                throw new ArgumentNullException("subfieldNames");
            }

            if(subfieldNamesMapping == null)
            {
                throw new ArgumentNullException("subfieldNamesMapping");
            }

            // The old list is taken before InitializeSubfields replaces it. Old subfields that
            // match no new name, directly or through the mapping, are dropped.
            List<Subfield> olds = this._subfields;

            this.InitializeSubfields(subfieldNames);

            foreach (Subfield oldSubfield in olds ?? new List<Subfield>())
            {
                Subfield newSubfield = null;

                // An exact name match takes priority. Only if there is none is the old name looked
                // up in the mapping. For example, with the mapping {"Street": "StreetName"}, data
                // from the old "Street" goes to "StreetName".
                newSubfield = this._subfields.FirstOrDefault<Subfield>(x => x.Name == oldSubfield.Name);

                if (newSubfield == null)
                {
                    string newSubfieldname;

                    if(subfieldNamesMapping.TryGetValue(oldSubfield.Name, out newSubfieldname))
                    {
                        newSubfield = this._subfields.FirstOrDefault<Subfield>(x => x.Name == newSubfieldname);
                    }
                }

                if(newSubfield != null)
                {
                    newSubfield.Text = oldSubfield.Text;
                    newSubfield.SourceEntityType = oldSubfield.SourceEntityType;

                    foreach(EntityLocation oldLocation in oldSubfield.Locations)
                    {
                        // Locations and role matches are cloned so the new subfields never share
                        // instances with the old ones.
                        EntityLocation newLocation = oldLocation.Clone();
                        newSubfield.AddLocation(newLocation); 
                    }

                    foreach (EntityRoleMatch oldRoleMatch in oldSubfield.RoleMatches)
                    {
                        newSubfield.AddRoleMatch(oldRoleMatch.Clone());
                    }
                }
            }
        }

        /// <summary>
        /// <para>Retrieves the <see cref="Alnonex.Gavia.Subfield"/> with specified name.</para>
        /// </summary>
        /// <param name="subfieldName"><para>The name of the sub-field to retrieve.</para></param>
        /// <returns><para>The <see cref="Alnonex.Gavia.Subfield"/> instance with the specified name. Null should be returned if no subfield is found.</para></returns>
        /// <exception cref="System.ArgumentNullException">
        /// <para>Thrown when <paramref name="subfieldName"/> is null.</para>
        /// </exception>
        public Subfield GetSubfieldByName(string subfieldName)
        {
            // With no subfields, null is returned before the name is checked, so an empty name
            // only throws once subfields exist.
            if (_subfields == null)
            {
                return null;
            }

            if (String.IsNullOrEmpty(subfieldName))
            {
                throw new ArgumentNullException("subfieldName");
            }

            return _subfields.FirstOrDefault(sf => sf.Name == subfieldName);
        }

        #endregion Public Methods

        #region Internal methods

        private void SetSourceEntityType(string srcEntityType)
        {
            if (string.IsNullOrEmpty(srcEntityType))
            {
                _sourceEntityType = srcEntityType;
                return;
            }

            // A dotted value is split at its first dot: "Address.Street" gives source type
            // "Address" and training subfield "Street". With a trailing dot, as in "Address.",
            // neither field is changed.
            int pointIndex = srcEntityType.IndexOf('.');
            if (pointIndex == -1)
            {
                _sourceEntityType = srcEntityType;
            }
            else if (pointIndex < srcEntityType.Length - 1)
            {
                _trainingSubfieldName = srcEntityType.Substring(pointIndex + 1);
                _sourceEntityType = srcEntityType.Substring(0, pointIndex);
            }
        }

        internal void internalSave(XmlTextWriter writer)
        { 
            writer.WriteStartElement(XML_ELEMENT_FIELD);
            writer.WriteAttributeString(Field.XML_ATTRIBUTE_EXTERNAL_ID, _externalID);
            writer.WriteAttributeString(Field.XML_ATTRIBUTE_TEXT, _fieldText);
            writer.WriteAttributeString(Field.XML_ATTRIBUTE_CONFIRMED, _isConfirmed ? "1" : "0");
            writer.WriteAttributeString(Field.XML_ATTRIBUTE_CHANGESTATUS, ((int)_changeStatus).ToString());
            // Only the part before the dot is written here. The part after it goes in
            // trainedSubField.
            writer.WriteAttributeString(Field.XML_ATTRIBUTE_ENTITY_TYPE, _sourceEntityType);
            if (!string.IsNullOrEmpty(_trainingSubfieldName))
            {
                writer.WriteAttributeString(Field.XML_ATTRIBUTE_TRAINED_SUBFIELD, _trainingSubfieldName);
            }
            // A confidence of zero or below is not written, so it loads back as 0.0. Four decimals
            // in invariant culture: 0.123456 is written as "0.1235".
            if (_confidence > 0.0)
            {
                writer.WriteAttributeString(Field.XML_ATTRIBUTE_CONFIDENCE, _confidence.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
            }

            // Empty location and role match lists are omitted entirely. The loader then leaves
            // them empty.
            if (_locations.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_LOCATIONS);
                foreach (EntityLocation location in _locations)
                {
                    location.internalSave(writer);
                }
                writer.WriteEndElement();
            }

            if (_roleMatches.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_ROLEMATCHES);
                foreach (EntityRoleMatch es in _roleMatches)
                {
                    es.internalSave(writer);
                }
                writer.WriteEndElement();
            }

            // The Subfields element is written whenever the list exists, even if it is empty.
            if (HasSubfields)
            {
                writer.WriteStartElement(XML_ELEMENT_SUBFIELDS);                
                foreach (Subfield sf in _subfields)
                {
                    sf.internalSave(writer);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Produces a copy that does not belong to any field list. OwnerCategory is shared by
        /// reference, while locations, role matches and subfields are rebuilt from clones.
        /// </summary>
        internal Field Clone()
        {
            Field newField = new Field();

            // These setters run before OwnerCategory is copied, so setFieldModifiedFlag finds no
            // owner and the copied status stays as it is. AddRoleMatch below runs after the owner
            // is set and can mark the copy Modified when tracking is on.
            newField.Text = this.Text;
            newField.Confidence = this.Confidence;
            newField.ExternalID = this.ExternalID;
            newField.SourceEntityType = this.SourceEntityType;
            newField.TrainingSubfieldName = this.TrainingSubfieldName;
            newField.IsConfirmed = this.IsConfirmed;
            newField.ChangeStatus = this.ChangeStatus;
            newField.OwnerCategory = this.OwnerCategory;

            foreach (EntityLocation el in this.Locations)
            {
                EntityLocation newLocation = el.Clone();
                newField.AddLocation(newLocation);
            }

            foreach (EntityRoleMatch rm in this._roleMatches)
            {
                newField.AddRoleMatch(rm.Clone());
            }

            if (this.HasSubfields == true)
            {
                List<string> subfieldNames = new List<string>();
                foreach(Subfield sf in this.Subfields)
                {
                    subfieldNames.Add(sf.Name);
                }
                // Subfields are recreated by name and then filled from the same-named subfield of
                // this field.
                newField.InitializeSubfields(subfieldNames);
                foreach(Subfield newSf in newField.Subfields)
                {
                    Subfield oldSf = this.GetSubfieldByName(newSf.Name);
                    if (oldSf != null)
                    {
                        newSf.Text = oldSf.Text;
                        newSf.SourceEntityType = oldSf.SourceEntityType;

                        foreach (EntityLocation el in oldSf.Locations)
                        {
                            EntityLocation newLocation = el.Clone();
                            newSf.AddLocation(newLocation);
                        }

                        foreach (EntityRoleMatch rm in oldSf.RoleMatches)
                        {
                            newSf.AddRoleMatch(rm.Clone());
                        }
                    }
                }
            }

            return newField;
        }

        internal void setFieldModifiedFlag()
        {
            // No need to set a flag no another value
            if ((ChangeStatus == FieldChangeStatus.Added) || (ChangeStatus == FieldChangeStatus.Deleted))
            {
                return;
            }

            if ((_ownerCategory != null) && (_ownerCategory.OwnerDocument != null) && (_ownerCategory.OwnerDocument.ChangeTrackingMode == true))
            {
                ChangeStatus = FieldChangeStatus.Modified;
            }            
        }

        #endregion Internal methods
    }
}
