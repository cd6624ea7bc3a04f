/*
 * Collects the word items found by fuzzy search, each with the similarity of the word it came
 * from. Items and similarities sit in two parallel lists that share indexes.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	internal class FuzzyMatchWordItemList : IReverseWordItemList
	{
		private List<WordItem> _wordItems;
		private List<double> _similarities;
		
		public FuzzyMatchWordItemList()
		{
			_wordItems = new List<WordItem>();
			_similarities = new List<double>();
		}
		
		public FuzzyMatchWordItemList(int capacity)
		{
			_wordItems = new List<WordItem>(capacity);
			_similarities = new List<double>(capacity);
		}
		
		public int Count
		{
			get { return _wordItems.Count; }
		}
		
		public WordItem GetItem(int index)
		{
			return _wordItems[index];
		}

		/// <summary>
		/// Always true, so callers never try to replace this list before adding to it.
		/// </summary>
		public bool CanAppend()
		{
			return true;
		}

		/// <summary>
		/// Throws because every entry needs a similarity. Using only the two-argument Add keeps
		/// both lists the same length.
		/// </summary>
		public void Add(WordItem wordItem)
		{
			throw new NotSupportedException();
		}

		public void Add(WordItem wordItem, double similarity)
		{
			_wordItems.Add(wordItem);
			_similarities.Add(similarity);
		}

		public double GetSimilarity(int index)
		{
			return _similarities[index];
		}
	}
}
