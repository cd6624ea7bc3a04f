namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Specifies type of IDs saved in ID mappings lookup list.
    /// </summary>
    public enum IDMappingType {

        /// <summary>
        /// Maps internal class IDs to original document type IDs (before any transformation)
        /// </summary>
        OriginalDocumentTypeIDs = 0,

        /// <summary>
        /// Maps internal class IDs to internal class IDs (before any transformation).
        /// Mapping of final document type ids has to be provided by the module or user specifically.
        /// </summary>
        ExternalDocumentTypeIDs = 1,

        /// <summary>
        /// Maps internal class IDs to external document types
        /// </summary>
        PageTypeIDs = 2,

    }

}
