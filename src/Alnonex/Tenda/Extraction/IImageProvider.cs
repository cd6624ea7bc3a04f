using Alnonex.Taldetro;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Defines the services that image pipeline have to provide when asked.
    /// </summary>
    public interface IImageProvider
    {
        /// <summary>
        /// Loads the original page image.
        /// </summary>
        /// <param name="pageIndex">Index of the page.</param>
        /// <param name="documentTag">The document tag.</param>
        /// <returns>Loaded image</returns>
        Image LoadPageImage(int pageIndex, string documentTag);
        /// <summary>
        /// Loads the original page image.
        /// </summary>
        /// <param name="pageIndex">Index of the page.</param>
        /// <param name="documentTag">The document tag.</param>
        /// <param name="xResolution">Resolution in X direction.</param>
        /// <param name="yResolution">Resolution in Y direction.</param>
        /// <returns>Loaded image with desired resolution</returns>
        Image LoadPageImage(int pageIndex, string documentTag, double xResolution, double yResolution);
    }
}
