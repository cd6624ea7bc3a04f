using System.Collections.Generic;
using Alnonex.Gavia.Matching;
using Taldetro.TextMatching;
using System.Linq;
using System;

namespace Alnonex.Gavia.Matching
{
    /// <summary>
    /// This is a part of the fuzzy database. It is written as a separate module, because a database that has lots of insert/delete operations
    /// would have to rebuild the underlying data a lot, and this is inefficient, especially for multi-thread access. 
    /// </summary>
    internal class FuzzyDatabaseModule
    {
        private WordStore _wordStore;
        private RecordPhraseStore _phraseStore;
        private RecordStore _recordStore;
        private bool _ignoreCase;
        private int _columnCount;

        /// <summary>
        /// AddRecord checks column indices against FuzzyDatabase.MAX_COLUMN_COUNT, not against
        /// columnCount.
        /// </summary>
        public FuzzyDatabaseModule(int columnCount)
        {
            _wordStore = new WordStore();
            _recordStore = new RecordStore();
            _phraseStore = new RecordPhraseStore();
            _ignoreCase = false;
            _columnCount = columnCount;
        }

       /// <summary>
        /// Adds a record to the database. Does not support duplicate external record IDs.
        /// </summary>
        /// <param name="record">record to insert</param>
        /// <param name="externalRecordID">external ID by which to identify the record</param>
        public void AddRecord(Record record, int externalRecordID)
        {
            // All checks run before any store is touched, so a rejected record leaves the module
            // unchanged.
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            //each record will need a decent amount of training data, as with many small records, the match quality is going to be low
            if (record.Columns.Count == 0)
            {
                throw new System.ArgumentException("Empty records cannot be inserted");
            }

            foreach (var column in record.Columns)
            {
                // Indices must fit the 24 flag bits and the column field in the upper 8 bits of
                // PhraseItem.
                if (column.ColumnIndex < 0 || column.ColumnIndex >= FuzzyDatabase.MAX_COLUMN_COUNT)
                {
                    throw new System.ArgumentException(string.Format("Invalid column index {0} specified", column.ColumnIndex));
                }

                if (column.Words.Count == 0)
                {
                    throw new System.ArgumentException("Empty columns cannot be inserted");
                }
            }

            //calculate the number of column matches and the 24 not-null columns
            int columnFlags = CalculateColumnFlags(record);

            //add the record to the record store
            int recordID = _recordStore.AddRecord(externalRecordID, columnFlags);

            //add the phrases to the phrase store
            for (int c = 0; c < record.Columns.Count; c++)
            {
                RecordColumn column = record.Columns[c];
                // Each column becomes its own phrase tied to the record and column index; the
                // shared word store is passed along for its words.
                _phraseStore.AddPhrase(recordID, column.ColumnIndex, column.Words, _wordStore);
            }

        }

        public void Compress()
        {
            _recordStore.Compress();
            _phraseStore.Compress();
            _wordStore.Compress();
        }

        /// <summary>
        /// Calculates the column flags, which is a combination of which columns are non-null, with the lowest 24 bits,
        /// and the number of non-null columns, in the upper 8 bits
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private int CalculateColumnFlags(Record record)
        {
            // Example: columns 0, 2 and 5 give the mask 0x25 and a count of 3, so the flags are
            // 0x03000025. A column index repeated in one record sets the same bit, so the count is
            // of distinct columns.
            int flags = 0;
            for (int i = 0; i < record.Columns.Count; i++)
            {
                int columnIndex = record.Columns[i].ColumnIndex;
                flags = flags | 1 << columnIndex;
            }

            flags = CalculateBitCount((uint)flags) << 24 | 0xFFFFFF & flags;
            return flags;
        }

        /// <summary>
        /// Parallel bit count: sums bits in pairs, then in nibbles, then in bytes, and the multiply
        /// gathers the byte sums into the top byte. Example: 0x25 gives 3.
        /// </summary>
        public static int CalculateBitCount(uint value)
        {
            uint count = value - ((value >> 1) & 0x55555555);
            count = (count & 0x33333333) + ((count >> 2) & 0x33333333);
            return (int)(((count + (count >> 4) &0xF0F0F0F) * 0x1010101)>>24);
        }

      

        /// <summary>
        /// Gets or sets a value indicating if the dictionary module should explicitly ignore all character case 
        /// in the phrases, which may cause false matches, or not ignore character case at all which may lead to 
        /// missed matches. By default character case sensitivity is enabled.
        /// </summary>
        public bool IgnoreCase
        {
            get { return _ignoreCase; }
            set { _ignoreCase = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating if fuzzy matching will be enabled for the module, allowing phrases to be matched partially by ignoring
        /// spelling differences. 
        /// </summary>
        public bool FuzzyMatch
        {
            get { return _wordStore.FuzzyMatch; }
            set { _wordStore.FuzzyMatch = value; }
        }

        internal int TotalRecordCount()
        {
            return _recordStore.GetRecordCount();
        }

        internal int TotalPhraseCount()  
        {
            return _phraseStore.GetPhraseCount();
        }

        internal int TotalWordCount()
        {
            return _wordStore.GetUniqueWordCount();
        }

        /// <summary>
        /// Matches each query column as a phrase, expands each phrase hit to every record and
        /// column it occurs in, groups hits by record, keeps records that matched all required
        /// columns and sorts them best first.
        /// </summary>
        internal RecordSearchResult MatchRecord(QueryRecord query)
        {
            List<ExpandedPhraseMatchingItem> extendedMatchingItems = new List<ExpandedPhraseMatchingItem>();

            //first we find the column results for each phrase
            for (int i = 0; i < query.Columns.Count; i++ )
            {
                QueryColumn column = query.Columns[i];
                //now create a matching result
                List<PhraseMatchingItem> phraseResults = new List<PhraseMatchingItem>();
                SearchSinglePhrase(column, phraseResults);

                //now convert th phrase matching items to record-level matching items
                foreach (var item in phraseResults)
                {
                    int phraseId = item.PhraseID;
                    RecordPhraseItem phraseItem = _phraseStore.GetPhrase(phraseId);
                    //the reverse lookup list should contain a single item in most circumstances
                    for (int j = 0; j < phraseItem.ReversePhraseItemList.Count; j++)
                    {
                        PhraseItem phraseLocationItem = phraseItem.ReversePhraseItemList.GetItem(j);

                        //this is needed to enforce searching in ALL columns. in such case, we want to ignore the column index component.
                        if(column.ColumnIndex==-1 || phraseLocationItem.ColumnIndex == column.ColumnIndex)
                        {
                            extendedMatchingItems.Add(new ExpandedPhraseMatchingItem()
                            {
                                RecordIndex = phraseLocationItem.RecordIndex,
                                ColumnIndex = phraseLocationItem.ColumnIndex,
                                WordCount = item.WordCount,
                                Similarity = item.Similarity                            
                            });
                        }
                    }
                }

            }

            // Guards the read of the first item below.
            if (extendedMatchingItems.Count == 0)
            {
                return new RecordSearchResult();
            }

            

            //now sort the items based on record index and column index
            extendedMatchingItems.Sort((l, r) => 
            {
                int cmp = l.RecordIndex.CompareTo(r.RecordIndex);

                if (cmp != 0)
                {
                    return cmp;
                }
                return l.ColumnIndex.CompareTo(r.ColumnIndex);
            });

            //now we have a list of parts (column matches) that we need to aggregate
            RecordSearchResult finalResult = new RecordSearchResult();

            //for each record, we find any required columns
            int requiredMatchMask = GetRequiredMatchMask(query);

            int startIndex = 0;
            int recordIndex = extendedMatchingItems[0].RecordIndex;

            int i1;
            // Each change of record index closes the run [startIndex, i1); the call after the loop
            // closes the last run, with i1 equal to the item count.
            for (i1 = 1; i1 < extendedMatchingItems.Count; i1++)
            {
                int newRecordIndex = extendedMatchingItems[i1].RecordIndex;
                if (newRecordIndex != recordIndex)
                {
                    EvaluateRecordResult(extendedMatchingItems, startIndex, i1, finalResult, requiredMatchMask, query.CreateColumnMatchingDetails);
                    //start another record evaluation
                    startIndex = i1;
                    recordIndex = newRecordIndex;
                }
            }

            EvaluateRecordResult(extendedMatchingItems, startIndex, i1, finalResult, requiredMatchMask, query.CreateColumnMatchingDetails);


            // Descending by similarity. List.Sort is unstable, so records with equal similarity
            // come back in no fixed order.
            finalResult.ResultItems.Sort((l, r) => 
                {
                    return r.Similarity.CompareTo(l.Similarity);//reverse order, descending
                });
            

            return finalResult;
        }


        /// <summary>
        /// Scores one record from the run [startIndex, nextIndex). Its similarity is the plain
        /// average over its phrase hits.
        /// </summary>
        private void EvaluateRecordResult(List<ExpandedPhraseMatchingItem> extendedMatchingItem, int startIndex, int nextIndex, RecordSearchResult finalResult, int requiredMatchMask, bool createColumnDetails)
        {
            //from startIndex to nextIndex is one record's result. 
            //we also have the overall record index
            //we want to figure out if this record result meets the query requirements
            
            int columnMatchMask = 0;

            double similaritySum = 0; //we want to average the match quality of all columns
            int matchedPhraseCount = 0;
            for (int i = startIndex; i < nextIndex; i++)
            {
                ExpandedPhraseMatchingItem extendedMatchResult = extendedMatchingItem[i];

                // The column index stays below 24, so the shift fits in an int.
                columnMatchMask |= (1 << extendedMatchResult.ColumnIndex);
                similaritySum += extendedMatchResult.Similarity;
                ++matchedPhraseCount;
            }

            // Extra columns beyond the required ones are allowed; only a missing required column
            // rejects the record.
            if ((columnMatchMask & requiredMatchMask) == requiredMatchMask)
            {
                int recordIndex = extendedMatchingItem[startIndex].RecordIndex;
                int externalRecordID = _recordStore.GetRecord(recordIndex).ExternalRecordID;

                RecordSearchResultItem resultItem = new RecordSearchResultItem()
                {
                    RecordIndex = recordIndex,
                    ExternalRecordID = externalRecordID,
                    MatchedColumnCount = matchedPhraseCount, //each phrase may be a different column though since a phrase is the unit of search. we need to group by column
                    Similarity = similaritySum / matchedPhraseCount //the average match quality
                };

                //create the column match details
                if (createColumnDetails)
                {
                    ColumnSearchResultItem columnSearchResult = null;
                    for (int i = startIndex; i < nextIndex; i++)
                    {
                        ExpandedPhraseMatchingItem extendedMatchResult = extendedMatchingItem[i];
                        if (columnSearchResult == null || columnSearchResult.ColumnIndex != extendedMatchResult.ColumnIndex)
                        {
                            //always guaranteed to be different in first iteration, since no column result exists yet
                            //it might be different a second+ iteration if the item list is not sorted and the same column index is used again later
                            columnSearchResult = new ColumnSearchResultItem()
                            {
                                ColumnIndex = extendedMatchResult.ColumnIndex,
                                MatchedWordCount = extendedMatchResult.WordCount,
                                Similarity = extendedMatchResult.Similarity
                            };
                            resultItem.ColumnResults.Add(columnSearchResult);
                        }
                        else
                        {
                            //multiple phrases match for the same column
                            //the column result takes the similarity of the phrase with the highest word count
                            if (extendedMatchResult.WordCount > columnSearchResult.MatchedWordCount)
                            {
                                columnSearchResult.MatchedWordCount = extendedMatchResult.WordCount;
                                columnSearchResult.Similarity = extendedMatchResult.Similarity;
                            }
                        }
                    }
                }

                finalResult.ResultItems.Add(resultItem);
            }

        }


        private int GetRequiredMatchMask(QueryRecord query)
        {
            int requiredMask = 0;
            for (int i = 0; i < query.Columns.Count; i++)
            {
                if(query.Columns[i].ColumnIndex >= 0) //with special indexes, the mask is calculated elsewhere
                {
                    requiredMask |= (1 << query.Columns[i].ColumnIndex);
                }
            }
            return requiredMask;
        }

       
        /// <summary>
        /// Searches a single phrase
        /// </summary>
        /// <param name="queryColumn">the query column holding the phrase words and the search settings: exact search, enforced fuzzy search,
        /// the word matching threshold, the minimum matched word count and the start word index.
        /// </param>
        /// <param name="phraseSearchResult">output parameter - the phrase search result</param>
        private void SearchSinglePhrase(QueryColumn queryColumn, List<PhraseMatchingItem> phraseSearchResult)
        {
            // Same stacked matching as DictionaryModule.SearchPhrase, but the word store also gets
            // the fuzzy settings, and completion follows MinimumMatchedWordCount.
            bool searchExact = queryColumn.SearchExact; 
            //force a fuzzy search with the threshold stuff. this is overridden with the profile, but if specified here it takes priority
            bool enforceFuzzySearch = queryColumn.EnforceFuzzyMatch;
            double wordMatchingThreshold = queryColumn.FuzzyMatchingThreshold;
            int minimumMatchedWordCount = queryColumn.MinimumMatchedWordCount;
            int startWordIndex = queryColumn.StartWordIndex;

            // A start at or past the end yields no results. StartWordIndex must not be negative.
            if (startWordIndex >= queryColumn.Words.Count)
            {
                return;
            }

            Dictionary<int, double> phraseMatchWords = MatchFirstWord(queryColumn.Words[startWordIndex], searchExact, enforceFuzzySearch, wordMatchingThreshold);
            
            if (phraseMatchWords.Count == 0)
            {
                return;
            }

            //full match is achieved when this is the same as wordCount
            int wordCount = 1;
            int index = startWordIndex + wordCount;

            Stack<Dictionary<int, double>> phraseMatches = new Stack<Dictionary<int, double>>();
            phraseMatches.Push(phraseMatchWords);

            //keep matching until either we have found a match, no match is possible, or we are out of input
            while (index < queryColumn.Words.Count)
            {
                // wordCount is the phrase position the next query word must occupy.
                phraseMatchWords = FindNextWord(queryColumn.Words[index], searchExact, enforceFuzzySearch, wordCount, wordMatchingThreshold, phraseMatchWords);

                if (phraseMatchWords.Count == 0)
                {
                    //no match, either there is no match at all or no full phrase could be formed
                    break; 
                }
                
                //we found another match
                phraseMatches.Push(phraseMatchWords);

                ++index;
                ++wordCount;
            }

            List<PhraseMatchingItem> phraseMatchingList = null;

            // Deepest level first. With a minimum set, a partial run of a longer phrase can
            // qualify, and it then carries the matched word count rather than the phrase length.
            while ((phraseMatchingList == null || phraseMatchingList.Count == 0) && phraseMatches.Count > 0)
            {
                //now check if we have a full phrase match
                int matchedWordCount = phraseMatches.Count;
                Dictionary<int, double> lastPhraseMatch = phraseMatches.Pop();
                phraseMatchingList = CreateMatchResult(lastPhraseMatch, matchedWordCount, minimumMatchedWordCount); 
                //we pop the final result and continue until we find a full match
                //otherwise a longer phrase with a partial match will shadow a shorter phrase with a full match
                
                
            }

            // Same length-weighted average as DictionaryModule.SearchPhrase; every lower level
            // holds the IDs in phraseMatchingList, so the lookups cannot miss.
            if (phraseMatches.Count > 0)
            {
                //we had a match that is not the whole phrase. we need to calculate the match result for the entire length of the phrase
                List<double> similarityList = new List<double>(phraseMatches.Count);
                int currentWordIdx = startWordIndex + phraseMatches.Count;
                int currentWordLength = queryColumn.Words[currentWordIdx].Length;
                int totalLength = currentWordLength;

                for (int i = 0; i < phraseMatchingList.Count; i++)
                {
                    similarityList.Add(phraseMatchingList[i].Similarity * currentWordLength);
                }

                while (phraseMatches.Count > 0)
                {
                    Dictionary<int, double> phraseMatch = phraseMatches.Pop();

                    currentWordIdx = startWordIndex + phraseMatches.Count;
                    currentWordLength = queryColumn.Words[currentWordIdx].Length;
                    totalLength += currentWordLength;


                    for (int i = 0; i < phraseMatchingList.Count; i++)
                    {
                        //lookup the phrase and update its match quality
                        double valref = phraseMatch[phraseMatchingList[i].PhraseID];
                        similarityList[i] += valref * currentWordLength;
                    }
                }

                //set the actual similarity. note that in theoretical cases, a miss or a match can degrade performance significantly for long phrases
                //in that case we would want to simply use the last similarity instead of the averaged one
                for (int i = 0; i < phraseMatchingList.Count; i++)
                {
                    phraseMatchingList[i].Similarity = similarityList[i] / totalLength;
                }

            }

            // phraseMatchingList is never null here: the stack held at least one level, so the
            // loop above ran.
            phraseSearchResult.AddRange(phraseMatchingList);
        }




        /// <summary>
        /// Finds phrase matches for a single word. Does not check the rest of the words in the phrase.
        /// </summary>
        /// <param name="word">The word to find matches for.</param>
        /// <param name="searchExact">Force exact matching?</param>
        /// <returns>Dictionary of matching phrase ids and their match similarity.</returns>
        private Dictionary<int, double> MatchFirstWord(string word, bool searchExact, bool enforceFuzzySearch, double wordMatchingThreshold)
        {
            Dictionary<int, double> phraseMatchWords = new Dictionary<int, double>();

            string searchWord = word.ToLower();
            
            // Unlike DictionaryModule, the threshold and the enforced fuzzy flag go to the word
            // store with each lookup.
            IReverseWordItemList wordItemList = _wordStore.MatchWord(searchWord, searchExact, enforceFuzzySearch, wordMatchingThreshold);

            CharacterCase characterCase;

            if (_ignoreCase)
            {
                characterCase = CharacterCase.CapitalCase; // this is the loosest character case, virtually ignore case
            }
            else
            {
                characterCase = DictionaryModule.GetCharCase(word);
            }

            
            if (wordItemList != null)
            {
                for (int i = 0; i < wordItemList.Count; i++)
                {
                    var indexInPhrase = wordItemList.GetItem(i);
                    if (indexInPhrase.WordIndex == 0)
                    {   //we want word matches only for the first position in the phrase
                        
                        double similarity = wordItemList.GetSimilarity(i);
                        CharacterCase phraseCharCase = _phraseStore.GetPhrase(indexInPhrase.PhraseIndex).GetCharacterCase(0);
                        // CapitalCase query words, and every word when IgnoreCase is set, match
                        // any stored case.
                        if (characterCase == phraseCharCase || characterCase == CharacterCase.CapitalCase)
                        {
                            // Dictionary.Add throws if the list yields the same phrase index twice
                            // at position 0.
                            phraseMatchWords.Add(indexInPhrase.PhraseIndex, similarity);
                        }
                    }

                }
            }


            return phraseMatchWords;
        }

        private Dictionary<int, double> FindNextWord(string word, bool searchExact, bool enforceFuzzySearch, int wordOffset, double wordMatchingThreshold, Dictionary<int,double> previouslyMatchedPhrases)
        {   
            Dictionary<int,double> phraseMatchWords = new Dictionary<int, double>();

            //we always match the lowercase version of words. Note that different charcases for the same word
            //have nearly identical behavior when it comes to fuzzy matching, which ignores spelling mistakes anyway
            string searchWord = word.ToLower();
            
            IReverseWordItemList wordItemList = _wordStore.MatchWord(searchWord, searchExact, enforceFuzzySearch, wordMatchingThreshold);

            CharacterCase characterCase;

            if (_ignoreCase)
            {
                characterCase = CharacterCase.CapitalCase; // this is the loosest character case, virtually ignore case
            }
            else
            {
                characterCase = DictionaryModule.GetCharCase(word);
            }

            if (wordItemList != null)
            {
                for (int i = 0; i < wordItemList.Count; i++)
                {
                    var indexInPhrase = wordItemList.GetItem(i);
                    // Only phrases from the previous level with this word at exactly wordOffset
                    // continue.
                    if (indexInPhrase.WordIndex == wordOffset && previouslyMatchedPhrases.ContainsKey(indexInPhrase.PhraseIndex))
                    {   
                        //we have a match for the word, but we need to check if it has the correct character case
                        //also at this offset and also that it matches a previous partial phrase result
                        CharacterCase phraseCharCase = _phraseStore.GetPhrase(indexInPhrase.PhraseIndex).GetCharacterCase(wordOffset);
                        if (characterCase == phraseCharCase || characterCase == CharacterCase.CapitalCase)
                        {
                            double similarity = wordItemList.GetSimilarity(i);
                            phraseMatchWords.Add(indexInPhrase.PhraseIndex, similarity);
                        }


                    }
                }
            }      


            return phraseMatchWords;
        }

        /// <summary>
        /// Decides how many matched words a phrase needs. Zero means the whole phrase, a positive
        /// value is an absolute count, and a negative value allows that many missing words, never
        /// fewer than one.
        /// </summary>
        private List<PhraseMatchingItem> CreateMatchResult(Dictionary<int, double> lastPhraseMatch, int wordCount, int minimumMatchedWordCount)
        {   
            List<PhraseMatchingItem> phraseResultItems = new List<PhraseMatchingItem>();

            foreach (var matchKVP in lastPhraseMatch)
            {
                int phraseId = matchKVP.Key;

                int phraseWordCount = _phraseStore.GetPhrase(phraseId).WordCount;

                if (minimumMatchedWordCount > 0)
                {
                    // A phrase shorter than this minimum can never qualify, since a run cannot be
                    // longer than the phrase it follows.
                    phraseWordCount = minimumMatchedWordCount;
                }
                else if (minimumMatchedWordCount < 0)
                {
                    // Example: a five-word phrase with -2 needs 3 matched words; with -7 it still
                    // needs 1.
                    phraseWordCount = Math.Max(1, phraseWordCount + minimumMatchedWordCount);
                }
                
                //we need enough matched words.
                if (wordCount >= phraseWordCount)
                {
                    phraseResultItems.Add(new PhraseMatchingItem() { WordCount = wordCount, PhraseID = phraseId, Similarity = matchKVP.Value });
                }
            }

            return phraseResultItems;
        }
    }
}
