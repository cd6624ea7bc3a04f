namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Result sorting mode for classification results
   /// </summary>
   public enum ClsResultSortMode
   {
      /// <summary>
      /// Sort the document type ids by confidence value
      /// </summary>
      SortByConfidence = 0,
      /// <summary>
      /// Sort the document type ids by their numerical id
      /// </summary>
      SortByDocumentTypeId = 1
   }
}
