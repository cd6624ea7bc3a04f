using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
    /// <summary>
    /// Allows storing multiple similarities for matching words.
    /// Phrases can be the same length.
    /// </summary>
    internal class FuzzyMatchWordItemList : IReverseWordItemList
    {
        /// <summary>
        /// Parallel to _similarity: both lists must always grow together so index i means the same
        /// hit in each.
        /// </summary>
        private List<WordItem> _wordItems;
        private List<double> _similarity;

        /// <summary>
        /// Creates a new fuzzy match word item list
        /// </summary>
        public FuzzyMatchWordItemList()
        {
            _wordItems = new List<WordItem>();
            _similarity = new List<double>();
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
            // Always true, so items can be appended at any time.
            return true;
        }

        /// <summary>
        /// Adds a new word item and its similarity value to the word item list
        /// </summary>
        /// <param name="wordItem">The new word item to add</param>
        /// <param name="similarity">the similarity value of the match</param>
        public void Add(WordItem wordItem, double similarity)
        {
            _wordItems.Add(wordItem);
            _similarity.Add(similarity);
        }

        /// <summary>
        /// Without a given similarity the hit counts as exact, with similarity 1.
        /// </summary>
        public void Add(WordItem wordItem)
        {
            _wordItems.Add(wordItem);
            _similarity.Add(1);
        }

        /// <summary>
        /// Returns the similarity stored alongside the item GetItem returns for the same index.
        /// </summary>
        public double GetSimilarity(int index)
        {
            return _similarity[index];
        }
    }
}
