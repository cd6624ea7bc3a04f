namespace Alnonex.Common.Import
{
    /// <summary>
    /// Describes the type of the activity to run
    /// </summary>
    public enum ActivityType
    {
        /// <summary>
        /// Document can have multiple files each soted in seperated folder
        /// </summary>
        DOCUMENT_IMPORTER,
        /// <summary>
        /// Each batch is imported to MIVONEX to be a document with multiple attachments
        /// </summary>
        BATCH_IMPORTER,
    }
}
