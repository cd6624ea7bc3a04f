/*
 * Describes one entity type as a struct of settings: name and parent, source, dictionary file
 * names, format, classification, polarity, roles, merging, grouping, sub-fields and input sources.
 * Some values sit in private fields behind properties, while others are public fields. Because it
 * is a struct, copying it duplicates the fields but both copies share the same list objects.
 */
using System;
using System.Collections.Generic;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Gavia.Matching;
using System.Windows;
using Alnonex.Gavia.DB;

namespace Alnonex.Gavia
{
    #region Data classes

    /// <summary>
    /// For serialization purpose only. Do not change!
    /// </summary>
    public struct _EntityTypeData
    {
        /// <summary>
        /// As in any struct, a default instance has null strings and lists, false flags and zero
        /// numbers.
        /// </summary>
        private String _name;

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The parent is identified by its name only, not by a reference to it.
        /// </summary>
        private String _parentName;

        public String ParentName
        {
            get { return _parentName; }
            set { _parentName = value; }
        }

        private String _sourceLocatorName;

        public String SourceLocatorName
        {
            get { return _sourceLocatorName; }
            set { _sourceLocatorName = value; }
        }

        /// <summary>
        /// SourceType, SourceName and SourceSubField are independent values, and nothing in this
        /// struct keeps them consistent with one another.
        /// </summary>
        private EntitySource _sourceType;

        public EntitySource SourceType
        {
            get { return _sourceType; }
            set { _sourceType = value; }
        }

        private Boolean _isDerived;

        public Boolean IsDerived
        {
            get { return _isDerived; }
            set { _isDerived = value; }
        }

        private String _sourceName;

        public String SourceName
        {
            get { return _sourceName; }
            set { _sourceName = value; }
        }

        private String _sourceSubField;

        public String SourceSubField
        {
            get { return _sourceSubField; }
            set { _sourceSubField = value; }
        }

        public String DefaultDictionaryFilename;
        public String ProjectDictionaryFilename;

        public EntityFormat EnityFormat;
        /// <summary>
        /// Formats, like the other list members, may be null in a default instance, so readers must
        /// check before iterating.
        /// </summary>
        public List<String> Formats;
        public Boolean HasClassificationProject;
        public String ExternalClassificationProjectPath;
        /// <summary>
        /// Threshold and max-results carry no range check here, and both are 0 in a default
        /// instance.
        /// </summary>
        public Double ClassificationResultThreshold;
        public Int32 ClassificationMaxResults;

        private String _polarityDefinition;

        public String PolarityDefinition
        {
            get { return _polarityDefinition; }
            set { _polarityDefinition = value; }
        }

        private String _entityRoleDefinition;

        public String EntityRoleDefinition
        {
            get { return _entityRoleDefinition; }
            set { _entityRoleDefinition = value; }
        }

        /// <summary>
        /// Nullable, so an absent value stays distinguishable from false. Reading .Value while it
        /// is null throws InvalidOperationException.
        /// </summary>
        private Boolean? _mergeEntitiesWithSameText;

        public Boolean? MergeEntitiesWithSameText
        {
            get { return _mergeEntitiesWithSameText; }
            set { _mergeEntitiesWithSameText = value; }
        }

        private List<String> _mappedEntityRoles;

        public List<String> MappedEntityRoles
        {
            get { return _mappedEntityRoles; }
            set { _mappedEntityRoles = value; }
        }

        /// <summary>
        /// Both parent flags default to false, so a default instance uses neither its parent's
        /// source nor its parent's mapping.
        /// </summary>
        private Boolean _useParentSource;

        public Boolean UseParentSource
        {
            get { return _useParentSource; }
            set { _useParentSource = value; }
        }

        private Boolean _useParentMapping;

        public Boolean UseParentMapping
        {
            get { return _useParentMapping; }
            set { _useParentMapping = value; }
        }

        private Boolean _isGroupedEntity;

        public Boolean IsGroupedEntity
        {
            get { return _isGroupedEntity; }
            set { _isGroupedEntity = value; }
        }

        /// <summary>
        /// Sub-fields and input sources are held as lists of their own data structs.
        /// </summary>
        private List<_EntityTypeSubFieldData> _subFields;

        public List<_EntityTypeSubFieldData> SubFields
        {
            get { return _subFields; }
            set { _subFields = value; }
        }

        private List<_EntityGroupInputSourceData> _inputSources;

        public List<_EntityGroupInputSourceData> InputSources
        {
            get { return _inputSources; }
            set { _inputSources = value; }
        }

        /// <summary>
        /// GroupingOptions is copied along with the struct; whether that copy shares state depends
        /// on _EntityTypeGroupingOptionsData, which is not constrained here.
        /// </summary>
        private _EntityTypeGroupingOptionsData _groupingOptions;

        public _EntityTypeGroupingOptionsData GroupingOptions
        {
            get { return _groupingOptions; }
            set { _groupingOptions = value; }
        }

    }

    #endregion

}
