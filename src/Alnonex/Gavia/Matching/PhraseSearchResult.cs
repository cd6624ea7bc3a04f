using System.Collections.Generic;
using Alnonex.Gavia.Matching;

namespace Alnonex.Gavia.Matching
{
    /// <summary>
    /// Individual result match, contains a word count, match rating and phrase ID
    /// </summary>
    public class PhraseSearchResultItem
    {
        public int PhraseID { get; set; }
        public string ExternalPhraseID { get; set; }
        public int WordCount{get;set;}
        public double Similarity { get; set; }
    }


    /// <summary>
    /// Represents a complete phrase search result list. Inthe future this could be enhanced to allow multiple matches
    /// at a time, depending on whether we can properly create a list of results that are all unique entries
    /// </summary>
    public class PhraseSearchResult
    {
        private List<PhraseSearchResultItem> _resultItems;

        public PhraseSearchResult()
        {
            _resultItems = new List<PhraseSearchResultItem>();
        }

        public PhraseSearchResult(List<PhraseSearchResultItem> resultItems)
        {
            // Keeps the given list itself, so later changes through either reference show in both.
            _resultItems = resultItems;
        }

        /// <summary>
        /// Returns the live list; SearchPhrase updates item similarities in place through it.
        /// </summary>
        public List<PhraseSearchResultItem> ResultItems { get { return _resultItems; } }
    }
}
