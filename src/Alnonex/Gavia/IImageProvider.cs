using System.Linq;
using Alnonex.Taldetro;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface for loading images into a document. Used by the
    /// extractor to load images for visual generators
    /// </summary>
    public interface IImageProvider
    {
        /// <summary>
        /// Loads the specified Page from the specified document.
        /// </summary>
        /// <param name="pageIndex">Page index to load.</param>
        /// <param name="documentTag">The document to load from.</param>
        /// <param name="defaultXRes">default horizontal image resolution if not avilable in the file.  If 0 not set.</param>
        /// <param name="defaultYRes">default vertical image resolution if not avilable in the file. If 0 not set.</param>
        /// <returns>The loaded page image.</returns>
        Image LoadPageImage(int pageIndex, string documentTag, double defaultXRes = 0, double defaultYRes = 0);
    }
}
