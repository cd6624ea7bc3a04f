using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IRoleSchema.
    /// </summary>
    public interface IRoleSchema
    {
        /// <summary>
        /// Initializes the labels to be tagged in entity-role training.
        /// </summary>
        /// <param name="trainingDocuments">The training documents.</param>
        /// <param name="progressCallback">The progress callback.</param>
        /// <returns><c>TRUE</c> if training shoud run, <c>FALSE</c> otherwide.</returns>
        bool InitializeTrainingLabels(IList<Document> trainingDocuments, TrainingProgressCallback progressCallback);
    }
}
