using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Contains information of all results collected 
    /// </summary>
    public class ClassificationInputData {
        private HashSet<int> _suppressedDocumentTypes;
        private Dictionary<int, ClassificationResult> _subtreeResults;

        /// <summary>
        /// The dictionary is kept by reference, not copied, so entries added through SubtreeResults
        /// are visible to the caller that passed it in, and the other way round. The suppressed set
        /// always starts empty.
        /// </summary>
        public ClassificationInputData(Dictionary<int, ClassificationResult> subtreeResults) {
            _subtreeResults = subtreeResults;
            _suppressedDocumentTypes = new HashSet<int>();
        }

        /// <summary>
        /// Starts with an empty subtree map, so SubtreeResults is never null when this constructor
        /// is used.
        /// </summary>
        public ClassificationInputData()
            : this(new Dictionary<int, ClassificationResult>()) {
        }

        /// <summary>
        /// Summarized results from all classified pages until this node
        /// </summary>
        public ClassificationResult PreviousResult { get; set; }

        /// <summary>
        /// Summarized results from all classified pages until this node + combined layout and value classification
        /// </summary>
        public ClassificationResult CurrentResult { get; set; }

        public bool CurrentResultIsLayout { get; set; }
        public bool CurrentResultIsContent { get; set; }

        public double CurrentAbsoluteThreshold { get; set; }
        public double CurrentRelativeThreshold { get; set; }

        /// <summary>
        /// Document types whose results are to be suppressed.  Ex. Layout and content results are not to be combined.
        /// </summary>
        public HashSet<int> SuppressedDocumentTypes {
            // Only a getter, so the set itself cannot be replaced; callers add and remove document
            // types on this same instance.
            get { return _suppressedDocumentTypes; }
        }

        /// <summary>
        /// Map of subtree results
        /// </summary>
        public Dictionary<int, ClassificationResult> SubtreeResults {
            get { return _subtreeResults; }
        }

        /// <summary>
        /// Id of leaf node of subtree being evaluated
        /// </summary>
        public int SubtreeRootNode { get; set; }
    }
}
