namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// highlighting result object
   /// </summary>
   public interface IClassifierFeature
   {
      /// <summary>
      ///  Document Type ID of the feature
      /// </summary>
      int DocumentTypeID { get; }
      /// <summary>
      /// Score of the feature
      /// </summary>
      double Score{ get; }
   }
}
