namespace Alnonex.Tenda.Extraction.DebugOnly.Types
{
    /// <summary>
    /// Defines the type of generated data.
    /// </summary>
    internal enum DebugAlternativeType
    {
        /// <summary>
        /// Document alternatives info.
        /// </summary>
        DocumentAlternatives,
        /// <summary>
        /// Page alternatives info.
        /// </summary>
        PageAlternatives,
    }
}
