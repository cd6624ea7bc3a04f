using System.Collections.Generic;

namespace Alnonex.Gavia
{
    // The XML parts of a document type in the project package, written and read by DocumentType with XmlSerializer.
    public struct _AllEntityTypesData
    {
        /// <summary>
        /// A default instance holds a null list here, so readers must not assume one.
        /// </summary>
        public List<_EntityTypeData> AllEntityTypes { get; set; }
    }
    public struct _AllEntityRoleDefData
    {
        public List<_EntityRoleDefinitionData> AllEntityRoleDefs { get; set; }
    }
    public struct _AllContentLocatorDefData
    {
        public List<_ContentLocatorDefinitionData> AllContentLocatorDefs { get; set; }
    }
}
