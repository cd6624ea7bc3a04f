namespace Alnonex.Taldetro.Classification {

    /// <summary>
    /// Describes the source data for a <see cref="ClassificationResultMatrix"/>.
    /// </summary>
    public enum ClassificationResultMatrixType {
        /// <summary>
        /// Both values are explicit (0 and 10), so renaming is harmless but renumbering changes the
        /// integer each member casts to.
        /// </summary>
        Document = 0,
        Pages = 10
    }

}
