namespace Alnonex.Common.Import
{
    /// <summary>
    /// The workfolder status
    /// </summary>
    public enum WorkfolderStatus
    {
        Ready,
        Locked,
        Done,
        Error,
        Deleted,
        /// <summary>
        /// None comes last, so an unset field holds Ready, not None.
        /// </summary>
        None
    }
}
