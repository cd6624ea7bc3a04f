namespace Alnonex.Gavia
{
    /// <summary>
    /// Defines data contained within the header of Binary document files.
    /// </summary>
    struct _DocumentEntryData
    {
        /// <summary>
        /// As a struct, assigning it copies all five values, so edits to a copy never reach the
        /// original.
        /// </summary>
        public int XmlVersion { get; set; }
        public int PageCount { get; set; }
        public int EntityCategoryCount { get; set; }
        public int FieldCategoryCount { get; set; }
        public bool HasAdditionalFields { get; set; }
    }
}
