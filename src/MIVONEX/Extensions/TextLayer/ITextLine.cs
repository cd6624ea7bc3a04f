using System.Collections.Generic;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Interface definition for ITextLine
    /// </summary>
    public interface ITextLine
    {
        /// <summary>
        /// Get text
        /// </summary>
        /// <returns></returns>
        string GetText();

        /// <summary>
        /// Get the words
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<ITextWord> GetWords();

        /// <summary>
        /// Bounding rectangle info
        /// </summary>
        Rectangle BoundingRectangle { get; }
    }
}
