namespace Alnonex.Common.Import
{
    /// <summary>
    /// Given File can have information about values that shall be increased
    /// </summary>
    public enum PropertyImport
    {
        /// <summary>
        /// No data is provided
        /// </summary>
        NoPropertyImport,

        /// <summary>
        /// XMLDocument define the metadata for the import document
        /// </summary>
        ImportPropertiesFromXml,

        /// <summary>
        /// JSON define the metadata for the import document
        /// </summary>
        ImportPropertiesFromJson
    }
}
