/*
 * Keeps the dictionary entries of one key length, plus an index from a set-bit count to a position
 * in those entries. Prepare sorts the entries and rebuilds the index, so it must run again after
 * entries are added.
 */
using System.Collections.Generic;

namespace Taldetro.TextMatching
{
    internal class DictionaryModule<ItemType>
    {
        private List<KeyValuePair<DictionaryItemKey, ItemType>> _dictionaryItems;
        private int[] _bitCountOffsets;

        public DictionaryModule()
        {
            _dictionaryItems = new List<KeyValuePair<DictionaryItemKey, ItemType>>();
            _bitCountOffsets = new int[65];
        }

        public List<KeyValuePair<DictionaryItemKey, ItemType>> DictionaryItems
        {
            get { return _dictionaryItems; }
        }

        public int[] BitCountOffsets
        {
            get { return _bitCountOffsets; }
        }

        public void Prepare()
        {
            // Sorting ascending by bit count puts entries with equal counts next to each other,
            // which the offsets below rely on.
            _dictionaryItems.Sort((l, r) => l.Key.BitCount.CompareTo(r.Key.BitCount));

            var curDictionaryItemByteCount = 0;
            _bitCountOffsets = new int[65];
            _bitCountOffsets[0] = 0;

            // Offset k becomes the index of the first entry whose bit count is at least k; for
            // counts 3, 3, 5, offsets 1 to 3 are 0 and offsets 4 to 5 are 2.
            for (int i = 0; i < _dictionaryItems.Count; i++)
            {
                if (_dictionaryItems[i].Key.BitCount > curDictionaryItemByteCount)
                {
                    for (var k = curDictionaryItemByteCount + 1; k <= _dictionaryItems[i].Key.BitCount; k++)
                    {
                        _bitCountOffsets[k] = i;
                        curDictionaryItemByteCount = _dictionaryItems[i].Key.BitCount;
                    }
                }
            }

            // Counts above the largest one present point at the last entry, which is 2 in that
            // example.
            for (var i = curDictionaryItemByteCount + 1; i < 65; i++)
                _bitCountOffsets[i] = _dictionaryItems.Count - 1;

        }
    }
}
