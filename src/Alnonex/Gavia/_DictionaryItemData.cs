using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Each of these enums lists its 0 member first, so an unset field takes that member.
    /// </summary>
    public enum StreetNumberPosition { LeftFromStreetName = 0, RightFromStreetName }

    public enum ZIPCodePosition { LeftFromCityName = 0, RightFromCityName }

    public enum SingleFieldValueSelectionRule { HighestConfidence = 0, FirstOccurrence }

    /// <summary>
    /// The values are character codes, so Regex is 65, Sequence is 67, and
    /// default(CompoundLocatorPatternType), which is 0, matches no named member.
    /// </summary>
    public enum CompoundLocatorPatternType { Regex = (byte)'A', Stopword = (byte)'B', Sequence = (byte)'C' }

    public enum CompoundLocatorFieldType { Regex = 0, ContentLocator, FreeText }

    public enum OMROrientation { Any = 0, Horizontal, Vertical }

    public enum OMRLabelPosition { Any = 0, Left, Right, Above, Below }

    public enum OMRLocatorMode { Layout = 0, Labels, LayoutAndLabels }

    /// <summary>
    /// Values 2 to 5 equal the number of item sets; a single zone is 0, and no member has the value
    /// 1.
    /// </summary>
    public enum OMRZoneType 
    {
        /// <summary>
        /// A standard OMR-Zone (not combined with another one)
        /// </summary>
        SimpleOMRZone = 0,
        /// <summary>
        /// An OMR-Zone consisting of two item sets in x or y axis
        /// </summary>
        DoubleOMRZone = 2,
        /// <summary>
        /// An OMR-Zone consisting of three item sets in x or y axis
        /// </summary>
        TripleOMRZone = 3,
        /// <summary>
        /// An OMR-Zone consisting of four item sets in x or y axis
        /// </summary>
        MultiOMRZone4 = 4,
        /// <summary>
        /// An OMR-Zone consisting of five item sets in x or y axis
        /// </summary>
        MultiOMRZone5 = 5 
    }

    /// <summary>
    /// This struct contains all necessary information about an installed LanguageAlgorithms package
    /// </summary>
    public struct _LanguageAlgorithmData
    {
        /// <summary>
        /// ISO code of the language, e.g. en-US
        /// </summary>
        public string LanguageKey;

        /// <summary>
        /// English name of the language
        /// </summary>
        public string LanguageDisplayName;

        /// <summary>
        /// Data of the SentenceSplitter algorithm
        /// </summary>
        public _ModelData SentenceSplitterData;

        /// <summary>
        /// Data of the POSTagger algorithm
        /// </summary>
        public _ModelData PosTaggerData;
    }

    /// <summary>
    /// This struct contains information about an installed and referenced ML model, e.g. a language algorithm
    /// or an entity extractor
    /// </summary>
    public struct _ModelData
    {
        /// <summary>
        /// Most likely, the location of the data used to de-serialize the object
        /// </summary>
        public MethodStorageMode StorageMode;

        /// <summary>
        /// An explicit file path of a serialized model, but can be as well just a local file name if the ModelData is stored with the model ZIP archive, maybe.
        /// </summary>
        public string ModelFilename;

        /// <summary>
        /// Name of the method inside a model archive
        /// </summary>
        public string MethodName;

        /// <summary>
        /// Version of the database model entry, if loaded from a database
        /// </summary>
        public int DBVersion;
    }

    /// <summary>
    /// This enum defines where the serialized state of the object comes from
    /// </summary>
    public enum MethodStorageMode { None = 0, LoadFromComponentFolder, DB, SaveWithProjectFile}

    /// <summary>
    /// Being a struct, it is copied on assignment, so a change to a copy does not reach the stored
    /// item. By default Location is Default and DataFormat is Binary, both 0.
    /// </summary>
    public struct _DictionaryItemData
    {
        /// <summary>
        /// The DB table and column fields below are only read for the DBTable data format.
        /// </summary>
        public string Filename;
        /// <summary>
        /// Where is the serialized state of this object stored?
        /// </summary>
        public DictionaryLocation Location;
        public string Name;
        public int Version;
        /// <summary>
        /// In which format is the data stored, if it is loaded
        /// </summary>
        public DictionaryDataFormat DataFormat;
        /// <summary>
        /// Name of the Table, from which the data gets loaded to a dictionary object, if the data format of the dictionary is DBTable
        /// </summary>
        public string DBTable;
        /// <summary>
        /// Name of the column of the DBTable where all phrases are stored, if the data format of the dictionary is DBTable
        /// </summary>
        public string DBColumnPhrase;
        /// <summary>
        /// Name of the column of the DBTable where the ID of the record is stored, if the data format of the dictionary is DBTable
        /// </summary>
        public string DBColumnId;
    }

    /// <summary>
    /// This enum defines where the serialized state of the object comes from
    /// </summary>
    public enum DictionaryLocation { Default = 0, ProjectDirectory, DB }

    /// <summary>
    /// This enum defines how the serialized state of the object is stored
    /// </summary>
    public enum DictionaryDataFormat { Binary = 0, Txt, TxtWithID, DBTable }

    /// <summary>
    /// Receives the counts of imported and skipped records.
    /// </summary>
    public delegate bool DBImportCallback(int recordsImported, int recordsSkipped);

    /// <summary>
    /// This enum defines the different DocumentProcessingModes
    /// </summary>
    public enum DocumentProcessingMode { ProcessParagraphs = 0, ProcessSentences, ProcessTitles}

    /// <summary>
    /// This enum defines if an Entity is extracted using a format (regex, duck typed) or a dictionary lookup
    /// </summary>
    public enum EntityFormat { None = 0, PredefinedAmount, PredefinedDate, CustomRegEx }

    /// <summary>
    /// This enum defines where the value of a result-field comes is determined
    /// </summary>
    public enum EntitySource { 
        /// <summary>
        /// Default value for an uninitialized EntitySource
        /// </summary>
        None = 0, 
        /// <summary>
        /// The EntityExtraction algorithm recognized the format (regex, duck typed, etc.) and extracted it
        /// </summary>
        Format = 1, 
        /// <summary>
        /// The EntityExtraction algorithm performed a dictionary lookup
        /// </summary>
        Dictionary = 2, 
        /// <summary>
        /// The EntityExtraction algorithm used a NamedEntityFinder to extract a Token text
        /// </summary>
        NamedEntity = 3, 
        /// <summary>
        /// The value of the result field was extracted as the classified Document topic
        /// </summary>
        TopicClassification = 4, 
        /// <summary>
        /// Apply all available methods to extract the result field value, if one method does not provide any result
        /// </summary>
        AnyMethod = 5 }

    /// <summary>
    /// This enum defines what kind of tokens are searched inside the Document
    /// </summary>
    public enum FormatSearchScope { Sentence = 0, Textline, TextSnippet }

    /// <summary>
    /// This enum defines if items of a group layout completely unrelated which means the variations of the values is given by the sum of the variations in each bucket or 
    /// those items have restrictions which may happen in the real-world context of a document type
    /// </summary>
    public enum GroupLayoutRestrictions { 
        /// <summary>
        /// In Gavia Designer, the attribute is Forms mode. However, it is "Automatic" in the underlying data and used when the LayoutItems
        /// are set to a Group and not explicitly set from Forms mode or from Layout mode. The value will be internally evaluated as "Forms mode" 
        /// see below
        /// </summary>
        Automatic = 0, 
        /// <summary>
        /// In Gavia Designer, the attribute is Forms mode. When Forms mode was explicitly selected, this value is persisted.
        /// Does nothing - items in buckets defined in group layout items may contradict in real-world examples
        /// </summary>
        FormsMode,
        /// <summary>
        /// In Gavia Designer, the attribute is named paragraph mode and is parsed and internally set from an old Gavia version (older than 1.3.3.0, as the "Same paragraph" layout group was removed)
        /// Items must be in the same paragraph context to be assigned
        /// </summary>
        ParagraphMode, 
        /// <summary>
        /// In Gavia Designer, the attribute is named paragraph mode and is parsed and internally set from an old Gavia version (older than 1.3.3.0, as the "Same paragraph" layout group was removed).
        /// It is explicitly shown as a constant (to replace "2") in ProjectFileLoader to enable the reader to still use project.xml files created with older Gavia versions
        /// Items must be in the same paragraph context to be assigned
        /// </summary>
        SameParagraph = 2, 
        /// <summary>
        /// In Gavia Designer, items must be in the same text line.
        /// </summary>
        SameTextline = 3, 
        /// <summary>
        /// Does nothing - variations are calculated as sum over variations of the buckets.
        /// </summary>
        NoRestriction = 4 }

    /// <summary>
    /// An interface implemented by any item that is managed in a manager (such as DictionaryItem, PosTagger)
    /// </summary>
    internal interface INamedItem
    {
        /// <summary>
        /// Name is read-only here; a rename goes through SetName.
        /// </summary>
        string Name { get; }
        void SetName(string newName);
    }
    /// <summary>
    /// Builds a named item for the given name.
    /// </summary>
    internal delegate INamedItem CreateNamedItem(string itemName);

    /// <summary>
    /// The callback for the UI
    /// </summary>
    public delegate void ImportTrainingSnippetCallback(byte[] trainingSnippetData, long hashCode);

    /// <summary>
    /// A delegate for an event triggered when a managed item such as Dictionary, Postagger with access type Read-Write triggers the SetName method
    /// </summary>
    /// <param name="newName">The new name of the item</param>
    public delegate void ItemRenamed(string newName);
}
