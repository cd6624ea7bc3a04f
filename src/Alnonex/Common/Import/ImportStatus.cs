namespace Alnonex.Common.Import
{
    /// <summary>
    /// Return value for single import in a batch import to e.g. disable moving batch to import error folder in specific cases
    /// </summary>
    public enum ImportStatus
    {
        /// <summary>
        /// Nothing wich ever went wrong.
        /// </summary>
        StatusOK,

        /// <summary>
        /// The file could not be deleted
        /// </summary>
        DeleteFailed,

        /// <summary>
        /// The file was not moved to the error directory
        /// </summary>
        MoveToErrorFolderFailed
    }
}
