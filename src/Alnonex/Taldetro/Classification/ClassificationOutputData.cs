namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Holds the outcome of classifying a page within a subtree evaluation
    /// </summary>
    public class ClassificationOutputData {
        /// <summary>
        /// Result of classification combined through context and actual classification
        /// </summary>
        public ClassificationResult OutputResult { get; set; }

        /// <summary>
        /// Use the ClassifiedDocumentTypeName instead. This id is not the same id as assigned in project file, but instead an internal id.
        /// </summary>
        public int ClassifiedDocumentTypeId { get; set; }

        /// <summary>
        /// The highest confidence for this page
        /// </summary>
        public double BestConfidence { get; set; }

        /// <summary>
        /// Classified Page type
        /// </summary>
        public PageType BestPageType { get; set; }

        /// <summary>
        /// The name of the assigned document type of this page
        /// </summary>
        public string ClassifiedDocumentTypeName { get; set; }

        /// <summary>
        /// Id of leaf node of subtree being evaluated
        /// </summary>
        public int SubtreeRootNode { get; set; }

        /// <summary>
        /// True if current node has a matching document type label.
        /// </summary>
        public bool IsClassified { get; set; }

        /// <summary>
        /// True if current node has spacific labels.
        /// </summary>
        public bool IsConfident { get; set; }

        /// <summary>
        /// When false, the subtree evaluation should stop in the current subtree node.
        /// </summary>
        public bool ContinueWithinSubtree { get; set; }
    }
}
