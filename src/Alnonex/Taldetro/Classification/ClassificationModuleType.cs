namespace Alnonex.Taldetro.Classification {

    /// <summary>
    /// Specialized subset of available module types.
    /// </summary>
    public enum ClassificationModuleType {

        /// <summary>
        /// A simple classification module type, that classifies pages one-by-one using a neural network.
        /// </summary>
        SimpleClassificationModule = 0,

        /// <summary>
        /// Classifies pages and extracts cluster information
        /// </summary>
        ParallelClassificationModule = 1,

        /// <summary>
        /// A scripted classification module, that uses a script to determine the document type.
        /// </summary>
        ScriptedClassificationModule = 2,

    }

}
