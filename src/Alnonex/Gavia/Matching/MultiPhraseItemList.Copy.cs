/*
 * Growable list of phrase items. RecordPhraseItem switches to it when a phrase gets its second
 * record/column occurrence.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	internal class MultiPhraseItemList : IReversePhraseItemList
	{
		private List<PhraseItem> _recordIndices;
		
		public MultiPhraseItemList()
		{
			_recordIndices = new List<PhraseItem>();
		}
		
		public int Count
		{
			get { return _recordIndices.Count; }
		}
		
		public PhraseItem GetItem(int index)
		{
			return _recordIndices[index];
		}

		/// <summary>
		/// Always accepts appends, so no further upgrade is needed.
		/// </summary>
		public bool CanAppend()
		{
			return true;
		}

		public void Add(PhraseItem phraseItem)
		{
			_recordIndices.Add(phraseItem);
		}
	}
}
