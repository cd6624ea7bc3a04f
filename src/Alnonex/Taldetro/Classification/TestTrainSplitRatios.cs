namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// The Split types that are supported by the TrainingSetSplitter class.
   /// </summary>
   public enum TestTrainSplitRatios
   {
      /// <summary>
      /// No Train/Test Split ratio defined.
      /// </summary>
      SPLIT_RATIO_NONE,

      /// <summary>
      /// Train/Test Split ratio of 50/50.
      /// </summary>
      SPLIT_RATIO_50_50 = 2,

      /// <summary>
      /// Train/Test Split ratio of 80/20.
      /// </summary>
      SPLIT_RATIO_80_20 = 5,

      /// <summary>
      /// Train/Test Split ratio of 90/10.
      /// </summary>
      SPLIT_RATIO_90_10 = 10,
   }
}
