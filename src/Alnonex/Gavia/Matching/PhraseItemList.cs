/*
 * Defines the contract for a phrase's record/column occurrences, plus a one-item implementation
 * that holds its item without a backing list.
 */
using System;

namespace Alnonex.Gavia.Matching
{
	internal interface IReversePhraseItemList
	{
		int Count { get; }
		PhraseItem GetItem(int index);
		bool CanAppend();
		void Add(PhraseItem phraseItem);
	}

	internal class SinglePhraseItemList : IReversePhraseItemList
	{
		private PhraseItem _phraseItem;
		
		public SinglePhraseItemList(PhraseItem phraseItem)
		{
			_phraseItem = phraseItem;
		}

		public int Count
		{
			get { return 1; }
		}
		
		/// <summary>
		/// Ignores index and returns the single item.
		/// </summary>
		public PhraseItem GetItem(int index)
		{
			return _phraseItem;
		}
		
		/// <summary>
		/// False tells callers to copy the item into a MultiPhraseItemList and add to that instead.
		/// </summary>
		public bool CanAppend()
		{
			return false;
		}
		
		public void Add(PhraseItem phraseItem)
		{
			throw new NotImplementedException();
		}
	}
}
