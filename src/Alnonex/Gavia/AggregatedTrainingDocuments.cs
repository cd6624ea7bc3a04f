using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// The training documents of a document type (and of its children) loaded for training its methods,
    /// kept so that the local documents are loaded only once for all methods of the document type.
    /// </summary>
    internal class AggregatedTrainingDocuments
    {
        public List<Document> LocalTrainingDocuments { get; private set; }
        public List<Document> ChildTrainingDocuments { get; private set; }
        public bool HasLocalTrainingDocuments { get; set; }

        /// <summary>
        /// Both lists start empty, never null. HasLocalTrainingDocuments is set by callers and is
        /// not derived from LocalTrainingDocuments.Count.
        /// </summary>
        public AggregatedTrainingDocuments()
        {
            LocalTrainingDocuments = new List<Document>();
            ChildTrainingDocuments = new List<Document>();
        }
    }
}
