/*
 * Holds one distinct phrase from the indexed records: its packed word count and per-word cases,
 * plus every record/column where it occurs. The occurrence list starts as a single-item list and
 * is swapped for a growable one on the second occurrence.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	internal class RecordPhraseItem
	{
		private int _wordFlags;
		private IReversePhraseItemList _reversePhraseItemList;
		
		public const int MaxPhraseWords = 12;

		/// <summary>
		/// Uses DictionaryPhraseItem's packing, so the stored count is charCases.Count capped at
		/// 12.
		/// </summary>
		public RecordPhraseItem(int wordCount, List<CharacterCase> charCases, int recordID, int columnIndex)
		{
			_wordFlags = DictionaryPhraseItem.CompileWordFlags(wordCount, charCases);
			PhraseItem item = new PhraseItem(recordID, columnIndex);
			_reversePhraseItemList = new SinglePhraseItemList(item);
		}
		
		/// <summary>
		/// On the second call, the single list refuses appends, so its one item is moved into a new
		/// MultiPhraseItemList, which replaces it before the new item is added. For example,
		/// occurrences (4,0) then (9,1) end as a two-item multi list.
		/// </summary>
		public void AppendRecord(int recordID, int columnIndex)
		{
			PhraseItem item = new PhraseItem(recordID, columnIndex);
			
			if (!_reversePhraseItemList.CanAppend())
			{
				MultiPhraseItemList multiList = new MultiPhraseItemList();
				multiList.Add(_reversePhraseItemList.GetItem(0));
				_reversePhraseItemList = multiList;
			}
			
			_reversePhraseItemList.Add(item);
		}
		
		public IReversePhraseItemList ReversePhraseItemList
		{
			get { return _reversePhraseItemList; }
		}
		
		/// <summary>
		/// Same two-bits-per-word decoding as DictionaryPhraseItem; indexes of 12 or more report
		/// IrregularCase.
		/// </summary>
		public CharacterCase GetCharacterCase(int wordIndex)
		{
			if (wordIndex >= MaxPhraseWords)
				return CharacterCase.IrregularCase;
			
			return (CharacterCase)((_wordFlags >> (wordIndex << 1)) & 0x3);
		}
		
		public int WordCount
		{
			get { return _wordFlags >> 24; }
		}
		
	}
}
