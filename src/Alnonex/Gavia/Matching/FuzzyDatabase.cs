/*
 * Stores records split into numbered columns for fuzzy matching, holding them in a list of modules
 * that starts with a single module. Adding records, compressing and matching queries all go to the
 * last module in the list, while the record, phrase and word totals add up every module. The
 * fuzzy-matching switch is pushed to every module, so it can be changed at any point.
 */
using System.Collections.Generic;
using Alnonex.Gavia.Matching;
using System.Linq;

namespace Alnonex.Gavia.Matching
{   
    public class FuzzyDatabase
    {
        private List<FuzzyDatabaseModule> _modules;
        public const int MAX_COLUMN_COUNT = 24;

        public FuzzyDatabase(int columnCount)
        {
            // The upper limit of 24 matches the column flags, which keep one presence bit per
            // column in the low 24 bits and the column count in the top 8 bits.
            if (columnCount <= 0 || columnCount > MAX_COLUMN_COUNT)
            {
                throw new System.ArgumentException("Invalid column count specified");
            }
            _modules = new List<FuzzyDatabaseModule>();
            _modules.Add(new FuzzyDatabaseModule(columnCount));
        }

        public void AddRecord(Record record, int externalRecordID)
        {
            _modules.Last().AddRecord(record, externalRecordID);
        }

        public void Compress()
        {
            _modules.Last().Compress();
            // Forcing a collection right after the stores compress lets memory they released be
            // reclaimed at once rather than at the next natural collection.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        public RecordSearchResult MatchRecord(QueryRecord query)
        {
            // Only the last module is searched, so records held by any earlier module do not show
            // up in query results.
            return _modules.Last().MatchRecord(query);
        }

        public int TotalRecordCount()
        {
            int recordCount = 0;
            // Unlike searching, the totals cover every module, not just the last one.
            foreach (var module in _modules)
            {
                recordCount += module.TotalRecordCount();
            }

            return recordCount;
        }

        public int TotalPhraseCount()
        {
            int phraseCount = 0;
            foreach (var module in _modules)
            {
                phraseCount += module.TotalPhraseCount();
            }

            return phraseCount;
        }

        public int TotalWordCount()
        {
            int wordCount = 0;
            foreach (var module in _modules)
            {
                wordCount += module.TotalWordCount();
            }

            return wordCount;
        }

        /// <summary>
        /// Sets fuzzy matching On or Off for the database. This allows matches that are not spelled correctly.
        /// </summary>
        /// <param name="fuzzyMatch"></param>
        public void SetFuzzyMatching(bool fuzzyMatch)
        {
            foreach (var module in _modules)
            {
                module.FuzzyMatch = fuzzyMatch;
            }
        }

    }
}
