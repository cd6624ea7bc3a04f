/*
 * Deduplicates record phrases by a 64-bit hash of their words. Each distinct phrase gets an ID
 * equal to its list position, and every record/column occurrence is attached to it. The first time
 * a phrase is seen, each of its words is registered in the WordStore with that phrase ID and
 * position.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
    internal class RecordPhraseStore
    {
        private List<RecordPhraseItem> _phraseItems;
        /// <summary>
        /// Maps a phrase's word-list hash to its phrase ID, which is also its index in
        /// _phraseItems.
        /// </summary>
        private Dictionary<long, int> _phraseHashDictionary;
        
        public RecordPhraseStore()
        {
            _phraseItems = new List<RecordPhraseItem>();
            _phraseHashDictionary = new Dictionary<long, int>();
        }

		public void AddPhrase(int recordID, int columnIndex, List<string> words, WordStore wordStore)
		{
			long hash = StringHash.CalculateHashCodeInt64(words);
			int phraseID;
			
			// A known phrase only gains another occurrence; its words are already in the
			// WordStore.
			if (_phraseHashDictionary.TryGetValue(hash, out phraseID))
			{
				_phraseItems[phraseID].AppendRecord(recordID, columnIndex);
			}
			else
			{
				phraseID = _phraseItems.Count;
                // Cases come from the original words, before the lowercasing below, so case
                // information is kept even though the word index is lowercase.
                List<CharacterCase> charCases = DictionaryModule.GetCharCases(words);
				RecordPhraseItem item =
					new RecordPhraseItem(words.Count, charCases, recordID, columnIndex);
				
				_phraseItems.Add(item);
				_phraseHashDictionary.Add(hash, phraseID);
			
				// Runs only for new phrases, so each phrase position is registered in the
				// WordStore once.
				for (int i = 0, count = words.Count; i < count; i++)
				{
					string word = words[i];
					wordStore.AddWord(word.ToLower(), phraseID, i);
				}
			}
		}
		
		/// <summary>
		/// Trims only the list; the hash dictionary keeps its capacity.
		/// </summary>
		public void Compress()
		{
			_phraseItems.TrimExcess();
		}

        public int GetPhraseCount()
        {
            return _phraseItems.Count;
        }
        
        public RecordPhraseItem GetPhrase(int phraseID)
        {
            return _phraseItems[phraseID];        
        }
	}
}
