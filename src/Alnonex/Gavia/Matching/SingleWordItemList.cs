/*
 * One-item reverse word list for a word seen at a single phrase position. It refuses appends and
 * reports full similarity.
 */
using System;

namespace Alnonex.Gavia.Matching
{
	internal class SingleWordItemList : IReverseWordItemList
	{
		private WordItem _wordItem;
		
		public SingleWordItemList(WordItem wordItem)
		{
			_wordItem = wordItem;
		}

		public int Count
		{
			get { return 1; }
		}
		
		public WordItem GetItem(int index)
		{
			return _wordItem;
		}
		
		/// <summary>
		/// False makes WordStore.AddWord replace this list with a MultiWordItemList before adding.
		/// </summary>
		public bool CanAppend()
		{
			return false;
		}
		
		public void Add(WordItem wordItem)
		{
			throw new NotSupportedException();
		}
		
		public double GetSimilarity(int index)
		{
			return 1.0;
		}
	}
}
