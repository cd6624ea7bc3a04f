/*
 * Describes one field of a document type: its name, subfields, mappings of its results to entity
 * types and roles, and matching settings such as duplicate handling, confidence threshold and
 * single-value selection. A field that is derived and has UseDerivedFieldMappings set reads these
 * values from the same-named field on the owner document type's Parent instead of its own stored
 * ones. UseParentIntegrationProperties does the same for integration properties. Loaded
 * integration properties are held aside until InitializeIntegrationProperties runs. The
 * project-item methods keep the mappings and subfields in step when roles, schemas or entity types
 * are renamed or removed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using Alnonex.Gavia.Integration;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Persisted form of a field type; list members left null mean empty, and the selection rule is
	/// stored as its integer value.
	/// </summary>
	public struct _FieldTypeData
	{
		public string Name { get; set; }
		public Boolean IsDerived { get; set; }
		public Boolean UseDerivedFieldMapping { get; set; }
		public List<_SubfieldTypeData> SubFields { get; set; }
		public List<_FieldResultMappingData> ResultMapping { get; set; }
		public Boolean IgnoreDuplicateValues { get; set; }
		public Boolean IgnoreCharCasingAndPunctuation { get; set; }
		public Double ConfidenceThreshold { get; set; }
		public List<_PropertyData> Properties { get; set; }
		public Boolean SingleFieldValue { get; set; }
		public Int32 SingleFieldValueSelectionRule { get; set; }
		public Boolean? UseParentIntegrationProperties { get; set; }
	}
	
	public class FieldType : INamedItem
	{
		/// <summary>
		/// Raised with the new name whenever Name is set, including through INamedItem.SetName.
		/// </summary>
		public event ItemRenamed OnItemRenamed;
		
		private string _name;
		private Boolean _isDerived;
		private DocumentType _ownerDocumentType;
		private ObservableCollection<SubfieldType> _subFields;
		private ReadOnlyObservableCollection<SubfieldType> _readonlySubFields;
		private ObservableCollection<FieldResultMapping> _fieldResultMappings;
		private ReadOnlyObservableCollection<FieldResultMapping> _readonlyFieldResultMappings;
		private Boolean _useDerivedFieldMapping;
		private Boolean _ignoreDuplicateFields;
		private Boolean _ignoreCharCasingAndPunctuation;
		private Double _confidenceThreshold;
		private Boolean _singleFieldValue;
		private SingleFieldValueSelectionRule _singleFieldValueSelectionRule;
		private IntegrationPropertyList _propertyList;
		private Boolean _useParentIntegrationProperties;
		
		/// <summary>
		/// Integration property data read at load time, held until InitializeIntegrationProperties
		/// passes it to the property list; null otherwise.
		/// </summary>
		private List<_PropertyData> _tmpProperties;
		
		internal FieldType(String name, DocumentType ownerDocumentType)
		{
			_name = name;
			_ownerDocumentType = ownerDocumentType;
			_subFields = new ObservableCollection<SubfieldType>();
			_readonlySubFields = new ReadOnlyObservableCollection<SubfieldType>(
				_subFields);
			_fieldResultMappings = new ObservableCollection<FieldResultMapping>();
			_readonlyFieldResultMappings = new ReadOnlyObservableCollection<
				FieldResultMapping>(_fieldResultMappings);
			
			_useDerivedFieldMapping = false;
			_ignoreDuplicateFields = false;
			_ignoreCharCasingAndPunctuation = false;
			_confidenceThreshold = 0.0;
			
			_propertyList = new IntegrationPropertyList();
			_useParentIntegrationProperties = false;
			
			_tmpProperties = null;
		}
		
		/// <summary>
		/// Rebuilds a field from saved data; the integration property list starts empty, and the
		/// saved properties wait in _tmpProperties until InitializeIntegrationProperties runs.
		/// </summary>
		internal FieldType(_FieldTypeData fieldTypeData, DocumentType ownerDocumentType)
		{
			_ownerDocumentType = ownerDocumentType;
			
			_name = fieldTypeData.Name;
			_isDerived = fieldTypeData.IsDerived;
			_useDerivedFieldMapping = fieldTypeData.UseDerivedFieldMapping;
			_ignoreDuplicateFields = fieldTypeData.IgnoreDuplicateValues;
			_ignoreCharCasingAndPunctuation = fieldTypeData.IgnoreCharCasingAndPunctuation;
			_confidenceThreshold = fieldTypeData.ConfidenceThreshold;
			_singleFieldValue = fieldTypeData.SingleFieldValue;
			// The stored integer is cast back to the enum, matching the cast in GetFieldTypeData.
			_singleFieldValueSelectionRule = (SingleFieldValueSelectionRule)(fieldTypeData.SingleFieldValueSelectionRule);
			
			_subFields = new ObservableCollection<SubfieldType>();
			// Null subfield or mapping lists are taken as empty, matching GetFieldTypeData, which
			// leaves them null when there is nothing to save.
			if (fieldTypeData.SubFields != null)
			{
				foreach (_SubfieldTypeData subfieldData in fieldTypeData.SubFields)
				{
					SubfieldType newSubField = new SubfieldType(this, subfieldData);
					_subFields.Add(newSubField);
				}
			}
			_readonlySubFields = new ReadOnlyObservableCollection<SubfieldType>(
				_subFields);
			
			_fieldResultMappings = new ObservableCollection<FieldResultMapping>();
			if (fieldTypeData.ResultMapping != null)
			{
				foreach (_FieldResultMappingData fieldMappingData in fieldTypeData.ResultMapping)
				{
					FieldResultMapping newFieldResMapping = new FieldResultMapping(fieldMappingData);
					_fieldResultMappings.Add(newFieldResMapping);
				}
			}
			_readonlyFieldResultMappings = new ReadOnlyObservableCollection<
				FieldResultMapping>(_fieldResultMappings);
				
			_propertyList = new IntegrationPropertyList();
			_tmpProperties = fieldTypeData.Properties;
				
			// When the data has no value, the field keeps the default false.
			if (fieldTypeData.UseParentIntegrationProperties != null)
			{
				_useParentIntegrationProperties = fieldTypeData.UseParentIntegrationProperties.Value;
			}
		}
		
		/// <summary>
		/// Saves the local fields, not the values the derived getters would return, so a field that
		/// follows its parent keeps its own settings in the saved data.
		/// </summary>
		internal _FieldTypeData GetFieldTypeData()
		{
			_FieldTypeData retVal = new _FieldTypeData();
			
			retVal.Name = this.Name;
			retVal.IsDerived = _isDerived;
			retVal.UseDerivedFieldMapping = _useDerivedFieldMapping;
			retVal.IgnoreDuplicateValues = _ignoreDuplicateFields;
			retVal.IgnoreCharCasingAndPunctuation = _ignoreCharCasingAndPunctuation;
			retVal.ConfidenceThreshold = _confidenceThreshold;
			retVal.SingleFieldValue = _singleFieldValue;
			retVal.SingleFieldValueSelectionRule = 
				(Int32)(_singleFieldValueSelectionRule);
			
			if (_subFields.Count > 0)
			{
				retVal.SubFields = new List<_SubfieldTypeData>();
				foreach (SubfieldType subField1 in _subFields)
				{
					_SubfieldTypeData subData = subField1.GetSubfieldData();
					retVal.SubFields.Add(subData);
				}
			}
			
			if (_fieldResultMappings.Count > 0)
			{
				retVal.ResultMapping = new List<_FieldResultMappingData>();
				foreach (FieldResultMapping fieldResMapping1 in _fieldResultMappings)
				{
					_FieldResultMappingData mappingData = fieldResMapping1.GetFieldResultMappingData();
					retVal.ResultMapping.Add(mappingData);
				}
			}
			
			// Only properties already in _propertyList are saved; data loaded into _tmpProperties
			// appears here only after InitializeIntegrationProperties has run.
			if ((null != _propertyList) && (_propertyList.Count > 0))
			{
				retVal.Properties = new List<_PropertyData>();
				for (Int32 i = 0; i < _propertyList.Count; i++)
				{
					retVal.Properties.Add(_propertyList[i].GetPropertyData());
				}
			}
			retVal.UseParentIntegrationProperties = _useParentIntegrationProperties;
			
			return retVal;
		}

		public string Name
		{
			get { return _name; }
			internal set 
			{
				_name = value;
				
				// The event fires only when a handler is subscribed, with the new name as its
				// argument.
				if (null != OnItemRenamed)
				{
					OnItemRenamed(_name);
				}
			}
		}
		
		/// <summary>
		/// Explicit interface implementation, letting callers that hold an INamedItem rename the
		/// field through the internal setter so OnItemRenamed still fires.
		/// </summary>
		void INamedItem.SetName(string newName)
		{
			this.Name = newName; // Internal set 
		}
		
		public Boolean IsDerived
		{
			get { return _isDerived; }
			internal set { _isDerived = value; }
		}
		
		public Boolean IgnoreDuplicateValues
		{
			get 
			{
				// A derived field that follows its parent returns the parent field's value. The
				// setter always writes the local field, which matters again only once either flag
				// is cleared.
				if ((this.IsDerived == true) && (this.UseDerivedFieldMappings == true))
				{
					// Looks up the same-named field on the owner document type's Parent; the
					// getters below use the same lookup.
					return _ownerDocumentType.Parent.GetFieldTypeByName(this.Name).IgnoreDuplicateValues;
				}
				
				return _ignoreDuplicateFields;
			}
			set { _ignoreDuplicateFields = value; }
		}
		
		public Boolean IgnoreCharCasingAndPunctuation
		{
			get 
			{
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).IgnoreCharCasingAndPunctuation;
				}
				
				return _ignoreCharCasingAndPunctuation;
			}
			set { _ignoreCharCasingAndPunctuation = value; }
		}
		
		public Boolean SingleFieldValue
		{
			get 
			{
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).SingleFieldValue;
				}
				
				return _singleFieldValue;
			}
			set { _singleFieldValue = value; }
		}
		
		public SingleFieldValueSelectionRule SingleFieldValueSelectionRule
		{
			get 
			{
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).SingleFieldValueSelectionRule;
				}
				
				return _singleFieldValueSelectionRule;
			}
			set { _singleFieldValueSelectionRule = value; }
		}
		
		public Double ConfidenceThreshold
		{
			get 
			{
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).ConfidenceThreshold;
				}
				
				return _confidenceThreshold;
			}
			set { _confidenceThreshold = value; }
		}
		
		public DocumentType OwnerDocumentType
		{
			get { return _ownerDocumentType; }
		}

		public bool HasSubFields
		{
			get 
			{ 
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).HasSubFields;
				}
				
				return _readonlySubFields.Count > 0; 
			}
		}

		/// <summary>
		/// For a derived field that follows its parent, this is the parent's collection, so
		/// subfields built locally by InitializeSubfields are not visible through it.
		/// </summary>
		public ReadOnlyObservableCollection<SubfieldType> SubFields
		{
			get 
			{
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).SubFields;
				}
				
				return _readonlySubFields;
			}
		}

		/// <summary>
		/// The add and remove methods below always edit the local mappings, which this property
		/// hides while the field follows its parent.
		/// </summary>
		public ReadOnlyObservableCollection<FieldResultMapping> FieldResultMappings
		{
			get 
			{
				if ((IsDerived == true) && (UseDerivedFieldMappings == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).FieldResultMappings;
				}
				
				return _readonlyFieldResultMappings;
			}
		}
		
		public Boolean UseDerivedFieldMappings
		{
			get { return _useDerivedFieldMapping; }
			set { _useDerivedFieldMapping = value; }
		}
		
		/// <summary>
		/// Follows the parent only when IsDerived and UseParentIntegrationProperties are both set,
		/// independent of UseDerivedFieldMappings.
		/// </summary>
		public IntegrationPropertyList Properties
		{
			get 
			{ 
				if ((IsDerived == true) && (_useParentIntegrationProperties == true))
				{
					return _ownerDocumentType.Parent.GetFieldTypeByName(Name).Properties;
				}
				
				return _propertyList;
			}
		}
		
		public Boolean UseParentIntegrationProperties
		{
			get { return _useParentIntegrationProperties; }
			set { _useParentIntegrationProperties = value; }
		}

		public void AddFieldResultMapping(FieldResultMapping fieldResMapping)
		{
			_fieldResultMappings.Add(fieldResMapping);
		}
		
		public void RemoveFieldResultMapping(FieldResultMapping itemToDelete)
		{
			_fieldResultMappings.Remove(itemToDelete);
		}
		
		public void RemoveFieldResultMappingAt(Int32 indexToDelete)
		{
			_fieldResultMappings.RemoveAt(indexToDelete);
		}
		
		/// <summary>
		/// Rebuilds the subfields from the entity types that may supply this field's value. It
		/// takes the first candidate that the owner document type contains and that has subfields,
		/// then copies that entity type's subfield names. For example, with candidates A, B and C,
		/// where A is not in the document, B has no subfields and C has subfields X and Y, the
		/// field ends up with subfields X and Y.
		/// </summary>
		public void InitializeSubfields()
		{
			List<String> possibleSourceEntityTypes = _ownerDocumentType.
				GetPossibleSourceEntityTypes(_name, null);
			
			// The old subfields are cleared before the candidate check, so with no candidates the
			// field is left with none.
			_subFields.Clear();
			
			if ((null == possibleSourceEntityTypes) || (0 == possibleSourceEntityTypes.Count)) 
			{
				return;
			}
			
			foreach (String possibleEntityType in possibleSourceEntityTypes)
			{
				if (true == _ownerDocumentType.ContainsEntityTypeName(possibleEntityType))
				{
					EntityType ownerEntityType = _ownerDocumentType.GetEntityTypeByName(possibleEntityType);

					if (true == ownerEntityType.HasSubFields)
					{
						foreach (EntityTypeSubField entityTypeSubField in ownerEntityType.SubFields)
						{
							_subFields.Add(new SubfieldType(this, entityTypeSubField.Name));
						}
						
						// Stops after the first entity type with subfields, so later candidates
						// are never merged in.
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Reports whether any local mapping refers to the named item; mappings inherited from a
		/// parent field are not checked, and other item types return false.
		/// </summary>
		internal Boolean IsProjectItemReferenced(ProjectItemType itemType, 
			String itemName)
		{
			switch (itemType)
			{
				case ProjectItemType.RoleName:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						// Role names are matched as the schema name, a dot and the role name, so
						// role R in schema S matches "S.R"; a null schema name concatenates as
						// empty, giving ".R".
						if (fieldResMapping.RoleSchemaName + "." + fieldResMapping.RoleName == 
							itemName)
						{
							return true;
						}
					}
					break;
				case ProjectItemType.RoleSchema:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						if (fieldResMapping.RoleSchemaName == itemName)
						{
							return true;
						}
					}
					break;
				case ProjectItemType.EntityType:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						if (fieldResMapping.EntityTypeName == itemName)
						{
							return true;
						}
					}
					break;
			}
			
			return false;
		}
		
		/// <summary>
		/// Clears references to a removed item. Role and schema references are blanked while the
		/// mapping is kept, entity type references drop the whole mapping, and a subfield change
		/// rebuilds the subfields.
		/// </summary>
		internal void RemoveReferencedProjectItem(ProjectItemType itemType, 
			String itemName)
		{
			switch (itemType)
			{
				case ProjectItemType.RoleName:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						if (fieldResMapping.RoleSchemaName + "." + fieldResMapping.RoleName == 
							itemName)
						{
							fieldResMapping.RoleSchemaName = null;
							fieldResMapping.RoleName = String.Empty;
						}
					}
					break;
				case ProjectItemType.RoleSchema:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						if (fieldResMapping.RoleSchemaName == itemName)
						{
							fieldResMapping.RoleSchemaName = null;
						}
					}
					break;
				case ProjectItemType.EntityType:
					// Walks backwards so that removing index i does not shift the entries still to
					// be checked; a forward loop would skip the entry after each removal.
					for (Int32 i = _fieldResultMappings.Count - 1; i >= 0; --i)
					{
						if (itemName == _fieldResultMappings[i].EntityTypeName)
						{
							this.RemoveFieldResultMappingAt(i);
						}
					}
					break;
				case ProjectItemType.EntitySubfield:
					InitializeSubfields();
					break;
				case ProjectItemType.regularExpression:
				case ProjectItemType.regularExpressionDictionary:
				case ProjectItemType.Dictionary:
					break;
			}
		}
		
		/// <summary>
		/// Applies a rename to the local mappings in place; for an entity subfield it rebuilds the
		/// subfields, and expression and dictionary items need no change.
		/// </summary>
		internal void RenameReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
		{
			switch (itemType)
			{
				case ProjectItemType.RoleName:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						// A role is renamed only within its parent schema, so a role with the same
						// name in another schema is left alone.
						if (fieldResMapping.RoleSchemaName == renameInformation.ParentName &&
							fieldResMapping.RoleName == renameInformation.OldItemName)
						{
							fieldResMapping.RoleName = renameInformation.NewItemName;
						}
					}
					break;
				case ProjectItemType.RoleSchema:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						if (fieldResMapping.RoleSchemaName == renameInformation.OldItemName)
						{
							fieldResMapping.RoleSchemaName = renameInformation.NewItemName;
						}
					}
					break;
				case ProjectItemType.EntityType:
					foreach (FieldResultMapping fieldResMapping in _fieldResultMappings)
					{
						if (fieldResMapping.EntityTypeName == renameInformation.OldItemName)
						{
							fieldResMapping.EntityTypeName = renameInformation.NewItemName;
						}
					}
					break;
				case ProjectItemType.EntitySubfield:
					InitializeSubfields();
					break;
				case ProjectItemType.regularExpression:
				case ProjectItemType.regularExpressionDictionary:
				case ProjectItemType.Dictionary:
					break;
			}
		}
		
		/// <summary>
		/// Builds the integration property list from the schema's field property entries: the entry
		/// for "ALL" and the entry named like this field, each null when absent, together with any
		/// saved property data from loading.
		/// </summary>
		internal void InitializeIntegrationProperties(PropertySchema propertySchema)
		{
			// FirstOrDefault takes the first matching entry and yields null when none matches,
			// which the checks below turn into a null definition list.
			FieldPropertyList fieldPropertyListAll = 
				propertySchema.FieldProperties.FirstOrDefault(fp => fp.Field == "ALL");
			FieldPropertyList fieldPropertyListField = 
				propertySchema.FieldProperties.FirstOrDefault(fp => fp.Field == _name);
				
			List<PropertyDefinition> validDefinitionsAll = null;
			List<PropertyDefinition> validDefinitionsField = null;
			if (null != fieldPropertyListAll)
			{
				validDefinitionsAll = fieldPropertyListAll.Properties;
			}
			if (null != fieldPropertyListField)
			{
				validDefinitionsField = fieldPropertyListField.Properties;
			}
			
			_propertyList.Initialize(validDefinitionsAll, validDefinitionsField, _tmpProperties);
			// Discarding the held data means a later call passes null rather than the same loaded
			// values.
			_tmpProperties = null;
		}
		
		/// <summary>
		/// Empties the property list and drops any held loaded data, so a later
		/// InitializeIntegrationProperties starts with none.
		/// </summary>
		internal void ClearIntegrationProperties()
		{
			_propertyList.Clear();
			_tmpProperties = null;
		}
	}
}
