namespace Alnonex.Gavia
{
    /// <summary>
    /// For unsupervised extraction of output fields, shows whether this field 
    /// occurs for the first time or was known before
    /// </summary>
    public enum FieldChangeStatus
    {
        /// <summary>
        /// Default. Shows an unknown status. This is an uninitialized field. 
        /// </summary>
        Extracted = 0,
        /// <summary>
        /// A changed to a field; the field became active from being not present before.
        /// </summary>
        Added = 1,
        /// <summary>
        /// A change to a field; the field became inactive from being present/active before
        /// </summary>
        Deleted = 2,
        /// <summary>
        /// A change to a field; this field modified its fieldvalue.
        /// </summary>
        Modified = 3
    }
}
