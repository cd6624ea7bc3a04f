/*
 * Keeps dictionary phrases in an append-only list where a phrase's ID is its position in the list.
 * The list is saved and loaded as a count followed by that many items.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia.Matching
{
    internal class DictionaryPhraseStore
    {
        private List<DictionaryPhraseItem> _phraseItems;
        
        public DictionaryPhraseStore()
        {
            _phraseItems = new List<DictionaryPhraseItem>();
        }

        /// <summary>
        /// Expects an int count followed by that many items, which is the layout Save writes.
        /// </summary>
        public DictionaryPhraseStore(BinaryReader binReader, int version)
        {
            int count = binReader.ReadInt32();
            _phraseItems = new List<DictionaryPhraseItem>(count);
            for (int i = 0; i < count; i++)
            {
                DictionaryPhraseItem item = new DictionaryPhraseItem(binReader);
                _phraseItems.Add(item);
            }
        }
        
        /// <summary>
        /// The returned ID is the new item's index, so IDs run 0, 1, 2… in add order. No member of
        /// this class removes items, so a returned ID stays valid.
        /// </summary>
        public int AddPhrase(string externalPhraseID, int wordCount, List<CharacterCase> charCases)
        {
            int id = _phraseItems.Count;
            DictionaryPhraseItem item = 
                new DictionaryPhraseItem(wordCount, externalPhraseID, charCases);
            _phraseItems.Add(item);
            return id;
        }
        
        public int GetPhraseCount()
        {
            return _phraseItems.Count;
        }
        
        /// <summary>
        /// An ID outside 0..count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        public DictionaryPhraseItem GetPhrase(int phraseID)
        {
            return _phraseItems[phraseID];        
        }
        
		internal void Save(BinaryWriter binWriter)
		{
			int phraseItemCount = _phraseItems.Count;
			binWriter.Write(phraseItemCount);
			for (int i = 0; i < phraseItemCount; i++)
			{
				_phraseItems[i].Save(binWriter);
			}			
		}
    }
}
