namespace Alnonex.Gavia
{
    /// <summary>
    /// The values are explicit, so the numbers stay fixed if members are reordered. Keep existing
    /// numbers when adding encodings.
    /// </summary>
    public enum LabelEncoding
    {
        /// <summary>
        /// Selects all positive label tokens as training answers.
        /// </summary>
        FlatEncoding = 0,

        /// <summary>
        /// Builds a categorical sequence of begin, interior, or outside labels from positive label tokens.
        /// </summary>
        BIOEncoding = 1,

        /// <summary>
        /// Builds a categorical sequence of begin, middle, or end and the unit label(s) of positive label tokens.
        /// </summary>
        BMEWOEncoding = 2
    }
}
