namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// This interface allows to optimize automatically the internal parameters of a classification
	/// implementation to increase recall and precision based on a provided validation dataset.
	/// </summary>
	public interface IClassifierOptimization
	{
        /// <summary>
        /// This function is useful to explore the internal parameter space of an implementation to increase
        /// recall and precision based on the training set.
        /// However, this can cause a lot of computing time, depending on the implementation and parameter space
        /// For this automatic optimization, there are two options. 
        /// 1) Perform a cross-validation evaluation within this interface and the provided trainingSet (supervised learning)
        /// 2) Provide a evaluation scheme separately in the implementation directly, e.g. some kind of pre-defined validation-set logic.
        /// The second methodology is preffered for 2 reasons:
        /// a) This function is *not* the expected training in the typical machine learning sense, but a parameter space
        /// search based on a provided test set.  Consequently, this is not exactly what most user's would expect to see
        /// provided on the training folder and the train/validation split then uses up some of the training data.
        /// Internally providing a separate validation set allows to use the training sample for the effective training, and also
        /// allow to provide a specific validation dataset, for instance a set which was typically miss-classified in the past.
        /// b) Leaving the evaluation strategy up to the implementation allows a more controlled testing environment.
        /// In contrast to cross-evaluation, one could for example prepare document images from mobiles, scanners, etc. and test the classification
        /// of the classifier for different type of image degradations, which is important for mobile systems were the input types are much more controlled
        /// and hence the internal parameters therefore more optimizable.
        /// </summary>
        /// <param name="trainingSet">The training dataset used for the search.</param>
        /// <param name="trainingSettings">The training settings used for the search.</param>
        /// <param name="contentFilter">The content filter that should be applied.</param>
        /// <param name="splitRatio">Ratio of training / test split.</param>
        /// <param name="startPageCount">How many pages to consider from the start of the documents.</param>
        /// <param name="endPageCount">How many pages to consider to from the end of the documents.</param>
        /// <returns>True if optimization was performed</returns>
		bool AutoOptimize(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter,
			TestTrainSplitRatios splitRatio, int startPageCount, int endPageCount);
	}
}
