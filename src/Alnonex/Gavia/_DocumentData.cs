/*
 * Plain structs carrying document type settings and a list of field type records, with no logic of
 * their own.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using Alnonex.Gavia;
using Alnonex.Gavia.Integration;
namespace Alnonex.Gavia
{
    /// <summary>
    /// Copies of this struct share the same List instances, so changing a list through one copy
    /// changes it for all.
    /// </summary>
    public struct _DocumentTypeData
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int DocTypeID {get; set;}
        public List<int> ChildIDs { get; set; }
        public List<_PropertyData> Properties { get; set; }
        public List<string> FieldNamesCompatibility { get; set; }
        public string GrammarLanguage { get; set; }
        /// <summary>
        /// Each nullable flag can stay null, which is a separate state from an explicit false.
        /// </summary>
        public bool? UseSentenceSplitting { get; set; }
        public bool? UsePOSTagging { get; set; }
        public bool? UseParentIntegrationProperties { get; set; }
        public bool? ExtractHandwrittenWords { get; set; }
        public bool? UseUnderline { get; set; }
    }
    public struct _AllFieldTypesData
    {
        public List<_FieldTypeData> AllFieldTypes { get; set; }
    }                           
}
