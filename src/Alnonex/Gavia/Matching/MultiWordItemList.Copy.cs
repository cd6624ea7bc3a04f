/*
 * Growable list of word items for a word that occurs at more than one phrase position. Every entry
 * reports full similarity.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	internal class MultiWordItemList : IReverseWordItemList
	{
		private List<WordItem> _wordItems;
		
		public MultiWordItemList()
		{
			_wordItems = new List<WordItem>();
		}
		
		public int Count
		{
			get { return _wordItems.Count; }
		}
		
		public WordItem GetItem(int index)
		{
			return _wordItems[index];
		}

		public bool CanAppend()
		{
			return true;
		}

		public void Add(WordItem wordItem)
		{
			_wordItems.Add(wordItem);
		}

		/// <summary>
		/// Entries are returned by exact lookup, so each index reports 1.0 regardless of the index
		/// passed.
		/// </summary>
		public double GetSimilarity(int index)
		{
			return 1.0d;
		}
	}
}
