/*
 * Models one node in a tree of document types: ordered lists of entity types, field types, role
 * schemas and content locators, plus compatibility pairs and integration properties, stored as XML
 * parts of a Package. Adding an item creates a derived copy at the same index in every descendant.
 * Renames, removals and moves also walk down _documentTypes, and the public add, rename and remove
 * methods hold the owner project's mutex while they do. The analysis methods run a Document
 * through layout, locators, phrase merging, tagging, role detection, forward search and grouping,
 * then turn the matches into entities and fields. Overlaps are resolved by priority and then by
 * covered length, marking Ignored on the shared match objects.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using Alnonex.Gavia.Integration;


namespace Alnonex.Gavia
{
    public class DocumentType : INamedItem
    {
        #region Serialization Types

        /// <summary>
        /// Each serializer is created on first use by its Get...Serializer helper and is then
        /// shared by every DocumentType instance, because the fields are static.
        /// </summary>
        private static XmlSerializer _docTypeDataSerializer = null;
        private static XmlSerializer _allEntityTypesDataSerializer = null;
        private static XmlSerializer _allFieldTypesDataSerializer = null;
        private static XmlSerializer _allRoleSchemasDataSerializer = null;
        private static XmlSerializer _allContentLocatorsDataSerializer = null;
        #endregion


        #region Private members
        private string _docTypeName;
        private string _docTypeDisplayName;
        private int _docTypeID;
        private string _grammarLanguage;
        private bool _useSentenceSplitting;
        private bool _usePOSTagging;
        private bool _extractHandwrittenWords;
        private bool _useUnderline;
        /// <summary>
        /// The owner project supplies the mutex, the property schema, the language algorithms, the
        /// dictionaries and the load-warning list used throughout this class; OwnerProject lets it
        /// be assigned only once.
        /// </summary>
        private Project _ownerProject;
        /// <summary>
        /// Set by the parent's AddChildDocumentType; Properties follows it when integration
        /// properties are inherited.
        /// </summary>
        private DocumentType _parentDocumentType;

        /// <summary>
        /// Direct children only; every recursive walk in this class goes through this list, and
        /// ChildDocumentTypes hands out the read-only wrapper below.
        /// </summary>
        private ObservableCollection<DocumentType> _documentTypes;
        private ReadOnlyObservableCollection<DocumentType> _readOnlyDocumentTypes;

        /// <summary>
        /// Each NamedItemList keeps an ordered Items list and a name Dictionary. The order matters
        /// because a derived item in a child is expected to sit at the same index as its source in
        /// the parent, and the move methods replay moves by index.
        /// </summary>
        private NamedItemList<EntityType> _entityList;
        private NamedItemList<RoleSchema> _roleSchemas;
        private NamedItemList<ContentLocator> _contentLocators;
        private NamedItemList<FieldType> _fieldList;

        /// <summary>
        /// This type's own integration properties. When _useParentIntegrationProperties is set and
        /// a parent exists, Properties returns the parent's list instead, but GetDocTypeData still
        /// saves this list.
        /// </summary>
        private IntegrationPropertyList _propertyList;
        private bool _useParentIntegrationProperties;

        /// <summary>
        /// Pairs of an old field name and its current name, used by ConvertOldFieldNames to move
        /// field values out of renamed categories; the read-only wrapper is a view over this
        /// collection.
        /// </summary>
        private ObservableCollection<FieldNameCompatibility> _fieldNameCompatibility;
        private ReadOnlyObservableCollection<FieldNameCompatibility> _readOnlyFieldNameCompatibility;

        /// <summary>
        /// Property data read from the settings part, kept only until
        /// InitializeIntegrationProperties hands it to _propertyList and clears it.
        /// </summary>
        private List<_PropertyData> _tmpProperties;

        /// <summary>
        /// Stands in when a locator name has no entry in a result mapping, so the loops that follow
        /// run zero times; it is only read, never added to.
        /// </summary>
        private static readonly List<string> _emptyList = new List<string>();
        #endregion

        #region Package URI path constants

        /// <summary>
        /// Base folder of one document type's parts, formatted with its id; for id 7 the settings
        /// part becomes /DocumentTypes/DocType7/DocTypeSettings.xml. The part names and model
        /// folders below are appended to it.
        /// </summary>
        private const string DocTypeBasePathURL = @"/DocumentTypes/DocType{0}/";
        private const string DocTypeSettingsURL = @"DocTypeSettings.xml";

        private const string EntityTypePartURL = @"EntityTypes.xml";

        private const string FieldTypePartURL = @"FieldTypes.xml";

        private const string RoleSchemaPartURL = @"RoleSchemas.xml";
        private const string ContentLocatorsPartURL = @"ContentLocators.xml";

        /// <summary>
        /// Folders, relative to the base folder, that receive one model part per role schema or
        /// content locator that has a method.
        /// </summary>
        private const string EntityRoleModelPackagePath = @"RoleSchemaProjects/";
        private const string ContentLocatorPackagePath = @"ContentLocators/";

        // defaults for generating friendly names
        private const string RoleSchemaModel = "RoleSchema";
        /// <summary>
        /// Prefixes for the InternalName given to saved models, numbered by position at save time,
        /// so the first role schema becomes RoleSchema0 and the second content locator becomes
        /// ContentLocator1.
        /// </summary>
        private const string ContentLocatorModel = "ContentLocator";

        #endregion


        #region Construction and initialization

        /// <summary>
        /// Builds an empty document type and hooks each NamedItemList to a callback that creates
        /// items owned by this instance. The four processing flags default to true and keep that
        /// value unless loaded settings carry one.
        /// </summary>
        internal DocumentType(string name, int docTypeID, Project ownerProject)
        {
            _docTypeName = name;  
            _docTypeID = docTypeID;
            _ownerProject = ownerProject;

            // The read-only wrappers are views over the same collections, so later adds and
            // removes show through them.
            _documentTypes = new ObservableCollection<DocumentType>();
            _readOnlyDocumentTypes = new ReadOnlyObservableCollection<DocumentType>(_documentTypes);

            _fieldNameCompatibility = new ObservableCollection<FieldNameCompatibility>();
            _readOnlyFieldNameCompatibility = new ReadOnlyObservableCollection<FieldNameCompatibility>(_fieldNameCompatibility);


            _entityList = new NamedItemList<EntityType>();
            // CreateItem on each list calls back into the matching handler below, which creates
            // the item with this document type as its owner.
            _entityList.OnCreateNamedItem += _entityList_OnCreateNamedItem;

            _roleSchemas = new NamedItemList<RoleSchema>();
            _roleSchemas.OnCreateNamedItem += _roleSchema_OnCreateNamedItem;

            _contentLocators = new NamedItemList<ContentLocator>();
            _contentLocators.OnCreateNamedItem += _contentLocators_OnCreateNamedItem;

            _fieldList = new NamedItemList<FieldType>();
            _fieldList.OnCreateNamedItem += _fieldList_OnCreateNamedItem;

            _propertyList = new IntegrationPropertyList();

            _useParentIntegrationProperties = false;
            _useSentenceSplitting = true;
            _usePOSTagging = true;
            _extractHandwrittenWords = true;
            _useUnderline = true; 
        }


        /// <summary>
        /// Loading constructor: the name starts out null and is filled in from the settings part by
        /// Load, and children listed in that part are loaded recursively from the same package.
        /// </summary>
        internal DocumentType(int docTypeID, Package package, Project ownerProject, int majorVersion)
            : this(null, docTypeID, ownerProject)
        {
            Load(package, majorVersion);
        }


        // CreateItem callback, called when deserializing project xml        
        private INamedItem _roleSchema_OnCreateNamedItem(string itemName)
        {
            return new RoleSchema(itemName, this);
        }

        // CreateItem callback
        private INamedItem _entityList_OnCreateNamedItem(string itemName)
        {
            return new EntityType(itemName, this);
        }

        // CreateItem callback
        private INamedItem _contentLocators_OnCreateNamedItem(string itemName)
        {
            return new ContentLocator(itemName, this);
        }

        // CreateItem callback
        private INamedItem _fieldList_OnCreateNamedItem(string itemName)
        {
            return new FieldType(itemName, this);
        }

        #endregion

        #region Public Properties

        public string Name
        {
            get
            {
                return _docTypeName;
            }
            internal set
            {
                _docTypeName = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return _docTypeDisplayName;
            }
            set
            {
                _docTypeDisplayName = value;
            }
        }

        /// <summary>
        /// Shows the display name with the internal name in parentheses, for example Invoice EU
        /// (Inv). It falls back to the bare name when the display name is empty or equal to it.
        /// </summary>
        public string CombinedDisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(_docTypeDisplayName) || (_docTypeDisplayName == _docTypeName))
                {
                    return _docTypeName;
                }

                return string.Format("{0} ({1})", _docTypeDisplayName, _docTypeName);
            }
        }

        public int DocTypeID
        {
            get
            {
                return _docTypeID;
            }
            internal set
            {
                _docTypeID = value;
            }
        }

        public Project OwnerProject
        {
            get
            {
                return _ownerProject;
            }            
            
            internal set
            {
                // A second assignment throws ArgumentException, even when it passes the same
                // project again.
                if (_ownerProject != null)
                    throw new ArgumentException("The OwnerProject property was already assigned");
            
                _ownerProject = value;
            }
        }

        public DocumentType Parent
        {
            get 
            {
                return _parentDocumentType;
            }
            internal set
            {
                _parentDocumentType = value;
            }
        }


        public System.Collections.ObjectModel.ReadOnlyObservableCollection<DocumentType> ChildDocumentTypes 
        { 
            get 
            {
                return _readOnlyDocumentTypes; 
            } 
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<EntityType> Entities 
        { 
            get 
            {
                return _entityList.ReadOnlyItems; 
            } 
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<FieldType> Fields 
        { 
            get 
            {
                return _fieldList.ReadOnlyItems; 
            } 
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<RoleSchema> RoleSchemas 
        {
            get 
            {
                return _roleSchemas.ReadOnlyItems; 
            } 
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<ContentLocator> ContentLocators 
        { 
            get 
            {
                return _contentLocators.ReadOnlyItems; 
            } 
        }

        public IntegrationPropertyList Properties
        {
            get
            {
                // Follows the parent chain, so a grandchild whose parent also inherits ends up
                // with the grandparent's list. Without a parent, the own list is returned even
                // when the flag is set.
                if (_useParentIntegrationProperties)
                {
                    var parent = this._parentDocumentType;
                    if (parent != null) return parent.Properties;
                }

                return _propertyList;
            }
        }

        public bool UseParentIntegrationProperties
        {
            get
            {
                return _useParentIntegrationProperties;
            }
            set
            {
                _useParentIntegrationProperties = value;
            }
        }

        public string GrammarLanguage
        {
            get
            {
                return _grammarLanguage;
            }
            set
            {
                _grammarLanguage = value;
            }
        }

        public bool UseSentenceSplitting
        {
            get
            {
                return _useSentenceSplitting;
            }
            set
            {
                _useSentenceSplitting = value;
            }
        }

        public bool UsePOSTagging
        {
            get
            {
                return _usePOSTagging;
            }
            set
            {
                _usePOSTagging = value;
            }
        }

        public bool ExtractHandwrittenWords
        {
            get
            {
                return _extractHandwrittenWords;
            }
            set
            {
                _extractHandwrittenWords = value;
            }
        }

        public bool UseUnderline
        {
            get 
            {
                return _useUnderline;
            }
            set
            {
                _useUnderline = value;
            }
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<FieldNameCompatibility> FieldNamesCompatibility
        {
            get { return _readOnlyFieldNameCompatibility; }
        }
        #endregion

        #region Methods to manipulate entity types, field types, role schemas and content locators
        /// <summary>
        /// Creates the entity type at the end of this level's list, then gives every child a
        /// derived copy at the same index, and each child passes it further down. The mutex is
        /// released in finally even when creation throws.
        /// </summary>
        public EntityType AddEntityType(string entityTypeName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                EntityType newEntityType = _entityList.CreateItem(entityTypeName, true);
                // Index of the new item; for a parent with three entity types it is 3, and each
                // descendant moves its copy to index 3.
                int itemIndex = _entityList.Items.Count - 1;

                foreach (DocumentType dt in _documentTypes)
                {
                    dt.InsertDerivedEntityType(newEntityType.Name, itemIndex, newEntityType);
                }
                return newEntityType;
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// If IsValidName accepts the name, the child's existing item of that name is reused.
        /// Otherwise a new item is created that inherits mapping and source from the root entity
        /// type and copies its grouped flag. Either way it is moved to the parent's index, marked
        /// IsDerived, and the same root type is passed to deeper levels.
        /// </summary>
        private void InsertDerivedEntityType(string entityTypeName, int itemIndex, EntityType rootEntityType)
        {
            string errorMessage;
            EntityType newEntityType;

            if (_entityList.IsValidName(entityTypeName, out errorMessage))
            {
                newEntityType = _entityList.GetItemByName(entityTypeName);
            }
            else
            {
                newEntityType = _entityList.CreateItem(entityTypeName, true);

                // for backwards compatibilities with v4 and v5 projects:
                // new entity types in child document types will inherit everything from the root entity
                // this flag is reset to false in the property setter itself as soon as the entity type changes this behavior
                newEntityType.UseParentMapping = true;
                newEntityType.UseParentSource = true;
                // Grouped entity types also get the root's subfields copied, so the derived copy
                // has the same group layout.
                newEntityType.InternalSetIsGroupedEntityType(rootEntityType.IsGroupedEntity);
                if(rootEntityType.IsGroupedEntity)
                    newEntityType.CopySubFields(rootEntityType);
            }


            // Moving to the parent's index keeps positions aligned across levels, which
            // InternalMoveEntityType relies on when it replays moves by index.
            _entityList.MoveItem(newEntityType, itemIndex);
            newEntityType.IsDerived = true;
            
            foreach (DocumentType child in _documentTypes)
            {
                child.InsertDerivedEntityType(entityTypeName, itemIndex, rootEntityType);
            }
        }

        /// <summary>
        /// Only a non-derived entity type can be renamed here. Derived copies are renamed through
        /// their source, because the recursive walk renames the same name in every descendant. An
        /// unknown old name makes GetEntityTypeByName throw ArgumentException.
        /// </summary>
        public void RenameEntityType(string oldName, string newName)
        {
            try
            {
                _ownerProject.MutexWaitOne();
                if (GetEntityTypeByName(oldName).IsDerived)
                    throw new ArgumentException("Cannot rename a derived entity type");

                InternalRenameEntityTypeRecursive(oldName, newName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Children are renamed before this level. Each level then rewrites references to the old
        /// name in its own items; false stops AdjustReferencedProjectItem from recursing, since
        /// this method already visits every child.
        /// </summary>
        private void InternalRenameEntityTypeRecursive(string oldName, string newName)
        {
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRenameEntityTypeRecursive(oldName, newName);
            }

            _entityList.RenameItem(oldName, newName);

            var renameInformation = new ProjectItemInformation(oldName, newName);
            AdjustReferencedProjectItem(ProjectItemType.EntityType, renameInformation, false);
        }

        public void RemoveEntityType(string entityTypeName)
        {
            string errorMessage;
            // The name is validated before the mutex is taken, so a rejected name throws
            // ArgumentException without locking.
            if (!(_entityList.IsValidName(entityTypeName, out errorMessage)))
                throw new ArgumentException(errorMessage);

            try
            {
                _ownerProject.MutexWaitOne();

                InternalRemoveEntityType(entityTypeName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Removal runs bottom-up: descendants drop their copies first, then this level clears
        /// references to the name from its own items and finally removes the entity type. The
        /// Dictionary indexer throws KeyNotFoundException if a level lacks the name.
        /// </summary>
        private void InternalRemoveEntityType(string entityTypeName)
        {
            EntityType entityType = _entityList.Dictionary[entityTypeName];

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRemoveEntityType(entityTypeName);
            }

            RemoveReferencedProjectItem(ProjectItemType.EntityType, entityTypeName, false);

            _entityList.RemoveItem(entityType, true);
        }

        /// <summary>
        /// Both indexes must lie in 0..Count-1. Only the item at the lower of the two indexes is
        /// checked for IsDerived; for a move from 4 to 1 that is the item at index 1.
        /// </summary>
        public void MoveEntityType(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _entityList.ReadOnlyItems.Count)
            {
                throw new ArgumentOutOfRangeException("oldIndex");
            }

            if (newIndex < 0 || newIndex >= _entityList.ReadOnlyItems.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex");
            }

            int lowerIndex = Math.Min(oldIndex, newIndex);

            if (_entityList.Items[lowerIndex].IsDerived)
                throw new ArgumentException("Cannot move a derived entity type");

            InternalMoveEntityType(oldIndex, newIndex);
        }

        /// <summary>
        /// Replays the move by index without checks on every descendant, relying on each child
        /// holding its derived items at the same positions as its parent.
        /// </summary>
        internal void InternalMoveEntityType(int oldIndex, int newIndex)
        {
            _entityList.Items.Move(oldIndex, newIndex);

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalMoveEntityType(oldIndex, newIndex);
            }
        }

        /// <summary>
        /// Used while loading: the item read from the package is inserted as is, without creating
        /// copies in children.
        /// </summary>
        private void InternalInsertEntityType(EntityType newEntityType)
        {
            _entityList.InsertItem(newEntityType, insertAtRootList:true);
        }

        /// <summary>
        /// Unlike ContainsEntityTypeName, this throws ArgumentException for an unknown name instead
        /// of returning null.
        /// </summary>
        public EntityType GetEntityTypeByName(string entityTypeName)
        {
            var entityType = _entityList.GetItemByName(entityTypeName);

            if (entityType != null)
                return entityType;
            else
                throw new ArgumentException(string.Format("There is no entity type with the name {0} in this document type.", entityTypeName));
        }


        public bool ContainsEntityTypeName(string entityTypeName)
        {
            return _entityList.Dictionary.ContainsKey(entityTypeName);
        }

        /// <summary>
        /// Counted from the name dictionary.
        /// </summary>
        public int TotalEntityTypeCount 
        { 
            get
            {
                return _entityList.Dictionary.Count; 
            }
        }


        
        /// <summary>
        /// Works like AddEntityType; in addition, when the project has a property schema, the new
        /// field type's integration properties are built from it before the copies are made.
        /// </summary>
        public FieldType AddFieldType(string fieldTypeName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                FieldType newFieldType;

                newFieldType = _fieldList.CreateItem(fieldTypeName, true);

                if (_ownerProject.PropertySchema != null)
                {
                    newFieldType.InitializeIntegrationProperties(_ownerProject.PropertySchema);
                }
               
                int itemIndex = _fieldList.Items.Count - 1;

                foreach (DocumentType dt in _documentTypes)
                {
                    dt.InsertDerivedFieldType(newFieldType.Name, itemIndex);
                }

                return newFieldType;
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// A newly created copy takes its field mappings from the parent. Whether new or reused,
        /// the copy is moved to the parent's index, marked IsDerived and switched to the parent's
        /// integration properties, and those are rebuilt from the schema when one exists.
        /// </summary>
        private void InsertDerivedFieldType(string fieldTypeName, int itemIndex)
        {
            string errorMesssage;
            FieldType newFieldType;
            if (_fieldList.IsValidName(fieldTypeName, out errorMesssage))
            {
                newFieldType = _fieldList.GetItemByName(fieldTypeName);
            }
            else
            {
                newFieldType = _fieldList.CreateItem(fieldTypeName, true);

                // copies of child fields will get the field mapping from the parent document type
                newFieldType.UseDerivedFieldMappings = true;
            }

            _fieldList.MoveItem(newFieldType, itemIndex);
            newFieldType.IsDerived = true;

            newFieldType.UseParentIntegrationProperties = true;//copies of child fields will get the field properties from the parent document type
            if (_ownerProject.PropertySchema != null)
            {
                newFieldType.InitializeIntegrationProperties(_ownerProject.PropertySchema);
            }
            
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InsertDerivedFieldType(fieldTypeName, itemIndex);
            }
        }

        /// <summary>
        /// Same rule as entity types: derived field types cannot be renamed directly, and an
        /// unknown old name throws from GetFieldTypeByName.
        /// </summary>
        public void RenameFieldType(string oldName, string newName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                if (GetFieldTypeByName(oldName).IsDerived)
                    throw new ArgumentException("Cannot rename a derived field type");

                InternalRenameFieldTypeRecursive(oldName, newName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Same bottom-up order as entity renames. After renaming, the field type's integration
        /// properties are rebuilt from the property schema when one exists, and then references to
        /// the old name are rewritten at this level.
        /// </summary>
        private void InternalRenameFieldTypeRecursive(string oldName, string newName)
        {
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRenameFieldTypeRecursive(oldName, newName);
            }

            _fieldList.RenameItem(oldName, newName);
            if (_ownerProject.PropertySchema != null)
            {
                _fieldList.GetItemByName(newName).InitializeIntegrationProperties(_ownerProject.PropertySchema);
            }
            

            var renameInformation = new ProjectItemInformation(oldName, newName);
            AdjustReferencedProjectItem(ProjectItemType.FieldType, renameInformation, false);
        }

        /// <summary>
        /// Validated before locking, like RemoveEntityType.
        /// </summary>
        public void RemoveFieldType(string fieldTypeName)
        {
            string errorMessage;
            if (!(_fieldList.IsValidName(fieldTypeName, out errorMessage)))
                throw new ArgumentException(errorMessage);

            try
            {
                _ownerProject.MutexWaitOne();

                InternalRemoveFieldType(fieldTypeName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Descendants first, then references at this level, then the field type itself; the
        /// indexer throws if a level lacks the name.
        /// </summary>
        private void InternalRemoveFieldType(string fieldTypeName)
        {
            FieldType sourceFieldType;

            sourceFieldType = _fieldList.Dictionary[fieldTypeName];

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRemoveFieldType(fieldTypeName);
            }

            RemoveReferencedProjectItem(ProjectItemType.FieldType, fieldTypeName, false);

            _fieldList.RemoveItem(sourceFieldType, true);
        }

        /// <summary>
        /// Same bounds and derived check as MoveEntityType: only the item at the lower index is
        /// checked for IsDerived.
        /// </summary>
        public void MoveFieldType(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _fieldList.ReadOnlyItems.Count)
            {
                throw new ArgumentOutOfRangeException("oldIndex");
            }

            if (newIndex < 0 || newIndex >= _fieldList.ReadOnlyItems.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex");
            }

            int lowerIndex = Math.Min(oldIndex, newIndex);

            if (_fieldList.Items[lowerIndex].IsDerived)
                throw new ArgumentException("Cannot move a derived field type");

            InternalMoveFieldType(oldIndex, newIndex);
        }

        /// <summary>
        /// Replayed by index on every descendant without further checks.
        /// </summary>
        internal void InternalMoveFieldType(int oldIndex, int newIndex)
        {
            _fieldList.Items.Move(oldIndex, newIndex);

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalMoveFieldType(oldIndex, newIndex);
            }
        }

        private void InternalInsertFieldType(FieldType newFieldType)
        {
            _fieldList.InsertItem(newFieldType, insertAtRootList:true);
        }

        /// <summary>
        /// Throws ArgumentException for an unknown name.
        /// </summary>
        public FieldType GetFieldTypeByName(string fieldTypeName)
        {
            var fieldType = _fieldList.GetItemByName(fieldTypeName);

            if (fieldType != null)
                return fieldType;
            else
                throw new ArgumentException(String.Format("There is no field type with the name {0} in this document type.", fieldTypeName));
        }


        public bool ContainsFieldTypeName(string fieldTypeName)
        {
            return _fieldList.Dictionary.ContainsKey(fieldTypeName);
        }

        public int TotalFieldTypeCount 
        { 
            get 
            { 
                return _fieldList.Dictionary.Count;
            }
        }

        #endregion


        #region Field name compatibility

        /// <summary>
        /// The duplicate check covers this level only. A child that already has the old name keeps
        /// its own entry, because InternalAddFieldNameCompatibility adds only where the name is
        /// missing and still walks on down.
        /// </summary>
        public void AddFieldNameCompatibility(string oldFieldName, string currentFieldName)
        {
            if (ContainsFieldNameCompatibility(oldFieldName))
            {
                throw new ArgumentException(String.Format("An item with the name {0} does already exist.", oldFieldName), "oldFieldName");
            }

            try
            {
                _ownerProject.MutexWaitOne();
                InternalAddFieldNameCompatibility(oldFieldName, currentFieldName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Each level adds an entry only if it lacks one, so entries already present in children
        /// are left as they are.
        /// </summary>
        private void InternalAddFieldNameCompatibility(string oldFieldName, string currentFieldName)
        {
            if (!ContainsFieldNameCompatibility(oldFieldName))
            {
                FieldNameCompatibility compatibility = new FieldNameCompatibility(oldFieldName, currentFieldName);
                _fieldNameCompatibility.Add(compatibility);
            }

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalAddFieldNameCompatibility(oldFieldName, currentFieldName);
            }
        }

        /// <summary>
        /// Throws if this level has no entry; descendants without the entry are skipped silently.
        /// </summary>
        public void RemoveFieldNameCompatibility(string oldFieldName)
        {
            if (GetFieldNameCompatibilityByName(oldFieldName) == null)
            {
                throw new ArgumentException(String.Format("There is no name {0}.", oldFieldName));
            }

            try
            {
                _ownerProject.MutexWaitOne();
                InternalRemoveFieldNameCompatibility(oldFieldName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        private void InternalRemoveFieldNameCompatibility(string oldFieldName)
        {
            FieldNameCompatibility compatibility = GetFieldNameCompatibilityByName(oldFieldName);
            if (compatibility != null)
            {
                _fieldNameCompatibility.Remove(compatibility);
            }

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRemoveFieldNameCompatibility(oldFieldName);
            }

        }

        /// <summary>
        /// The current name must be a field type of this level unless it contains a dot, in which
        /// case it is taken as field.subfield and not checked. Address.Zip is therefore accepted
        /// without looking for a field type named Address.
        /// </summary>
        public void ChangeFieldNameCompatibility(string oldFieldName, string currentFieldName)
        {
            if (!ContainsFieldNameCompatibility(oldFieldName))
            {
                throw new ArgumentException(String.Format("There is no name {0}.", oldFieldName));
            }

            if (!currentFieldName.Contains('.') && !ContainsFieldTypeName(currentFieldName))
            {
                throw new ArgumentException(String.Format("There is no field type {0}.", currentFieldName));
            }
            
            try
            {
                _ownerProject.MutexWaitOne();
                InternalChangeNameCompatibility(oldFieldName, currentFieldName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Changes the current name on every level that has the entry and skips levels that do not.
        /// </summary>
        private void InternalChangeNameCompatibility(string oldFieldName, string currentFieldName)
        {
            FieldNameCompatibility compatibility = GetFieldNameCompatibilityByName(oldFieldName);
            if (compatibility != null)
            {
                compatibility.CurrentName = currentFieldName;
            }

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalChangeNameCompatibility(oldFieldName, currentFieldName);
            }
        }

        /// <summary>
        /// Both the existing old name and the unused new old name are checked at this level only,
        /// before the mutex is taken.
        /// </summary>
        public void RenameFieldNameCompatibility(string oldOldFieldName, string newOldFieldName)
        {
            if (!ContainsFieldNameCompatibility(oldOldFieldName))
            {
                throw new ArgumentException(String.Format("There is no name {0}.", oldOldFieldName));
            }

            if (ContainsFieldNameCompatibility(newOldFieldName))
            {
                throw new ArgumentException(String.Format("An item with the name {0} does already exist.", newOldFieldName), "newOldFieldName");
            }

            try
            {
                _ownerProject.MutexWaitOne();
                InternalRenameFieldNameCompatibility(oldOldFieldName, newOldFieldName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Renames the old-name side of the pair at each level; levels without the entry are
        /// skipped.
        /// </summary>
        private void InternalRenameFieldNameCompatibility(string oldOldFieldName, string newOldFieldName)
        {
            FieldNameCompatibility compatibility = FieldNamesCompatibility.FirstOrDefault(x => x.OldName == oldOldFieldName);
            if (compatibility != null)
            {
                compatibility.OldName = newOldFieldName;
            }

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRenameFieldNameCompatibility(oldOldFieldName, newOldFieldName);
            }

        }

        /// <summary>
        /// Old names are compared with ordinal string equality, so entries that differ only in case
        /// are separate.
        /// </summary>
        public bool ContainsFieldNameCompatibility(string oldFieldName)
        {
            return _readOnlyFieldNameCompatibility.Any(x => x.OldName == oldFieldName);
        }

        public FieldNameCompatibility GetFieldNameCompatibilityByName(string oldFieldName)
        {
            return _readOnlyFieldNameCompatibility.FirstOrDefault(x => x.OldName == oldFieldName);
        }

        #endregion

        #region Role schema

        /// <summary>
        /// Works like AddEntityType: appended here, then copied to every descendant at the same
        /// index under the mutex.
        /// </summary>
        public RoleSchema AddRoleSchema(string roleSchemaName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                RoleSchema roleSchema = _roleSchemas.CreateItem(roleSchemaName, true);
                int itemIndex = _roleSchemas.Items.Count - 1;

                foreach (DocumentType dt in _documentTypes)
                {
                    dt.InsertDerivedRoleSchema(roleSchema.Name, itemIndex);
                }

                return roleSchema;
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// A newly created copy uses the parent's role detection; a reused one keeps its own
        /// setting. Either way it is moved to the parent's index and marked IsDerived.
        /// </summary>
        private void InsertDerivedRoleSchema(string roleSchemaName, int itemIndex)
        {
            string errorMessage;
            RoleSchema roleSchema;
            if (_roleSchemas.IsValidName(roleSchemaName, out errorMessage))
            {
                roleSchema = _roleSchemas.GetItemByName(roleSchemaName);
            }
            else
            {
                roleSchema = _roleSchemas.CreateItem(roleSchemaName, true);
                roleSchema.UseParentRoleDetection = true;
            }

            _roleSchemas.MoveItem(roleSchema, itemIndex);
            roleSchema.IsDerived = true;

            
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InsertDerivedRoleSchema(roleSchemaName, itemIndex);
            }
        }

        /// <summary>
        /// Derived role schemas cannot be renamed directly; the rename runs through all
        /// descendants.
        /// </summary>
        public void RenameRoleSchema(string oldName, string newName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                if (GetRoleSchemaByName(oldName).IsDerived)
                    throw new ArgumentException("Cannot rename a derived role schema");

                InternalRenameRoleSchemaRecursive(oldName, newName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Children first, then this level's list and its references to the old name.
        /// </summary>
        private void InternalRenameRoleSchemaRecursive(string oldName, string newName)
        {
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRenameRoleSchemaRecursive(oldName, newName);
            }

            _roleSchemas.RenameItem(oldName, newName);

            var renameInformation = new ProjectItemInformation(oldName, newName);
            AdjustReferencedProjectItem(ProjectItemType.RoleSchema, renameInformation, false);
        }

        /// <summary>
        /// Validated before locking.
        /// </summary>
        public void RemoveRoleSchema(string roleSchemaName)
        {
            string errorMessage;
            if (!(_roleSchemas.IsValidName(roleSchemaName, out errorMessage)))
                throw new ArgumentException(errorMessage);

            try
            {
                _ownerProject.MutexWaitOne();

                InternalRemoveRoleSchema(roleSchemaName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Descendants first, then references at this level, then the role schema itself.
        /// </summary>
        private void InternalRemoveRoleSchema(string roleSchemaName)
        {
            RoleSchema removedItem = _roleSchemas.Dictionary[roleSchemaName];

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRemoveRoleSchema(roleSchemaName);
            }

            RemoveReferencedProjectItem(ProjectItemType.RoleSchema, roleSchemaName, false);

            _roleSchemas.RemoveItem(removedItem, true);
        }


        /// <summary>
        /// Bounds are checked against Items here, and only the item at the lower index is checked
        /// for IsDerived.
        /// </summary>
        public void MoveRoleSchema(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _roleSchemas.Items.Count)
            {
                throw new ArgumentOutOfRangeException("oldIndex");
            }

            if (newIndex < 0 || newIndex >= _roleSchemas.Items.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex");
            }

            int lowerIndex = Math.Min(oldIndex, newIndex);

            if (_roleSchemas.Items[lowerIndex].IsDerived)
                throw new ArgumentException("Cannot move a derived role schema");

            InternalMoveRoleSchema(oldIndex, newIndex);
        }

        /// <summary>
        /// Replayed by index on every descendant.
        /// </summary>
        internal void InternalMoveRoleSchema(int oldIndex, int newIndex)
        {
            _roleSchemas.Items.Move(oldIndex, newIndex);

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalMoveRoleSchema(oldIndex, newIndex);
            }
        }

        /// <summary>
        /// The exception message names both the role schema and this document type.
        /// </summary>
        public RoleSchema GetRoleSchemaByName(string roleSchema)
        {
            var roleSchemaItem = _roleSchemas.GetItemByName(roleSchema);
            if (roleSchemaItem != null)
                return roleSchemaItem;
            else
                throw new ArgumentException(String.Format("There is no role schema with the name '{0}' in document type {1}.", roleSchema, _docTypeName));
        }



        public bool ContainsRoleSchema(string roleSchemaName)
        {
            return _roleSchemas.Dictionary.ContainsKey(roleSchemaName);
        }

        #endregion


        #region Content locator

        /// <summary>
        /// Works like AddEntityType for content locators.
        /// </summary>
        public ContentLocator AddContentLocator(string contentLocatorName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                ContentLocator newContentLocator = _contentLocators.CreateItem(contentLocatorName, true);
                int itemIndex = _contentLocators.Items.Count - 1;

                foreach (DocumentType dt in _documentTypes)
                {
                    dt.InsertDerivedContentLocator(newContentLocator.Name, itemIndex);
                }

                return newContentLocator;
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// A newly created copy uses the parent's content detection; a reused one keeps its own
        /// setting. Either way it is moved to the parent's index and marked IsDerived.
        /// </summary>
        private void InsertDerivedContentLocator(string contentLocatorName, int itemIndex)
        {
            string errorMessage;
            ContentLocator contentLocator;
            if (_contentLocators.IsValidName(contentLocatorName, out errorMessage))
            {
                contentLocator = _contentLocators.GetItemByName(contentLocatorName);
            }
            else
            {
                contentLocator = _contentLocators.CreateItem(contentLocatorName, true);

                // for backwards compatibilities with v4 and v5 projects:
                // new entity types in child document types will use the content locator infos from the parent document type
                // this flag is reset to false in the property setter itself as soon as the entity type changes this behavior
                contentLocator.UseParentContentDetection = true;
            }

            _contentLocators.MoveItem(contentLocator, itemIndex);
            contentLocator.IsDerived = true;


            foreach (DocumentType dt in _documentTypes)
            {
                dt.InsertDerivedContentLocator(contentLocatorName, itemIndex);
            }
        }


       /// <summary>
       /// Derived content locators cannot be renamed directly; an unknown name throws from
       /// GetContentLocatorByName.
       /// </summary>
       public void RenameContentLocator(string oldName, string newName)
        {
            try
            {
                _ownerProject.MutexWaitOne();

                if (GetContentLocatorByName(oldName).IsDerived)
                    throw new ArgumentException("Cannot rename a derived content locator");

                InternalRenameContentLocatorRecursive(oldName, newName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Children first, then this level's list and the references to the old name.
        /// </summary>
        private void InternalRenameContentLocatorRecursive(string oldName, string newName)
        {
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRenameContentLocatorRecursive(oldName, newName);
            }

            _contentLocators.RenameItem(oldName, newName);

            var renameInformation = new ProjectItemInformation(oldName, newName);
            AdjustReferencedProjectItem(ProjectItemType.ContentLocator, renameInformation, false);
        }

        /// <summary>
        /// Validated before locking.
        /// </summary>
        public void RemoveContentLocator(string contentLocatorName)
        {
            string errorMessage;
            if (!(_contentLocators.IsValidName(contentLocatorName, out errorMessage)))
                throw new ArgumentException(errorMessage);

            try
            {
                _ownerProject.MutexWaitOne();

                InternalRemoveContentLocator(contentLocatorName);
            }
            finally
            {
                _ownerProject.MutexRelease();
            }
        }

        /// <summary>
        /// Descendants and references are handled first. This level removes the locator only if its
        /// dictionary holds the name, so a level without it is skipped instead of throwing.
        /// </summary>
        private void InternalRemoveContentLocator(string contentLocatorName)
        {
            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalRemoveContentLocator(contentLocatorName);
            }

            RemoveReferencedProjectItem(ProjectItemType.ContentLocator, contentLocatorName, false);

            ContentLocator contentLocator;
            if (_contentLocators.Dictionary.TryGetValue(contentLocatorName, out contentLocator))
            {
                _contentLocators.RemoveItem(contentLocator, true);
            }
        }

        /// <summary>
        /// Same bounds and derived checks as the other move methods.
        /// </summary>
        public void MoveContentLocator(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _contentLocators.Items.Count)
            {
                throw new ArgumentOutOfRangeException("oldIndex");
            }

            if (newIndex < 0 || newIndex >= _contentLocators.Items.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex");
            }

            int lowerIndex = Math.Min(oldIndex, newIndex);

            if (_contentLocators.Items[lowerIndex].IsDerived)
                throw new ArgumentException("Cannot move a derived content locator");

            InternalMoveContentLocator(oldIndex, newIndex);
        }

        /// <summary>
        /// Replayed by index on every descendant.
        /// </summary>
        internal void InternalMoveContentLocator(int oldIndex, int newIndex)
        {
            _contentLocators.Items.Move(oldIndex, newIndex);

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InternalMoveContentLocator(oldIndex, newIndex);
            }
        }

        /// <summary>
        /// The exception message names both the locator and this document type.
        /// </summary>
        public ContentLocator GetContentLocatorByName(string contentLocatorName)
        {
            var contentLocator = _contentLocators.GetItemByName(contentLocatorName);
            if (contentLocator != null)
                return contentLocator;
            else
                throw new ArgumentException(String.Format("There is no content locator with the name '{0}' in document type {1}.", contentLocatorName, _docTypeName));
        }

        public bool ContainsContentLocator(string contentLocatorName)
        {
            return _contentLocators.Dictionary.ContainsKey(contentLocatorName);
        }
        #endregion

        #region Rename, remove and move project items

        /// <summary>
        /// v6 --> gets one position per item per document type to decribe where name is refernced. Does not return three positions
        /// like v5 (for source, for mapping and target)
        /// </summary>
        /// <param name="itemType">Type of the item.</param>
        /// <param name="itemName">The item name.</param>
        /// <returns>string list of positions where the project item is referenced</returns>
        public List<string> GetProjectItemReferences(ProjectItemType itemType, string itemName)
        {
            return internalGetProjectItemReferences(itemType, itemName, this);
        }

        /// <summary>
        /// Walks this level and every descendant. An item is reported only if it keeps its own
        /// settings: content locators without UseParentContentDetection, entity types not
        /// inheriting both source and mapping, role schemas without UseParentRoleDetection, field
        /// types without UseDerivedFieldMappings. Entries from the starting level carry only kind
        /// and name; deeper ones are prefixed, as in Doc.type: Letters, Entity type: Sender.
        /// </summary>
        private List<string> internalGetProjectItemReferences(ProjectItemType itemType, string itemName, DocumentType startingDocumentType)
        {
            List<string> foundReferences = new List<string>();

            foreach (var contentLocator in this.ContentLocators)
            {
                if (!contentLocator.UseParentContentDetection)
                {
                    if (contentLocator.IsProjectItemReferenced(itemType, itemName))
                    {
                        if (startingDocumentType == this)
                        {
                            foundReferences.Add(string.Format("Content locator: {0}", contentLocator.Name));
                        }
                        else
                        {
                            foundReferences.Add(string.Format("Doc.type: {0}, Content locator: {1}", this.Name, contentLocator.Name));
                        }
                    }
                }
            }

            foreach (EntityType tmpEntityType in this.Entities)
            {
                // An entity type is examined when either its source or its mapping is its own;
                // only when both are inherited is it skipped.
                if (!tmpEntityType.UseParentSource || !tmpEntityType.UseParentMapping)
                {
                    if (tmpEntityType.IsProjectItemReferenced(itemType, itemName))
                    {
                        if (startingDocumentType == this)
                        {
                            foundReferences.Add(string.Format("Entity type: {0}", tmpEntityType.Name));
                        }
                        else
                        {
                            foundReferences.Add(string.Format("Doc.type: {0}, Entity type: {1}", this.Name, tmpEntityType.Name));
                        }
                    }
                }
            }

            foreach (var roleSchema in this.RoleSchemas)
            {
                if (!roleSchema.UseParentRoleDetection)
                {
                    if (roleSchema.IsProjectItemReferenced(itemType, itemName))
                    {
                        if (startingDocumentType == this)
                        {
                            foundReferences.Add(string.Format("Role schema: {0}", roleSchema.Name));
                        }
                        else
                        {
                            foundReferences.Add(string.Format("Doc.type: {0}, Role schema: {1}", this.Name, roleSchema.Name));
                        }
                    }
                }
            }

            foreach (var fieldType in this.Fields)
            {
                if (!fieldType.UseDerivedFieldMappings)
                {
                    if (fieldType.IsProjectItemReferenced(itemType, itemName))
                    {
                        if (startingDocumentType == this)
                        {
                            foundReferences.Add(string.Format("Field type: {0}", fieldType.Name));
                        }
                        else
                        {
                            foundReferences.Add(string.Format("Doc.type: {0}, Field type: {1}", this.Name, fieldType.Name));
                        }
                    }
                }
            }

            // startingDocumentType is passed down unchanged, so every level below the caller adds
            // the Doc.type prefix.
            foreach (var childDocumentType in _documentTypes)
            {
                var childFoundReferences = childDocumentType.internalGetProjectItemReferences(itemType, itemName, startingDocumentType);

                foundReferences.AddRange(childFoundReferences);
            }

            return foundReferences;
        }

        /// <summary>
        /// Asks each content locator, entity type, role schema and field type at this level to drop
        /// references to the named item, and does the same in descendants only when recursive is
        /// true.
        /// </summary>
        internal void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName, bool recursive)
        {
            foreach (var contentLocator in this.ContentLocators)
            {
                contentLocator.RemoveReferencedProjectItem(itemType, itemName);
            }

            foreach (var tmpEntityType in this.Entities)
            {
                tmpEntityType.RemoveReferencedProjectItem(itemType, itemName);
            }

            foreach (var roleSchema in this.RoleSchemas)
            {
                roleSchema.RemoveReferencedProjectItem(itemType, itemName);
            }

            foreach (var fieldType in this.Fields)
            {
                fieldType.RemoveReferencedProjectItem(itemType, itemName);
            }

            if (recursive)
            {
                foreach (var childDocumentType in _documentTypes)
                {
                    childDocumentType.RemoveReferencedProjectItem(itemType, itemName, recursive);
                }
            }
        }

        /// <summary>
        /// Content locators receive every change action; entity types, role schemas, field types
        /// and compatibility entries are updated only when ChangeAction is Rename.
        /// </summary>
        internal void AdjustReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation, bool recursive)
        {
            foreach (var contentLocator in this.ContentLocators)
            {
                contentLocator.RenameReferencedProjectItem(itemType, renameInformation);

            }

            if (renameInformation.ChangeAction == ProjectChangeAction.Rename)
            {
                foreach (var tmpEntityType in this.Entities)
                {
                    tmpEntityType.RenameReferencedProjectItem(itemType, renameInformation);
                }

                foreach (var roleSchema in this.RoleSchemas)
                {
                    roleSchema.RenameReferencedProjectItem(itemType, renameInformation);
                }

                foreach (var fieldType in this.Fields)
                {
                    fieldType.RenameReferencedProjectItem(itemType, renameInformation);
                }

                foreach (var fieldName in this.FieldNamesCompatibility)
                {
                    fieldName.RenameReferencedProjectItem(itemType, renameInformation);
                }
            }

            if (recursive)
            {
                foreach (var childDocumentType in _documentTypes)
                {
                    childDocumentType.AdjustReferencedProjectItem(itemType, renameInformation, recursive);
                }
            }
        }
        #endregion


        #region Internal maintanance and save/load methods

        /// <summary>
        /// Attaches a child and, when asked, fills it with derived copies of every entity type,
        /// role schema, content locator and field type, in parent order and index by index. The
        /// role schemas are then updated on the child once all copies exist.
        /// </summary>
        internal void AddChildDocumentType(DocumentType newDocumentType, bool copyEntitiesAndRoles)
        {
            _documentTypes.Add(newDocumentType);
            newDocumentType.Parent = this;


            if (copyEntitiesAndRoles)
            {
                for (int i= 0; i < _entityList.Items.Count; i++)
                {
                    EntityType entityType = _entityList.Items[i];
                    newDocumentType.InsertDerivedEntityType(entityType.Name, i, entityType);
                }

                for (int i = 0; i < _roleSchemas.Items.Count; i++)
                {
                    RoleSchema roleSchema = _roleSchemas.Items[i];
                    newDocumentType.InsertDerivedRoleSchema(roleSchema.Name, i);
                }

                for (int i = 0; i < _contentLocators.Items.Count; i++)
                {
                    ContentLocator contentLocator = _contentLocators.Items[i];
                    newDocumentType.InsertDerivedContentLocator(contentLocator.Name, i);
                }

                for (int i = 0; i < _fieldList.Items.Count; i++)
                {
                    FieldType fieldType = _fieldList.Items[i];
                    newDocumentType.InsertDerivedFieldType(fieldType.Name, i);
                }

                for (int i = 0; i < _roleSchemas.Items.Count; i++)
                {
                    RoleSchema rootRoleSchema = _roleSchemas.Items[i];
                    rootRoleSchema.UpdateRoleSchemaOnChildDocumentType(newDocumentType);
                }

                // Only a parent that itself has a parent switches the new child to inherited
                // integration properties, so direct children of a root keep their own.
                if (_parentDocumentType != null)
                    newDocumentType.UseParentIntegrationProperties = true;
            }
        }

        /// <summary>
        /// Only detaches the child; the derived items inside it are not touched.
        /// </summary>
        internal void RemoveChildDocumentType(DocumentType documentType)
        {
            _documentTypes.Remove(documentType);
        }

        #endregion


        #region Implementation of INamedItem

        // Data dictionary requirements
        string INamedItem.Name { get { return Name; } }

        /// <summary>
        /// sets the name of the Document type, is used by the Data dictionary schema type
        /// </summary>
        /// <param name="newName"></param>
        void INamedItem.SetName(string newName)
        {
            // Sets only the stored name; no references or children are updated.
            Name = newName;
        }      

        #endregion

        #region Save and Load

        /// <summary>
        /// FromTypes returns one serializer per type passed, so index 0 is the only entry; the
        /// result is cached in the static field after the first call.
        /// </summary>
        private static XmlSerializer GetDocumentTypeDataSerializer()
        {
            if (_docTypeDataSerializer == null)
            {
                _docTypeDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_DocumentTypeData) })[0];
            }
            return _docTypeDataSerializer;
        }

        private static XmlSerializer GetAllEntityTypesDataSerializer()
        {
            if (_allEntityTypesDataSerializer == null)
            {
                _allEntityTypesDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_AllEntityTypesData) })[0];
            }
            return _allEntityTypesDataSerializer;
        }

        private static XmlSerializer GetAllFieldTypesDataSerializer()
        {
            if (_allFieldTypesDataSerializer == null)
            {
                _allFieldTypesDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_AllFieldTypesData) })[0];
            }
            return _allFieldTypesDataSerializer;
        }

        private static XmlSerializer GetAllRoleSchemasDataSerializer()
        {
            if (_allRoleSchemasDataSerializer == null)
            {
                _allRoleSchemasDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_AllEntityRoleDefData) })[0];
            }
            return _allRoleSchemasDataSerializer;
        }

        private static XmlSerializer GetAllContentLocatorsDataSerializer()
        {
            if (_allContentLocatorsDataSerializer == null)
            {
                _allContentLocatorsDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_AllContentLocatorDefData) })[0];
            }
            return _allContentLocatorsDataSerializer;
        }


        /// <summary>
        /// Writes five XML parts under this type's folder, in the order settings, entity types,
        /// role schemas, content locators, field types, plus model parts, and then saves each
        /// child. CreatePart throws if a part with the same URI already exists, so every document
        /// type id must be unique within the package.
        /// </summary>
        internal void Save(Package package)
        {
            Uri docTypeSettingsURI = new Uri(string.Format(DocTypeBasePathURL, _docTypeID) + DocTypeSettingsURL, UriKind.Relative);
            PackagePart docTypeSettingsPart = package.CreatePart(docTypeSettingsURI, "text/xml", CompressionOption.Normal);
            InternalSaveDocTypeSettings(docTypeSettingsPart);

            Uri entityTypeURI = new Uri(string.Format(DocTypeBasePathURL, _docTypeID) + EntityTypePartURL, UriKind.Relative);
            PackagePart entityTypePart = package.CreatePart(entityTypeURI, "text/xml", CompressionOption.Normal);
            InternalSaveEntityTypes(entityTypePart, package);


            Uri roleSchemaURI = new Uri(string.Format(DocTypeBasePathURL, _docTypeID) + RoleSchemaPartURL, UriKind.Relative);
            PackagePart roleSchemaPart = package.CreatePart(roleSchemaURI, "text/xml", CompressionOption.Normal);
            InternalSaveRoleSchemas(roleSchemaPart, package);

            Uri contentLocatorsURI = new Uri(string.Format(DocTypeBasePathURL, _docTypeID) + ContentLocatorsPartURL, UriKind.Relative);
            PackagePart contentLocatorsPart = package.CreatePart(contentLocatorsURI, "text/xml", CompressionOption.Normal);
            InternalSaveContentLocators(contentLocatorsPart, package);


            Uri fieldTypeURI = new Uri(string.Format(DocTypeBasePathURL, _docTypeID) + FieldTypePartURL, UriKind.Relative);
            PackagePart fieldTypePart = package.CreatePart(fieldTypeURI, "text/xml", CompressionOption.Normal);
            InternalSaveFieldTypes(fieldTypePart, package);


            foreach (var childDocType in _documentTypes)
            {
                childDocType.Save(package);
            }
        }


        /// <summary>
        /// The definition list is built first because CreateAllContentLocatorsData assigns the
        /// InternalName that the model path uses. Only definitions that name a method get a model
        /// part.
        /// </summary>
        private void InternalSaveContentLocators(PackagePart packagePart, Package package)
        {
            _AllContentLocatorDefData allContentLocatorsData;
            allContentLocatorsData = new _AllContentLocatorDefData();
            allContentLocatorsData.AllContentLocatorDefs = new List<_ContentLocatorDefinitionData>();

            CreateAllContentLocatorsData(_contentLocators.ReadOnlyItems, allContentLocatorsData);

            using (Stream packagePartStream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer serializer = GetAllContentLocatorsDataSerializer();

                using (var writer = new StringWriter())
                {
                    // The XML is written as UTF-16 little-endian bytes without a byte order mark;
                    // ReadXmlFromStream decodes with the same encoding, so saving and loading must
                    // change together.
                    serializer.Serialize(writer, allContentLocatorsData);
                    string output = writer.ToString();

                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    Byte[] outputBytes = unicodeEncoding.GetBytes(output);
                    packagePartStream.Write(outputBytes, 0, outputBytes.Length);
                }
            }

            var baseLocatorURL = string.Format(DocTypeBasePathURL, _docTypeID);
            foreach (_ContentLocatorDefinitionData locatorDefData in allContentLocatorsData.AllContentLocatorDefs)
            {
                if (!string.IsNullOrEmpty(locatorDefData.MethodName))
                {
                    // Looks the locator up again by name to reach its method for saving.
                    ContentLocator contentLocator = GetContentLocatorByName(locatorDefData.Name);
                    string contentLocatorPath = baseLocatorURL + string.Format(@"{0}/{1}.mod", ContentLocatorPackagePath, locatorDefData.InternalName);
                    InternalSaveContentLocatorsModel(package, contentLocatorPath, contentLocator);
                }
            }
        }


        /// <summary>
        /// The model part gets a zip content type, and the locator writes its method into the part
        /// stream.
        /// </summary>
        private void InternalSaveContentLocatorsModel(Package package, string packagePath, ContentLocator contentLocator)
        {
            Uri contentLocatorsModelPartURI = new Uri(packagePath, UriKind.Relative);
            PackagePart contentLocatorsModelPart = package.CreatePart(contentLocatorsModelPartURI, "application/zip", CompressionOption.Normal);

            using (Stream packagePartStream = contentLocatorsModelPart.GetStream(FileMode.Create, FileAccess.ReadWrite))
            {
                contentLocator.SaveMethod(packagePartStream);
            }
        }

        /// <summary>
        /// Numbers locators by position: the first gets InternalName ContentLocator0, the second
        /// ContentLocator1, and so on, so the model file names depend on the current order.
        /// </summary>
        private void CreateAllContentLocatorsData(IEnumerable<ContentLocator> contentLocators, _AllContentLocatorDefData allContentLocatorsData)
        {
            int i = 0;
            foreach (ContentLocator locator in contentLocators)
            {
                allContentLocatorsData.AllContentLocatorDefs.Add(locator.GetContentLocatorData(ContentLocatorModel + i++));
            }
        }


        /// <summary>
        /// Same pattern as the content locators: one XML part for all definitions, then a model
        /// part for each role schema whose definition names a role detection method.
        /// </summary>
        private void InternalSaveRoleSchemas(PackagePart packagePart, Package package)
        {
            _AllEntityRoleDefData allRoleSchemasData;
            allRoleSchemasData = new _AllEntityRoleDefData();
            allRoleSchemasData.AllEntityRoleDefs = new List<_EntityRoleDefinitionData>();

            CreateAllRoleSchemasData(_roleSchemas.ReadOnlyItems, allRoleSchemasData);

            using (Stream packagePartStream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer serializer = GetAllRoleSchemasDataSerializer();

                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, allRoleSchemasData);
                    string output = writer.ToString();

                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    Byte[] outputBytes = unicodeEncoding.GetBytes(output);
                    packagePartStream.Write(outputBytes, 0, outputBytes.Length);
                }
            }

            var baseLocatorURL = string.Format(DocTypeBasePathURL, _docTypeID);
            foreach (_EntityRoleDefinitionData entityRoleSchemaData in allRoleSchemasData.AllEntityRoleDefs)
            {
                if (!string.IsNullOrEmpty(entityRoleSchemaData.EntityRoleDetectionMethodName))
                {
                    RoleSchema roleSchema = GetRoleSchemaByName(entityRoleSchemaData.Name);
                    string entityRoleSchemaModelPath = baseLocatorURL + string.Format(@"{0}/{1}.mod", EntityRoleModelPackagePath, entityRoleSchemaData.InternalName);
                    InternalSaveRoleSchemaModel(package, entityRoleSchemaModelPath, roleSchema);
                }
            }
        }

        /// <summary>
        /// The role schema's EntityRoleDetection writes itself into the zip-typed part.
        /// </summary>
        private void InternalSaveRoleSchemaModel(Package package, string packagePath, RoleSchema roleSchema)
        {
            Uri roleSchemaModelPartURI = new Uri(packagePath, UriKind.Relative);
            PackagePart entityRoleModelPart = package.CreatePart(roleSchemaModelPartURI, "application/zip", CompressionOption.Normal);

            using (Stream packagePartStream = entityRoleModelPart.GetStream(FileMode.Create, FileAccess.ReadWrite))
            {
                roleSchema.EntityRoleDetection.Save(packagePartStream);
            }
        }

        /// <summary>
        /// Numbers role schemas by position, giving RoleSchema0, RoleSchema1 and so on.
        /// </summary>
        private void CreateAllRoleSchemasData(IEnumerable<RoleSchema> roleSchemas, _AllEntityRoleDefData allRoleSchemasData)
        {
            int i = 0;
            foreach (RoleSchema roleSchema in roleSchemas)
            {
                allRoleSchemasData.AllEntityRoleDefs.Add(roleSchema.GetRoleSchemaData(RoleSchemaModel + i++));
            }
        }


        /// <summary>
        /// Field types have no model parts, so only the XML list is written.
        /// </summary>
        private void InternalSaveFieldTypes(PackagePart packagePart, Package package)
        {
            _AllFieldTypesData allFieldTypesData;
            allFieldTypesData = new _AllFieldTypesData();
            allFieldTypesData.AllFieldTypes = new List<_FieldTypeData>();

            CreateAllFieldTypeData(_fieldList.ReadOnlyItems, allFieldTypesData);

            using (Stream packagePartStream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer serializer = GetAllFieldTypesDataSerializer();

                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, allFieldTypesData);
                    string output = writer.ToString();

                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    Byte[] outputBytes = unicodeEncoding.GetBytes(output);
                    packagePartStream.Write(outputBytes, 0, outputBytes.Length);
                }
            }
        }


        private void CreateAllFieldTypeData(IEnumerable<FieldType> fieldTypes, _AllFieldTypesData allFieldTypesData)
        {
            foreach (var fieldType in fieldTypes)
            {
                allFieldTypesData.AllFieldTypes.Add(fieldType.GetFieldTypeData());
            }
        }

        /// <summary>
        /// Entity types are written as one XML list in their current order; no model parts are
        /// involved.
        /// </summary>
        private void InternalSaveEntityTypes(PackagePart packagePartDocTypes, Package package)
        {
            _AllEntityTypesData allEntityTypesData;
            allEntityTypesData = new _AllEntityTypesData();
            allEntityTypesData.AllEntityTypes = new List<_EntityTypeData>();

            CreateAllEntityTypeData(_entityList.ReadOnlyItems, allEntityTypesData);

            using (Stream packagePartStream = packagePartDocTypes.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer serializer = GetAllEntityTypesDataSerializer();

                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, allEntityTypesData);
                    string output = writer.ToString();

                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    Byte[] outputBytes = unicodeEncoding.GetBytes(output);
                    packagePartStream.Write(outputBytes, 0, outputBytes.Length);
                }
            }
        }

        private void CreateAllEntityTypeData(IEnumerable<EntityType> entityTypes, _AllEntityTypesData allEntityTypesData)
        {
            foreach (EntityType entityType in entityTypes)
            {
                allEntityTypesData.AllEntityTypes.Add(entityType.GetEntityTypeData());
            }
        }

        /// <summary>
        /// Serializes the settings built by GetDocTypeData in the same UTF-16 form as the other
        /// parts.
        /// </summary>
        private void InternalSaveDocTypeSettings(PackagePart packagePartDocTypeSettings)
        {
            var docTypeSettings = GetDocTypeData();

            using (Stream packagePartStream = packagePartDocTypeSettings.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer serializer = GetDocumentTypeDataSerializer();

                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, docTypeSettings);
                    string output = writer.ToString();

                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    Byte[] outputBytes = unicodeEncoding.GetBytes(output);
                    packagePartStream.Write(outputBytes, 0, outputBytes.Length);
                }
            }
        }

        /// <summary>
        /// ChildIDs stays null without children, and Properties and FieldNamesCompatibility stay
        /// null when empty, which keeps those elements out of the XML.
        /// </summary>
        private _DocumentTypeData GetDocTypeData()
        {
            var data = new _DocumentTypeData();

            data.Name = _docTypeName;
            data.DisplayName = _docTypeDisplayName;
            data.DocTypeID = _docTypeID;                      

            if (_documentTypes.Count > 0)
            {
                data.ChildIDs = new List<int>();
                foreach (var childDocType in _documentTypes)
                {
                    data.ChildIDs.Add(childDocType.DocTypeID);
                }
            }

            if(_propertyList != null && _propertyList.Count > 0)
            {
                data.Properties = new List<_PropertyData>();

                for (int i = 0; i < _propertyList.Count; i++)
                {
                    data.Properties.Add(_propertyList[i].GetPropertyData());
                }
            }

            if(_fieldNameCompatibility != null && _fieldNameCompatibility.Count > 0)
            {
                data.FieldNamesCompatibility = new List<string>();

                foreach (var item in _fieldNameCompatibility)
                {
                    // Pairs with an empty current name or with both names equal are not written,
                    // so an entry mapping Total to Total is dropped on save.
                    if (string.IsNullOrEmpty(item.CurrentName) || item.OldName == item.CurrentName)
                    {
                        continue;
                    }
                    // Stored as old,current; ApplyDocTypeData splits on the comma when loading.
                    data.FieldNamesCompatibility.Add(string.Format("{0},{1}", item.OldName, item.CurrentName));
                }
            }

            data.GrammarLanguage = _grammarLanguage;
            data.UsePOSTagging = _usePOSTagging;            
            data.UseSentenceSplitting = _useSentenceSplitting;
            data.UseParentIntegrationProperties = _useParentIntegrationProperties;
            data.ExtractHandwrittenWords = _extractHandwrittenWords;
            data.UseUnderline = _useUnderline;

            return data;
        }



        private void Load(Package package, int majorVersion)
        {
            // Throws ArgumentNullException for a null package before any part is read.
            if (package == null)
                throw new ArgumentNullException("package");

            _DocumentTypeData docTypeData;
            string docTypeBasePathURL = string.Format(DocTypeBasePathURL, _docTypeID);

            Uri docTypeSettingsURI = new Uri(string.Format(DocTypeBasePathURL, _docTypeID) + DocTypeSettingsURL, UriKind.Relative);
            PackagePart docTypeSettingsPart = package.GetPart(docTypeSettingsURI);
            // Settings are applied first, so name, flags and compatibility pairs are in place
            // before the items are loaded.
            docTypeData = InternalLoadDocTypeSettings(docTypeSettingsPart);


            // The entity types part is required, while role schemas, content locators and field
            // types are read only when their part exists.
            LoadEntityTypes(package, majorVersion, docTypeBasePathURL);

            LoadRoleSchemas(package, docTypeBasePathURL, RoleSchemaPartURL, EntityRoleModelPackagePath);

            LoadContentLocators(package, docTypeBasePathURL);

            LoadFieldTypes(package,majorVersion, docTypeBasePathURL);

            //recursively create child doc types          
            if (docTypeData.ChildIDs != null)
            {
                foreach (int childDocTypeID in docTypeData.ChildIDs)
                {
                    // Each child is built by the loading constructor, which loads its own children
                    // in turn, and is then registered with the project under this parent.
                    DocumentType childDocType = new DocumentType(childDocTypeID, package, _ownerProject, majorVersion);
                    _ownerProject.InternalInsertDocumentType(childDocType, this);
                }
            }
        }

        internal void LoadContentLocators(Package package, string basePathURL)
        {
            // A package without this part simply leaves the locator list empty.
            Uri contentLocatorURI = new Uri(basePathURL + ContentLocatorsPartURL, UriKind.Relative);
            if (package.PartExists(contentLocatorURI))
            {
                PackagePart contentLocatorPart = package.GetPart(contentLocatorURI);
                InternalLoadContentLocators(contentLocatorPart, package, basePathURL);
            }
        }

        /// <summary>
        /// The schema part name and model folder are parameters rather than the constants, so
        /// callers can read the same layout from other locations.
        /// </summary>
        internal void LoadRoleSchemas(Package package, string basePathURL, string schemaPath, string modelPath)
        {
            Uri roleSchemaURI = new Uri(basePathURL + schemaPath, UriKind.Relative);
            if (package.PartExists(roleSchemaURI))
            {
                PackagePart roleSchemaPart = package.GetPart(roleSchemaURI);
                InternalLoadRoleSchemas(roleSchemaPart, package, basePathURL, modelPath);
            }
        }

        internal void LoadEntityTypes(Package package, int majorVersion, string basePathURL)
        {
            Uri entityTypeURI = new Uri(basePathURL + EntityTypePartURL, UriKind.Relative);
            _AllEntityTypesData allEntityTypesData;
            string xml;
            // GetPart throws if the part is missing, unlike the optional parts, which are checked
            // with PartExists first.
            using (Stream packagePartStream = package.GetPart(entityTypeURI).GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(packagePartStream);
            }

            using (var stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = GetAllEntityTypesDataSerializer();

                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    // DTD processing is prohibited, so the reader refuses any XML that declares a
                    // DTD.
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    allEntityTypesData = (_AllEntityTypesData)serializer.Deserialize(xmlReader);
                }
            }

            InitializeEntityTypes(allEntityTypesData, majorVersion);
        }

        internal void LoadFieldTypes(Package package, int majorVersion, string basePathURL)
        {
            Uri fieldTypeURI = new Uri(basePathURL + FieldTypePartURL, UriKind.Relative);

            // A missing field types part is not an error; the list stays empty.
            if (!package.PartExists(fieldTypeURI))
                return;

            _AllFieldTypesData allFieldTypesData;
            string xml;
            using (Stream packagePartStream = package.GetPart(fieldTypeURI).GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(packagePartStream);
            }

            using (var stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = GetAllFieldTypesDataSerializer();

                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    allFieldTypesData = (_AllFieldTypesData)serializer.Deserialize(xmlReader);
                }
            }       

            InitializeFieldTypes(allFieldTypesData, majorVersion);
        }

        /// <summary>
        /// All locators are created first, then a model is loaded for each definition that names a
        /// method. When no InternalName was saved, the locator name serves as the model file name.
        /// </summary>
        private void InternalLoadContentLocators(PackagePart packagePart, Package package, string basePathURL)
        {
            string xml;
            using (Stream packagePartStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(packagePartStream);
            }

            _AllContentLocatorDefData allContentLocatorsData;
            using (var stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = GetAllContentLocatorsDataSerializer();

                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    allContentLocatorsData = (_AllContentLocatorDefData)serializer.Deserialize(xmlReader);
                }
            }

            InitializeContentLocators(allContentLocatorsData);


            foreach (_ContentLocatorDefinitionData locatorDefData in allContentLocatorsData.AllContentLocatorDefs)
            {
                if (!string.IsNullOrEmpty(locatorDefData.MethodName))
                {
                    ContentLocator locator = GetContentLocatorByName(locatorDefData.Name);

                    string internalName = string.IsNullOrEmpty(locatorDefData.InternalName) ?
                        locatorDefData.Name : locatorDefData.InternalName;
                    string entityRoleDetectionPath = basePathURL + string.Format(@"{0}/{1}.mod", ContentLocatorPackagePath, internalName);

                    InternalLoadContentLocatorModel(package, entityRoleDetectionPath, locator);
                }
            }
        }

        private void InternalLoadContentLocatorModel(Package package, string packagePath, ContentLocator contentLocator)
        {
            Uri contentLocatorModelPartURI = new Uri(packagePath, UriKind.Relative);
            PackagePart contentLocatorModelPart = package.GetPart(contentLocatorModelPartURI);

            Stream packagePartStream;
            using (packagePartStream = contentLocatorModelPart.GetStream(FileMode.Open, FileAccess.Read))
            {
                try
                {
                    contentLocator.LoadMethod(packagePartStream);
                }
                catch (Exception e)
                {
                    if (_ownerProject.IgnoreLoadErrors)
                    {
                        string detectorName = contentLocator.Method != null ? contentLocator.Method.DisplayName : "<none>";
                        var warning = new ProjectLoadWarning(this.CombinedDisplayName, detectorName, contentLocator.Name, e.Message);
                        _ownerProject.AddLoadWarning(warning);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }



        /// <summary>
        /// Same two steps as the content locators: create every role schema, then load each model
        /// named by EntityRoleDetectionMethodName, with the name as fallback for a missing
        /// InternalName.
        /// </summary>
        private void InternalLoadRoleSchemas(PackagePart packagePart, Package package, string basePathURL, string modelPath)
        {
            string xml;
            using (Stream packagePartStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(packagePartStream);
            }

            _AllEntityRoleDefData allRoleSchemaData;
            using (var stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = GetAllRoleSchemasDataSerializer();

                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    allRoleSchemaData = (_AllEntityRoleDefData)serializer.Deserialize(xmlReader);
                }
            }
            InitializeRoleSchemas(allRoleSchemaData);

            foreach (_EntityRoleDefinitionData roleSchemaData in allRoleSchemaData.AllEntityRoleDefs)
            {
                if (!string.IsNullOrEmpty(roleSchemaData.EntityRoleDetectionMethodName))
                {
                    RoleSchema roleSchema = GetRoleSchemaByName(roleSchemaData.Name);

                    string internalName = string.IsNullOrEmpty(roleSchemaData.InternalName) ?
                        roleSchemaData.Name : roleSchemaData.InternalName;
                    string entityRoleDetectionPath = basePathURL + string.Format(@"{0}/{1}.mod", modelPath, internalName);

                    InternalLoadEntityRoleDetectionModel(package, entityRoleDetectionPath, roleSchema);
                }
            }
        }

        private void InternalLoadEntityRoleDetectionModel(Package package, string packagePath, RoleSchema entityRoleDef)
        {
            Uri entityRoleDetectorURI = new Uri(packagePath, UriKind.Relative);
            PackagePart entityRoleDetectModelPart = package.GetPart(entityRoleDetectorURI);

            Stream packagePartStream;
            using (packagePartStream = entityRoleDetectModelPart.GetStream(FileMode.Open, FileAccess.Read))
            {
                try
                {
                    entityRoleDef.LoadEntityRoleDetection(packagePartStream);
                }
                catch (Exception exception)
                {
                    if (_ownerProject.IgnoreLoadErrors)
                    {
                        string detectorName = entityRoleDef.EntityRoleDetection != null ? entityRoleDef.EntityRoleDetection.MethodName : "<none>";
                        var warning = new ProjectLoadWarning(this.CombinedDisplayName, detectorName, entityRoleDef.Name, exception.Message);
                        _ownerProject.AddLoadWarning(warning);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Items are inserted in the saved order, which keeps positions aligned with the parent's
        /// lists.
        /// </summary>
        private void InitializeContentLocators(_AllContentLocatorDefData allContentLocatorsData)
        {
            foreach (_ContentLocatorDefinitionData locatorDefData in allContentLocatorsData.AllContentLocatorDefs)
            {
                ContentLocator newLocator = new ContentLocator(locatorDefData.Name, this, locatorDefData);
                _contentLocators.InsertItem(newLocator, true);
            }
        }

        /// <summary>
        /// Role schemas are rebuilt from their saved definitions in saved order.
        /// </summary>
        private void InitializeRoleSchemas(_AllEntityRoleDefData allRoleSchemasData)
        {
            foreach (_EntityRoleDefinitionData roleSchemaData in allRoleSchemasData.AllEntityRoleDefs)
            {
                RoleSchema newRoleSchema = new RoleSchema(roleSchemaData.Name, this, roleSchemaData);
                _roleSchemas.InsertItem(newRoleSchema, true);
            }
        }

        private void InitializeEntityTypes(_AllEntityTypesData allEntityTypesData, int majorVersion)
        {
            foreach (_EntityTypeData entityData in allEntityTypesData.AllEntityTypes)
            {
                EntityType entityType = new EntityType(entityData, this);
              
                //for backwards compatibilities with v4 projects:
                if (majorVersion < 4)
                {                    
                    // When majorVersion is below 4, entity types that do not inherit their source
                    // get SourceLocatorName rebuilt as SourceType_SourceName; Format and Date
                    // would give Format_Date.
                    if(!entityType.UseParentSource)
                        entityType.SourceLocatorName = (entityData.SourceType + "_" + entityData.SourceName);
                }

                InternalInsertEntityType(entityType);
            }
        }

        private void InitializeFieldTypes(_AllFieldTypesData allFieldTypesData, int majorVersion)
        {
            foreach (_FieldTypeData fieldTypeData in allFieldTypesData.AllFieldTypes)
            {
                // Field types are rebuilt from saved data in saved order.
                var sourceFieldType = new FieldType(fieldTypeData, this);
                
                InternalInsertFieldType(sourceFieldType);
            }
        }

        private _DocumentTypeData InternalLoadDocTypeSettings(PackagePart packagePart)
        {
            _DocumentTypeData docTypeData;

            string xml;
            using (Stream packagePartStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(packagePartStream);
            }

            using (var stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = GetDocumentTypeDataSerializer();

                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    docTypeData = (_DocumentTypeData)serializer.Deserialize(xmlReader);
                }
            }
            // The settings are applied to this instance before the data is returned, so Load can
            // still read ChildIDs from it.
            ApplyDocTypeData(docTypeData);
            return docTypeData;
        }

        private void ApplyDocTypeData(_DocumentTypeData docTypeData)
        {
            // Nullable flags that are absent keep the constructor default of true.
            _docTypeName = docTypeData.Name;
            _docTypeDisplayName = docTypeData.DisplayName;
                  
            // Held until InitializeIntegrationProperties, because the property schema is needed to
            // build the list.
            _tmpProperties = docTypeData.Properties;
            
            _grammarLanguage = docTypeData.GrammarLanguage;
            
            if (docTypeData.FieldNamesCompatibility != null)
            {
                foreach (var item in docTypeData.FieldNamesCompatibility)
                {
                    // Only the first two comma parts are used: Total,Amount gives old name Total
                    // and current name Amount, and an entry without a comma is dropped.
                    var names = item.Split(new char[] { ',' });
                    if (names.Length > 1)
                    {
                        _fieldNameCompatibility.Add(new FieldNameCompatibility(names[0], names[1]));
                    }
                }
            }

            if(docTypeData.UsePOSTagging.HasValue)
                _usePOSTagging = docTypeData.UsePOSTagging.Value;


            if(docTypeData.UseSentenceSplitting.HasValue)
                _useSentenceSplitting = docTypeData.UseSentenceSplitting.Value;


            if(docTypeData.UseParentIntegrationProperties.HasValue)
                _useParentIntegrationProperties = docTypeData.UseParentIntegrationProperties.Value;

            if (docTypeData.UseUnderline.HasValue)
                _useUnderline = docTypeData.UseUnderline.Value;

            if (docTypeData.ExtractHandwrittenWords.HasValue)
                _extractHandwrittenWords = docTypeData.ExtractHandwrittenWords.Value;
        }


        /// <summary>
        /// A seekable stream is read in one call using its Length, cast to int; other streams are
        /// copied through a MemoryStream first. Either way the bytes are decoded as UTF-16
        /// little-endian to match the save methods.
        /// </summary>
        private static string ReadXmlFromStream(Stream stream)
        {
            UnicodeEncoding unicodeEncoding = new UnicodeEncoding();

            // first try to read the stream directly
            // (often that is possible and much faster than Stream.CopyTo())
            if (stream.CanSeek)
            {
                var result = new BinaryReader(stream).ReadBytes((int)stream.Length);

                return unicodeEncoding.GetString(result);
            }
            else
            {
                using (var memStream = new MemoryStream())
                {
                    stream.CopyTo(memStream);

                    return unicodeEncoding.GetString(memStream.ToArray());
                }
            }           
        }


        #endregion


        #region Content analysis

        /// <summary>
        /// Clears word and zone matches, then rebuilds the document's categories; with
        /// preserveEntities true, existing categories and their values survive for types that still
        /// exist.
        /// </summary>
        public void ResetDocument(Document document, bool preserveEntities)
        {
            ClearAllWordMatches(document);
            CreateCategoriesInDocument(document, preserveEntities);  
        }

        /// <summary>
        /// The order matters: phase 1 locators run before MergeWordsIntoPhrase, which merges format
        /// locator matches; phase 2 and 3 run after sentence splitting, tagging and spell checking.
        /// Role detection runs on ungrouped entity types before forward search and on grouped ones
        /// after entity grouping, and fields are filled from the final entities.
        /// </summary>
        public void AnalyzeDocument(Document document)
        {
            ResetDocument(document, preserveEntities: false);
            RunLayoutAnalysis(document);
            RunContentLocators(document, ContentLocatorExtractionPhase.Phase1);
            MergeWordsIntoPhrase(document);
            RunSentenceSegmentation(document);
            RunPOSTagging(document);
            RunSpellChecking(document);
            RunContentLocators(document, ContentLocatorExtractionPhase.Phase2);
            RunContentLocators(document, ContentLocatorExtractionPhase.Phase3);
            SaveContentLocatorMatchingResults(document);
            RunRoleDetection(document, useGroupedEntityTypes: false);
            RunForwardSearch(document);
            SaveForwardSearchMatchingResults(document);
            RunEntityGrouping(document);
            RunRoleDetection(document, useGroupedEntityTypes: true);

            FillFieldsFromEntities(document);
        }

        public void FillFieldsFromEntities(Document document)
        {
            // Fields are filled in field type order, one FieldCategory each.
            foreach (FieldType fieldType in this.Fields)
            {
                FillSingleFieldFromEntities(document, fieldType);
            }
        }

        /// <summary>
        /// Sort key of a candidate field taken from its first location. On pages with an image it
        /// uses the text line's Top and the word's Left; otherwise the paragraph index and the
        /// character offset of the first text item. A field without locations or text items keeps
        /// zeros.
        /// </summary>
        class FieldLocationPosition
        {
            public int PageIndex { get; private set; }
            public int LinePosition { get; private set; }
            public int WordPosition { get; private set; }
            public Field Field { get; private set; }

            public FieldLocationPosition(Field field)
            {
                Field = field;

                if(field.Locations.Any())
                {
                    EntityLocation firstLocation = field.Locations.First();
                    PageIndex = firstLocation.DisplayPageIndex;
                    Paragraph paragraph = firstLocation.Paragraph;
                    TextItem textItem = firstLocation.TextItems.FirstOrDefault();

                    if (textItem != null)
                    {
                        // Without a paragraph on the location, the paragraph is taken from the
                        // first text item's sentence.
                        if (paragraph == null && textItem != null)
                        {
                            paragraph = textItem.OwnerSentence.OwnerParagraph;
                        }

                        if (paragraph != null && paragraph.OwnerPage.HasPageImage)
                        {
                            if (textItem.OwnerTextSnippet != null && textItem.OwnerTextSnippet.OwnerTextLine != null)
                            {
                                LinePosition = textItem.OwnerTextSnippet.OwnerTextLine.Top;
                            }

                            WordPosition = textItem.Left;
                        }
                        else
                        {
                            // Without a page image the key becomes paragraph index plus character
                            // offset, such as paragraph 3 and sentence offset 40 plus word offset
                            // 6, giving 46.
                            LinePosition = paragraph != null ? paragraph.ParagraphIndex : 0;
                            WordPosition = textItem.OwnerSentence.SentenceOffset + textItem.WordOffset;
                        }
                    }
                }                
            }            
        }

        /// <summary>
        /// Collects candidate fields from the entities of every entity type mapped to this field
        /// type, keeps those passing the role filters and the confidence threshold, optionally
        /// drops duplicate texts, sorts them by position, removes duplicates at the same spot, and
        /// adds either all of them or a single one to the field category.
        /// </summary>
        private void FillSingleFieldFromEntities(Document document, FieldType fieldType)
        {
            // create fields from entities
            List<FieldLocationPosition> allFields = new List<FieldLocationPosition>();
            var allEntityTypes = GetMappedEntityTypes(fieldType.FieldResultMappings);
            FieldCategory fieldCategory = document.FieldCategories.FirstOrDefault(fc => fc.CategoryName == fieldType.Name);
            // The FieldCategory must already exist, normally made by CreateCategoriesInDocument;
            // otherwise ArgumentException is thrown.
            if (fieldCategory == null)
                throw new ArgumentException("FieldCategory not correctly initialized");

            foreach(EntityType entityType in allEntityTypes)
            {
                // apply role filters
                var roleFilters = GetRoleFilters(entityType, fieldType.FieldResultMappings);

                EntityCategory entityCategory = document.Categories.FirstOrDefault(c => c.CategoryName == entityType.Name);
                if (entityCategory != null)
                {
                    Dictionary<string, FieldLocationPosition> mappedFields = new Dictionary<string, FieldLocationPosition>(); 
                    foreach (Entity entity in entityCategory.Entities)
                    {
                        double roleMatchConfidence;
                        if (HasValidRole(entity, roleFilters, out roleMatchConfidence))
                        {
                            Field newField;
                            newField = entity.CopyIntoField();
                            // The entity's confidence is scaled by its role match; 0.9 with a role
                            // confidence of 0.8 gives 0.72, which passes a threshold of 0.7 but
                            // fails 0.75.
                            newField.Confidence *= roleMatchConfidence;
                            if (newField.Confidence >= fieldType.ConfidenceThreshold)
                            {
                                FieldLocationPosition item = new FieldLocationPosition(newField);
                                // Duplicate suppression by text applies only to multi-value
                                // fields. Per entity type it keeps the candidate with the highest
                                // confidence for each normalized text, and on equal confidence the
                                // first one seen stays.
                                if (fieldType.IgnoreDuplicateValues && !fieldType.SingleFieldValue)
                                {
                                    var textUniqueInfo = GetUniqueFieldText(newField, fieldType.IgnoreCharCasingAndPunctuation);
                                    FieldLocationPosition oldValue;
                                    if (mappedFields.TryGetValue(textUniqueInfo, out oldValue))
                                    {
                                        if (oldValue.Field.Confidence < newField.Confidence)
                                        {
                                            mappedFields[textUniqueInfo] = item;
                                        }                                        
                                    }
                                    else
                                    {
                                        mappedFields.Add(textUniqueInfo, item);
                                    }
                                }
                                else
                                {
                                    allFields.Add(item);
                                }
                            }
                        }
                    }
                    // mappedFields is rebuilt for each entity type, so the same text from two
                    // different entity types can still give two candidates here.
                    allFields.AddRange(mappedFields.Values);
                }
            }


            // sort by location position and confidence
            allFields.Sort((l, r) =>
            {
                int result;

                // Orders by page, vertical position, horizontal position and then ascending
                // confidence, so candidates at the same spot end up next to each other.
                result = l.PageIndex.CompareTo(r.PageIndex);
                if (result != 0)
                {
                    return result;
                }

                result = l.LinePosition.CompareTo(r.LinePosition);
                if (result != 0)
                {
                    return result;
                }

                result = l.WordPosition.CompareTo(r.WordPosition);
                if (result != 0)
                {
                    return result;
                }

                result = l.Field.Confidence.CompareTo(r.Field.Confidence);
                return result;
            });


            // remove fields with the same textual contents and location
            for (int i = allFields.Count - 1; i > 0; i--)
            {
                // Walks backwards comparing each candidate with the one before it. When page,
                // line, word position and text all match, the one with fewer role matches goes,
                // and on a tie the later entry at i is removed. Walking backwards keeps the
                // indices still to be visited valid after RemoveAt.
                var left = allFields[i];
                var right = allFields[i - 1];

                // check if location is the same
                if (left.PageIndex == right.PageIndex && left.LinePosition == right.LinePosition && left.WordPosition == right.WordPosition &&
                    left.Field.Text == right.Field.Text)
                {
                    // choose the one with more matches in role schema, or the last entry in the list
                    if (left.Field.RoleMatches.Count > right.Field.RoleMatches.Count)
                    {
                        allFields.RemoveAt(i - 1);
                    }
                    else
                    {
                        allFields.RemoveAt(i);
                    }
                }
            }
            
            // mark "main" field
            var sortedFields = allFields.Select(f => f.Field).ToList();

            // FirstOccurrence takes the earliest candidate by position; the other rule takes the
            // highest confidence, and because OrderByDescending is stable the earliest of equal
            // confidences wins. No candidates means no field.
            if (fieldType.SingleFieldValue)
            {
                if (sortedFields.Any())
                {
                    if (fieldType.SingleFieldValueSelectionRule == SingleFieldValueSelectionRule.FirstOccurrence)
                    {
                        fieldCategory.AddField(sortedFields.First());
                    }
                    else
                    {
                        fieldCategory.AddField(sortedFields.OrderByDescending(f => f.Confidence).First());
                    }
                }
            }
            else
            {
                foreach(var f in sortedFields)
                {
                    fieldCategory.AddField(f);
                }
            }
        }

        /// <summary>
        /// Builds the key used to spot duplicate values. With subfields it joins name and text of
        /// each, as in Street:Main St.-City:Berlin-. With ignoreCharCasingAndPunctuation, periods,
        /// commas and apostrophes are removed and the result is lowercased, so that key becomes
        /// street:main st-city:berlin- and ACME, Inc. becomes acme inc.
        /// </summary>
        private string GetUniqueFieldText(Field field, bool ignoreCharCasingAndPunctuation)
        {
            var sb = new StringBuilder();

            if (field.HasSubfields)
            {
                foreach (Subfield sf in field.Subfields)
                {
                    sb.Append(sf.Name);
                    sb.Append(":");

                    sb.Append(sf.Text);
                    sb.Append("-");
                }
            }
            else
            {
                sb.Append(field.Text);
            }


            if (ignoreCharCasingAndPunctuation)
            {
                sb.Replace(".", "");
                sb.Replace(",", "");
                sb.Replace("'", "");

                return sb.ToString().ToLower();
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// A null filter list accepts any entity with confidence 1. Otherwise the first filter
        /// whose role schema has a role match on the entity with the same role name wins and
        /// supplies that match's confidence; an empty list or no hit gives false and 0.
        /// </summary>
        internal bool HasValidRole(Entity entity, List<RoleFilter> roleFilters, out double roleMatchConfidence)
        {
            if (roleFilters == null)
            {
                roleMatchConfidence = 1;
                return true;
            }

            foreach (var roleFilter in roleFilters)
            {
                // Only the first role match per schema is compared, so a second match for the same
                // schema is never considered.
                var roleMatch = entity.RoleMatches.FirstOrDefault(rm => rm.RoleSchema == roleFilter.RoleSchemaName);

                if (roleMatch != null)
                {
                    if (roleMatch.RoleName == roleFilter.RoleName)
                    {
                        roleMatchConfidence = roleMatch.Confidence;
                        return true;
                    }
                }
            }
            roleMatchConfidence = 0;
            return false;
        }

        /// <summary>
        /// Builds the role filters for one entity type. Mappings naming neither entity type nor
        /// schema are skipped, as are mappings naming another entity type. A mapping naming this
        /// type without a schema returns null at once, meaning all entities of the type pass, even
        /// if filters were already collected.
        /// </summary>
        internal List<RoleFilter> GetRoleFilters(EntityType entityType, IList<FieldResultMapping> fieldResultMapping)
        {
            List<RoleFilter> roleFilters = new List<RoleFilter>();

            foreach (var mapping in fieldResultMapping)
            {
                // if mapping does not specify any schema then no filtering required
                if (!string.IsNullOrEmpty(mapping.EntityTypeName) || !string.IsNullOrEmpty(mapping.RoleSchemaName))
                {
                    if (mapping.EntityTypeName == entityType.Name)
                    {
                        // mapping to all entities of this type
                        if (string.IsNullOrEmpty(mapping.RoleSchemaName))
                        {
                            return null;
                        }

                        var roleFilter = new RoleFilter(mapping.RoleSchemaName, mapping.RoleName);
                        roleFilters.Add(roleFilter);
                    }
                    else if (String.IsNullOrEmpty(mapping.EntityTypeName) && entityType.MappedRoleSchemas.Contains(mapping.RoleSchemaName))
                    {
                        // mapping to some entities of this type (i.e. those having the right role)
                        var roleFilter = new RoleFilter(mapping.RoleSchemaName, mapping.RoleName);
                        roleFilters.Add(roleFilter);
                    }
                }
            }
            return roleFilters;
        }

        /// <summary>
        /// Entity types named directly are used if they exist; mappings with only a role schema and
        /// role name pull in every entity type that maps that schema. The HashSet keeps each type
        /// once even when several mappings point to it.
        /// </summary>
        internal List<EntityType> GetMappedEntityTypes(IList<FieldResultMapping> fieldResultMappings)
        {
            var entityTypes = new HashSet<EntityType>();
            foreach (var mapping in fieldResultMappings)
            {
                // if a field type has an entity type name then we're interested only in that
                // entity type and possibly its role subfields.  Otherwise we're interested 
                // in any entity type it may have a role mapped to
                if (!string.IsNullOrEmpty(mapping.EntityTypeName))
                {
                    if (ContainsEntityTypeName(mapping.EntityTypeName))
                    {
                        entityTypes.Add(GetEntityTypeByName(mapping.EntityTypeName));
                    }
                }
                else if (!string.IsNullOrEmpty(mapping.RoleName) && !string.IsNullOrEmpty(mapping.RoleSchemaName))
                {
                    foreach (var e in Entities)
                    {
                        if (e.MappedRoleSchemas.Contains(mapping.RoleSchemaName))
                        {
                            entityTypes.Add(e);
                        }
                    }
                }
            }
            return entityTypes.ToList();
        }

        public List<string> GetPossibleSourceEntityTypes(string fieldTypeName)
        {
            return GetPossibleSourceEntityTypes(fieldTypeName, null);
        }


        /// <summary>
        /// An empty field name lists every entity type, and an unknown field name returns null.
        /// Without a subfield name, without subfields, without mapped types, or when the first
        /// mapped type is not grouped, the types mapped to the field are returned. Otherwise the
        /// types mapped to the named subfield of the first mapped grouped type are returned, or an
        /// empty list if it has no such subfield.
        /// </summary>
        public List<string> GetPossibleSourceEntityTypes(string fieldTypeName, string subfieldName)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(fieldTypeName))
            {
                foreach (var et in _entityList.Items)
                {
                    result.Add(et.Name);
                }
                return result;
            }

            if (!ContainsFieldTypeName(fieldTypeName))
                return null;

            FieldType fieldType = GetFieldTypeByName(fieldTypeName);

            // entity types containing a role schema in the mapping to this field type
            var mappedEntityTypes = GetMappedEntityTypes(fieldType.FieldResultMappings);
            EntityType firstEntityType = mappedEntityTypes.FirstOrDefault();

            if (!fieldType.HasSubFields || mappedEntityTypes.Count == 0 || String.IsNullOrEmpty(subfieldName) || (firstEntityType != null && !firstEntityType.IsGroupedEntity))
            {
                foreach (EntityType et in mappedEntityTypes)
                {
                    result.Add(et.Name);
                }
                return result;
            }
            else
            {
                // entity types containing a role schema in the mapping to this subfield
                EntityGroupInputSource subfieldMapping =
                    firstEntityType.EntityGroupInputSources.FirstOrDefault(etis => etis.Name == subfieldName);

                if (subfieldMapping != null)
                {
                    mappedEntityTypes = GetMappedEntityTypes(subfieldMapping.FieldResultMappings);
                    foreach (EntityType et in mappedEntityTypes)
                    {
                        result.Add(et.Name);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Throws ArgumentException for an unknown role schema. Otherwise it collects, without
        /// repeats, the SourceLocatorName of every entity type that maps the schema and has one.
        /// </summary>
        public List<string> GetContentLocatorsForRoleSchema(string roleSchemaName)
        {
            if (!ContainsRoleSchema(roleSchemaName))
            {
                throw new ArgumentException("Invalid role schema name specified.");
            }


            var schemaSources = new HashSet<string>();

            for (int position = 0; position <  _entityList.Items.Count; position++)
            {
                var entityType = _entityList.Items[position];

                if ( entityType.HasRoleSchemaMapped(roleSchemaName) && !string.IsNullOrEmpty(entityType.SourceLocatorName))
                {
                    string locatorName = entityType.SourceLocatorName;
                        
                    schemaSources.Add(locatorName);                    
                }

            }
            return schemaSources.ToList();
        }

        /// <summary>
        /// Returns a role name only when every mapped entity type has role filters, all of them use
        /// roleSchemaName, and all name the same role. A type mapped without a schema, another
        /// schema, or a second role name gives null; so do no mapped types or no filters at all.
        /// </summary>
        public string GetDefaultSchemaRole(string fieldTypeName, string roleSchemaName)
        {
            if (!ContainsFieldTypeName(fieldTypeName))
                return null;

            FieldType fieldType = GetFieldTypeByName(fieldTypeName);

            // entity types containing a role schema in the mapping to this field type
            var mappedEntityTypes = GetMappedEntityTypes(fieldType.FieldResultMappings);

            string result = null;
            foreach (EntityType et in mappedEntityTypes)
            {
                // the default role of this field type is valid only if there is exactly one role
                // mapping defined per entity type.  Also all role names must be the same.
                var roleFilters = GetRoleFilters(et, fieldType.FieldResultMappings);
                if (roleFilters == null)
                {
                    return null;
                }

                foreach (var roleFilter in roleFilters)
                {
                    if (roleFilter.RoleSchemaName != roleSchemaName)
                    {
                        return null;
                    }

                    if (result == null)
                    {
                        result = roleFilter.RoleName;
                    }
                    else if (result != roleFilter.RoleName)
                    {
                        return null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same rule as the two-argument overload, applied to the named subfield of the first
        /// mapped entity type; null when that type is missing or not grouped, or has no such
        /// subfield.
        /// </summary>
        public string GetDefaultSchemaRole(string fieldTypeName, string subfieldName, string roleSchemaName)
        {
            if (!ContainsFieldTypeName(fieldTypeName))
                return null;

            FieldType fieldType = GetFieldTypeByName(fieldTypeName);

            // entity types containing a role schema in the mapping to this field type
            List<EntityType> mappedEntityTypes = GetMappedEntityTypes(fieldType.FieldResultMappings);

            EntityType firstEntityType = mappedEntityTypes.FirstOrDefault();
            if (firstEntityType == null)
                return null;
                
            if (!firstEntityType.IsGroupedEntity)
                return null;

            string result = null;

            EntityGroupInputSource subfieldMapping = firstEntityType.EntityGroupInputSources.Where(eg => eg.Name == subfieldName).FirstOrDefault();
            if (subfieldMapping == null)
                return null;

            foreach (EntityType et in GetMappedEntityTypes(subfieldMapping.FieldResultMappings))
            {
                // the default role of this field type is valid only if there is exactly one role
                // mapping defined per entity type.  Also all role names must be the same.
                var roleFilters = GetRoleFilters(et, subfieldMapping.FieldResultMappings);
                if (roleFilters == null)
                {
                    return null;
                }

                foreach (var roleFilter in roleFilters)
                {
                    if (roleFilter.RoleSchemaName != roleSchemaName)
                    {
                        return null;
                    }

                    if (result == null)
                    {
                        result = roleFilter.RoleName;
                    }
                    else if (result != roleFilter.RoleName)
                    {
                        return null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Repairs the project items' mappings with existing document types and entity types
        /// project items previous version may have mappings with document 
        /// types and / or entity types that no longer exist
        /// </summary>
        /// <param name="document">The document containing the categories and local fields</param>
        /// <returns>
        /// The number of invalid mappings that were fixed
        /// </returns>

        public int RepairFieldMapping(Document document)
        {
            // Sums the repairs for every field category that matches an existing field type;
            // categories without one are skipped. Each changed role schema list counts once, and
            // each field counts at most once however many of its parts changed.
            int totalRepairs = 0;
            foreach (var fieldCat in document.FieldCategories)
            {
                if (ContainsFieldTypeName(fieldCat.CategoryName))
                {
                    var fieldType = GetFieldTypeByName(fieldCat.CategoryName);
                    totalRepairs += RepairFieldMapping(fieldCat, fieldType);
                }
            }
            return totalRepairs;
        }

        private int RepairFieldMapping(FieldCategory fieldCategory, FieldType fieldType)
        {
            // Field types with subfields go through the group repair, all others through the
            // simple repair.
            if (fieldType.HasSubFields)
                return RepairFieldMappingGroupField(fieldCategory, fieldType);
            else
                return RepairFieldMappingSimpleField(fieldCategory, fieldType);
        }

        private int RepairFieldMappingSimpleField(FieldCategory fieldCategory, FieldType fieldType)
        {
            int totalRepairs = 0;

            var fieldTypeMappings = fieldType.FieldResultMappings;
            var allMappedEntityTypes = GetMappedEntityTypes(fieldTypeMappings);
            
            string repairedEntityType = null;
            // A source entity type is set on fields only when the field type maps exactly one
            // entity type.
            if (allMappedEntityTypes.Count == 1)
                repairedEntityType = allMappedEntityTypes[0].Name;

            string uniqueSchemaName = null;
            string uniqueRoleName = null;

            // null means no role mapping seen yet and an empty string means the mappings disagree.
            // (S,R) then (S,R) keeps S and R, while (S,R) then (S,Q) empties both, and they stay
            // empty since later pairs never match an empty name.
            foreach (FieldResultMapping mapping in fieldTypeMappings)
            {
                string schemaName = mapping.RoleSchemaName;
                string roleName = mapping.RoleName;

                if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(roleName))
                {
                    if (uniqueRoleName == null && uniqueSchemaName == null)
                    {
                        uniqueSchemaName = schemaName;
                        uniqueRoleName = roleName;
                    }
                    else if (uniqueRoleName != roleName || uniqueSchemaName != schemaName)
                    {
                        uniqueSchemaName = string.Empty;
                        uniqueRoleName = string.Empty;
                    }
                }
            }

            var assignableRoleSchemas = new List<string>();
            foreach (string roleSchemaName in GetMappedRoleSchemasFromEntities(fieldType))
            {
                if (ContainsRoleSchema(roleSchemaName))
                {
                    assignableRoleSchemas.Add(roleSchemaName);
                }
            }
            // ListsAreEqual returns false when either list is null, so a category without a role
            // schema list always gets one set and counts as a repair.
            if (!ListsAreEqual(fieldCategory.RoleSchemaNames, assignableRoleSchemas))
            {
                fieldCategory.SetRoleSchemaNames(assignableRoleSchemas);
                totalRepairs++;
            }

            foreach (Field field in fieldCategory.Fields)
            {
                bool repairsDone = false;
                if (repairedEntityType != null && field.SourceEntityType != repairedEntityType)
                {
                    field.SourceEntityType = repairedEntityType;
                    repairsDone = true;
                }

                if (!string.IsNullOrEmpty(uniqueSchemaName) && !string.IsNullOrEmpty(uniqueRoleName))
                {
                    EntityRoleMatch roleMatch = field.RoleMatches.FirstOrDefault(rm => rm.RoleSchema == uniqueSchemaName);
                    if (roleMatch == null)
                    {
                        // A missing role match is added with confidence 1.0; an existing one for
                        // the schema just gets its role name corrected.
                        field.AddRoleMatch(new EntityRoleMatch(uniqueSchemaName) { RoleName = uniqueRoleName, Confidence = 1.0 });
                        repairsDone = true;
                    }
                    else if (roleMatch.RoleName != uniqueRoleName)
                    {
                        roleMatch.RoleName = uniqueRoleName;
                        repairsDone = true;
                    }
                }

                if (!fieldType.HasSubFields)
                {
                    // A field type without subfields never keeps a training subfield name;
                    // clearing it is not counted as a repair.
                    field.TrainingSubfieldName = null;
                }

                if (repairsDone)
                {
                    totalRepairs++;
                }
            }
            return totalRepairs;
        }

        /// <summary>
        /// Like the simple repair, plus subfield handling. A grouped entity type is used only when
        /// the field type maps exactly one entity type and that type is grouped. Fields that lost
        /// their subfields are remapped through TrainingSubfieldName, and fields with subfields get
        /// their subfields repaired.
        /// </summary>
        private int RepairFieldMappingGroupField(FieldCategory fieldCategory, FieldType fieldType)
        {
            int totalRepairs = 0;

            var fieldTypeMappings = fieldType.FieldResultMappings;
            var allMappedEntityTypes = GetMappedEntityTypes(fieldTypeMappings);

            bool isGroupedEntity = false;
            EntityType groupedEntityType = null;
            if (allMappedEntityTypes.Count == 1)
            {
                EntityType mappedEntity = allMappedEntityTypes[0];
                string entityName = mappedEntity.Name;
                bool hasSubFields = mappedEntity.HasSubFields;
                isGroupedEntity = mappedEntity.IsGroupedEntity;

                if (isGroupedEntity)
                    groupedEntityType = mappedEntity;
            }

            string uniqueSchemaName = null;
            string uniqueRoleName = null;
            // find out of all of the mapped entity types there is only one defined role mapping and
            // only one schema name. 
            foreach (var mapping in fieldTypeMappings)
            {
                string schemaName = mapping.RoleSchemaName;
                string roleName = mapping.RoleName;

                if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(roleName))
                {
                    if (uniqueRoleName == null && uniqueSchemaName == null)
                    {
                        uniqueSchemaName = schemaName;
                        uniqueRoleName = roleName;
                    }
                    else if (uniqueRoleName != roleName || uniqueSchemaName != schemaName)
                    {
                        uniqueSchemaName = string.Empty;
                        uniqueRoleName = string.Empty;
                    }
                }
            }

            // recreate the list of assignable role schemas.
            // this list is the combination of role schemas mapped to the field type plus
            // the role schemas mapped to the field type's entity types
            var assignableRoleSchemas = new List<string>();
            foreach (string roleSchemaName in GetMappedRoleSchemasFromEntities(fieldType))
            {
                if (ContainsRoleSchema(roleSchemaName))
                {
                    assignableRoleSchemas.Add(roleSchemaName);
                }
            }
            if (!ListsAreEqual(fieldCategory.RoleSchemaNames, assignableRoleSchemas))
            {
                fieldCategory.SetRoleSchemaNames(assignableRoleSchemas);
                totalRepairs++;
            }

            if (fieldType.HasSubFields)
            {
                // Subfield categories are replaced only when a non-empty list can be built, and
                // that change is not counted as a repair.
                var assignableSubFields = GetMappedSubfieldCategories(fieldType);
                if (assignableSubFields != null && assignableSubFields.Count > 0)
                {
                    fieldCategory.SetSubfieldCategories(assignableSubFields);
                }
            }

            // Source entity type per subfield name, computed once per category; subfields that do
            // not map to exactly one entity type are left out.
            var subfieldSourceEntityTypeNames = new Dictionary<string, string>();
            if (groupedEntityType != null)
            {
                foreach (EntityGroupInputSource subfieldMapping in groupedEntityType.EntityGroupInputSources)
                {
                    string sourceEntityTypeName = GetSubfieldSourceEntityTypeName(groupedEntityType, subfieldMapping.Name);
                    if (!string.IsNullOrEmpty(sourceEntityTypeName))
                    {
                        subfieldSourceEntityTypeNames.Add(subfieldMapping.Name, sourceEntityTypeName);
                    }
                }
            }

            foreach (Field field in fieldCategory.Fields)
            {
                bool repairsDone = false;
                
                // A field without subfields under a grouped entity type is treated as one subfield
                // value, named by TrainingSubfieldName, and gets that subfield's source and
                // default role.
                if (!field.HasSubfields && isGroupedEntity)
                {
                    // the subfield was lost, remap it if possible
                    string subfieldName = field.TrainingSubfieldName;
                    if (!string.IsNullOrEmpty(subfieldName))
                    {
                        string defaultSchema;
                        string defaultRole;
                        string subfieldSourceEntityName = GetSubfieldSourceEntityTypeName(groupedEntityType, subfieldName);
                        if (subfieldSourceEntityName != null && field.SourceEntityType != subfieldSourceEntityName)
                        {
                            field.SourceEntityType = subfieldSourceEntityName;
                            repairsDone = true;
                        }

                        if (GetDefaultSubfieldMappings(fieldType, groupedEntityType, subfieldName, out defaultSchema, out defaultRole))
                        {
                            EntityRoleMatch roleMatch = field.RoleMatches.FirstOrDefault(rm => rm.RoleSchema == defaultSchema);
                            if (roleMatch == null)
                            {
                                field.AddRoleMatch(new EntityRoleMatch(defaultSchema) { RoleName = defaultRole, Confidence = 1.0 });
                                repairsDone = true;
                            }
                            else if (roleMatch.RoleName != defaultRole)
                            {
                                roleMatch.RoleName = defaultRole;
                                repairsDone = true;
                            }
                        }
                    }
                }
                else
                {
                    if (isGroupedEntity)
                    {
                        // The |= keeps an earlier repair flag set even when the subfields needed
                        // no change.
                        repairsDone |= RepairSubfieldMappings(fieldType, groupedEntityType, subfieldSourceEntityTypeNames, field);
                    }

                    if (!string.IsNullOrEmpty(uniqueSchemaName) && !string.IsNullOrEmpty(uniqueRoleName))
                    {
                        EntityRoleMatch roleMatch = field.RoleMatches.FirstOrDefault(rm => rm.RoleSchema == uniqueSchemaName);
                        if (roleMatch == null)
                        {
                            field.AddRoleMatch(new EntityRoleMatch(uniqueSchemaName) { RoleName = uniqueRoleName, Confidence = 1.0 });
                            repairsDone = true;
                        }
                        else if (roleMatch.RoleName != uniqueRoleName)
                        {
                            roleMatch.RoleName = uniqueRoleName;
                            repairsDone = true;
                        }
                    }
                }

                if (repairsDone)
                {
                    totalRepairs++;
                }
            }
            return totalRepairs;
        }

        /// <summary>
        /// Returns a name only when the subfield maps to exactly one entity type; a null grouped
        /// type, an unknown subfield or several candidates give null.
        /// </summary>
        private string GetSubfieldSourceEntityTypeName(EntityType groupedEntityType, string subfieldName)
        {
            if (groupedEntityType == null)
                return null;

            EntityGroupInputSource subfieldMapping = groupedEntityType.EntityGroupInputSources.FirstOrDefault(egis => egis.Name == subfieldName);
            if (subfieldMapping == null)
                return null;

            var subfieldEntityTypes = GetMappedEntityTypes(subfieldMapping.FieldResultMappings);
            string repairedEntityType = null;
            if (subfieldEntityTypes.Count == 1)
                repairedEntityType = subfieldEntityTypes[0].Name;

            return repairedEntityType;
        }

        /// <summary>
        /// Subfields that were not found, having no locations, are skipped. A found subfield gets
        /// its source entity type from the precomputed dictionary and its default role from
        /// GetDefaultSubfieldMappings.
        /// </summary>
        private bool RepairSubfieldMappings(FieldType fieldType, EntityType groupedEntityType, Dictionary<string, string> subfieldSourceEntityTypeNames, Field field)
        {
            bool repairsDone = false;

            if (!field.HasSubfields)
                return false;

            foreach (var subfield in field.Subfields)
            {
                // only handle subfields that have been found
                if (subfield.Locations == null || subfield.Locations.Count == 0)
                    continue;

                string subfieldName = subfield.Name;

                string defaultSchema = null;
                string defaultRole = null;

                string subfieldSource = null;
                if (subfieldSourceEntityTypeNames.TryGetValue(subfield.Name, out subfieldSource))
                {
                    if (subfield.SourceEntityType != subfieldSource)
                    {
                        subfield.SourceEntityType = subfieldSource;
                        repairsDone = true;
                    }
                }


                if (GetDefaultSubfieldMappings(fieldType, groupedEntityType, subfield.Name, out defaultSchema, out defaultRole))
                {
                    EntityRoleMatch roleMatch = subfield.RoleMatches.FirstOrDefault(rm => rm.RoleSchema == defaultSchema);
                    if (roleMatch == null)
                    {
                        subfield.AddRoleMatch(new EntityRoleMatch(defaultSchema) { RoleName = defaultRole, Confidence = 1.0 });
                        repairsDone = true;
                    }
                    else if (roleMatch.RoleName != defaultRole)
                    {
                        roleMatch.RoleName = defaultRole;
                        repairsDone = true;
                    }
                }
            }
            return repairsDone;
        }

        /// <summary>
        /// Uses the same null-or-empty tracking as the field-level repairs: one consistent schema
        /// and role pair across the subfield's mappings gives true with that pair. Conflicting
        /// pairs give empty strings and false, and an unknown subfield or no role mappings give
        /// nulls and false.
        /// </summary>
        private bool GetDefaultSubfieldMappings(FieldType fieldType, EntityType groupedEntityType, string subfieldName, out string defaultSchema, out string defaultRole)
        {
            // compute the default schema/role from the entity type
            EntityGroupInputSource subfieldMapping = groupedEntityType.EntityGroupInputSources.FirstOrDefault(egIs => egIs.Name == subfieldName);

            string uniqueSchemaName = null;
            string uniqueRoleName = null;

            if (subfieldMapping != null)
            {
                foreach (var mapping in subfieldMapping.FieldResultMappings)
                {
                    string schemaName = mapping.RoleSchemaName;
                    string roleName = mapping.RoleName;

                    if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(roleName))
                    {
                        if (uniqueRoleName == null && uniqueSchemaName == null)
                        {
                            uniqueSchemaName = schemaName;
                            uniqueRoleName = roleName;
                        }
                        else if (uniqueRoleName != roleName || uniqueSchemaName != schemaName)
                        {
                            uniqueSchemaName = string.Empty;
                            uniqueRoleName = string.Empty;
                        }
                    }
                }
            }

            defaultSchema = uniqueSchemaName;
            defaultRole = uniqueRoleName;

            if (String.IsNullOrEmpty(uniqueRoleName))
                return false;
            
            return true;
        }

        /// <summary>
        /// Compares in order with ordinal equality; a null on either side counts as unequal, even
        /// when both are null.
        /// </summary>
        private static bool ListsAreEqual(IList<string> list1, IList<string> list2)
        {
            if (list1 == null || list2 == null)
            {
                return false;
            }

            if (list1.Count != list2.Count)
            {
                return false;
            }

            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i] != list2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public void RunLayoutAnalysis(Document document)
        {
            // The upgrade's return value is discarded here.
            RunLayoutAnalysisUpgrade(document);
        }

        

        /// <summary>
        /// Runs the paragraph analyzer on each page. For every page it actually re-analyzes, the
        /// locations of entities, fields, deleted fields and their subfields on that page are
        /// pointed at the new text items by position and text. Returns true if any page was
        /// re-analyzed.
        /// </summary>
        public bool RunLayoutAnalysisUpgrade(Document document)
        {
            bool layoutAnalysisDone = false;

            for (int pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
            {
                Page page = document.Pages[pageIndex];

                // run layout analyzer
                var analyzerParams = new PageAnalyzerParams() { UseUnderline = _useUnderline, ExtractHandwrittenWords = _extractHandwrittenWords };
                // Only pages for which AnalyzePage reports true need their locations remapped; the
                // others keep their text items.
                if (ParagraphAnalyzer.AnalyzePage(page, analyzerParams))
                {
                    // A forced collection runs only when pointers are 4 bytes wide.
                    if (is32BitProcess())
                    {
                        System.GC.Collect();
                    }

                    layoutAnalysisDone = true;

                    // The page's new text items and phrases are collected lazily, at most once per
                    // page, when the first location needs them.
                    List<TextItem> textItems = null;
                    List<Phrase> phrases = null;

                    // match the sentences already matched in content locators to their new instances
                    // if necessary create a collection of all existing text items to help with mapping
                    foreach (EntityCategory ec in document.Categories)
                    {
                        foreach (Entity e in ec.Entities)
                        {
                            // Only locations whose display page is the current page are remapped
                            // in this pass.
                            foreach (EntityLocation l in e.Locations.Where(l => l.DisplayPageIndex == pageIndex))
                            {
                                if (textItems == null)
                                {
                                    textItems = new List<TextItem>();
                                    phrases = new List<Phrase>();
                                    GetTextItemsFromPage(page, textItems, phrases);
                                }

                                ReMatchTextItems(l, textItems, phrases);
                            }
                        }
                    }

                    foreach (FieldCategory fc in document.FieldCategories)
                    {
                        foreach (Field f in fc.Fields)
                        {
                            if (textItems == null)
                            {
                                textItems = new List<TextItem>();
                                phrases = new List<Phrase>();
                                GetTextItemsFromPage(page, textItems, phrases);
                            }

                            foreach (EntityLocation l in f.Locations.Where(l => l.DisplayPageIndex == pageIndex))
                            {
                                ReMatchTextItems(l, textItems, phrases);
                            }

                            if (f.HasSubfields)
                            {
                                foreach (Subfield sf in f.Subfields)
                                {
                                    foreach (EntityLocation l in sf.Locations.Where(l => l.DisplayPageIndex == pageIndex))
                                    {
                                        ReMatchTextItems(l, textItems, phrases);
                                    }
                                }
                            }
                        }

                        // Deleted fields are remapped too, so their locations stay valid against
                        // the new layout.
                        foreach (Field f in fc.DeletedFields)
                        {
                            if (textItems == null)
                            {
                                textItems = new List<TextItem>();
                                phrases = new List<Phrase>();
                                GetTextItemsFromPage(page, textItems, phrases);
                            }

                            foreach (EntityLocation l in f.Locations.Where(l => l.DisplayPageIndex == pageIndex))
                            {
                                ReMatchTextItems(l, textItems, phrases);
                            }

                            if (f.HasSubfields)
                            {
                                foreach (Subfield sf in f.Subfields)
                                {
                                    foreach (EntityLocation l in sf.Locations.Where(l => l.DisplayPageIndex == pageIndex))
                                    {
                                        ReMatchTextItems(l, textItems, phrases);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return layoutAnalysisDone;
        }

        /// <summary>
        /// Rebuilds a location's text items against the new layout. Phrases are first matched as
        /// whole phrases, falling back to their words, and plain items go through
        /// ReMatchSingleWord. The location is then cleared and refilled, so items that found no
        /// match are dropped.
        /// </summary>
        private static void ReMatchTextItems(EntityLocation location, List<TextItem> allTextItems, List<Phrase> phrasesFromPage)
        {
            List<TextItem> textItemsFromPage = new List<TextItem>(location.TextItems.Count + 20);
            List<TextItem> newTextItems = new List<TextItem>(location.TextItems.Count + 20);

            foreach (var ti in location.TextItems)
            {
                textItemsFromPage.Add(ti);
            }
            // pos is a hint from the previous match; -1 makes the first lookup scan the whole
            // page.
            int pos = -1;
            foreach (TextItem oldTextItem in textItemsFromPage)
            {
                // match the phrases
                if (oldTextItem is Phrase)
                {
                    Phrase phrase = oldTextItem as Phrase;
                    if (ReMatchSinglePhrase(phrase, phrasesFromPage, newTextItems))
                    {
                        continue;
                    }
                    else
                    {
                        foreach (Word word in phrase.Words)
                        {
                            ReMatchSingleWord(word, allTextItems, newTextItems, pos);
                        }
                    }
                }

                // match single word
                pos = ReMatchSingleWord(oldTextItem, allTextItems, newTextItems, pos);

            }

            location.RemoveTextItems();
            foreach (var ti in newTextItems)
            {
                location.AddTextItem(ti);
            }
        }


        /// <summary>
        /// A phrase matches only a page phrase whose box contains its center and whose text is
        /// identical; a coordinate-only hit is not accepted.
        /// </summary>
        private static bool ReMatchSinglePhrase(Phrase phrase, List<Phrase> phrasesFromPage, List<TextItem> newTextItems)
        {
            int xCenter = phrase.Left + phrase.Width / 2;
            int yCenter = phrase.Top + phrase.Height / 2;

            for (int index = 0; index < phrasesFromPage.Count; index++)
            {
                if (textItemMatchStatus(phrasesFromPage[index], xCenter, yCenter, phrase.Text) == MatchStatus.CompleteMatch)
                {
                    newTextItems.Add(phrasesFromPage[index]);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the hinted position first, skipping whitespace items, and otherwise scans the page
        /// from the start. The first item with the same center and text wins and its index is
        /// returned. If none matches completely, the coordinate-only candidate with the largest
        /// overlap area is used, pos is left as it was, and with no candidates nothing is added.
        /// </summary>
        private static int ReMatchSingleWord(TextItem oldTextItem, List<TextItem> allTextItems, List<TextItem> newTextItems, int pos)
        {
            int xCenter = oldTextItem.Left + oldTextItem.Width / 2;
            int yCenter = oldTextItem.Top + oldTextItem.Height / 2;

            if (pos > -1)
            {
                while (pos < allTextItems.Count && allTextItems[pos].TextType == TextType.WhiteSpace)
                    pos++;
            }

            if (pos > -1 && pos < allTextItems.Count && textItemMatchStatus(allTextItems[pos], xCenter, yCenter, oldTextItem.Text) == MatchStatus.CompleteMatch)
            {
                newTextItems.Add(allTextItems[pos]);
                return pos;
            }
            else
            {
                bool found = false;
                List<TextItem> matchesFromPage = new List<TextItem>();
                for (int index = 0; index < allTextItems.Count; index++)
                {
                    var matchStatus = textItemMatchStatus(allTextItems[index], xCenter, yCenter, oldTextItem.Text);
                    if (matchStatus == MatchStatus.CompleteMatch)
                    {
                        newTextItems.Add(allTextItems[index]);
                        pos = index;
                        found = true;
                        break;
                    }
                    if (matchStatus == MatchStatus.ByCoordinates)
                    {
                        matchesFromPage.Add(allTextItems[index]);
                    }
                }

                if (!found && matchesFromPage.Count > 0)
                {
                    // Overlap area is width times height of the intersection, zero when the boxes
                    // are apart; an old box 0..10 by 0..10 against 5..15 by 0..10 gives 5 times
                    // 10, or 50, and Last takes the largest.
                    var result = matchesFromPage.OrderBy(x => Math.Max(0, Math.Min(oldTextItem.Right, x.Right) - Math.Max(oldTextItem.Left, x.Left))
                                                              * Math.Max(0, Math.Min(oldTextItem.Bottom, x.Bottom) - Math.Max(oldTextItem.Top, x.Top))).Last();

                    newTextItems.Add(result);
                }
            }
            return pos;
        }
        /// <summary>
        /// NoMatch, a center inside the box only, or a center inside the box with equal text.
        /// </summary>
        enum MatchStatus { NoMatch, ByCoordinates, CompleteMatch };

        /// <summary>
        /// Bounds are inclusive, so a center lying exactly on an edge still counts as inside.
        /// </summary>
        private static MatchStatus textItemMatchStatus(TextItem textItem, int xCenter, int yCenter, string text)
        {
            var status = MatchStatus.NoMatch;
            if (textItem.Top <= yCenter && textItem.Bottom >= yCenter && textItem.Left <= xCenter && textItem.Right >= xCenter)
            {
                status = MatchStatus.ByCoordinates;
                if (textItem.Text == text)
                {
                    status = MatchStatus.CompleteMatch;
                }
            }            
            return status;
        }

        /// <summary>
        /// Every text item of the page goes into textItems in reading order; words that are phrases
        /// also go into phrases.
        /// </summary>
        private static void GetTextItemsFromPage(Page page, List<TextItem> textItems, List<Phrase> phrases)
        {
            foreach (Paragraph p in page.Paragraphs)
            {
                foreach (Sentence s in p.Sentences)
                {
                    textItems.AddRange(s.TextItems);
                    foreach (Word w in s.Words)
                    {
                        Phrase ph = w as Phrase;
                        if (ph != null)
                        {
                            phrases.Add(ph);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Skipped when splitting is disabled. Without a grammar language the project's default
        /// splitter is used; with one, only that language's splitter is used and there is no
        /// fallback to the default, so an unknown language skips splitting.
        /// </summary>
        public void RunSentenceSegmentation(Document document)
        {
            ISentenceSplitter sentenceSplitter = null;

            // if no splitting has to be done in this doc type don't even bother
            if (!_useSentenceSplitting)
            {
                return;
            }

            // get the correct language algorithm object (incl. fallback to default implementation)
            if (string.IsNullOrEmpty(_grammarLanguage))
            {
                if (_ownerProject.DefaultAlgorithms == null)
                {
                    return;
                }

                sentenceSplitter = _ownerProject.DefaultAlgorithms.SentenceSplitter;
            }
            else
            {
                LanguageAlgorithms language = _ownerProject.GetLanguageAlgorithms(_grammarLanguage);
                if (language != null)
                {
                    sentenceSplitter = language.SentenceSplitter;
                }
            }

            if (sentenceSplitter == null)
            {
                return;
            }

            // run the sentence splitter for all sentences in the page
            foreach (Page p in document.Pages)
            {
                foreach (Paragraph pa in p.Paragraphs)
                {
                    foreach (Sentence s in pa.Sentences)
                    {
                        // Sentences already split are not split again, so repeated analysis does
                        // not split them twice; each paragraph then applies the splits.
                        if (!s.WasSplit)
                        {
                            sentenceSplitter.RunSentenceSegmentation(s);
                        }
                    }

                    pa.ApplySentenceSplitting();
                }
            }
        }

        /// <summary>
        /// Clears the categories of a training document, prepares sentences, tags and spelling,
        /// runs the chosen locators (all of them when the list is null), merges format matches into
        /// phrases and stores the results as entities. An unknown locator name throws
        /// ArgumentException before any locator runs.
        /// </summary>
        internal void ExecuteContentLocatorsForTraining(Document trainingDocument, List<string> contentLocatorNames)
        {
            foreach (var cat in trainingDocument.Categories)
            {
                cat.Clear();
            }

            RunSentenceSegmentation(trainingDocument);
            RunPOSTagging(trainingDocument);
            RunSpellChecking(trainingDocument);

            
            IList<ContentLocator> locatorsToExecute = new List<ContentLocator>();
            if (contentLocatorNames == null)
            {
                locatorsToExecute = _contentLocators.ReadOnlyItems;
            }
            else
            {
                foreach (string locatorToExecute in contentLocatorNames)
                {
                    var locator = _contentLocators.ReadOnlyItems.Where(l => l.Name == locatorToExecute).FirstOrDefault();
                    if (locator == null)
                    {
                        throw new ArgumentException("Invalid locator name " + locatorToExecute, " in ExecuteContentLocatorsForTraining");
                    }
                    locatorsToExecute.Add(locator);
                }
            }

            foreach (var locator in locatorsToExecute)
            {
                locator.Extract(trainingDocument);
            }

            MergeWordsIntoPhrase(trainingDocument);
            SaveContentLocatorMatchingResults(trainingDocument);
        }

        /// <summary>
        /// Runs one locator in test mode. Missing locators throw before the document is touched;
        /// the document is then reset to just one entity and one field category, layout and
        /// language steps are rerun, helper locators run first, and the tested locator's results
        /// end up in those two categories.
        /// </summary>
        public void ExecuteContentLocator(Document document, string testedLocator, string testedLocatorSubfield, List<string> otherLocatorsToExecute, string entityType, string fieldName)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // if no locator to test then there is nothing to do
            ContentLocator locator = _contentLocators.ReadOnlyItems.Where(l => l.Name == testedLocator).FirstOrDefault();
            if (locator == null)
            {
                throw new ArgumentException("missing locator " + testedLocator, "testedLocator");
            }


            // find all the other locators to execute            
            List<ContentLocator> otherLocatorsToExecuteObjects = new List<ContentLocator>();
            if (otherLocatorsToExecute != null)
            {
                foreach (var otherLocatorToExecute in otherLocatorsToExecute)
                {
                    var tmpLocator = _contentLocators.ReadOnlyItems.Where(l => l.Name == otherLocatorToExecute).FirstOrDefault();
                    if (tmpLocator == null)
                    {
                        throw new ArgumentException("missing locator " + otherLocatorToExecute, "otherLocatorsToExecute");
                    }
                    otherLocatorsToExecuteObjects.Add(tmpLocator);
                }
            }

            // run the layout, spelling and pos tagging if not done yet
            ResetDocument(document, preserveEntities: false);
            // ResetDocument has just built the full category set, and this call replaces it with
            // only the test entity and field categories.
            createCategoriesInDocument(document, entityType, fieldName);
            RunLayoutAnalysis(document);
            RunSentenceSegmentation(document);
            RunPOSTagging(document);
            RunSpellChecking(document);

            // run the locators needed for grouped entity types
            foreach (ContentLocator l in otherLocatorsToExecuteObjects)
            {
                l.Extract(document);
            }

            locator.ExtractForTest(document, testedLocatorSubfield);

            // store the extracted results into regular categories, instead of the test entity categories and fields
            SaveContentLocatorMatchingResultsForTest(document, entityType, fieldName, locator);
        }

        // same as SaveContentLocatorMatchingResults but use SingleContentLocatorTestEntityCategory and SingleContentLocatorTestFieldCategory
        // to store intermediate categories and fields
        private void SaveContentLocatorMatchingResultsForTest(Document document, string entityType, string fieldName, ContentLocator contentLocator)
        {
            // Maps the tested locator's results to the single test entity type and field. For
            // example, locator Addr with subfields Street and City maps Addr.Street and Addr.City
            // to that entity type, and its entities get texts like (Street) Main St. Nothing is
            // stored when the method is null or either test category is missing.
            string contentLocatorName = contentLocator.Name;
            // the list of content locators which must be executed has only one entry, the testedLocator
            // and all its subfield names
            Dictionary<string, List<string>> resultMapping = new Dictionary<string, List<string>>(1);

            List<string> entityTypeNames = new List<string>();
            entityTypeNames.Add(entityType);


            if (contentLocator.Method == null)
            {
                return;
            }

            // if this is a method that supports subfields add an entry for each subfield name
            if (contentLocator.Method.SupportsSubfields && !contentLocator.Method.SupportsFieldGroups)
            {
                // Methods that support subfields but not field groups report matches under
                // Locator.Subfield names, so one key per subfield is needed; all keys share the
                // same one-element list.
                foreach (string subfield in contentLocator.Method.Subfields)
                {
                    resultMapping.Add(string.Format("{0}.{1}", contentLocatorName, subfield), entityTypeNames);
                }
            }
            else
            {
                resultMapping.Add(contentLocatorName, entityTypeNames);
            }

            // loop through the pages and collect the matched entities or grouped entities
            Dictionary<string, EntityTypeMatches> entityTypeMatches = new Dictionary<string, EntityTypeMatches>();
            Dictionary<string, EntityTypeGroupMatches> entityTypeGroupMatches = new Dictionary<string, EntityTypeGroupMatches>();

            // Both text-based and zone-based matches are collected for every page before any
            // entity is created.
            foreach (Page p in document.Pages)
            {
                GetTextBasedContentLocatorPageMatches(p, resultMapping, entityTypeMatches, entityTypeGroupMatches);
                GetZoneBasedEntityPageMatches(p, resultMapping, entityTypeMatches, entityTypeGroupMatches);
            }

            var testEntityCategory = document.Categories.Where(c => c.CategoryName == entityType).FirstOrDefault();
            if (testEntityCategory == null)
            {
                return;
            }

            var testFieldCategory = document.FieldCategories.Where(c => c.CategoryName == fieldName).FirstOrDefault();
            if (testFieldCategory == null)
            {
                return;
            }

            // create the entitities and add them to the matching categories for the field and entity types
            foreach (EntityTypeMatches typeMatch in entityTypeMatches.Values)
            {
                foreach (EntityMatch em in typeMatch.EntityMatches)
                {
                    Entity newEntity = new Entity();
                    if (String.IsNullOrEmpty(em.LocatorSubfieldName))
                    {
                        newEntity.Text = em.EntityText;
                    }
                    else
                    {
                        newEntity.Text = string.Format("({0}) {1}", em.LocatorSubfieldName, em.EntityText);
                    }
                    newEntity.ExternalID = em.ExternalID;
                    newEntity.Confidence = em.Confidence;

                    testEntityCategory.AddEntity(newEntity);

                    if (em.RoleMatch != null)
                    {
                        newEntity.AddRoleMatch(em.RoleMatch);
                    }

                    foreach (EntityLocation loc in em.Locations)
                    {
                        newEntity.AddLocation(loc);
                    }

                    testFieldCategory.AddField(newEntity.CopyIntoField());
                }
            }


            // create grouped entities/fields for matched locations of grouped entity types
            foreach (EntityTypeGroupMatches typeGroupMatch in entityTypeGroupMatches.Values)
            {
                foreach (EntityGroupMatch groupMatch in typeGroupMatch.GroupMatches)
                {

                    Entity newEntity = new Entity();
                    List<string> subfields = new List<string>();
                    foreach (EntityGroupSubFieldMatch subfieldMatch in groupMatch.SubfieldMatches)
                    {
                        subfields.Add(subfieldMatch.SubfieldName);
                    }
                    // Test group entities take their subfield list from the match itself, not from
                    // an entity type as in SaveContentLocatorMatchingResults.
                    newEntity.InitializeSubfields(subfields);

                    if (String.IsNullOrEmpty(groupMatch.LocatorSubfieldName))
                    {
                        newEntity.Text = groupMatch.Text;
                    }
                    else
                    {
                        newEntity.Text = string.Format("({0}) {1}", groupMatch.LocatorSubfieldName, groupMatch.Text);
                    }
                    newEntity.Confidence = groupMatch.Confidence;

                    newEntity.AddLocation(groupMatch.GroupLocation);

                    foreach (EntityGroupSubFieldMatch subfieldMatch in groupMatch.SubfieldMatches)
                    {
                        EntitySubField newSubfield = newEntity.GetSubfieldByName(subfieldMatch.SubfieldName);
                        if (newSubfield != null)
                        {
                            newSubfield.Text = subfieldMatch.EntityText;
                            newSubfield.AddLocation(subfieldMatch.Location);
                        }
                    }

                    testEntityCategory.AddEntity(newEntity);

                    // fields are a special case of entities on which it is safe to call CopyIntoField
                    testFieldCategory.AddField(newEntity.CopyIntoField());
                }
            }
        }

        /// <summary>
        /// Runs the locators in list order, keeping only those whose method belongs to the given
        /// phase; locators without a method are skipped.
        /// </summary>
        public void RunContentLocators(Document document, ContentLocatorExtractionPhase phase)
        {
            foreach (var locator in _contentLocators.Items)
            {
                var method = locator.Method;
                if (method != null && method.ExtractionPhase == phase)
                    locator.Extract(document);
            }
        }

        public void RunFormatSearch(Document document)
        {
            // Format matches are merged into phrases right after the format locators run.
            ExecuteContentLocators(document, FormatLocator.LocatorMethodName);
            MergeWordsIntoPhrase(document);
        }

        public void RunDictionarySearch(Document document)
        {
            ExecuteContentLocators(document, DictionaryLocator.LocatorMethodName);
        }

        public void RunTrainableFieldSearch(Document document)
        {
            ExecuteContentLocators(document, TrainableFieldLocator.LocatorMethodName);
        }

        public void RunCompoundFieldsSearch(Document document)
        {
            ExecuteContentLocators(document, CompoundLocator.LocatorMethodName);
        }

        public void RunSpellChecking(Document document)
        {
            // All project dictionaries are passed to the spell checker.
            DictionaryHelper.Spellcheck(document, _ownerProject.Dictionaries);
        }

        /// <summary>
        /// Same lookup as RunSentenceSegmentation: disabled tagging returns at once, the default
        /// tagger is used only without a grammar language, and an unknown language or missing
        /// tagger skips tagging.
        /// </summary>
        public void RunPOSTagging(Document document)
        {
            IPOSTagger posTagger = null;

            // if tagging is disabled, skip it.
            if (!_usePOSTagging)
            {
                return;
            }

            // get the correct language algorithm object (incl. fallback to default implementation)
            if (string.IsNullOrEmpty(_grammarLanguage))
            {
                if (_ownerProject.DefaultAlgorithms == null)
                {
                    return;
                }

                posTagger = _ownerProject.DefaultAlgorithms.POSTagger;
            }
            else
            {
                LanguageAlgorithms language = _ownerProject.GetLanguageAlgorithms(_grammarLanguage);
                if (language != null)
                {
                    posTagger = language.POSTagger;
                }
            }

            if (posTagger == null)
            {
                return;
            }

            // run the POS tagger for all sentences in the page
            foreach (Page p in document.Pages)
            {
                foreach (Paragraph pa in p.Paragraphs)
                {
                    foreach (Sentence s in pa.Sentences)
                    {
                        posTagger.RunPOSTagging(s);
                    }
                }
            }
        }

        /// <summary>
        /// Every role schema with a role detection runs its forward search with the schema's
        /// default entity type, after page limits are set for that schema.
        /// </summary>
        private void RunForwardSearch(Document document)
        {
            var docType = this;
            foreach (RoleSchema roleSchema in docType.RoleSchemas)
            {
                if (roleSchema.EntityRoleDetection != null)
                {
                    PageLimitHelper.InitializePageLimits(roleSchema, document);
                    roleSchema.EntityRoleDetection.RunForwardSearch(document, roleSchema.Name, roleSchema.DefaultEntityType);
                }
            }
        }

        /// <summary>
        /// For each role schema, collects the entity types that map it and whose grouped flag
        /// equals useGroupedEntityTypes; a schema with no such type, or with no active detector, is
        /// skipped.
        /// </summary>
        private void RunRoleDetection(Document document, bool useGroupedEntityTypes)
        {
            var docType = this;
            foreach (RoleSchema roleSchema in RoleSchemas)
            {
                List<string> entityTypes = new List<string>();
                foreach (EntityType entityType in docType.Entities)
                {
                    if (entityType.IsGroupedEntity == useGroupedEntityTypes && entityType.MappedRoleSchemas.Contains(roleSchema.Name))
                    {
                        entityTypes.Add(entityType.Name);
                    }
                }
                if (entityTypes.Count != 0)
                {
                    PageLimitHelper.InitializePageLimits(roleSchema, document);

                    IEntityRoleDetection entityDetector = roleSchema.GetActiveRoleDetection();
                    if (entityDetector != null)
                    {
                        entityDetector.RunEntityRoleDetection(document, entityTypes, roleSchema.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Only grouped entity types are grouped, in entity type order.
        /// </summary>
        private void RunEntityGrouping(Document document)
        {
            foreach (EntityType entityType in Entities)
            {
                if (entityType.IsGroupedEntity)
                {
                    EntityGrouping.PerformEntityGrouping(entityType, document);
                }
            }
        }

        /// <summary>
        /// Clears the matches of every word and every page's zone matches, so a new analysis starts
        /// without earlier results.
        /// </summary>
        private void ClearAllWordMatches(Document document)
        {
            foreach (Page page in document.Pages)
            {
                foreach (Paragraph p in page.Paragraphs)
                {
                    foreach (Sentence s in p.Sentences)
                    {
                        foreach (Word w in s.Words)
                        {
                            w.ClearAllWordMatches();
                        }
                    }
                }
                page.ClearZoneMatches();
            }
        }

        /// <summary>
        /// For each sentence, collects the format locator matches that are not ignored, resolves
        /// overlaps so each word belongs to at most one of them, and merges each remaining match's
        /// words into a phrase marked as covered by a format match.
        /// </summary>
        private void MergeWordsIntoPhrase(Document document)
        {
            foreach (Page p in document.Pages)
            {
                foreach (Paragraph pr in p.Paragraphs)
                {
                    foreach (Sentence s in pr.Sentences)
                    {
                        List<WordMatch> allMatches = null;
                        bool allMatchesDirty = false;

                        // collect all format search matches of the current sentence
                        for (int currentIndex = 0; currentIndex < s.Words.Count; currentIndex++)
                        {
                            Word w = s.Words[currentIndex];
                            if (w.HasContentLocatorMatches)
                            {
                                // allMatchesDirty only records that the list has been created for
                                // this sentence.
                                if (!allMatchesDirty)
                                {
                                    allMatches = new List<WordMatch>();
                                    allMatchesDirty = true;
                                }

                                foreach (ContentLocatorMatch c in w.ContentLocatorMatches.Where(m => m.LocatorMethod == FormatLocator.LocatorMethodName))
                                {
                                    // don't apply ignored matches
                                    if (c.Ignored)
                                    {
                                        continue;
                                    }

                                    allMatches.Add(new WordMatch(currentIndex, c));
                                }
                            }

                        }

                        // resolve overlapping matches so every word is only in one format search match
                        if (allMatchesDirty)
                        {
                            allMatches = ClearOverlappingMatches(allMatches, true);
                            // Matches are processed from the rightmost first word leftwards.
                            allMatches = allMatches.OrderByDescending(m => m.FirstWordIndex).ToList();


                            foreach (var currentMatch in allMatches)
                            {
                                // if any of the matched words has already been bound into a phrase then
                                // skip this match since we can't merge words which were already merged
                                if (s.CanMergeWordsIntoPhrase(currentMatch.TextMatch.Words))
                                {
                                    // Sentences whose words are already bound into a phrase are
                                    // skipped by CanMergeWordsIntoPhrase.
                                    Word firstMatchedWord = currentMatch.TextMatch.Words[0];
                                    // Any locator match on the first word that covers fewer words
                                    // than this match is removed, of every locator type, so only
                                    // matches at least as long remain there after the merge.
                                    for (int index = firstMatchedWord.ContentLocatorMatches.Count - 1; index >= 0; index--)
                                    {
                                        if (firstMatchedWord.ContentLocatorMatches[index].Words.Count < currentMatch.TextMatch.Words.Count)
                                        {
                                            firstMatchedWord.ContentLocatorMatches.RemoveAt(index);
                                        }
                                    }
                                    (s.MergeWordsIntoPhrase(currentMatch.TextMatch.Words)).CoveredByFormatMatch = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each source locator key to the entity types fed by it, as
        /// GetTextBasedContentLocatorPageMatches and GetZoneBasedEntityPageMatches expect.
        /// </summary>
        private Dictionary<string, List<string>> GetContentLocatorResultMapping()
        {
            var docType = this;
            Dictionary<string, List<string>> resultMapping = new Dictionary<string, List<string>>();

            foreach (EntityType entityType in docType.Entities)
            {
                FillContentLocatorResultMapping(entityType, resultMapping);
            }
            return resultMapping;
        }

        /// <summary>
        /// The key is the locator name, or Locator.SubField when the entity type reads a subfield;
        /// entity types A and B both reading Addr.Street give Addr.Street mapped to A and B. Entity
        /// types without a source locator are left out.
        /// </summary>
        private void FillContentLocatorResultMapping(EntityType entityType, Dictionary<string, List<string>> resultMapping)
        {
            // find out the source locator for this entity type
            string sourceLocatorName = string.Empty;
            if (string.IsNullOrEmpty(entityType.SourceSubField))
            {
                sourceLocatorName = entityType.SourceLocatorName;
            }
            else
            {
                sourceLocatorName = string.Format("{0}.{1}", entityType.SourceLocatorName, entityType.SourceSubField);
            }

            if (!String.IsNullOrEmpty(sourceLocatorName))
            {
                List<string> entityTypes;
                if (!resultMapping.TryGetValue(sourceLocatorName, out entityTypes))
                {
                    entityTypes = new List<string>();
                    resultMapping.Add(sourceLocatorName, entityTypes);
                }
                entityTypes.Add(entityType.Name);
            }
        }

        /// <summary>
        /// Collects forward search matches page by page, then creates one entity per match in the
        /// category named by its entity type, with role match and locations.
        /// </summary>
        private void SaveForwardSearchMatchingResults(Document document)
        {
            #region Variable decleration and page loop
            Dictionary<string, List<string>> resultMapping = GetContentLocatorResultMapping();

            Dictionary<string, EntityTypeMatches> entityTypeMatches = new Dictionary<string, EntityTypeMatches>();
            foreach (Page p in document.Pages)
            {
                GetForwardSearchPageMatches(document, p, resultMapping, entityTypeMatches);
            }
            #endregion

            // create the entitities and add them to the matching categories for the entity types
            foreach (EntityTypeMatches typeMatch in entityTypeMatches.Values)
            {
                var e = document.Categories.Where(c => c.CategoryName == typeMatch.EntityTypeName).FirstOrDefault();
                foreach (EntityMatch em in typeMatch.EntityMatches)
                {
                    Entity newEntity = new Entity();
                    newEntity.Text = em.EntityText;
                    newEntity.ExternalID = em.ExternalID;
                    newEntity.Confidence = em.Confidence;

                    e.AddEntity(newEntity);

                    if (em.RoleMatch != null)
                    {
                        newEntity.AddRoleMatch(em.RoleMatch);
                    }

                    foreach (EntityLocation loc in em.Locations)
                    {
                        newEntity.AddLocation(loc);
                    }
                }
            }
        }

        /// <summary>
        /// Collects text and zone matches per page, then creates plain entities and grouped
        /// entities in their categories. Grouped entities get their subfields from the entity type,
        /// and subfield matches with names the type does not have are dropped.
        /// </summary>
        private void SaveContentLocatorMatchingResults(Document document)
        {
            #region Variable decleration and page loop

            Dictionary<string, List<string>> resultMapping = GetContentLocatorResultMapping();

            Dictionary<string, EntityTypeMatches> entityTypeMatches = new Dictionary<string, EntityTypeMatches>();
            Dictionary<string, EntityTypeGroupMatches> entityTypeGroupMatches = new Dictionary<string, EntityTypeGroupMatches>();

            foreach (Page p in document.Pages)
            {
                GetTextBasedContentLocatorPageMatches(p, resultMapping, entityTypeMatches, entityTypeGroupMatches);

                GetZoneBasedEntityPageMatches(p, resultMapping, entityTypeMatches, entityTypeGroupMatches);
            }
            #endregion

            // create the entitities and add them to the matching categories for the entity types
            foreach (EntityTypeMatches typeMatch in entityTypeMatches.Values)
            {
                var e = document.Categories.Where(c => c.CategoryName == typeMatch.EntityTypeName).FirstOrDefault();
                foreach (EntityMatch em in typeMatch.EntityMatches)
                {
                    Entity newEntity = new Entity();
                    newEntity.Text = em.EntityText;
                    newEntity.ExternalID = em.ExternalID;
                    newEntity.Confidence = em.Confidence;

                    e.AddEntity(newEntity);

                    if (em.RoleMatch != null)
                    {
                        newEntity.AddRoleMatch(em.RoleMatch);
                    }

                    foreach (EntityLocation loc in em.Locations)
                    {
                        newEntity.AddLocation(loc);
                    }
                }
            }

            // create grouped entities for matched locations of grouped entity types
            foreach (EntityTypeGroupMatches typeGroupMatch in entityTypeGroupMatches.Values)
            {
                var e = document.Categories.Where(c => c.CategoryName == typeGroupMatch.EntityTypeName).FirstOrDefault();
                foreach (EntityGroupMatch groupMatch in typeGroupMatch.GroupMatches)
                {
                    Entity newEntity = new Entity();

                    // The entity type comes from this level's result mapping, so
                    // GetEntityTypeByName finds it here.
                    EntityType entityTypeToAddSubfields = GetEntityTypeByName(typeGroupMatch.EntityTypeName);
                    entityTypeToAddSubfields.InitializeEntitySubfields(newEntity);

                    newEntity.Text = groupMatch.Text;
                    newEntity.Confidence = groupMatch.Confidence;

                    newEntity.AddLocation(groupMatch.GroupLocation);

                    foreach (EntityGroupSubFieldMatch subfieldMatch in groupMatch.SubfieldMatches)
                    {
                        EntitySubField newSubfield = newEntity.GetSubfieldByName(subfieldMatch.SubfieldName);
                        if (newSubfield != null)
                        {
                            newSubfield.Text = subfieldMatch.EntityText;
                            newSubfield.AddLocation(subfieldMatch.Location);
                        }
                    }

                    e.AddEntity(newEntity);
                }
            }
        }

        /// <summary>
        /// Zone matches become entity locations from their rectangles on the page. A zone with
        /// subfields produces a group match with one subfield location each, and others produce
        /// plain entity locations; zones whose locator is not mapped produce nothing.
        /// </summary>
        private static void GetZoneBasedEntityPageMatches(Page page, Dictionary<string, List<string>> resultMapping,
            Dictionary<string, EntityTypeMatches> entityTypeMatches, Dictionary<string, EntityTypeGroupMatches> entityTypeGroupMatches)
        {
            foreach (ZoneMatch zoneMatch in page.ZoneMatches)
            {
                List<string> entityTypeNames;
                if (!resultMapping.TryGetValue(zoneMatch.LocatorName, out entityTypeNames))
                {
                    entityTypeNames = _emptyList;
                }

                // Empty when the locator name has no dot, in which case the match carries no
                // locator subfield name.
                string subfieldName = GetSubfieldName(zoneMatch.LocatorName);

                foreach (string entityTypeName in entityTypeNames)
                {
                    if (zoneMatch.HasSubfields)
                    {
                        EntityLocation loc = new EntityLocation();
                        loc.SetLocationZone(zoneMatch.Left, zoneMatch.Top, zoneMatch.Width, zoneMatch.Height, page.PageIndex);

                        EntityTypeGroupMatches entityMatchForThisType;
                        if (!entityTypeGroupMatches.TryGetValue(entityTypeName, out entityMatchForThisType))
                        {
                            entityMatchForThisType = new EntityTypeGroupMatches(entityTypeName);
                            entityTypeGroupMatches.Add(entityTypeName, entityMatchForThisType);
                        }

                        EntityGroupMatch groupMatch = new EntityGroupMatch(zoneMatch.Text, loc, zoneMatch.Confidence);
                        foreach (var subfield in zoneMatch.Subfields)
                        {
                            EntityLocation subfieldLoc = new EntityLocation();
                            subfieldLoc.SetLocationZone(subfield.Left, subfield.Top, subfield.Width, subfield.Height, page.PageIndex);

                            EntityGroupSubFieldMatch subfieldMatch = new EntityGroupSubFieldMatch(subfield.Text, subfield.SubfieldName, subfieldLoc);

                            groupMatch.AddSubfieldMatch(subfieldMatch);
                        }

                        groupMatch.LocatorSubfieldName = subfieldName;
                        entityMatchForThisType.AddGroupMatch(groupMatch);
                    }
                    else
                    {
                        EntityLocation loc = new EntityLocation();
                        loc.SetLocationZone(zoneMatch.Left, zoneMatch.Top, zoneMatch.Width, zoneMatch.Height, page.PageIndex);

                        EntityTypeMatches entityMatchForThisType;
                        if (!entityTypeMatches.TryGetValue(entityTypeName, out entityMatchForThisType))
                        {
                            bool needMappedRole = false;
                            entityMatchForThisType = new EntityTypeMatches(entityTypeName, needMappedRole);
                            entityTypeMatches.Add(entityTypeName, entityMatchForThisType);
                        }

                        string text = zoneMatch.Text;
                        entityMatchForThisType.AddEntityLocation(text, text, loc, zoneMatch.Confidence, null, null, subfieldName);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers every non-empty, non-ignored locator match on the page, resolves overlaps, and
        /// records each survivor for every entity type mapped to its locator name. Matches with
        /// children also produce group matches, and a second pass attaches their children as
        /// subfield matches.
        /// </summary>
        private static void GetTextBasedContentLocatorPageMatches(Page page, Dictionary<string, List<string>> resultMapping,
            Dictionary<string, EntityTypeMatches> entityTypeMatches, Dictionary<string, EntityTypeGroupMatches> entityTypeGroupMatches)
        {
            List<WordMatch> allMatches = new List<WordMatch>();
            foreach (Paragraph p in page.Paragraphs)
            {
                foreach (Sentence s in p.Sentences)
                {
                    for (int currentIndex = 0; currentIndex < s.Words.Count; currentIndex++)
                    {
                        Word w = s.Words[currentIndex];
                        if (w.HasContentLocatorMatches)
                        {
                            foreach (ContentLocatorMatch match in w.ContentLocatorMatches)
                            {
                                // don't bother with ignored matches or matches with no words
                                if (match.Ignored || match.Words.Count == 0)
                                {
                                    continue;
                                }

                                // FirstWordIndex is the index within the match's own sentence;
                                // matchesOverlap compares sentences first, so matches from
                                // different sentences can share one list.
                                allMatches.Add(new WordMatch(currentIndex, match));
                            }
                        }
                    }
                }
            }

            // if no matches found no need to continue
            if (allMatches.Count == 0)
            {
                return;
            }


            // false selects length-based clearing instead of the phrase rule.
            allMatches = ClearOverlappingMatches(allMatches, false);

            List<GroupMatch> groupMatchParents = new List<GroupMatch>();
            foreach (var match in allMatches)
            {
                ContentLocatorMatch contentLocatorMatch = match.TextMatch as ContentLocatorMatch;
                string subfieldName = GetSubfieldName(contentLocatorMatch.LocatorName);

                List<string> entityTypeNames;
                if (!resultMapping.TryGetValue(contentLocatorMatch.LocatorName, out entityTypeNames))
                {
                    entityTypeNames = _emptyList;
                }

                foreach (string entityTypeName in entityTypeNames)
                {
                    string entityText;
                    EntityLocation loc;

                    GetLocationFromTextMatch(contentLocatorMatch.Words, out entityText, out loc);

                    EntityTypeMatches entityMatchForThisType;
                    if (!entityTypeMatches.TryGetValue(entityTypeName, out entityMatchForThisType))
                    {
                        bool needMappedRole = false;
                        entityMatchForThisType = new EntityTypeMatches(entityTypeName, needMappedRole);
                        entityTypeMatches.Add(entityTypeName, entityMatchForThisType);
                    }

                    // The entity text is the ExternalID when the match has one, otherwise the
                    // matched words; the location text is always the matched words.
                    string text = contentLocatorMatch.ExternalID;
                    if (String.IsNullOrEmpty(text))
                    {
                        text = entityText;
                    }
                    entityMatchForThisType.AddEntityLocation(text, entityText, loc, contentLocatorMatch.Confidence, null,
                        null, subfieldName);
                }

                // if there are children of this match, then we need to create an additional entity to store the whole group
                if (contentLocatorMatch.Children != null)
                {
                    // A match on Addr.Street with children adds a group match for the types mapped
                    // to Addr, with Street as its subfield.
                    string groupLocatorName = GetLocatorNameWithoutSubfield(contentLocatorMatch.LocatorName);
                    string groupSubfieldName = GetSubfieldName(contentLocatorMatch.LocatorName);

                    entityTypeNames = null;
                    if (!resultMapping.TryGetValue(groupLocatorName, out entityTypeNames))
                    {
                        entityTypeNames = _emptyList;
                    }

                    foreach (string entityTypeName in entityTypeNames)
                    {
                        string entityText;
                        EntityLocation loc;

                        GetLocationFromTextMatch(contentLocatorMatch.Words, out entityText, out loc);

                        EntityTypeGroupMatches entityMatchForThisType;
                        if (!entityTypeGroupMatches.TryGetValue(entityTypeName, out entityMatchForThisType))
                        {
                            entityMatchForThisType = new EntityTypeGroupMatches(entityTypeName);
                            entityTypeGroupMatches.Add(entityTypeName, entityMatchForThisType);
                        }

                        EntityGroupMatch groupMatch = new EntityGroupMatch(entityText, loc, contentLocatorMatch.Confidence);

                        if (!String.IsNullOrEmpty(groupSubfieldName))
                        {
                            EntityGroupSubFieldMatch subfieldMatch = new EntityGroupSubFieldMatch(entityText, groupSubfieldName, loc);

                            groupMatch.AddSubfieldMatch(subfieldMatch);
                        }
                        groupMatchParents.Add(new GroupMatch() { ParentMatch = contentLocatorMatch, EntityGroupMatch = groupMatch });
                        entityMatchForThisType.AddGroupMatch(groupMatch);
                    }
                }
            }

            // The second pass attaches every match whose Parent is a recorded group parent as a
            // subfield match of that group, provided its locator name carries a subfield.
            if (groupMatchParents.Count > 0)
            {
                foreach (var match in allMatches)
                {
                    ContentLocatorMatch contentLocatorMatch = match.TextMatch as ContentLocatorMatch;

                    List<string> subGroupEntityTypeNames;
                    if (!resultMapping.TryGetValue(contentLocatorMatch.LocatorName, out subGroupEntityTypeNames))
                    {
                        subGroupEntityTypeNames = _emptyList;
                    }

                    if (contentLocatorMatch.Parent != null)
                    {
                        string subFieldName = GetSubfieldName(contentLocatorMatch.LocatorName);
                        ContentLocatorMatch parentCLMTextMatch = contentLocatorMatch.Parent as ContentLocatorMatch;
                        foreach (var groupMatchParent in groupMatchParents)
                        {
                            if (groupMatchParent.ParentMatch == parentCLMTextMatch)
                            {
                                string entityText;
                                EntityLocation loc;
                                GetLocationFromTextMatch(contentLocatorMatch.Words, out entityText, out loc);

                                if (!String.IsNullOrEmpty(subFieldName))
                                {
                                    EntityGroupSubFieldMatch subfieldMatch = new EntityGroupSubFieldMatch(entityText, subFieldName, loc);
                                    groupMatchParent.EntityGroupMatch.AddSubfieldMatch(subfieldMatch);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects forward search matches on the page and resolves overlaps. A match overlapping
        /// an existing entity of its entity type only adds its role match to that entity; the
        /// remaining matches become new entity locations with role match and keywords.
        /// </summary>
        private static void GetForwardSearchPageMatches(Document document, Page page, Dictionary<string, List<string>> resultMapping, Dictionary<string, EntityTypeMatches> entityTypeMatches)
        {
            var allMatches = new List<WordMatch>();
            HashSet<string> entityTypes = new HashSet<string>();

            foreach (Paragraph p in page.Paragraphs)
            {
                foreach (Sentence s in p.Sentences)
                {
                    for (int currentIndex = 0; currentIndex < s.Words.Count; currentIndex++)
                    {
                        Word w = s.Words[currentIndex];
                        if (w.HasForwardSearchMatches)
                        {
                            foreach (ForwardSearchMatch match in w.ForwardSearchMatches)
                            {
                                // don't bother with ignored matches or matches with no words
                                if (match.Ignored || match.Words.Count == 0)
                                {
                                    continue;
                                }

                                allMatches.Add(new WordMatch(currentIndex, match));
                                // The entity types seen on this page decide which existing
                                // categories are checked for overlaps.
                                entityTypes.Add(match.EntityType);
                            }
                        }
                    }
                }
            }

            // if no matches found no need to continue
            if (allMatches.Count == 0)
            {
                return;
            }


            allMatches = ClearOverlappingMatches(allMatches, false);

            // first check if the matches can be mapped on already existing fields of the correct entity type
            foreach (string entityType in entityTypes)
            {
                // Entities without a location, or whose first text item is not a Word, are
                // skipped.
                var existingCategory = document.Categories.FirstOrDefault(cat => cat.CategoryName == entityType);

                if (existingCategory != null)
                {
                    foreach (var existingEntity in existingCategory.Entities)
                    {
                        EntityLocation existingEntityLoc = existingEntity.Locations.FirstOrDefault();
                        if (existingEntityLoc == null)
                            continue;

                        Word firstWord = existingEntityLoc.TextItems.FirstOrDefault() as Word;
                        if (firstWord == null)
                            continue;

                        Sentence sentence = firstWord.OwnerSentence;
                        Paragraph paragraph = sentence.OwnerParagraph;

                        var tmpContentLocatorMatch = new ContentLocatorMatch();

                        foreach (var textItem in existingEntityLoc.TextItems)
                        {
                            tmpContentLocatorMatch.Words.Add(textItem as Word);
                        }
                        // A temporary match over the existing entity's words lets matchesOverlap
                        // compare it with the new matches.
                        var tmpWordMatch = new WordMatch(sentence.Words.IndexOf(firstWord), tmpContentLocatorMatch);
                        for (int index = allMatches.Count - 1; index >= 0; index--)
                        {
                            var newMatch = allMatches[index];
                            ForwardSearchMatch newFwsMatch = (newMatch.TextMatch as ForwardSearchMatch);
                            if (newFwsMatch.EntityType != existingCategory.CategoryName)
                                continue;

                            // Only the first overlapping match, scanning from the end, is
                            // absorbed, and the role match is added only if the entity has none
                            // for that schema, so each existing entity takes at most one new
                            // match.
                            if (matchesOverlap(newMatch, tmpWordMatch))
                            {
                                if (existingEntity.RoleMatches.FirstOrDefault(rm => rm.RoleSchema == newFwsMatch.RoleSchema) == null)
                                {
                                    existingEntity.AddRoleMatch(newFwsMatch.RoleMatch);
                                }
                                allMatches.RemoveAt(index);
                                break;
                            }


                        }
                    }
                }
            }

            // now create new entities for not matched matches
            foreach (WordMatch match in allMatches)
            {
                ForwardSearchMatch trainableFieldTextMatch = match.TextMatch as ForwardSearchMatch;

                string entityType = trainableFieldTextMatch.EntityType;
                // Matches without an entity type are dropped.
                if (String.IsNullOrEmpty(entityType))
                {
                    continue;
                }

                string entityText;
                EntityLocation loc;
                GetLocationFromTextMatch(trainableFieldTextMatch.Words, out entityText, out loc);

                EntityTypeMatches entityMatchForThisType;
                if (!entityTypeMatches.TryGetValue(entityType, out entityMatchForThisType))
                {
                    bool needMappedRole = false;
                    entityMatchForThisType = new EntityTypeMatches(entityType, needMappedRole);
                    entityTypeMatches.Add(entityType, entityMatchForThisType);
                }

                entityMatchForThisType.AddEntityLocation(entityText, entityText, loc, trainableFieldTextMatch.Confidence, trainableFieldTextMatch.RoleMatch, trainableFieldTextMatch.Keywords, null);
            }
        }

        /// <summary>
        /// Everything after the first dot: Addr.Street gives Street, A.B.C gives B.C, and a name
        /// without a dot gives an empty string.
        /// </summary>
        private static string GetSubfieldName(string combinedName)
        {
            int dotIndex = combinedName.IndexOf('.');
            if (dotIndex == -1)
            {
                return "";
            }

            return combinedName.Substring(dotIndex + 1);
        }

        /// <summary>
        /// Everything before the first dot: Addr.Street gives Addr, and a name without a dot is
        /// returned unchanged.
        /// </summary>
        private static string GetLocatorNameWithoutSubfield(string combinedName)
        {
            int dotIndex = combinedName.IndexOf('.');
            if (dotIndex == -1)
            {
                return combinedName;
            }

            return combinedName.Substring(0, dotIndex);
        }


        /// <summary>
        /// Compares every pair of top-level, non-ignored matches. When one has a higher priority
        /// than an overlapping other and does not allow overlap, the other's Ignored flag is set on
        /// the match object itself, so the change persists beyond this list. Ignored matches are
        /// then filtered out.
        /// </summary>
        private static List<WordMatch> clearOverlappingMatchesByOverlapPriority(List<WordMatch> wordsMatches)
        {

            for (int i = 0; i < wordsMatches.Count; i++)
            {
                var word1 = wordsMatches[i];

                if (word1.TextMatch.Parent != null || word1.TextMatch.Ignored)
                    continue;

                for (int j = 0; j < wordsMatches.Count; j++)
                {
                    if (i == j)
                        continue;

                    var word2 = wordsMatches[j];

                    if (word1.TextMatch.MatchOverlapPriority != word2.TextMatch.MatchOverlapPriority
                        && word2.TextMatch.Parent == null
                        && !word2.TextMatch.Ignored
                        && !word1.TextMatch.AllowMatchOverlap
                        && word1.TextMatch.MatchOverlapPriority.IsHigherThan(word2.TextMatch.MatchOverlapPriority)
                        && matchesOverlap(word1, word2))
                    {
                        word2.TextMatch.Ignored = true;
                    }
                }
            }
            wordsMatches = wordsMatches.Where(x => !x.TextMatch.Ignored).ToList();
            return wordsMatches;
        }

        /// <summary>
        /// Sorts by covered length, longest first. Each top-level match removes every later
        /// top-level match it overlaps, regardless of priority or AllowMatchOverlap, and marks that
        /// match's children Ignored; the removed match's own Ignored flag is not set.
        /// </summary>
        private static List<WordMatch> ClearOverlappingMatchesForPhrases(List<WordMatch> wordsMatches)
        {
            wordsMatches = wordsMatches.OrderByDescending(x => x.CoveredTextLength).ToList();
            for (int i = 0; i < wordsMatches.Count - 1; i++)
            {
                var word1 = wordsMatches[i];

                if (word1.TextMatch.Parent != null)
                    continue;

                // Walking j from the end keeps indices at or below i unchanged when an entry is
                // removed.
                for (int j = wordsMatches.Count - 1; j > i; j--)
                {
                    var word2 = wordsMatches[j];
                    if (word2.TextMatch.Parent == null && matchesOverlap(word1, word2))
                    {
                        wordsMatches.RemoveAt(j);
                        if (word2.TextMatch.Children != null)
                        {
                            foreach (ITextMatch tm in word2.TextMatch.Children)
                            {
                                tm.Ignored = true;
                            }
                        }
                    }
                }
            }
            wordsMatches = wordsMatches.Where(x => !x.TextMatch.Ignored).ToList();
            return wordsMatches;
        }

        /// <summary>
        /// Sorts by covered length, longest first. A later top-level match is dropped only if it
        /// overlaps, is strictly shorter, has the same priority, and the longer one does not allow
        /// overlap. The dropped match and its children are marked Ignored.
        /// </summary>
        private static List<WordMatch> ClearOverlappingMatchesByLength(List<WordMatch> wordsMatches)
        {
            wordsMatches = wordsMatches.OrderByDescending(x => x.CoveredTextLength).ToList();
            for (int i = 0; i < wordsMatches.Count - 1; i++)
            {
                var word1 = wordsMatches[i];

                if (word1.TextMatch.Parent != null)
                    continue;

                for (int j = wordsMatches.Count - 1; j > i; j--)
                {
                    var word2 = wordsMatches[j];
                    if (word2.TextMatch.Parent == null && matchesOverlap(word1, word2) && word2.CoveredTextLength < word1.CoveredTextLength)
                    {
                        if (!word1.TextMatch.AllowMatchOverlap && word1.TextMatch.MatchOverlapPriority == word2.TextMatch.MatchOverlapPriority)
                        {
                            word2.TextMatch.Ignored = true;
                            wordsMatches.RemoveAt(j);
                            if (word2.TextMatch.Children != null)
                            {
                                foreach (ITextMatch tm in word2.TextMatch.Children)
                                {
                                    tm.Ignored = true;
                                }
                            }
                        }
                    }
                }
            }
            wordsMatches = wordsMatches.Where(x => !x.TextMatch.Ignored).ToList();
            return wordsMatches;
        }

        /// <summary>
        /// Fewer than two matches are returned unchanged, neither filtered nor sorted. Otherwise
        /// priority clearing comes first, then the phrase or length rule, and the result is sorted
        /// by covered length, longest first.
        /// </summary>
        private static List<WordMatch> ClearOverlappingMatches(List<WordMatch> wordsMatches, bool isPhraseCreation)
        {
            //no need to clear if there are no items or only one item
            if (wordsMatches.Count < 2)
            {
                return wordsMatches;
            }

            //clear matches basing on MatchOverlapPriority
            wordsMatches = clearOverlappingMatchesByOverlapPriority(wordsMatches);

            //clear matches basing on the lentgh of match
            if (isPhraseCreation)
            {
                //clears Children matches to keep the info if there is a field in a table created (should be handled better)
                wordsMatches = ClearOverlappingMatchesForPhrases(wordsMatches);
            }
            else
            {
                wordsMatches = ClearOverlappingMatchesByLength(wordsMatches);
            }

            wordsMatches = wordsMatches.Where(x => !x.TextMatch.Ignored).OrderByDescending(x => x.CoveredTextLength).ToList();

            return wordsMatches;
        }

        /// <summary>
        /// Tells whether two matches cover common text, checked in three ways depending on whether
        /// they share a sentence, a paragraph, or neither.
        /// </summary>
        private static bool matchesOverlap(WordMatch a, WordMatch b)
        {
            // Matches whose vertical extents do not touch never overlap, whatever their words.
            if (a.Bottom < b.Top || b.Bottom < a.Top)
            {
                return false;
            }

            if (a.StartSentence == b.StartSentence)
            {
                // In the same sentence, the word index ranges are compared as closed intervals:
                // words 2..4 and 4..6 overlap, and 2..4 and 5..6 do not.
                int aLeft = a.FirstWordIndex;
                int aRight = aLeft + a.TextMatch.Words.Count - 1;

                int bLeft = b.FirstWordIndex;
                int bRight = bLeft + b.TextMatch.Words.Count - 1;

                return aLeft <= bRight && !(bLeft > aRight);

            }

            if (a.StartParagraph == b.StartParagraph)
            {
                // In the same paragraph, character spans are compared as half-open ranges from the
                // first word's offset to the last word's end; a span ending at 13 and one starting
                // at 13 do not overlap.
                Word aFirstWord = a.TextMatch.Words.First();
                Word bFirstWord = b.TextMatch.Words.First();

                int aLeft = a.StartSentence.SentenceOffset + aFirstWord.WordOffset;
                int bLeft = b.StartSentence.SentenceOffset + bFirstWord.WordOffset;

                Word aLastWord = a.TextMatch.Words.Last();
                Word bLastWord = b.TextMatch.Words.Last();

                int aRight = a.EndSentence.SentenceOffset + aLastWord.WordOffset + aLastWord.TotalTextLength;
                int bRight = b.EndSentence.SentenceOffset + bLastWord.WordOffset + bLastWord.TotalTextLength;

                return aLeft < bRight && bLeft < aRight;
            }
            else
            {
                // Across paragraphs, the matches overlap only if they contain the same word
                // object.
                foreach (Word aw in a.TextMatch.Words)
                {
                    if (b.TextMatch.Words.Contains(aw))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A single word gives its own text. For several words the texts are joined with one space
        /// after each word that has following whitespace, except the last, so Main with two
        /// trailing spaces and St gives Main St, while 12, / and 05 without spaces give 12/05.
        /// </summary>
        private static void GetLocationFromTextMatch(IList<Word> words, out string entityText, out EntityLocation location)
        {
            location = new EntityLocation();
            if (words.Count == 1)
            {
                Word firstWord = words[0];
                location.AddTextItem(firstWord);
                entityText = firstWord.Text;
                return;
            }

            StringBuilder entityTextSb = new StringBuilder();
            int numWords = words.Count;
            for (int i = 0, j = numWords - 1; i <= j; i++)
            {
                Word wordInMatch = words[i];
                entityTextSb.Append(wordInMatch.Text);
                if (wordInMatch.FollowingWhitespaces.Count > 0 && i < j)
                {
                    entityTextSb.Append(" ");
                }
                location.AddTextItem(wordInMatch);
            }
            entityText = entityTextSb.ToString();
        }
        #region copmlex project items replacing

        /// <summary>
        /// Used only by ExecuteContentLocator: all categories are cleared and just the test entity
        /// category and field category are added.
        /// </summary>
        private void createCategoriesInDocument(Document document, string entityTypeName, string fieldName)
        {
            document.DocumentTypeName = Name;
            document.ClearAllCategories();

            // add the entity category and the needed role categories, it's better to do this
            // even if no locator has to be executed in case a method uses the categories to do some processing on the data
            // (like a grouping method)
            EntityCategory entityCategory = new EntityCategory();
            entityCategory.CategoryName = entityTypeName;
            document.AddEntityCategory(entityCategory);

            FieldCategory fieldCategory = new FieldCategory();
            fieldCategory.CategoryName = fieldName;
            document.AddFieldCategory(fieldCategory);
        }

        /// <summary>
        /// Without preserveEntities every category is rebuilt. With it, entity categories of
        /// unknown types are removed, old field names are converted, and then field categories of
        /// unknown types are removed. Categories are then created or moved so that their order
        /// matches the type lists.
        /// </summary>
        internal void CreateCategoriesInDocument(Document document, bool preserveEntities)
        {
            document.DocumentTypeName = Name;

            if (preserveEntities)
            {
                // remove all categories which don't exist anymore
                for (int i = document.Categories.Count - 1; i >= 0; i--)
                {
                    EntityCategory ec = document.Categories[i] as EntityCategory;
                    if (!ContainsEntityTypeName(ec.CategoryName))
                    {
                        document.RemoveEntityCategory(ec);
                    }
                }

                // Runs before stale field categories are removed, so values in categories named by
                // old names can be moved first.
                ConvertOldFieldNames(document);

                for (int i = document.FieldCategories.Count - 1; i >= 0; i--)
                {
                    FieldCategory fc = document.FieldCategories[i] as FieldCategory;
                    if (!ContainsFieldTypeName(fc.CategoryName))
                    {
                        document.RemoveFieldCategory(fc);
                    }
                }
            }
            else
            {
                document.ClearAllCategories();
            }


            // add/create entrypes categories in correct order
            for (int i = 0; i < this.Entities.Count; i++)
            {
                EntityType entType = this.Entities[i];
                AddEntityCategoryToDocument(document, entType, i);
            }


            // add/create field types categories in correct order
            for (int i = 0; i < this.Fields.Count; i++)
            {
                FieldType fieldType = this.Fields[i];
                AddFieldCategoryToDocument(document, fieldType, i);
            }


            // remove everything training fields from the additional fields list
            if (!preserveEntities)
            {
                // Additional trained fields are cleared only when nothing is preserved.
                document.AdditionalTrainedFields.ClearFields();
            }
        }

        /// <summary>
        /// Ensures the category exists at entityTypeIndex, either appending and moving a new one or
        /// moving an existing one. Its role schema names are reset to the mapped schemas that still
        /// exist here.
        /// </summary>
        private void AddEntityCategoryToDocument(Document document, EntityType entityType, int entityTypeIndex)
        {
            EntityCategory entityCategory = document.Categories.FirstOrDefault(c => c.CategoryName == entityType.Name);
            if (entityCategory == null)
            {
                entityCategory = new EntityCategory();
                entityCategory.CategoryName = entityType.Name;

                document.AddEntityCategory(entityCategory);
                if (document.Categories.Count - 1 != entityTypeIndex)
                {
                    document.MoveEntityCategory(document.Categories.Count - 1, entityTypeIndex);
                }
            }
            else
            {
                int pos = document.Categories.IndexOf(entityCategory);
                if (pos != entityTypeIndex)
                {
                    document.MoveEntityCategory(pos, entityTypeIndex);
                }
            }

            // since role schemas can be missing my models, create the entity category
            // using only existing role schemas
            var roleSchemas = new List<string>();
            foreach (string roleSchemaName in entityType.MappedRoleSchemas)
            {
                if (ContainsRoleSchema(roleSchemaName))
                {
                    GetRoleSchemaByName(roleSchemaName);
                    roleSchemas.Add(roleSchemaName);
                }
            }

            entityCategory.SetRoleSchemaNames(roleSchemas);
        }

        /// <summary>
        /// Same placement rule as for entity categories. The role schemas come from the mapped
        /// entity types and schema-only mappings, limited to schemas that exist, and subfield
        /// categories are set for field types with subfields when a non-empty list can be built.
        /// </summary>
        private FieldCategory AddFieldCategoryToDocument(Document document, FieldType fieldType, int fieldTypeIndex)
        {
            FieldCategory fieldCategory = document.FieldCategories.FirstOrDefault(c => c.CategoryName == fieldType.Name);

            if (fieldCategory == null)
            {
                fieldCategory = new FieldCategory();
                fieldCategory.CategoryName = fieldType.Name;
                document.AddFieldCategory(fieldCategory);

                if (document.FieldCategories.Count - 1 != fieldTypeIndex)
                {
                    document.MoveFieldCategory(document.FieldCategories.Count - 1, fieldTypeIndex);
                }
            }
            else
            {
                int pos = document.FieldCategories.IndexOf(fieldCategory);
                if (pos != fieldTypeIndex)
                {
                    document.MoveFieldCategory(pos, fieldTypeIndex);
                }
            }

            // since role schemas can be missing my models, create the field category
            // using only existing role schemas
            var fieldRoleSchemas = new List<string>();
            foreach (string roleSchemaName in GetMappedRoleSchemasFromEntities(fieldType))
            {
                if (ContainsRoleSchema(roleSchemaName))
                {
                    GetRoleSchemaByName(roleSchemaName);
                    fieldRoleSchemas.Add(roleSchemaName);
                }
            }

            fieldCategory.SetRoleSchemaNames(fieldRoleSchemas);

            if (fieldType.HasSubFields)
            {
                var subfieldCategories = GetMappedSubfieldCategories(fieldType);
                if (subfieldCategories != null && subfieldCategories.Count > 0)
                {
                    fieldCategory.SetSubfieldCategories(subfieldCategories);
                }
            }

            return fieldCategory;
        }

        /// <summary>
        /// Prefers the subfield layout of a mapped grouped entity type and falls back to the field
        /// type's own subfields, which carry no role schemas.
        /// </summary>
        private List<SubfieldCategory> GetMappedSubfieldCategories(FieldType fieldType)
        {
            List<SubfieldCategory> groupedEntitySubFields = null;

            if (!fieldType.HasSubFields)
                return null;

            groupedEntitySubFields = GetMappendSubfieldCategoriesFromGroupedEntityType(fieldType);
            if (groupedEntitySubFields == null)
            {
                groupedEntitySubFields = GetSubfieldCategoriesFromSubfields(fieldType);
            }
            return groupedEntitySubFields;
        }

        private List<SubfieldCategory> GetSubfieldCategoriesFromSubfields(FieldType fieldType)
        {
            List<SubfieldCategory> groupedSubfieldCategories = null;

            groupedSubfieldCategories = new List<SubfieldCategory>();
            foreach (var subfield in fieldType.SubFields)
            {
                SubfieldCategory subfieldCategory = new SubfieldCategory();
                subfieldCategory.SubfieldName = subfield.Name;
                groupedSubfieldCategories.Add(subfieldCategory);
            }

            return groupedSubfieldCategories;
        }

        /// <summary>
        /// If several mappings name grouped entity types, each one replaces the list, so the last
        /// grouped type wins. Each subfield's role schemas are the union of schemas mapped by its
        /// named entity types and of existing schema-only mappings; null means no grouped type was
        /// found.
        /// </summary>
        private List<SubfieldCategory> GetMappendSubfieldCategoriesFromGroupedEntityType(FieldType fieldType)
        {
            List<SubfieldCategory> groupedEntitySubFields = null;
            foreach (FieldResultMapping mapping in fieldType.FieldResultMappings)
            {
                // is the first defined entity type a grouped entity type
                if (!string.IsNullOrEmpty(mapping.EntityTypeName))
                {
                    EntityType entityType = null;
                    if (ContainsEntityTypeName(mapping.EntityTypeName))
                    {
                        entityType = GetEntityTypeByName(mapping.EntityTypeName);
                    }

                    if (entityType != null && entityType.IsGroupedEntity)
                    {
                        // create a unique set of assignable roles per-subfield
                        groupedEntitySubFields = new List<SubfieldCategory>();
                        foreach (var subfield in entityType.EntityGroupInputSources)
                        {
                            SubfieldCategory subfieldCategory = new SubfieldCategory();
                            subfieldCategory.SubfieldName = subfield.Name;                          

                            HashSet<string> subfieldRoleSchemas = new HashSet<string>();
                            foreach (var subfieldMapping in subfield.FieldResultMappings)
                            {
                                if (!string.IsNullOrEmpty(subfieldMapping.EntityTypeName))
                                {
                                    EntityType subfieldEntityType = null;
                                    if (ContainsEntityTypeName(subfieldMapping.EntityTypeName))
                                    {
                                        subfieldEntityType = GetEntityTypeByName(subfieldMapping.EntityTypeName);
                                    }

                                    if (subfieldEntityType != null)
                                    {
                                        foreach (string roleSchemaName in subfieldEntityType.MappedRoleSchemas)
                                        {
                                            subfieldRoleSchemas.Add(roleSchemaName);
                                        }
                                    }
                                }
                                else if (!string.IsNullOrEmpty(subfieldMapping.RoleSchemaName) && ContainsRoleSchema(subfieldMapping.RoleSchemaName))
                                {
                                    subfieldRoleSchemas.Add(subfieldMapping.RoleSchemaName);
                                }
                            }
                            subfieldCategory.SetRoleSchemaNames(subfieldRoleSchemas.ToList());
                            groupedEntitySubFields.Add(subfieldCategory);
                        }
                    }
                }
            }
            return groupedEntitySubFields;
        }

        /// <summary>
        /// Unions the role schemas mapped by each named entity type with the existing schemas of
        /// schema-only mappings. Schemas coming from entity types are not checked for existence
        /// here, which is why callers filter with ContainsRoleSchema.
        /// </summary>
        private List<string> GetMappedRoleSchemasFromEntities(FieldType fieldType)
        {
            HashSet<string> fieldRoleSchemas = new HashSet<string>();
            foreach (FieldResultMapping mapping in fieldType.FieldResultMappings)
            {
                if (!string.IsNullOrEmpty(mapping.EntityTypeName))
                {
                    // collect the role schemas for all entities in the mapping
                    EntityType entityType = null;
                    if (ContainsEntityTypeName(mapping.EntityTypeName))
                    {
                        entityType = GetEntityTypeByName(mapping.EntityTypeName);
                    }

                    if (entityType != null)
                    {
                        foreach (string roleSchemaName in entityType.MappedRoleSchemas)
                        {
                            fieldRoleSchemas.Add(roleSchemaName);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(mapping.RoleSchemaName) && ContainsRoleSchema(mapping.RoleSchemaName))
                {
                    fieldRoleSchemas.Add(mapping.RoleSchemaName);
                }
            }
            return fieldRoleSchemas.ToList();
        }


        /// <summary>
        /// Moves values out of field categories named by old names, in four passes per category:
        /// whole-field renames, renames to field.subfield, subfield renames within a field, and
        /// wildcard subfield renames. Categories without field values are skipped.
        /// </summary>
        private void ConvertOldFieldNames(Document document)
        {
            Dictionary<string, string> subfieldReplacements = null;
            for (int i = document.FieldCategories.Count - 1; i >= 0; i--)
            {
                var fc = document.FieldCategories[i] as FieldCategory;

                // no field values => nothing to rename
                if (fc.Fields.Count == 0)
                    continue;

                // go through the list of old names and see if the field name is amongst them.
                foreach (var fnc in this.FieldNamesCompatibility)
                {
                    // a valid compatibility entry has:
                    // the old name matching the field category name
                    // the new name referring to a valid field type name

                    if (fc.CategoryName == fnc.OldName && ContainsFieldTypeName(fnc.CurrentName))
                    {
                        // A category whose name is an old name and whose current name is a field
                        // type has all its values moved to that type's category.
                        FieldType newFieldType = GetFieldTypeByName(fnc.CurrentName);
                        FieldCategory newFieldCategory = AddFieldCategoryToDocument(document, newFieldType, i);
                        if (newFieldCategory != fc)
                        {
                            for (int index = fc.Fields.Count - 1; index >= 0; index--)
                            {
                                Field field = fc.Fields[index];
                                newFieldCategory.AddField(field);
                                fc.RemoveField(field);
                            }
                        }
                    }
                }

                foreach (var fnc in this.FieldNamesCompatibility)
                {
                    // a valid compatibility entry has:
                    // the old name matching the field category name
                    // the new name referring to a valid field type name and a subfield name
                    if (fc.CategoryName == fnc.OldName)
                    {
                        // A current name like Address.Zip sends every value to Address, tagged
                        // with subfield Zip and with the first mapped entity type of Address that
                        // has Zip, or an empty name if none does.
                        int dotIndex = fnc.CurrentName.IndexOf('.');
                        if (dotIndex > -1 && dotIndex < fnc.CurrentName.Length - 1)
                        {
                            string newFieldName = fnc.CurrentName.Substring(0, dotIndex);
                            string newSubfieldName = fnc.CurrentName.Substring(dotIndex + 1);

                            if (ContainsFieldTypeName(newFieldName))
                            {
                                FieldType newFieldType = GetFieldTypeByName(newFieldName);
                                string entityTypeName = string.Empty;
                                foreach (FieldResultMapping mapping in newFieldType.FieldResultMappings)
                                {
                                    if (string.IsNullOrEmpty(mapping.EntityTypeName) || !ContainsEntityTypeName(mapping.EntityTypeName))
                                        continue;
                                    EntityType entityType = GetEntityTypeByName(mapping.EntityTypeName);
                                    if (entityType.SubFieldExists(newSubfieldName))
                                    {
                                        entityTypeName = entityType.Name;
                                        break;
                                    }
                                }

                                FieldCategory newFieldCategory = AddFieldCategoryToDocument(document, newFieldType, i);
                                for (int index = fc.Fields.Count - 1; index >= 0; index--)
                                {
                                    Field field = fc.Fields[index];

                                    //for compound fields, simply add the value. the subfield can be removed because it would be guessed on data loading
                                    field.SourceEntityType = entityTypeName;
                                    field.TrainingSubfieldName = newSubfieldName;
                                    if (newFieldCategory != fc)
                                    {
                                        newFieldCategory.AddField(field);
                                        fc.RemoveField(field);
                                    }
                                }
                            }
                        }
                    }
                }

                foreach (var fnc in this.FieldNamesCompatibility)
                {
                    // a valid compatibility entry has:
                    // the old name having a subfield name ([part1].[part2])
                    // the old name matching the field category name + the first part of the subfiled, but without the second (c.CategoryName.[part1])
                    // the new name referring to a valid field type name and a subfield name
                    if (fnc.OldName.StartsWith(fc.CategoryName))
                    {
                        // An old name like Address.Zip in category Address moves only values whose
                        // TrainingSubfieldName is Zip; with current name Location.PostalCode they
                        // move to Location as PostalCode.
                        int dotIndex = fnc.OldName.IndexOf('.');
                        if (dotIndex > -1 && dotIndex < fnc.OldName.Length - 1)
                        {
                            string oldFieldName = fnc.OldName.Substring(0, dotIndex);
                            string oldSubfieldName = fnc.OldName.Substring(dotIndex + 1);

                            if (fc.CategoryName == oldFieldName)
                            {
                                dotIndex = fnc.CurrentName.IndexOf('.');
                                if (dotIndex > -1 && dotIndex < fnc.CurrentName.Length - 1)
                                {
                                    string newFieldName = fnc.CurrentName.Substring(0, dotIndex);
                                    string newSubfieldName = fnc.CurrentName.Substring(dotIndex + 1);

                                    if (ContainsFieldTypeName(newFieldName))
                                    {
                                        FieldType newFieldType = GetFieldTypeByName(newFieldName);
                                        string entityTypeName = string.Empty;
                                        foreach (FieldResultMapping mapping in newFieldType.FieldResultMappings)
                                        {
                                            if (string.IsNullOrEmpty(mapping.EntityTypeName) || !ContainsEntityTypeName(mapping.EntityTypeName))
                                                continue;
                                            EntityType entityType = GetEntityTypeByName(mapping.EntityTypeName);
                                            if (entityType.SubFieldExists(newSubfieldName))
                                            {
                                                entityTypeName = entityType.Name;
                                                break;
                                            }
                                        }

                                        FieldCategory newFieldCategory = AddFieldCategoryToDocument(document, newFieldType, i);
                                        for (int index = fc.Fields.Count - 1; index >= 0; index--)
                                        {
                                            Field field = fc.Fields[index];
                                            if (field.TrainingSubfieldName == oldSubfieldName)
                                            {
                                                field.SourceEntityType = entityTypeName;
                                                field.TrainingSubfieldName = newSubfieldName;
                                                if (newFieldCategory != fc)
                                                {
                                                    newFieldCategory.AddField(field);
                                                    fc.RemoveField(field);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The *.old to *.new pairs are gathered once per call from the first qualifying
                // category; for *.Zip and *.PostalCode, Zip maps to PostalCode, and a later entry
                // with the same old name overwrites an earlier one.
                if (fc.SubfieldCategories.Count > 0 && ContainsFieldTypeName(fc.CategoryName))
                {
                    if (subfieldReplacements == null)
                    {
                        subfieldReplacements = new Dictionary<string, string>();

                        foreach (var fnc in this.FieldNamesCompatibility)
                        {
                            if (fnc.CurrentName.StartsWith("*.") && fnc.OldName.StartsWith("*."))
                            {
                                string oldName = fnc.OldName.Substring(2);
                                string newName = fnc.CurrentName.Substring(2);

                                subfieldReplacements[oldName] = newName;
                            }
                        }
                    }

                    if (subfieldReplacements.Count > 0)
                    {
                        FieldType foundFieldType = GetFieldTypeByName(fc.CategoryName);
                        if (foundFieldType.SubFields.Count > 0)
                        {
                            var subfieldNames = foundFieldType.SubFields.Select(x => x.Name).ToList();
                            

                            foreach (var field in fc.Fields)
                            {
                                if (field.HasSubfields)
                                {
                                    field.UpdateSubfields(subfieldNames, subfieldReplacements);
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends every project dictionary whose IsDefined is true to the caller's list, which is
        /// not cleared first.
        /// </summary>
        private void GetActiveDictionaries(List<DictionaryDefinition> dictionaries)
        {
            foreach (var dictionary in _ownerProject.Dictionaries)
            {
                if (dictionary.IsDefined)
                {
                    dictionaries.Add(dictionary);
                }
            }
        }

        /// <summary>
        /// Runs the locators whose method name equals locatorType; an empty locatorType runs every
        /// locator, including those without a method.
        /// </summary>
        private void ExecuteContentLocators(Document document, string locatorType)
        {
            for (int i = 0; i < _contentLocators.Items.Count; i++)
            {
                ContentLocator locator = _contentLocators.Items[i];
                string locatorName = null;
                if (locator.Method != null)
                {
                    locatorName = locator.Method.MethodName;
                }
                if (string.IsNullOrEmpty(locatorType) || locatorType == locatorName)
                    locator.Extract(document);
            }
        }

        /// <summary>
        /// IntPtr.Size is 4 only in a 32-bit process.
        /// </summary>
        static bool is32BitProcess()
        {
            if (IntPtr.Size == 4)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds this level's property list from the schema and the saved property data, then
        /// drops that data so it is used once. The same then happens for every field type and every
        /// descendant.
        /// </summary>
        internal void InitializeIntegrationProperties(PropertySchema propertySchema)
        {
            _propertyList.Initialize(propertySchema.DocumentTypeProperties, null, _tmpProperties);
            _tmpProperties = null;

            foreach (FieldType fieldType in _fieldList.Items)
            {
                fieldType.InitializeIntegrationProperties(propertySchema);
            }

            foreach (DocumentType dt in _documentTypes)
            {
                dt.InitializeIntegrationProperties(propertySchema);
            }
        }

        /// <summary>
        /// Empties the property lists at this level, in each field type and in all descendants, and
        /// drops any saved property data not yet used.
        /// </summary>
        internal void ClearIntegrationProperties()
        {
            _propertyList.Clear();
            _tmpProperties = null;

            foreach (FieldType fieldType in _fieldList.Items)
            {
                fieldType.ClearIntegrationProperties();
            }

            foreach (DocumentType dt in _documentTypes)
            {
                dt.ClearIntegrationProperties();
            }
        }

        #endregion
        /// <summary>
        /// A match plus derived layout facts: its first word index in its sentence, start and end
        /// sentence, start paragraph, vertical extent and covered text length. The match must
        /// contain at least one word.
        /// </summary>
        private class WordMatch
        {
            public WordMatch(int firstWordIndex, ITextMatch textMatch)
            {
                TextMatch = textMatch;
                FirstWordIndex = firstWordIndex;
                RefreshPropetries();
            }

            public void RefreshPropetries()
            {
                int textLength = 0;
                int minTop = int.MaxValue;
                int maxBottom = int.MinValue;

                // Every word but the last counts with TotalTextLength and the last with its text
                // only; New with a total length of 4 followed by York gives 8.
                int maxIndex = TextMatch.Words.Count - 1;

                for (int i = 0; i <= maxIndex; i++)
                {
                    Word matchedWord = TextMatch.Words[i];

                    //do not sum up whitespaces after the last word
                    if (i < maxIndex)
                        textLength += matchedWord.TotalTextLength;
                    else
                        textLength += matchedWord.Text.Length;

                    if (minTop > matchedWord.Top)
                    {
                        minTop = matchedWord.Top;
                    }

                    if (maxBottom < matchedWord.Bottom)
                    {
                        maxBottom = matchedWord.Bottom;
                    }
                }

                CoveredTextLength = textLength;
                Top = minTop;
                Bottom = maxBottom;


                // Start and end sentence differ when a match spans sentences, which matchesOverlap
                // takes into account.
                StartSentence = TextMatch.Words[0].OwnerSentence;

                EndSentence = TextMatch.Words[maxIndex].OwnerSentence;

                StartParagraph = StartSentence.OwnerParagraph;
            }

            public Sentence StartSentence { get; private set; }

            public Sentence EndSentence { get; private set; }

            public Paragraph StartParagraph { get; private set; }

            public int Top { get; private set; }

            public int Bottom { get; private set; }

            public int FirstWordIndex { get; private set; }

            public ITextMatch TextMatch { get; private set; }

            public int CoveredTextLength { get; private set; }
        }

        /// <summary>
        /// Pairs a content locator match with an entity.
        /// </summary>
        private class ParentMatch
        {
            public ContentLocatorMatch Match { get; set; }
            public Entity Entity { get; set; }
        }

        /// <summary>
        /// Pairs a parent content locator match with one subfield match.
        /// </summary>
        private class ChildrenMatch
        {
            public ContentLocatorMatch ParentMatch { get; set; }
            public EntityGroupSubFieldMatch Child { get; set; }
        }

        /// <summary>
        /// Links a parent match to the group match created from it, so its child matches can be
        /// added as subfields in the second pass.
        /// </summary>
        private class GroupMatch
        {
            public ContentLocatorMatch ParentMatch { get; set; }
            public EntityGroupMatch EntityGroupMatch { get; set; }
        }

        #endregion
    }
}
