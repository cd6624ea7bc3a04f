using System;
using System.Collections.Generic;

namespace Taldetro.TextMatching
{
    [CLSCompliant(true)]
    public class MatchedItem<ItemType>
    {
        public String Key { get; set; }
        
        public ItemType Value { get; set; }

        public Double Similarity { get; set; }
    }

    /// <summary>
    /// Groups keys into modules by normalized length and prefilters candidates with a 64-bit
    /// character mask before FuzzyMatching.Compare.
    /// </summary>
    [CLSCompliant(true)]
    public class FuzzyDictionary<ItemType>
    {
        /// <summary>
        /// Also the modulus for mask bit positions, so every position fits in a UInt64.
        /// </summary>
        public const int MaxWordLength = 64;

        private DictionaryModule<ItemType>[] _modules;
        private Boolean _isPrepared;

        public FuzzyDictionary()
        {
            // The index is key length 0..64. Index 0 stays empty because empty keys are rejected.
            _modules = new DictionaryModule<ItemType>[65];
            for (int i = 0; i < _modules.Length; i++)
                _modules[i] = new DictionaryModule <ItemType>();
            _isPrepared = false;
        }

        /// <summary>
        /// Normalizes a string for processing inside the dictionary.
        /// </summary>
        /// <param name="value">The value to normalize</param>
        /// <returns>The normalized string</returns>
        public static String NormalizeString(String value)
        {
            // ToUpper without arguments uses the current culture, so the same key can normalize
            // differently under other cultures.
            return value.ToUpper().Trim();
        }

        /// <summary>
        /// Calculates the bitcount of an encoded value
        /// </summary>
        /// <param name="value">The encoded value</param>
        /// <returns></returns>
        [CLSCompliant(false)]
        public static Int32 CalculateBitCount(UInt64 value)
        {
            // from http://stackoverflow.com/questions/109023/best-algorithm-to-count-the-number-of-set-bits-in-a-32-bit-integer
            value = value - ((value >> 1) & 0x5555555555555555UL);
            // Sums bits within each 2-bit and then 4-bit field. The next line folds bytes, and the
            // multiply gathers their total in the top byte, giving 0..64. For example, 0b1011
            // gives 3.
            value = (value & 0x3333333333333333UL) + ((value >> 2) & 0x3333333333333333UL);
            // + binds tighter than &, so the whole sum is masked.
            return (Int32)(((value + (value >> 4) & 0xF0F0F0F0F0F0F0FUL) * 0x101010101010101UL) >> 56);
        }

        /// <summary>
        /// Comnpares two encoded dictionary items according to the bitmask distance
        /// </summary>
        /// <param name="m1">The first bitmask</param>
        /// <param name="m2">The second bitmask</param>
        /// <returns>The count of common bits</returns>
        [CLSCompliant(false)]
        public static Int32 CompareBitmask(UInt64 m1, UInt64 m2)
        {
            // Counts shared set bits only. Bits set in just one mask do not lower the count.
            return (CalculateBitCount(m1 & m2));
        }

        /// <summary>
        /// Calculates the maximum word length for a threshold and a given word length
        /// </summary>
        /// <param name="queryWordLength">The length of the search word</param>
        /// <param name="threshold">The threshold</param>
        /// <returns></returns>
        private Int32 GetMaxWordLength(Int32 queryWordLength, Double threshold)
        {
            // floor(len * (2 - threshold)): length 8 at 0.75 allows keys up to 10.
            return (int)Math.Floor(queryWordLength * (1 + (1 - threshold)));
        }

        /// <summary>
        /// Calculates the minimum word length for a threshold and a given word length
        /// </summary>
        /// <param name="queryWordLength">The length of the search word</param>
        /// <param name="threshold">The threshold</param>
        /// <returns></returns>
        private Int32 GetMinWordLength(Int32 queryWordLength, Double threshold)
        {
            // ceil(len * threshold): length 8 at 0.75 needs keys of at least 6.
            return (int)Math.Ceiling(queryWordLength * threshold);
        }

        /// <summary>
        /// Gets the min bit count for a value with the given threshold.
        /// </summary>
        /// <param name="charCount">The number of encoded characters in the string being encoded.</param>
        /// <param name="bitCount">The number of bits in the encoded string.</param>
        /// <param name="threshold">The threshold.</param>
        /// <returns></returns>
        private Int32 GetMinBitCount(Int32 charCount, Int32 bitCount, Double threshold)
        {
            // Characters allowed to differ at this threshold, converted below into bits that may
            // be lost.
            int mismatchedChars = charCount - (int)Math.Ceiling(charCount * threshold);
            double bitsPerChar = (double)bitCount / (double)charCount;
            // Adding 0.5 and truncating rounds half up.
            int possibleBitMajak = (int)((mismatchedChars * bitsPerChar) + 0.5);
            // Sets a floor on tolerated lost bits: 4 for words under 8 characters, 5 otherwise.
            if (charCount < 8)
                possibleBitMajak = Math.Max(possibleBitMajak, 4);
            else
                possibleBitMajak = Math.Max(possibleBitMajak, 5);
            // Example: 8 chars, 12 bits and threshold 0.75 give 2 mismatched chars and 3 bits.
            // That is raised to 5, and max(8.4, 7) truncates to 8.
            return (int)Math.Max(bitCount * 0.7,  // Also specify an abolute min of 70% of the original bitcount
                bitCount - possibleBitMajak);
        }

        /// <summary>
        /// Encodes a search string
        /// </summary>
        /// <param name="value">The search string</param>
        /// <returns>An encoded representation of the string</returns>
        [CLSCompliant(false)]
        public static UInt64 EncodeString(String value)
        {
            UInt64 m1 = 0;
            UInt64 m2 = 0;

            for (int i = 0; i < value.Length; i++)
            {
                // The character code mod 64 picks the bit, so codes differing by a multiple of 64
                // share it.
                var mv = value[i] % FuzzyDictionary<ItemType>.MaxWordLength;
                m1 |= ((UInt64)1 << mv);
            }

            for (int i = 0; i < value.Length; i++)
            {
                char ch1 = value[i];
                // The last character pairs with the first, so a single character sets bit 32 here.
                char ch2 = (i + 1 < value.Length) ? value[i + 1] : value[0];
                // The difference is offset by 32. Abs keeps the shift non-negative when the code
                // drops by more than 32. "AB" sets bits 1, 2, 33 and 31 in total.
                int mv = Math.Abs(ch2 - ch1 + 32) % FuzzyDictionary<ItemType>.MaxWordLength;
                m2 |= ((UInt64)1 << mv);
            }

            // Both masks share one word, so a bit does not show whether it came from a character
            // or a pair.
            return m1 | m2;
        }

        /// <summary>
        /// Adds a dictionary word to the dictionary. Note that this method is queued, and the dictionary
        /// must be prepared before the values is used for lookups.
        /// </summary>
        /// <param name="key">The key for the lookup.</param>
        /// <param name="value">The value to associate with the key.</param>
        public Boolean AddWord(String key, ItemType value)
        {
            // Empty keys also raise ArgumentNullException here, while the normalized overload
            // returns false for them.
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            String normalizedText = NormalizeString(key);
            return AddWordNormalized(normalizedText, value);
        }

        /// <summary>
        /// Adds a dictionary word to the dictionary. Note that this method is queued, and the dictionary
        /// must be prepared before the values is used for lookups.
        /// </summary>
        /// <param name="key">The key for the lookup. Should be normalized.</param>
        /// <param name="value">The value to associate with the key.</param>
        public Boolean AddWordNormalized(String key, ItemType value)
        {
            if (key == null) 
                throw new ArgumentNullException("key");
            // For a non-nullable value type this test is always false.
            if (value == null)
                throw new ArgumentNullException("value");

            Int32 length = key.Length;
            // Empty or over-long keys are refused with false rather than an exception. No module
            // exists past length 64.
            if ((length == 0) || (length > FuzzyDictionary<ItemType>.MaxWordLength))
                return false;

            var item = new DictionaryItemKey 
            { 
                NormalizedText = key,
                EncodedString = EncodeString(key) 
            };
            item.BitCount = (Int16)CalculateBitCount(item.EncodedString);
            // There is no duplicate check, so a key added twice is stored twice.
            _modules[length].DictionaryItems.Add(new KeyValuePair<DictionaryItemKey, ItemType>(item, value));
            // Forces the next search to re-sort every module.
            _isPrepared = false;
            return true;
        }

        /// <summary>
        /// Prepares the dictionary lookup. This makes sure that things like ordering the
        /// dictionary modules are ready for internal processing.
        /// </summary>
        private void Prepare()
        {
            // Concurrent searches wait here, so the modules are sorted once per batch of adds.
            lock (this)
            {
                if (!_isPrepared)
                {
                    foreach (DictionaryModule<ItemType> module in _modules)
                    {
                        module.Prepare();
                    }
                    _isPrepared = true;
                }
            }
        }

        /// <summary>
        /// Finds the most similar word in the dictionary for the given threshold.
        /// </summary>
        /// <param name="key">The key to compare for.</param>
        /// <param name="threshold">The threshold for determining a match.</param>
        /// <returns>The best mach in the dictionary, according to the given threshold.</returns>
        public MatchedItem<ItemType> SearchItem(String key, Double threshold)
        {
            if (key == null) 
                throw new ArgumentNullException("searchWord");

            // A whitespace-only key passes the null check but normalizes to empty, and the next
            // call rejects it.
            String normalizedText = NormalizeString(key);
            return SearchItemNormalized(normalizedText, threshold);
        }

        /// <summary>
        /// Finds the most similar word in the dictionary for the given threshold.
        /// </summary>
        /// <param name="key">The key to compare for. Should be normalized.</param>
        /// <param name="threshold">The threshold for determining a match.</param>
        /// <returns>The best mach in the dictionary, according to the given threshold.</returns>
        public MatchedItem<ItemType> SearchItemNormalized(String key, Double threshold)
        {
            if (String.IsNullOrEmpty(key)) 
                throw new ArgumentNullException("key");
            if ((threshold <= 0.0) || (threshold > 1.0))
                throw new ArgumentException("Invalid value for threshold.");

            Prepare();

            Int32 charactorCount = key.Length;

            Int32 wordLength = GetMinWordLength(charactorCount, threshold);
            // Clamped so the loop never indexes past module 64. A key longer than 64 at threshold
            // 1 searches no module and returns null.
            Int32 maxWordLength = Math.Min(FuzzyDictionary<ItemType>.MaxWordLength, GetMaxWordLength(charactorCount, threshold));

            // Starts at similarity 0 so any positive match replaces it. A zero result becomes
            // null.
            MatchedItem<ItemType> exactMatch = new MatchedItem<ItemType>();
            var searchWord = new DictionaryItemKey 
            { 
                NormalizedText = key,
                EncodedString = EncodeString(key)
            };
            Int32 searchWordBitCount = CalculateBitCount(searchWord.EncodedString);
            Int32 minBitCount = GetMinBitCount(charactorCount, searchWordBitCount, threshold);

            for (int i = wordLength; i <= maxWordLength; i++)
            {
                MatchedItem<ItemType> tmpExactMatch = SearchSingleItem(searchWord, i, minBitCount, threshold);
                // Lengths rise through the loop, so strict > keeps the shorter length on ties.
                if ((tmpExactMatch != null) && 
                    (tmpExactMatch.Similarity > exactMatch.Similarity))
                    exactMatch = tmpExactMatch;
            }

            return exactMatch.Similarity > 0.0 ? exactMatch : null;
        }

        /// <summary>
        /// Finds the most similar words in the dictionary for the given threshold.
        /// </summary>
        /// <param name="key">The value to compare for.</param>
        /// <param name="threshold">The threshold for determining a match.</param>
        /// <param name="maxResults">Indicates the maximum number of results to retrieve in the List.</param>
        /// <returns>A list of matched items (may be empty, if no matches were found).</returns>
        public List<MatchedItem<ItemType>> SearchItems(String key, Double threshold, int maxResults)
        {
            if (String.IsNullOrEmpty(key)) 
                throw new ArgumentNullException("key");

            String normalizedText = NormalizeString(key);
            return SearchItemsNormalized(normalizedText, threshold, maxResults);
        }

        /// <summary>
        /// Finds the most similar words in the dictionary for the given threshold.
        /// </summary>
        /// <param name="key">The value to compare for. Should be normalized.</param>
        /// <param name="threshold">The threshold for determining a match.</param>
        /// <param name="maxResults">Indicates the maximum number of results to retrieve in the List.</param>
        /// <returns>A list of matched items (may be empty, if no matches were found).</returns>
        public List<MatchedItem<ItemType>> SearchItemsNormalized(String key, Double threshold, int maxResults)
        {
            if (String.IsNullOrEmpty(key)) 
                throw new ArgumentNullException("key");
            if ((threshold <= 0.0) || (threshold > 1.0))
                throw new ArgumentException("Invalid value for threshold, must be between 0.0-1.0.");
            if (maxResults <= 0)
                throw new ArgumentException("Invalid value for maxResults, must be >0.");

            Prepare();

            Int32 charactorCount = key.Length;

            Int32 wordLength = GetMinWordLength(charactorCount, threshold);
            Int32 maxWordLength = Math.Min(FuzzyDictionary<ItemType>.MaxWordLength, GetMaxWordLength(charactorCount, threshold));

            var searchWord = new DictionaryItemKey
            {
                NormalizedText = key,
                EncodedString = EncodeString(key)
            };
            Int32 searchWordBitCount = CalculateBitCount(searchWord.EncodedString);
            Int32 minBitCount = GetMinBitCount(charactorCount, searchWordBitCount, threshold);
            // Bits the query may lose and still stay a candidate. This is also the half-width of
            // the bit-count window.
            Int32 maxBitDistance = searchWordBitCount - minBitCount;
            List<MatchedItem<ItemType>> finalResult = new List<MatchedItem<ItemType>>();

            for (int i = wordLength; i <= maxWordLength; i++)
            {
                var result = SearchItems(searchWord, i, searchWordBitCount, maxBitDistance, threshold, maxResults);
                if ((result != null) && (result.Count > 0))
                {
                    finalResult.AddRange(result);
                    // Re-sorted and trimmed after each module, so at most maxResults survive each
                    // step.
                    finalResult.Sort((i1, i2) => i2.Similarity.CompareTo(i1.Similarity));
                    while (finalResult.Count > maxResults)                        
                    {
                        finalResult.RemoveAt(finalResult.Count - 1);
                    }
                }
            }

            return finalResult;
        }

        /// <summary>
        /// Searches a single dictionary module for matches.
        /// </summary>
        /// <param name="queryItem">The item we are trying to match.</param>
        /// <param name="wordLength">The module (length) to search in.</param>
        /// <param name="minBitCount">The minumum number of matching characters, must correspond to min-probability.</param>
        /// <param name="threshold">The min probability of a match</param>
        /// <returns>If found, a MatchedItem. Otherwise, null.</returns>
        private MatchedItem<ItemType> SearchSingleItem(DictionaryItemKey queryItem, Int32 wordLength, Int32 minBitCount, Double threshold)
        {
            MatchedItem<ItemType> result = null;
            List<KeyValuePair<DictionaryItemKey, ItemType>> items = _modules[wordLength].DictionaryItems;

            Double currentSimilarity = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Unlike the list search, this scans the whole module and ignores BitCountOffsets.
                if (FuzzyDictionary<ItemType>.CompareBitmask(queryItem.EncodedString, items[i].Key.EncodedString) >= minBitCount)
                {
                    Double currentDistance = FuzzyMatching.Compare(queryItem.NormalizedText, items[i].Key.NormalizedText);
                    // Strict > keeps the earliest of equally similar entries.
                    if ((currentDistance > currentSimilarity) && (currentDistance >= threshold))
                    {
                        result = new MatchedItem<ItemType>
                        {
                            Similarity = currentDistance,
                            Value = items[i].Value,
                            Key = items[i].Key.NormalizedText
                        };
                        currentSimilarity = currentDistance;
                    }
                }
            }

            // Null when nothing reached the threshold.
            return result;
        }

        /// <summary>
        /// Searches a single dictionary module for matches.
        /// </summary>
        /// <param name="queryItem">The item we are trying to match.</param>
        /// <param name="wordLength">The module (length) to search in.</param>
        /// <param name="queryBitCount">The total number of bits set in the search word </param>
        /// <param name="maxBitDistance">The maximum number of bits that must difference</param>
        /// <param name="threshold">The min probability of a match</param>
        /// <returns>A list of matched items (may be empty, if no matches were found).</returns>
        private List<MatchedItem<ItemType>> SearchItems(DictionaryItemKey queryItem, Int32 wordLength, Int32 queryBitCount, Int32 maxBitDistance, Double threshold, int maxResults)
        {
            List<MatchedItem<ItemType>> results = new List<MatchedItem<ItemType>>();

            if (wordLength >= _modules.Length)
                return results;

            Double currentSimilarity = 0;
            List<KeyValuePair<DictionaryItemKey, ItemType>> items = _modules[wordLength].DictionaryItems;
            // Required: an empty module stores -1 offsets, and the scan below would index them.
            if (items.Count == 0)
                return results;

            // The bit-count window runs from q-d to q+d+1, clamped to 0..64. With q=12 and d=4 it
            // scans from the first entry with 8 bits to the first with 17, inclusive.
            int limitStart = Math.Max(0, queryBitCount - maxBitDistance);
            int limitTo = Math.Min(FuzzyDictionary<ItemType>.MaxWordLength, queryBitCount + maxBitDistance + 1);

            int dictionaryLimitStart = _modules[wordLength].BitCountOffsets[limitStart];
            int dictionaryLimitTo = _modules[wordLength].BitCountOffsets[limitTo];

            // The inclusive end can take one entry past the window. The bit check below rejects
            // it.
            for (int i = dictionaryLimitStart; i <= dictionaryLimitTo; i++)
            {
                int compareCount = FuzzyDictionary<ItemType>.CompareBitmask(queryItem.EncodedString, items[i].Key.EncodedString);
                Int32 candidateBitCount = items[i].Key.BitCount;

                // Shared bits cannot exceed the smaller count, so this also rejects any count more
                // than maxBitDistance away.
                if (Math.Max(queryBitCount, candidateBitCount) - compareCount > maxBitDistance)
                    continue;

                Double currentDistance = FuzzyMatching.Compare(queryItem.NormalizedText, items[i].Key.NormalizedText);
                // currentSimilarity stays 0 until the list overflows. It then becomes the score
                // just dropped, which later candidates must beat.
                if ((currentDistance >= threshold) && (currentDistance > currentSimilarity))
                {
                    MatchedItem<ItemType> newMatch = null;
                    newMatch = new MatchedItem<ItemType>
                    {
                        Similarity = currentDistance,
                        Value = items[i].Value,
                        Key = items[i].Key.NormalizedText
                    };
                    results.Add(newMatch);
                    results.Sort((i1, i2) => i2.Similarity.CompareTo(i1.Similarity));
                    if (results.Count > maxResults)
                    {
                        // After the descending sort, index maxResults holds the weakest entry.
                        currentSimilarity = results[maxResults].Similarity;
                        results.RemoveAt(maxResults);
                    }
                }
            }

            return results;
        }
    }
}
