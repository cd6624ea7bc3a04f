/*
 * Defines a stored sentence splitter that segments a given Sentence, lists its supported languages
 * and accepts a stop word list.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface ISentenceSplitter.
    /// </summary>
    public interface ISentenceSplitter : IModelStorage, IMethodStorage
    {
        List<string> GetSupportedLanguages();
        void RunSentenceSegmentation(Sentence sentenceToSplit);
        int TrainedRevision { get; }
        void SetStopWordList(List<string> stopWords);
    }
}
