using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Document highlighting support
   /// </summary>
   public interface IFeatureHighlighting
   {
      /// <summary>
      /// Count of splitted features
      /// </summary>
      int FeatureCount { get; }

      /// <summary>
      /// returns a feature by its index.
      /// </summary>
      /// <param name="featureIndex">zero based index of the _features</param>
      /// <returns>the feature at the index</returns>
      IClassifierFeature GetFeature(int featureIndex);

      /// <summary>
      /// convert document type ids of feature results
      /// </summary>
      /// <param name="mapping">mapping of old ids to new ids</param>
      void ConvertDocTypeIds(IDictionary<int,int> mapping);
   }
}
