namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Callback through which a <see cref="IClassificationModule"/> notifies its project about classifier changes.
    /// </summary>
    public interface IClassificationModuleCallback {

        /// <summary>
        /// Used by a classification module to signal when a new classifier was added to the project.
        /// </summary>
        void AfterClassifierAdded(IClassificationModule sender, IClassifier newClassifier);
        /// <summary>
        /// Signals the project before a classifier is removed from the module.
        /// </summary>
        /// <param name="sender">The module issuing the call.</param>
        /// <param name="removedClassifer">The classifier being removed. This can be <c>null</c>.</param>
        void BeforeClassifierRemoved(IClassificationModule sender, IClassifier removedClassifer);
    }
}
