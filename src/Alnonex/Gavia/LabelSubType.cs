namespace Alnonex.Gavia
{
    /// <summary>
    /// Enumeration of training label sub-types.
    /// </summary>
    public enum LabelSubType
    {
        /// <summary>
        /// Default label sub-type.
        /// </summary>
        Default = 0,

        /// <summary>
        /// A unit word subtype.
        /// </summary>
        Word = 0,

        /// <summary>
        /// A multi-word entity subtype -- first word.
        /// </summary>
        Begin = 1,

        /// <summary>
        /// A multi-word entity subtype -- middle word.
        /// </summary>
        Middle = 2,

        /// <summary>
        /// A multi-word entity subtype -- last word.
        /// </summary>
        End = 3,
    }
}
