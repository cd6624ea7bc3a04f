using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
    /// <summary>
    /// Allows storing multiple matching words, all with full similarity.
    /// Phrases can be the same length
    /// </summary>
    internal class MultiWordItemList : IReverseWordItemList
    {
        /// <summary>
        /// No similarity is stored; every item counts as an exact hit.
        /// </summary>
        private List<WordItem> _wordItems;

        /// <summary>
        /// Creates a new multi-match word item list
        /// </summary>
        public MultiWordItemList()
        {
            _wordItems = new List<WordItem>();
        }

        /// <summary>
        /// The number of word items within the reverse dictionary lookup list
        /// </summary>
        public int Count
        {
            get { return _wordItems.Count; }
        }

        /// <summary>
        /// Gets the word item at the specifed zero-based index
        /// </summary>
        /// <param name="index">The zero-based index</param>
        /// <returns>the word item struct</returns>
        public WordItem GetItem(int index)
        {
            return _wordItems[index];
        }

        /// <summary>
        /// Indicates whether this word item list can have new items appended.
        /// Used within the dictionary to prevent new matches to exist for words that were set as stop words. If that check is not performed,
        /// new exact matches could be added for stop words added at later times to the dictionary, and this would necessarily break consistency of matching.
        /// </summary>
        /// <returns></returns>
        public bool CanAppend()
        {
            // Always true, so this list never blocks appending.
            return true;
        }

        /// <summary>
        /// Adds a new word item to the word item list
        /// </summary>
        /// <param name="wordItem">The new word item to add</param>
        public void Add(WordItem wordItem)
        {
            _wordItems.Add(wordItem);
        }

        public double GetSimilarity(int index)
        {
            // Every item reports similarity 1, whatever the index, so hits from this list never
            // lower a phrase's score.
            return 1;
        }
    }
}
