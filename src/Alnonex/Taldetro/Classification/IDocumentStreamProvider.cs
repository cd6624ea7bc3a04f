using System.IO;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// interface for providing access to document data streams.
   /// </summary>
   public interface IDocumentStreamProvider
   {
      /// <summary>
      /// gets an opened stream for input
      /// </summary>
      /// <param name="documentIdentifier">identifier, interprited by stream provider</param>
      /// <returns>the (opened) Stream</returns>
      Stream GetDocumentInputStream(object documentIdentifier);
      /// <summary>
      /// called when the opened stream is beeing closed
      /// </summary>
      /// <param name="documentIdentifier">identifier, interprited by stream provider</param>
      void AfterInputStreamClosed(object documentIdentifier);

      /// <summary>
      /// gets an opened stream for output
      /// </summary>
      /// <param name="documentIdentifier">identifier, interprited by stream provider</param>
      /// <returns>the (opened) Stream</returns>
      Stream GetDocumentOutputStream(object documentIdentifier);
      /// <summary>
      /// called when the opened stream is beeing closed
      /// </summary>
      /// <param name="documentIdentifier">identifier, interprited by stream provider</param>
      void AfterOutputStreamClosed(object documentIdentifier);
   }
}
