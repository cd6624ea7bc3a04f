using System;
using System.IO;
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
    /// <summary>
    /// Represents a fragment of a phrase dictionary. The full phrase dictionary is composed of several modules.
    /// </summary>
    internal class DictionaryModule
    {
        //holds the word fragments and their matching phrases. Think of it as an immensely large Dictionary<string,List<int>> 
        private WordStore _wordStore;
        //holds the phrases and any other associated information. Acts as a smart uncompressed big list - all phrases and all words are kept.
        private DictionaryPhraseStore _phraseStore;
        /// <summary>
        /// When true, every query word is treated as CapitalCase, which the matching rule accepts
        /// against any stored case.
        /// </summary>
        private bool _ignoreCase;

        public DictionaryModule()
        {
            _wordStore = new WordStore();
            _phraseStore = new DictionaryPhraseStore();
            _ignoreCase = false;
        }

        /// <summary>
        /// Reads the word store and then the phrase store from the same reader; this order must
        /// match Save.
        /// </summary>
        public DictionaryModule(BinaryReader binReader, int version)
        {
            _wordStore = new WordStore(binReader, version);
            _phraseStore = new DictionaryPhraseStore(binReader,version);
            // IgnoreCase is not part of the saved data, so a loaded module always starts case
            // sensitive.
            _ignoreCase = false;
        }

        internal void Save(BinaryWriter binWriter)
        {
            //stores need to be in a very precise order, which is store-specific
            _wordStore.Save(binWriter);
            _phraseStore.Save(binWriter);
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

        /// <summary>
        /// The phrase gets one ID from the phrase store, and each word is indexed under that ID
        /// with its zero-based position, which later lookups compare against the search depth.
        /// </summary>
        public void AddPhrase(IList<string> phrasewords, string externalPhraseID)
        {
            //the word count and the character cases are calculated once for the whole phrase
            int phraseID;
            int wordCount = phrasewords.Count;
            // Cases are taken from the original words, before lowercasing, because the word store
            // only ever sees lowercase keys. A null or empty word throws here.
            List<CharacterCase> characterCaseList = GetCharCases(phrasewords);
            

            phraseID = _phraseStore.AddPhrase(externalPhraseID, wordCount, characterCaseList);

            //now add the words, always lowercase them for the fast search
            for (int i = 0; i < wordCount; i++)
            {
                string word = phrasewords[i];
                // Queries are lowercased the same way in MatchFirstWord and FindNextWord, so
                // stored keys and search keys stay comparable.
                _wordStore.AddWord(word.ToLower(), phraseID, i);
            }

        }

     
        /// <summary>
        /// Returns one CharacterCase per word, in phrase order, so index i lines up with the word
        /// position stored in the word store.
        /// </summary>
        public static List<CharacterCase> GetCharCases(IList<string> phrasewords)
        {
            List<CharacterCase> characterCaseList = new List<CharacterCase>(phrasewords.Count);

            foreach (var word in phrasewords)
            {
                characterCaseList.Add(GetCharCase(word));
            }

            return characterCaseList;
        }

        /// <summary>
        /// Classifies a non-empty word: "abc" is AllLowerCase, "Abc" FirstUpperCase, "ABC"
        /// CapitalCase, "aBc" IrregularCase. A single uppercase letter such as "A" counts as
        /// CapitalCase.
        /// </summary>
        public static CharacterCase GetCharCase(string word)
        {
            //first check for the most common cases
            bool firstCharIsUpper, restCharsAreLower, restCharsAreUpper;
            // An empty string throws IndexOutOfRangeException here.
            char firstChar = word[0];

            if (Char.IsUpper(firstChar))
            {
                firstCharIsUpper = true;
                // Starting true only when the first letter is uppercase means a word with a
                // lowercase start can never be classed as CapitalCase.
                restCharsAreUpper = true;
            }
            else
            {
                firstCharIsUpper = false;
                restCharsAreUpper = false;
            }

            restCharsAreLower = true;

            for (int c = 1; c < word.Length; c++)
            {
                if (Char.IsUpper(word[c]))
                {
                    restCharsAreLower = false;
                }
                else
                {
                    //the IsUpper did not return true, causing restCharsAreUpper to become false
                    //but the char may still be a number, punctuation, symbol or any other character that does not effect character case
                    restCharsAreUpper = false;
                }
            }

            // Checked before restCharsAreLower because a lone uppercase letter satisfies both.
            if (restCharsAreUpper)
            {
                return CharacterCase.CapitalCase;
            }
            
            if (restCharsAreLower)
            {
                if (firstCharIsUpper)
                {
                    return CharacterCase.FirstUpperCase;
                }

                return CharacterCase.AllLowerCase;
            }

            return CharacterCase.IrregularCase;
        }




        /// <summary>
        /// Searches from the first word with no word forced to exact matching.
        /// </summary>
        public PhraseSearchResult SearchPhrase(IList<string> sentence)
        {
            return SearchPhrase(sentence, null, 0);
        }

        /// <summary>
        /// Returns phrases that start at startWordIndex and whose words all match consecutive
        /// sentence words. When searchExactFlags is given it must have an entry for every index
        /// from startWordIndex on; null forces no word to exact matching. An empty sentence or an
        /// out-of-range start returns an empty result.
        /// </summary>
        public PhraseSearchResult SearchPhrase(IList<string> sentence, List<bool> searchExactFlags, int startWordIndex)
        {
            PhraseSearchResult result = new PhraseSearchResult();

            if (sentence.Count == 0 || startWordIndex < 0 || startWordIndex >= sentence.Count)
            {
                return result;
            }

            bool searchExact = searchExactFlags != null ? searchExactFlags[startWordIndex] : false;

            Dictionary<int, double> phraseMatchWords = MatchFirstWord(sentence[startWordIndex], searchExact);
            
            if (phraseMatchWords.Count == 0)
            {
                return result;
            }

            //full match is achieved when this is the same as wordCount
            int wordCount = 1;
            int index = startWordIndex + wordCount;

            // Level k holds the phrases whose first k words matched. Each level is a subset of the
            // one below it, because FindNextWord keeps only phrases already present in the
            // previous level.
            Stack<Dictionary<int, double>> phraseMatches = new Stack<Dictionary<int, double>>();
            phraseMatches.Push(phraseMatchWords);

            //keep matching until either we have found a match, no match is possible, or we are out of input
            while (index < sentence.Count)
            {
                searchExact = searchExactFlags != null ? searchExactFlags[index] : false;
                // wordCount is the phrase position the next sentence word must occupy, one past
                // the words matched so far.
                phraseMatchWords = FindNextWord(sentence[index], searchExact, wordCount, phraseMatchWords);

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

            // Levels are popped deepest first, so the longest run that completes a phrase wins;
            // shorter levels are tried only when no phrase ends at the deeper one.
            while (result.ResultItems.Count == 0 && phraseMatches.Count > 0)
            {
                //now check if we have a full phrase match
                int matchedWordCount = phraseMatches.Count;
                Dictionary<int, double> lastPhraseMatch = phraseMatches.Pop();
                result = CreateMatchResult(lastPhraseMatch, matchedWordCount); 
                //we pop the final result and continue until we find a full match
                //otherwise a longer phrase with a partial match will shadow a shorter phrase with a full match
                
                
            }

            // Entries left on the stack are the earlier words of the winning run. When the winner
            // is a one-word phrase the stack is empty and its similarity is used as is.
            if (phraseMatches.Count > 0)
            {
                //we had a match that is not the whole phrase. we need to calculate the match result for the entire length of the phrase
                List<double> similarityList = new List<double>(phraseMatches.Count);
                // Index of the last word of the winning run, whose similarity is already in the
                // result item.
                int currentWordIdx = startWordIndex + phraseMatches.Count;
                int currentWordLength = sentence[currentWordIdx].Length;
                int totalLength = currentWordLength;

                for (int i = 0; i < result.ResultItems.Count; i++)
                {
                    similarityList.Add(result.ResultItems[i].Similarity * currentWordLength);
                }

                while (phraseMatches.Count > 0)
                {
                    Dictionary<int, double> phraseMatch = phraseMatches.Pop();

                    currentWordIdx = startWordIndex + phraseMatches.Count;
                    currentWordLength = sentence[currentWordIdx].Length;
                    totalLength += currentWordLength;


                    for (int i = 0; i < result.ResultItems.Count; i++)
                    {
                        //lookup the phrase and update its match quality
                        double valref = phraseMatch[result.ResultItems[i].PhraseID];
                        similarityList[i] += valref * currentWordLength;
                    }
                }

                //set the actual similarity. note that in theoretical cases, a miss or a match can degrade performance significantly for long phrases
                //in that case we would want to simply use the last similarity instead of the averaged one
                for (int i = 0; i < result.ResultItems.Count; i++)
                {
                    // Length-weighted average. For "new" at 1.0 and "york" at 0.5 the result is (3
                    // * 1.0 + 4 * 0.5) / 7, about 0.71.
                    result.ResultItems[i].Similarity = similarityList[i] / totalLength;
                }

            }
            
            return result;
        }

        
        /// <summary>
        /// Finds phrase matches for a single word. Does not check the rest of the words in the phrase.
        /// </summary>
        /// <param name="word">The word to find matches for.</param>
        /// <param name="searchExact">Force exact matching?</param>
        /// <returns>Dictionary of matching phrase ids and their match similarity.</returns>
        private Dictionary<int, double> MatchFirstWord(string word, bool searchExact)
        {
            Dictionary<int, double> phraseMatchWords = new Dictionary<int, double>();

            string searchWord = word.ToLower();

            // The word store is always queried in lowercase; case is checked afterwards against
            // the stored CharacterCase of the phrase word.
            IReverseWordItemList wordItemList = _wordStore.MatchWord(searchWord, searchExact, false);

            CharacterCase characterCase;

            if (_ignoreCase)
            {
                characterCase = CharacterCase.CapitalCase; // this is the loosest character case, virtually ignore case
            }
            else
            {
                characterCase = GetCharCase(word);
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
                        // A CapitalCase query word matches any stored case; any other query case
                        // must equal the stored one, so "Abc" does not match a phrase word stored
                        // as "abc".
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

        /// <summary>
        /// Finds phrase matches for a single word, but not against the first placehold/word in the phrase
        /// </summary>
        /// <param name="word">the word to find the matches for</param>
        /// <param name="searchExact">forcing exact matching with no fuzziness?</param>
        /// <param name="wordOffset">the word index against which to match</param>
        /// <param name="previouslyMatchedPhrases">the phrases matched by the previous words</param>
        /// <returns>Dictionary of matching phrase ids and their match similarity.</returns>
        private Dictionary<int, double> FindNextWord(string word, bool searchExact, int wordOffset, Dictionary<int,double> previouslyMatchedPhrases)
        {   
            Dictionary<int,double> phraseMatchWords = new Dictionary<int, double>();

            //we always match the lowercase version of words. Note that different charcases for the same word
            //have nearly identical behavior when it comes to fuzzy matching, which ignores spelling mistakes anyway
            string searchWord = word.ToLower();
            
            IReverseWordItemList wordItemList = _wordStore.MatchWord(searchWord, searchExact, false);

            CharacterCase characterCase;

            if (_ignoreCase)
            {
                characterCase = CharacterCase.CapitalCase; // this is the loosest character case, virtually ignore case
            }
            else
            {
                characterCase = GetCharCase(word);
            }

            if (wordItemList != null)
            {
                for (int i = 0; i < wordItemList.Count; i++)
                {
                    var indexInPhrase = wordItemList.GetItem(i);
                    // Only phrases that matched every earlier word and have this word at exactly
                    // position wordOffset can continue.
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
        /// Creates a match result based on phrases that have all been matched. Partial matches as a result
        /// of a break in the sequence of word matching are not included in the final calculations.
        /// </summary>
        /// <param name="lastPhraseMatch">the last intermediate result</param>
        /// <param name="wordCount">the number of words in the phrase tested against</param>
        /// <returns>the phrase search result holding the fully matched phrases</returns>
        private PhraseSearchResult CreateMatchResult(Dictionary<int, double> lastPhraseMatch, int wordCount)
        {   
            List<PhraseSearchResultItem> phraseResultItems = new List<PhraseSearchResultItem>();

            foreach (var matchKVP in lastPhraseMatch)
            {
                int phraseId = matchKVP.Key;

                DictionaryPhraseItem phrase = _phraseStore.GetPhrase(phraseId);
                
                //we need a full match.
                if (phrase.WordCount == wordCount)
                {
                    phraseResultItems.Add(new PhraseSearchResultItem() { WordCount = wordCount, PhraseID = phraseId, ExternalPhraseID=phrase.ExternalPhraseID, Similarity = matchKVP.Value });
                }
            }

            return new PhraseSearchResult(phraseResultItems);
        }

        public int GetPhraseCount()
        {
            return _phraseStore.GetPhraseCount();
        }

        public int GetUniqueWordCount()
        {
            return _wordStore.GetUniqueWordCount();
        }
    }
}
