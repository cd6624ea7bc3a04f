namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Interface to a class (e.g. a DocumentPool) that can provide images
   /// for documents during tagg handling.
   /// </summary>
   public interface IImageProvider
   {
      /// <summary>
      /// Provide the image of a document page that is referenced by a document tag,
      /// e.g. by ID. The caller must take care of rotating the image if needed (that is: if
      /// the tag refers to a target page that is rotated).
      /// </summary>
      /// <param name="pageIndex">the index of the page to load</param>
      /// <param name="documentTag">a valid documenttag, possibly having page index equal to the given page index</param>
      /// <returns>the loaded image</returns>
      Image LoadPageImage(int pageIndex, string documentTag);
   }
}
