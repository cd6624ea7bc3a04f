/*
 * Supplies a page's image, selected by page index and a document tag.
 */
using Alnonex.Taldetro;

namespace Alnonex.Pellelor.Documents
{
    public interface IImageProvider
    {
        Taldetro.Image LoadPageImage(int pageIndex, string documentTag);
    }
}
