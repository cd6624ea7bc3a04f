using System.Collections.Generic;
using MIVONEX.RT.API.Document;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// TextLayer interface definition
    /// </summary>
    public interface ITextLayer
    {
        /// <summary>
        /// Returns the page text as a string, lines separated with newline
        /// </summary>
        /// <returns></returns>
        string GetPageText();

        /// <summary>
        /// Get the list of ITextLines
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<ITextLine> GetTextLines();

        /// <summary>
        /// X resolution of page
        /// </summary>
        double XResolution { get; }

        /// <summary>
        /// Y resolution of page
        /// </summary>
        double YResolution { get; }
    }
}
