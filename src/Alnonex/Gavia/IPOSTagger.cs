/*
 * Defines a stored part-of-speech tagger that tags one Sentence per call and lists its supported
 * languages.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IPOSTagger.
    /// </summary>
    public interface IPOSTagger : IModelStorage, IMethodStorage
    {
        List<string> GetSupportedLanguages();
        void RunPOSTagging(Sentence sentence);
        int TrainedRevision { get; }
    }
}
