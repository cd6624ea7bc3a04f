using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
    
    /// <summary>
    /// Reverse lookup from a phrase to every record and column it occurs in; in MatchRecord each
    /// entry becomes a separate hit.
    /// </summary>
    internal class MultiPhraseItemList : IReversePhraseItemList
    {
        private List<PhraseItem> _phraseItems;

        public MultiPhraseItemList()
        {
            // Small initial capacity, since a phrase usually maps to a single location.
            _phraseItems = new List<PhraseItem>(2);
        }

        /// <summary>
        /// The number of phrase items within the reverse lookup list
        /// </summary>
        public int Count
        {
            get { return _phraseItems.Count; }
        }

        /// <summary>
        /// Gets the phrase item at the specifed zero-based index
        /// </summary>
        /// <param name="index">The zero-based index</param>
        /// <returns>the phrase item struct</returns>
        public PhraseItem GetItem(int index)
        {
            return _phraseItems[index];
        }

        /// <summary>
        /// Indicates whether this phrase item list can have new items appended.
        /// </summary>
        /// <returns></returns>
        public bool CanAppend()
        {
            return true;
        }

        /// <summary>
        /// Adds a new phrase item to the phrase item list
        /// </summary>
        /// <param name="phraseItem">The new phrase item to add</param>
        public void Add(PhraseItem phraseItem)
        {
            _phraseItems.Add(phraseItem);
        }
    }
}
