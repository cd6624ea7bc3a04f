/*
 * Models one entity type inside a document type: where its values come from (a content locator
 * plus an optional subfield), which role schemas it maps and, in grouped mode, an ordered list of
 * input sources whose names become its subfields. A derived entity type can defer its source or
 * its role mapping to the entity type of the same name in the parent document type, so several
 * getters resolve through Parent.GetEntityTypeByName. Grouping edits are accepted only on a
 * non-derived type. Each public grouping edit applies itself, repeats the internal edit
 * depth-first on the same-named entity type in every child document type, then (except for moves)
 * asks the owner document type to adjust entity-subfield references. State is loaded from and
 * saved to an _EntityTypeData object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Alnonex.Gavia;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Implements INamedItem so that renames made through the interface go through the Name setter
	/// and raise OnItemRenamed.
	/// </summary>
	public class EntityType : INamedItem
	{
		#region Private fields

		private string _name;
		/// <summary>
		/// Only matters together with _useParentSource or _useParentMapping: when both are true,
		/// the matching reads go to the parent document type's entity type.
		/// </summary>
		private bool _isDerived;
		private bool _isGroupedEntity;
		private EntityTypeGroupingOptions _groupingOptions;
		private DocumentType _ownerDocumentType;
		/// <summary>
		/// Each editable collection is paired with a read-only wrapper over the same list, so the
		/// wrapper handed out publicly shows later changes while callers cannot edit it.
		/// </summary>
		private ObservableCollection<string> _mappedRoleSchemas;
		private ReadOnlyObservableCollection<string> _readonlyMappedRoleSchemas;
		private ObservableCollection<EntityTypeSubField> _subFields;
		private ReadOnlyObservableCollection<EntityTypeSubField> _readonlySubFields;
		/// <summary>
		/// Filled from saved data only when the type is grouped; its names, in order, become the
		/// subfields of a grouped type.
		/// </summary>
		private ObservableCollection<EntityGroupInputSource> _inputSources;
		private ReadOnlyObservableCollection<EntityGroupInputSource> _readonlyInputSources;

		private string _sourceSubField;
		private string _sourceLocatorName;
		/// <summary>
		/// When derived, governs the source locator, source subfield, subfields and input sources;
		/// role schemas are governed separately by _useParentMapping.
		/// </summary>
		private bool _useParentSource;
		private bool _useParentMapping;

		/// <summary>
		/// Raised by the Name setter with the new name.
		/// </summary>
		public event ItemRenamed OnItemRenamed;

		#endregion

		/// <summary>
		/// Creates an empty entity type that is neither derived nor grouped and has default
		/// grouping options.
		/// </summary>
		internal EntityType(string name, DocumentType ownerDocumentType)
		{
			_name = name;
			_ownerDocumentType = ownerDocumentType;

			_mappedRoleSchemas = new ObservableCollection<string>();
			_readonlyMappedRoleSchemas = new ReadOnlyObservableCollection<string>(_mappedRoleSchemas);
			_subFields = new ObservableCollection<EntityTypeSubField>();
			_readonlySubFields = new ReadOnlyObservableCollection<EntityTypeSubField>(_subFields);
			_inputSources = new ObservableCollection<EntityGroupInputSource>();
			_readonlyInputSources = new ReadOnlyObservableCollection<EntityGroupInputSource>(_inputSources);

			_isGroupedEntity = false;
			_groupingOptions = new EntityTypeGroupingOptions();
		}

		/// <summary>
		/// Restores an entity type from saved data; subfields and input sources get this instance
		/// as their owner.
		/// </summary>
		internal EntityType(_EntityTypeData entityTypeData, DocumentType ownerDocumentType)
		{
			_ownerDocumentType = ownerDocumentType;
			_name = entityTypeData.Name;
			_isDerived = entityTypeData.IsDerived;
			_sourceSubField = entityTypeData.SourceSubField;
			_sourceLocatorName = entityTypeData.SourceLocatorName;

			_isGroupedEntity = entityTypeData.IsGroupedEntity;
			if (entityTypeData.GroupingOptions != null)
			{
				_groupingOptions = new EntityTypeGroupingOptions(entityTypeData.GroupingOptions);
			}
			else
			{
				_groupingOptions = new EntityTypeGroupingOptions();
			}
			// If either legacy field is non-empty, the legacy fields replace MappedEntityRoles
			// entirely; for example, PolarityDefinition "P" with an empty EntityRoleDefinition
			// yields a list holding only "P".
			if (!string.IsNullOrEmpty(entityTypeData.PolarityDefinition) || !string.IsNullOrEmpty(entityTypeData.EntityRoleDefinition))
			{
				// Older version where both polarity and entity role are defined separately
				// We will collapse them into a single list of roles in the wild card list so to speak
				_mappedRoleSchemas = new ObservableCollection<string>();
				if (!string.IsNullOrEmpty(entityTypeData.PolarityDefinition))
				{
					_mappedRoleSchemas.Add(entityTypeData.PolarityDefinition);
				}
				if (!string.IsNullOrEmpty(entityTypeData.EntityRoleDefinition))
				{
					_mappedRoleSchemas.Add(entityTypeData.EntityRoleDefinition);
				}
			}
			else
			{
				// The ObservableCollection constructor throws on a null sequence, so
				// MappedEntityRoles must be set whenever neither legacy field is.
				_mappedRoleSchemas = new ObservableCollection<string>(entityTypeData.MappedEntityRoles);
			}
			// Built after the branch because either branch creates a new underlying list.
			_readonlyMappedRoleSchemas = new ReadOnlyObservableCollection<string>(_mappedRoleSchemas);

			_useParentMapping = entityTypeData.UseParentMapping;
			_useParentSource = entityTypeData.UseParentSource;

			_subFields = new ObservableCollection<EntityTypeSubField>();
			if (entityTypeData.SubFields != null)
			{
				foreach (_EntityTypeSubFieldData subfield in entityTypeData.SubFields)
				{
					EntityTypeSubField newSubfield = new EntityTypeSubField(this, subfield);
					_subFields.Add(newSubfield);
				}
			}
			_readonlySubFields = new ReadOnlyObservableCollection<EntityTypeSubField>(_subFields);
			_inputSources = new ObservableCollection<EntityGroupInputSource>();
			_readonlyInputSources = new ReadOnlyObservableCollection<EntityGroupInputSource>(_inputSources);

			// Saved input sources are ignored unless the grouped flag is set.
			if (_isGroupedEntity && entityTypeData.InputSources != null)
			{
				foreach (_EntityGroupInputSourceData s in entityTypeData.InputSources)
				{
					_inputSources.Add(new EntityGroupInputSource(this, s));
				}
			}
		}

		/// <summary>
		/// Saves this type's own fields, not the parent-resolved values, so a deferring type keeps
		/// its stored source and mapping.
		/// </summary>
		internal _EntityTypeData GetEntityTypeData()
		{
			_EntityTypeData entityTypeData = new _EntityTypeData();

			entityTypeData.Name = this.Name;
			entityTypeData.IsDerived = _isDerived;
			entityTypeData.SourceLocatorName = _sourceLocatorName;
			entityTypeData.SourceSubField = _sourceSubField;
			entityTypeData.EnityFormat = EntityFormat.None;
			// Copies the list so later edits to this type do not change the saved data.
			entityTypeData.MappedEntityRoles = new List<string>(_mappedRoleSchemas);
			entityTypeData.UseParentMapping = _useParentMapping;
			entityTypeData.UseParentSource = _useParentSource;
			entityTypeData.IsGroupedEntity = _isGroupedEntity;
			entityTypeData.GroupingOptions = _groupingOptions.GetData();
			// SubFields is assigned only when there is at least one subfield.
			if (_subFields.Count > 0)
			{
				entityTypeData.SubFields = new List<_EntityTypeSubFieldData>();
				foreach (EntityTypeSubField subfield in _subFields)
				{
					_EntityTypeSubFieldData fieldData = subfield.GetSubfieldData();
					entityTypeData.SubFields.Add(fieldData);
				}
			}
			// InputSources is written only for grouped types, which matches the load path.
			if (_isGroupedEntity)
			{
				entityTypeData.InputSources = new List<_EntityGroupInputSourceData>();
				foreach (EntityGroupInputSource source in _inputSources)
				{
					entityTypeData.InputSources.Add(source.GetInputSourceData());
				}
			}

			return entityTypeData;
		}

		#region Public Properties

		public string Name 
		{
			get
			{
				return _name;
			}

			// Only code in this assembly can rename; each rename notifies OnItemRenamed
			// subscribers.
			internal set
			{
				_name = value;
				if (OnItemRenamed != null)
				{
					OnItemRenamed(_name);
				}
			}
		}

		public bool IsGroupedEntity
		{
			get
			{
				return _isGroupedEntity;
			}
		}

		public EntityTypeGroupingOptions GroupingOptions
		{
			get
			{
				return _groupingOptions;
			}
		}

		/// <summary>
		/// When deferring, resolution is recursive: the parent's property may defer again, up to
		/// the first ancestor that does not; the same-named entity type must exist in each parent.
		/// </summary>
		public ReadOnlyObservableCollection<EntityGroupInputSource> EntityGroupInputSources
		{
			get
			{
				if (_isDerived && _useParentSource)
				{
					return  _ownerDocumentType.Parent.GetEntityTypeByName(_name).EntityGroupInputSources;
				}
				else
				{
					return _readonlyInputSources;
				}
			}
		}

		/// <summary>
		/// Explicit interface implementation that routes through the Name setter so the rename
		/// event fires.
		/// </summary>
		void INamedItem.SetName(string newName)
		{
			Name = newName;
		}

		public bool IsDerived
		{
			get
			{
				return _isDerived;
			}

			internal set
			{
				_isDerived = value;
			}
		}

		public bool UseParentSource
		{
			get
			{
				return _useParentSource;
			}

			set
			{
				_useParentSource = value;
			}
		}

		public bool UseParentMapping
		{
			get
			{
				return _useParentMapping;
			}
			set
			{
				_useParentMapping = value;
			}
		}

		public string SourceLocatorName
		{
			get
			{
				if (_isDerived && _useParentSource)
				{
					return _ownerDocumentType.Parent.GetEntityTypeByName(_name).SourceLocatorName;
				}
				else
				{
					return _sourceLocatorName;
				}
			}
			// Throws while deferring to the parent source, so a deferring type cannot hold a value
			// that its getter would ignore.
			set
			{
				if (_isDerived && _useParentSource)
				{
					throw new ArgumentException("Cannot set the SourceName property if the entity type is set to UseParentSource == true");
				}
				_sourceLocatorName = value;
			}
		}

		public string SourceSubField
		{
			get
			{
				if (_isDerived && _useParentSource)
				{
					return _ownerDocumentType.Parent.GetEntityTypeByName(_name).SourceSubField;
				}
				else
				{
					return _sourceSubField;
				}
			}
			set
			{
				if (_isDerived && _useParentSource)
				{
					throw new ArgumentException("Cannot set the SourceName property if the entity type is set to UseParentSource == true");
				}
				_sourceSubField = value;
			}
		}

		/// <summary>
		/// Deferral here follows _useParentMapping, not _useParentSource.
		/// </summary>
		public ReadOnlyObservableCollection<string> MappedRoleSchemas
		{
			get 
			{
				if (_isDerived && _useParentMapping)
				{
					return _ownerDocumentType.Parent.GetEntityTypeByName(_name).MappedRoleSchemas;
				}
				return _readonlyMappedRoleSchemas;
			}
		}

		public DocumentType OwnerDocumentType
		{
			get
			{
				return _ownerDocumentType;
			}
		}

		/// <summary>
		/// Resolves like SubFields, so a deferring type reports the parent's subfields.
		/// </summary>
		public bool HasSubFields
		{
			get
			{
				if (_isDerived && _useParentSource)
				{
					return _ownerDocumentType.Parent.GetEntityTypeByName(_name).HasSubFields;
				}
				else
				{
					return _readonlySubFields.Count > 0;
				}
			}
		}

		public ReadOnlyObservableCollection<EntityTypeSubField> SubFields
		{
			get
			{
				if (_isDerived && _useParentSource)
				{
					return _ownerDocumentType.Parent.GetEntityTypeByName(_name).SubFields;
				}
				else
				{
					return _readonlySubFields;
				}
			}
		}

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Null or empty names throw; a name already in the list is ignored, so the list holds no
		/// duplicates.
		/// </summary>
		public void AddMappedRoleSchema(string roleSchemaName)
		{
			if (String.IsNullOrEmpty(roleSchemaName))
			{
				throw new ArgumentNullException("roleSchemaName");
			}

			if (_isDerived && _useParentMapping)
			{
				throw new ArgumentException("Cannot change role mapping if the entity type is set to UseParentMapping == true");
			}

			if (!_mappedRoleSchemas.Contains(roleSchemaName))
			{
				_mappedRoleSchemas.Add(roleSchemaName);
			}
		}

		/// <summary>
		/// Reads through MappedRoleSchemas, so a deferring type checks the parent's list;
		/// comparison is ordinal string equality.
		/// </summary>
		public bool HasRoleSchemaMapped(string roleSchemaName)
		{
			foreach( string schemaName in this.MappedRoleSchemas)
			{	
				if ( schemaName == roleSchemaName)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A name not in the list is ignored; editing is refused while deferring to the parent
		/// mapping.
		/// </summary>
		public void RemoveMappedRoleSchema(string roleSchemaName)
		{
			if (string.IsNullOrEmpty(roleSchemaName))
			{
				throw new ArgumentNullException("roleDefName");
			}

			if (_isDerived && _useParentMapping)
			{
				throw new ArgumentException("Cannot change role mapping if the entity type is set to UseParentMapping == true");
			}

			if (_mappedRoleSchemas.Contains(roleSchemaName))
			{
				_mappedRoleSchemas.Remove(roleSchemaName);
			}
		}

		/// <summary>
		/// Sets the source through the property setters, so it throws while deferring before any
		/// subfield is cleared. Subfields are then rebuilt: with no subfield name, one per locator
		/// subfield; with a subfield that has field groups, one per field in that group; otherwise,
		/// or with a null method or one without subfield support, the list stays empty.
		/// </summary>
		public void InitializeEntityTypeSource(string sourceLocatorName, string subfieldName, IContentLocatorMethod locatorMethod)
		{
			this.SourceLocatorName = sourceLocatorName;
			this.SourceSubField = subfieldName;

			_subFields.Clear();
			if (locatorMethod != null && locatorMethod.SupportsSubfields)
			{
				if (string.IsNullOrEmpty(subfieldName))
				{
					foreach (string subfield in locatorMethod.Subfields)
					{
                        _subFields.Add(new EntityTypeSubField(this, subfield));
					}
				}
				else if (locatorMethod.SupportFieldGroupsInSubfield(subfieldName))
				{
					foreach (string subfield in locatorMethod.GetSubfieldFieldGroup(subfieldName))
					{
                        _subFields.Add(new EntityTypeSubField(this, subfield));
					}
				}
			}
		}

        /// <summary>
        /// Rebuilds _subFields from the current state: for a grouped type, one subfield per input
        /// source name in order; otherwise from the locator, but only when not deferring, a locator
        /// name is set and an owner exists.
        /// </summary>
        private void RefreshEntityTypeSubfields()
        {
            _subFields.Clear();

            if (_isGroupedEntity)
            {
                foreach (EntityGroupInputSource source in _inputSources)
                {
                    _subFields.Add(new EntityTypeSubField(this, source.Name));
                }
            }
            else if (!(_isDerived && _useParentSource) && !String.IsNullOrEmpty(this.SourceLocatorName) && _ownerDocumentType != null)
            {
                // The lookup result is dereferenced directly, so the named locator must exist in
                // the owner document type.
                IContentLocatorMethod contentLocatorMethod = _ownerDocumentType.GetContentLocatorByName(this.SourceLocatorName).Method;
                if (contentLocatorMethod != null)
                {
                    // Passes the current values back through the setters, which is allowed because
                    // the deferring case is excluded above.
                    this.InitializeEntityTypeSource(this.SourceLocatorName, this.SourceSubField, contentLocatorMethod);
                }
            }
        }

		/// <summary>
		/// Hands the entity the names from SubFields, so a deferring type supplies the parent's
		/// subfield names.
		/// </summary>
		public void InitializeEntitySubfields(Entity entity)
		{
			List<string> subfieldList = new List<string>();
			foreach (EntityTypeSubField subfield in this.SubFields)
			{
				subfieldList.Add(subfield.Name);
			}
			entity.InitializeSubfields(subfieldList);
		}

		#endregion Public methods

		#region internal methods

		/// <summary>
		/// Checks only this type's own fields. A deferring type reports no locator or subfield
		/// reference, because the parent holds it. Input-source field mappings are checked only for
		/// grouped types.
		/// </summary>
		internal bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
		{
			switch (itemType)
			{
				case ProjectItemType.ContentLocator:
					{
						if (!_isDerived || !_useParentSource)
						{
							if (_sourceLocatorName == itemName)
								return true;
						}
					}
					break;

				case ProjectItemType.ContentLocatorSubfield:
					{
						if (!_isDerived || !_useParentSource)
						{
							// The subfield reference key is "locator.subfield"; for example,
							// locator "L" with subfield "S" gives "L.S", and a null subfield gives
							// "L.".
							string locatorFieldName = string.Format("{0}.{1}", _sourceLocatorName, _sourceSubField);
							if (locatorFieldName == itemName)
								return true;
						}
					}
					break;

				case ProjectItemType.RoleSchema:
					{
						if (!_isDerived || !_useParentMapping)
						{
							if (_mappedRoleSchemas.Contains(itemName))
								return true;
						}
						// Runs whether or not role mapping is deferred, because input sources
						// belong to this type.
						if (IsGroupedEntity)
						{
							foreach (EntityGroupInputSource groupInputSource in _inputSources)
							{
								foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
								{
									if (fieldMapping.RoleSchemaName == itemName)
									{
										return true;
									}
								}
							}
						}
					}
					break;

				case ProjectItemType.EntityType:
					if (IsGroupedEntity)
					{
						foreach (EntityGroupInputSource groupInputSource in _inputSources)
						{
							foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
							{
								if (fieldMapping.EntityTypeName == itemName)
								{
									return true;
								}
							}
						}
					}
					break;

				case ProjectItemType.RoleName:
					if (IsGroupedEntity)
					{
						foreach (EntityGroupInputSource groupInputSource in _inputSources)
						{
							foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
							{
								if (fieldMapping.RoleName == itemName)
									return true;
							}
						}
					}
					break;
			}
			return false;
		}

		/// <summary>
		/// Unlike IsProjectItemReferenced, this does not check the derivation flags, so it also
		/// clears stored values that a deferring type would not report.
		/// </summary>
		internal void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
		{
			switch (itemType)
			{
				case ProjectItemType.ContentLocator:
					{
						// A removed locator clears the subfield too, since the subfield only has
						// meaning within its locator.
						if (_sourceLocatorName == itemName)
						{
							_sourceLocatorName = String.Empty;
							_sourceSubField = String.Empty;
						}
					}
					break;

				case ProjectItemType.ContentLocatorSubfield:
					{
						string locatorFieldName = string.Format("{0}.{1}", _sourceLocatorName, _sourceSubField);
						if (locatorFieldName == itemName)
						{
							_sourceLocatorName = String.Empty;
							_sourceSubField = String.Empty;
						}
					}
					break;

				case ProjectItemType.RoleSchema:
					{
						if (_mappedRoleSchemas.Contains(itemName))
						{
							_mappedRoleSchemas.Remove(itemName);
						}

						if (IsGroupedEntity)
						{
							foreach (EntityGroupInputSource groupInputSource in _inputSources)
							{
								foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
								{
									if (fieldMapping.RoleSchemaName == itemName)
									{
										// The mapping is kept with its role schema set to null
										// rather than removed.
										fieldMapping.RoleSchemaName = null;
									}
								}
							}
						}
					}
					break;

				case ProjectItemType.EntityType:
					if (IsGroupedEntity)
					{
						foreach (EntityGroupInputSource groupInputSource in _inputSources)
						{
							foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
							{
								if (fieldMapping.EntityTypeName == itemName)
								{
									fieldMapping.EntityTypeName = null;
								}
							}
						}
					}
					break;

				case ProjectItemType.RoleName:
					if (IsGroupedEntity)
					{
						foreach (EntityGroupInputSource groupInputSource in _inputSources)
						{
							foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
							{
								if (fieldMapping.RoleName == itemName)
									fieldMapping.RoleName = null;
							}
						}
					}
					break;
			}
		}

		/// <summary>
		/// Applies a rename of a referenced project item to this type's own fields and, for grouped
		/// types, to its input-source field mappings.
		/// </summary>
		internal void RenameReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
		{
			switch (itemType)
			{
				case ProjectItemType.ContentLocator:
					{
						if (_sourceLocatorName == renameInformation.OldItemName)
						{
							_sourceLocatorName = renameInformation.NewItemName;
						}
					}
					break;

				case ProjectItemType.ContentLocatorSubfield:
					{
						// ParentName identifies the locator that owns the renamed subfield;
						// renames under other locators are ignored.
						if (_sourceLocatorName == renameInformation.ParentName)
						{
							// With no source subfield, the subfields mirror the locator's
							// subfields, so they are rebuilt and the owner is told to rename
							// entity-subfield references from the old to the new name.
							if (String.IsNullOrEmpty(_sourceSubField))
							{
								this.RefreshEntityTypeSubfields();
								ProjectItemInformation info = new ProjectItemInformation(renameInformation.OldItemName, renameInformation.NewItemName);
								_ownerDocumentType.AdjustReferencedProjectItem(ProjectItemType.EntitySubfield, info, true);
							}
							else if (_sourceSubField == renameInformation.OldItemName)
							{
								_sourceSubField = renameInformation.NewItemName;

								// The subfields are rebuilt only when the renamed subfield has
								// field groups, because only then are subfields built from it.
								var locatorSubfield = renameInformation.SourceItem as IContentLocatorMethod;
                                if (locatorSubfield != null && locatorSubfield.SupportFieldGroupsInSubfield(renameInformation.NewItemName))
								{
									this.RefreshEntityTypeSubfields();
									ProjectItemInformation info = new ProjectItemInformation(renameInformation.OldItemName, renameInformation.NewItemName);
									_ownerDocumentType.AdjustReferencedProjectItem(ProjectItemType.EntitySubfield, info, true);
								}
							}
						}
					}
					break;


				case ProjectItemType.RoleSchema:
					{
						// Removing then adding avoids a duplicate when the new name is already
						// mapped; the renamed entry moves to the end of the list.
						if (_mappedRoleSchemas.Contains(renameInformation.OldItemName))
						{
							_mappedRoleSchemas.Remove(renameInformation.OldItemName);
							if (!_mappedRoleSchemas.Contains(renameInformation.NewItemName))
							{
								_mappedRoleSchemas.Add(renameInformation.NewItemName);
							}
						}

						if (IsGroupedEntity)
						{
							foreach (EntityGroupInputSource groupInputSource in _inputSources)
							{
								foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
								{
									if (fieldMapping.RoleSchemaName == renameInformation.OldItemName)
									{
										fieldMapping.RoleSchemaName = renameInformation.NewItemName;
									}
								}
							}
						}
					}
					break;

				case ProjectItemType.EntityType:
					if (IsGroupedEntity)
					{
						foreach (EntityGroupInputSource groupInputSource in _inputSources)
						{
							foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
							{
								if (fieldMapping.EntityTypeName == renameInformation.OldItemName)
								{
									fieldMapping.EntityTypeName = renameInformation.NewItemName;
								}
							}
						}
					}
					break;

				case ProjectItemType.RoleName:
					if (IsGroupedEntity)
					{
						foreach (EntityGroupInputSource groupInputSource in _inputSources)
						{
							foreach (FieldResultMapping fieldMapping in groupInputSource.FieldResultMappings)
							{
								if (fieldMapping.RoleName == renameInformation.OldItemName)
								{
									fieldMapping.RoleName = renameInformation.NewItemName;
								}
							}
						}
					}
					break;
			}
		}

		#endregion internal methods

		#region Grouping specific methods

		/// <summary>
		/// Only a non-derived type may switch grouped mode; the change then spreads to the
		/// same-named type in every descendant document type.
		/// </summary>
		public void SetIsGroupedEntityType(bool isGrouped)
		{
			if (_isDerived)
			{
				throw new ArgumentException("Cannot change this proeprty on a derived entity type");
			}

			this.InternalSetIsGroupedEntityType(isGrouped);
			this.SetIsGroupedEntityTypeOnChildDocumentTypes(isGrouped, _ownerDocumentType);
		}

		/// <summary>
		/// Skips the derived check so it can be applied to child copies; the refresh switches
		/// subfields between input-source names and locator subfields.
		/// </summary>
		internal void InternalSetIsGroupedEntityType(bool isGrouped)
		{
			_isGroupedEntity = isGrouped;
			this.RefreshEntityTypeSubfields();
		}

		/// <summary>
		/// Depth-first over descendants; every child document type must contain an entity type with
		/// this name, because the lookup result is used without a null check.
		/// </summary>
		private void SetIsGroupedEntityTypeOnChildDocumentTypes(bool isGrouped, DocumentType currentDocType)
		{
			foreach (DocumentType childDocType in currentDocType.ChildDocumentTypes)
			{
				EntityType entityType = childDocType.GetEntityTypeByName(_name);
				entityType.InternalSetIsGroupedEntityType(isGrouped);
				this.SetIsGroupedEntityTypeOnChildDocumentTypes(isGrouped, childDocType);
			}
		}

		/// <summary>
		/// Adds an input source to a grouped, non-derived type and to every descendant copy, then
		/// notifies the owner with a null old name and the new subfield name.
		/// </summary>
		public void AddEntityGroupSourceItem(string subfieldName)
		{
			if (_isDerived)
			{
				throw new ArgumentException("Cannot add subfields on a derived entity type");
			}
			if (string.IsNullOrWhiteSpace(subfieldName))
			{
				throw new ArgumentNullException("subfieldName");
			}

			if (!_isGroupedEntity)
			{
				throw new ArgumentException("Cannot add subfields to an entity type if not in group mode");
			}

			// Case-sensitive ordinal check against this type's list only; descendant copies are
			// not checked.
			if (_readonlyInputSources.FirstOrDefault(e=>e.Name.Equals(subfieldName)) != null)
			{
				throw new ArgumentException("The specified subfield name exists already.");
			}

			this.InternalAddEntityGroupSourceItem(subfieldName);
			this.AddEntityGroupSourceItemOnChildDocumentTypes(subfieldName, this._ownerDocumentType);

			ProjectItemInformation info = new ProjectItemInformation(null, subfieldName);
			_ownerDocumentType.AdjustReferencedProjectItem(ProjectItemType.EntitySubfield, info, true);
		}

		private void AddEntityGroupSourceItemOnChildDocumentTypes(string subfieldName, DocumentType currentDocType)
		{
			foreach (DocumentType childDocType in currentDocType.ChildDocumentTypes)
			{
				EntityType entityType = childDocType.GetEntityTypeByName(_name);
				entityType.InternalAddEntityGroupSourceItem(subfieldName);

				this.AddEntityGroupSourceItemOnChildDocumentTypes(subfieldName, childDocType);
			}
		}

		/// <summary>
		/// No duplicate check; the public method checks only the root type's list.
		/// </summary>
		private void InternalAddEntityGroupSourceItem(string subfieldName)
		{
			_inputSources.Add(new EntityGroupInputSource(this, subfieldName));
			this.RefreshEntityTypeSubfields();
		}

		/// <summary>
		/// The index is checked against this type's list, then removal goes by name.
		/// </summary>
		public void RemoveEntityGroupSourceItemByIndex(int subfieldIndex)
		{
			if (subfieldIndex < 0 || subfieldIndex >= _readonlyInputSources.Count)
			{
				throw new ArgumentException("Invalid subfield index specified");
			}
			this.RemoveEntityGroupSourceItem(_readonlyInputSources[subfieldIndex].Name);
		}

		/// <summary>
		/// Same checks as adding, except the name must already exist; the owner is notified with
		/// the same null-old-name shape.
		/// </summary>
		public void RemoveEntityGroupSourceItem(string subfieldName)
		{
			if (_isDerived)
			{
				throw new ArgumentException("Cannot remove subfields from a derived entity type");
			}
			if (String.IsNullOrWhiteSpace(subfieldName))
			{
				throw new ArgumentNullException("subfieldName");
			}
			if (!_isGroupedEntity)
			{
				throw new ArgumentException("Cannot remove subfields from an entity type if not in group mode");
			}

			if (_readonlyInputSources.FirstOrDefault(e=>e.Name.Equals(subfieldName)) == null)
			{
				throw new ArgumentException("The specified subfield name doesn't exist.");
			}
			this.InternalRemoveEntityGroupSourceItem(subfieldName);
			this.RemoveEntityGroupSourceItemOnChildDocumentTypes(subfieldName, this._ownerDocumentType);

			ProjectItemInformation info = new ProjectItemInformation(null, subfieldName);
			_ownerDocumentType.AdjustReferencedProjectItem(ProjectItemType.EntitySubfield, info, true);
		}

		private void RemoveEntityGroupSourceItemOnChildDocumentTypes(string subfieldName, DocumentType currentDocType)
		{
			foreach (DocumentType childDocType in currentDocType.ChildDocumentTypes)
			{
				EntityType entityType = childDocType.GetEntityTypeByName(_name);
				entityType.InternalRemoveEntityGroupSourceItem(subfieldName);

				this.RemoveEntityGroupSourceItemOnChildDocumentTypes(subfieldName, childDocType);
			}
		}

		/// <summary>
		/// A name that is not present is silently ignored, so descendant copies that lack it do not
		/// cause an exception.
		/// </summary>
		private void InternalRemoveEntityGroupSourceItem(string subfieldName)
		{
			EntityGroupInputSource itemToRemove = _inputSources.FirstOrDefault(s => (s.Name == subfieldName));
			if (itemToRemove == null)
				return;

			_inputSources.Remove(itemToRemove);
			this.RefreshEntityTypeSubfields();
		}


		/// <summary>
		/// Renames an input source on this type and its descendants, then passes the old and new
		/// names to the owner so entity-subfield references follow.
		/// </summary>
		public void RenameEntityGroupSourceItem(string oldName, string newName)
		{
			if (_isDerived)
			{
				throw new ArgumentException("Cannot rename subfields from in a derived entity type");
			}
			if (string.IsNullOrWhiteSpace(oldName))
			{
				throw new ArgumentNullException("oldName");
			}
			if (string.IsNullOrWhiteSpace(newName))
			{
				throw new ArgumentNullException("newName");
			}
			if (!_isGroupedEntity)
			{
				throw new ArgumentException("Cannot rename subfields from an entity type if not in group mode");
			}

			if (_readonlyInputSources.FirstOrDefault(e=>e.Name.Equals(oldName)) == null)
			{
				throw new ArgumentException("The specified old subfield name doesn't exist.");
			}
			if (_readonlyInputSources.FirstOrDefault(e=>e.Name.Equals(newName)) != null)
			{
				throw new ArgumentException("The specified new subfield name exists already.");
			}

			this.InternalRenameEntityGroupSourceItem(oldName, newName);
			this.RenameEntityGroupSourceItemOnChildDocumentTypes(oldName, newName, this._ownerDocumentType);

			ProjectItemInformation renameInformation = new ProjectItemInformation(oldName, newName);
			_ownerDocumentType.AdjustReferencedProjectItem(ProjectItemType.EntitySubfield, renameInformation, true);
		}

		private void RenameEntityGroupSourceItemOnChildDocumentTypes(string oldName, string newName, DocumentType currentDocType)
		{
			foreach (DocumentType childDocType in currentDocType.ChildDocumentTypes)
			{
				EntityType entityType = childDocType.GetEntityTypeByName(_name);
				entityType.InternalRenameEntityGroupSourceItem(oldName, newName);

				this.RenameEntityGroupSourceItemOnChildDocumentTypes(oldName, newName, childDocType);
			}
		}

		/// <summary>
		/// Renames in place, so the source keeps its position and its field mappings.
		/// </summary>
		private void InternalRenameEntityGroupSourceItem(string oldName, string newName)
		{
			EntityGroupInputSource subField = _inputSources.FirstOrDefault(s => (s.Name == oldName));
			if (subField == null)
				return;

			subField.Name = newName;
			this.RefreshEntityTypeSubfields();
		}

		/// <summary>
		/// Moves an input source to a new position. Descendant copies are moved by the same
		/// indices, so their order must match this type's order. The owner is not notified, because
		/// names do not change.
		/// </summary>
		public void MoveEntityGroupSourceItem(int oldIndex, int newIndex)
		{
			if (_isDerived)
			{
				throw new ArgumentException("Cannot rename subfields from in a derived entity type");
			}
			if (!_isGroupedEntity)
			{
				throw new ArgumentException("Cannot rename subfields from an entity type if not in group mode");
			}

			if (oldIndex < 0 || oldIndex >= _inputSources.Count)
			{
				throw new ArgumentException("Invalid index for oldIndex specified");
			}
			if (newIndex < 0 || newIndex >= _inputSources.Count)
			{
				throw new ArgumentException("Invalid index for newIndex specified");
			}

			if (oldIndex == newIndex)
			{
				// nothing to do
				return;
			}
			this.InternalMoveEntityGroupSourceItem(oldIndex, newIndex);
			this.MoveEntityGroupSourceItemOnChildDocumentTypes(oldIndex, newIndex, this._ownerDocumentType);
		}

		private void MoveEntityGroupSourceItemOnChildDocumentTypes(int oldIndex, int newIndex, DocumentType currentDocType)
		{
			foreach (DocumentType childDocType in currentDocType.ChildDocumentTypes)
			{
				EntityType entityType = childDocType.GetEntityTypeByName(_name);
				entityType.InternalMoveEntityGroupSourceItem(oldIndex, newIndex);

				this.MoveEntityGroupSourceItemOnChildDocumentTypes(oldIndex, newIndex, childDocType);
			}
		}

		/// <summary>
		/// After ObservableCollection.Move, the refresh rebuilds subfields in the new order; for
		/// example, sources A,B,C with Move(0,2) become B,C,A.
		/// </summary>
		private void InternalMoveEntityGroupSourceItem(int oldIndex, int newIndex)
		{
			_inputSources.Move(oldIndex, newIndex);
			this.RefreshEntityTypeSubfields();			
		}

		/// <summary>
		/// When any input sources exist, only their names are checked and _subFields is ignored;
		/// otherwise _subFields is checked. Both are this type's own lists, not the parent-resolved
		/// ones.
		/// </summary>
		public bool SubFieldExists(string subfieldName)
		{
			if (String.IsNullOrEmpty(subfieldName))
			{
				throw new ArgumentNullException("subfiedName");
			}

			if (_inputSources.Count > 0)
			{
				if (_inputSources.Any(isource => isource.Name == subfieldName))
				{
					return true;
				}
			}
			else if (_subFields.Any(sf => sf.Name == subfieldName))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears the input sources, then re-adds each of the root's sources through the public
		/// add, so that method's checks apply: this type must be non-derived and grouped. Each add
		/// also spreads to descendants and notifies the owner.
		/// </summary>
		internal void CopySubFields(EntityType rootEntityType)
		{
			_inputSources.Clear();

			foreach (EntityGroupInputSource inputSource in rootEntityType.EntityGroupInputSources)
			{
				this.AddEntityGroupSourceItem(inputSource.Name);
			}
		}

		#endregion
	}
}
