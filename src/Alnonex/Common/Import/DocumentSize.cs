namespace Alnonex.Common.Import
{
    /// <summary>
    /// Describes what is source for creating a single document
    /// </summary>
    public enum DocumentSize
    {
        /// <summary>
        /// Each single file is imported as new document into MIVONEX
        /// </summary>
        OneFileIsOneDocument,
        /// <summary>
        /// Each folder is imported as new document into MIVONEX where all files represent the attachments of it.
        /// </summary>
        OneFolderIsOneDocument
    }
}
