/*
 * Holds the iteration count, dictionary names and conflict recording options passed to
 * INamedEntityTagger.Train, with dictionary names set and read through methods.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface ITrainingSettings.
    /// </summary>
    public interface ITrainingSettings
    {
        int IterationCount { get; set; }
        void SetDictionaryList(IList<String> dictionaryNames);
        IList<String> GetDictionaryList();

        bool StoreConflictInformation { get; set; }

        String ConflictGroupName { get; set; }
    }
}
