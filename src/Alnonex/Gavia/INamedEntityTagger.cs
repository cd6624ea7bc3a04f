/*
 * Defines a stored named entity tagger that lists its languages, tags a Document under a field
 * prefix, and trains against a LabelDefinition with settings from CreateTrainingSettings.
 * TrainingFilter picks which sentences take part in training.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface INamedEntityTagger.
    /// </summary>
    public interface INamedEntityTagger : IModelStorage, IMethodStorage
    {
        event TrainingIteration OnTrainingIteration;
        List<string> GetSupportedLanguages();
        void RunNamedEntityRecognition(Document document, string fieldPrefix, bool secondSearchIteration, bool allowMatchOverlap, MatchOverlapPriority overlapPriority);
        ITrainingSettings CreateTrainingSettings();
        void Train(IList<Document> documents, LabelDefinition labelDefinition, ITrainingSettings settings);
        SentenceTrainingFilter TrainingFilter { get; set; }
    }
}
