/*
 * Indexes words for phrase matching. Each word maps to an ID, and each ID maps to the list of
 * phrase/position items where the word occurs. Lookup is an exact dictionary hit, or, when fuzzy
 * matching is on, a FuzzyDictionary search whose hits are flattened with their similarities. Save
 * and load keep IDs stable by writing words in ID order.
 */
using System;
using System.Collections.Generic;
using Taldetro.TextMatching;

namespace Alnonex.Gavia.Matching
{
    /// <summary>
    /// When CanAppend is false, a caller must swap in an appendable list before calling Add.
    /// </summary>
    internal interface IReverseWordItemList
    {
	    int Count { get; }
	    WordItem GetItem(int index);
        bool CanAppend();
        void Add(WordItem wordItem);
        double GetSimilarity(int index);
    }
    
    internal class WordStore
    {
		/// <summary>
		/// Word → ID, where the ID is the index into _reverseWordItemList, so both collections must
		/// grow together.
		/// </summary>
		private Dictionary<string, int> _wordDictionary;
		private List<IReverseWordItemList> _reverseWordItemList;
		private bool _fuzzyMatch;
		/// <summary>
		/// Built only while FuzzyMatch is true, and null otherwise.
		/// </summary>
		private FuzzyDictionary<int> _fuzzyDictionary;
		private const double _defaultFuzzyThreshold = 0.81;
		private const int _fuzzyMaxResults = 10;
		
		public WordStore()
		{
			_wordDictionary = new Dictionary<string, int>();
			_reverseWordItemList = new List<IReverseWordItemList>();
			
			_fuzzyDictionary = null;
			_fuzzyMatch = false;
		}

		/// <summary>
		/// IDs are assigned in read order, matching Save. A count of 1 loads a single list; any
		/// other count, including 0, loads a multi list. A repeated word makes Dictionary.Add throw
		/// ArgumentException.
		/// </summary>
		public WordStore(System.IO.BinaryReader binReader, int version) : this()
		{
			int wordCount = binReader.ReadInt32();
			for (int i = 0; i < wordCount; i++)
			{			
				string word = binReader.ReadString();				
				_wordDictionary.Add(word, i);
				
				int phraseCount = binReader.ReadInt32();
				IReverseWordItemList lst;
				if (phraseCount == 1)
				{
					lst = new SingleWordItemList(new WordItem(binReader));
				}
				else
				{
					lst = new MultiWordItemList();
					
					for (int c = 0; c < phraseCount; c++)
					{
						WordItem item = new WordItem(binReader);
						lst.Add(item);
					}
				}
				
				_reverseWordItemList.Add(lst);				
			}
		}
		
		/// <summary>
		/// Dictionary enumeration order isn't guaranteed, so the words are first placed into an
		/// array at their ID positions. Each word is then written, followed by its item count and
		/// items.
		/// </summary>
		internal void Save(System.IO.BinaryWriter binWriter)
		{
			int wordCount = _reverseWordItemList.Count;
			binWriter.Write(wordCount);
			
			//get words in the order that they were added
			List<string> words = new List<string>(_reverseWordItemList.Count);
			for (int i = 0; i < wordCount; i++)
				words.Add(null);
			
			foreach (KeyValuePair<string, int> kvp in _wordDictionary)
			{
				words[kvp.Value] = kvp.Key;
			}
				
			for (int i = 0; i < wordCount; i++)
			{
				binWriter.Write(words[i]);
				IReverseWordItemList lst = _reverseWordItemList[i];
				binWriter.Write(lst.Count);
				for (int j = 0; j < lst.Count; j++)
				{
					lst.GetItem(j).Save(binWriter);
				}
			}
		}
		
		/// <summary>
		/// Indexes all current words once; later words are added by AddWord while fuzzy matching is
		/// on.
		/// </summary>
		private void initFuzzyDictionary()
		{
			if (_fuzzyDictionary == null)
			{
				_fuzzyDictionary = new FuzzyDictionary<int>();
				foreach (KeyValuePair<string, int> kvp in _wordDictionary)
				{
					_fuzzyDictionary.AddWordNormalized(kvp.Key, kvp.Value);
				}
			}
		}
		
		/// <summary>
		/// Turning fuzzy matching off drops the index, and turning it back on rebuilds it from
		/// scratch.
		/// </summary>
		public bool FuzzyMatch
		{
			get { return _fuzzyMatch; }
			set 
            {
				_fuzzyMatch = value;
				if (value)
				{
					initFuzzyDictionary();
				}
				else
				{
					_fuzzyDictionary = null;
				}
            }
		}
        
        /// <summary>
        /// A new word gets the current list count as its ID and a single-item list. For a known
        /// word, a full single list is upgraded first. For example, "river" in phrase 3 at position
        /// 0 gets a single list, and "river" in phrase 7 at position 2 then gives a two-item multi
        /// list.
        /// </summary>
        internal void AddWord(string word, int newPhraseID, int wordIndexInPhrase)
        {
            int newWordID;
            if (!_wordDictionary.TryGetValue(word, out newWordID))
            {
                //it's a new word.

				newWordID = _reverseWordItemList.Count;
				_wordDictionary.Add(word, newWordID);
                _reverseWordItemList.Add(new SingleWordItemList(new WordItem(newPhraseID, wordIndexInPhrase)));				
				
				// Keeps the fuzzy index in step only while it exists.
				if (_fuzzyMatch)
				{
					_fuzzyDictionary.AddWordNormalized(word, newWordID);
				}
            }
            else
            {
	            IReverseWordItemList lst = _reverseWordItemList[newWordID];
	            if (!lst.CanAppend())
	            {
	                MultiWordItemList multiList = new MultiWordItemList();
	                multiList.Add(lst.GetItem(0));
	                _reverseWordItemList[newWordID] = multiList;
	                lst = multiList;
	            }
	            
	            lst.Add(new WordItem(newPhraseID, wordIndexInPhrase));
            }
        }

		public void Compress()
		{
			_reverseWordItemList.TrimExcess();
		}

        public int GetUniqueWordCount()
        {
            return _reverseWordItemList.Count;
        }

        /// <summary>
        /// Uses the default 0.81 threshold.
        /// </summary>
        public IReverseWordItemList MatchWord(string word, bool searchExact, bool enforceFuzzySearch)
        {
            return MatchWord(word, searchExact, enforceFuzzySearch, _defaultFuzzyThreshold);
        }
        
        /// <summary>
        /// The word is looked up as given, while words added through RecordPhraseStore are
        /// lowercased, so a mixed-case word misses the exact path. With enforceFuzzySearch false,
        /// an exact hit returns the stored list itself, which callers must not Add to. Fuzzy search
        /// runs only if the exact path is skipped or misses, fuzzy matching is on and searchExact
        /// is false. Otherwise, including when fuzzy matching is off, the result is null.
        /// </summary>
        public IReverseWordItemList MatchWord(string word, bool searchExact, 
            bool enforceFuzzySearch, double wordMatchingThreshold)
        {
			int wordID;
			IReverseWordItemList lst = null;
			if (!enforceFuzzySearch && _wordDictionary.TryGetValue(word, out wordID))
			{
				lst = _reverseWordItemList[wordID];
			}
			else if (_fuzzyMatch && !searchExact)
			{
                //perform fuzzy matching
                List<MatchedItem<int>> fuzzyRes = 
					_fuzzyDictionary.SearchItemsNormalized(word, wordMatchingThreshold, 
                    _fuzzyMaxResults);
                
				// No fuzzy hits also returns null rather than an empty list.
				if (fuzzyRes.Count > 0)
				{
					FuzzyMatchWordItemList ftList = new FuzzyMatchWordItemList();
					
					// Up to 10 matched words are expanded, and each of a word's items is added
					// with that word's similarity.
					foreach (MatchedItem<int> mi in fuzzyRes)
					{
						double similarity = mi.Similarity;
						IReverseWordItemList ftWordItemList = _reverseWordItemList[mi.Value];
						for (int i = 0; i < ftWordItemList.Count; i++)
						{
							ftList.Add(ftWordItemList.GetItem(i), similarity);
						}
					}
					
					lst = ftList;
				}
			}
			
			return lst;
        }
	}
}
