using System.Collections.Generic;
using Alnonex.Gavia.Integration;

namespace Alnonex.Gavia
{
    // The XML parts of a project package (.gproj), written and read by Project with XmlSerializer.
    public struct _GeneralProjectData
    {
        /// <summary>
        /// Major and minor parts are stored separately. A default instance reads as 0 and 0.
        /// </summary>
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public bool HasDefaultLanguageData { get; set; }
        public string DefaultLanguage { get; set; }
        /// <summary>
        /// Lists in a default instance are null, not empty.
        /// </summary>
        public List<string> LanguageKeys { get; set; }
        public List<_PropertyData> Properties { get; set; }
    }
    public struct _AllDictionaryDefinitionData
    {
        public List<_DictionaryDefinitionData> AllDictionaryDefs { get; set; }
    }
    public struct _AllOCRSettingsData
    {
        public List<_OCRSettingsData> AllOcrSettings { get; set; }
        /// <summary>
        /// Stored beside the list rather than as a flag on one entry.
        /// </summary>
        public string DefaultOcrEngine { get; set; }
    }
    public struct _AllFormatDefinitionData
    {
        public List<_FormatDefinitionData> AllFormatDefs { get; set; }
    }
    public struct _AllTrainableFieldsData
    {
        public List<_TrainableFieldDefinitionData> AllTrainableFieldsDefs { get; set; }
    }
}
