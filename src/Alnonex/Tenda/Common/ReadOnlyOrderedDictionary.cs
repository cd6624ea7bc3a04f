/*
 * Wraps an IOrderedDictionary in a typed, read-only view that keeps the wrapped dictionary's
 * insertion order. Reads are passed through with casts to TKey and TValue. Every mutating member
 * of the generic and non-generic interfaces is implemented explicitly and throws
 * NotSupportedException. The view keeps a reference to the wrapped dictionary, so changes made
 * through that reference show through, while the generic Keys and Values return list snapshots
 * taken at call time.
 */
namespace Alnonex.Tenda.Common {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    public sealed class ReadOnlyOrderedDictionary<TKey, TValue>
        : IDictionary<TKey, TValue>, IOrderedDictionary
    {
        #region Constructors

        /// <summary>
        /// Either a private empty OrderedDictionary or the dictionary passed in by the caller.
        /// </summary>
        private readonly IOrderedDictionary _dictionary;

        /// <summary>
        /// Gives a permanently empty view, since nothing can add to it.
        /// </summary>
        public ReadOnlyOrderedDictionary()
        {
            _dictionary = new OrderedDictionary();
        }

        /// <summary>
        /// Stores the caller's dictionary by reference; this view adds no copying or locking.
        /// </summary>
        public ReadOnlyOrderedDictionary(IOrderedDictionary dictionary)
        {
            _dictionary = dictionary;
        }

        #endregion

        #region IDictionary<Tkey, TValue> Members

        void IDictionary<TKey, TValue>.Add(TKey key, TValue value)
        {
            throw ReadOnlyException();
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.Contains(key);
        }

        public ICollection<TKey> Keys
        {
            // Builds a new list on each call, casting every key; a key of another type throws
            // InvalidCastException while the list is built.
            get { return _dictionary.Keys.Cast<TKey>().ToList(); }
        }

        bool IDictionary<TKey, TValue>.Remove(TKey key)
        {
            throw ReadOnlyException();
        }

        /// <summary>
        /// Performs two lookups, Contains and then the indexer; a missing key leaves value at
        /// default(TValue).
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            value = default(TValue);
            var found = false;
            if (_dictionary.Contains(key))
            {
                value = (TValue) _dictionary[key];
                found = true;
            }
            return found;
        }

        public ICollection<TValue> Values
        {
            get { return _dictionary.Values.Cast<TValue>().ToList(); }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a missing key, whereas the non-generic indexer returns
        /// whatever the wrapped dictionary gives.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                if (!_dictionary.Contains(key))
                    throw new KeyNotFoundException();
                return (TValue) _dictionary[key];
            }
        }

        TValue IDictionary<TKey, TValue>.this[TKey key]
        {
            get { return this[key]; }
            set { throw ReadOnlyException(); }
        }

        #endregion

        #region ICollection

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            throw ReadOnlyException();
        }

        void ICollection<KeyValuePair<TKey, TValue>>.Clear()
        {
            throw ReadOnlyException();
        }

        /// <summary>
        /// A null key returns false before any lookup; values are compared with the default
        /// equality comparer for TValue.
        /// </summary>
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            return item.Key != null && TryGetValue(item.Key, out value)
                && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        /// <summary>
        /// Writes the pairs in order starting at arrayIndex; with 3 entries and arrayIndex 2, slots
        /// 2 to 4 are filled, and an array that is too short throws from the array write.
        /// </summary>
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            foreach (var pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }

        public int Count
        {
            get { return _dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            throw ReadOnlyException();
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
            Justification = "No other way")]
        private IEnumerator<KeyValuePair<TKey, TValue>> enumerate()
        {
            foreach (var key in _dictionary.Keys)
            {
                yield return new KeyValuePair<TKey, TValue>((TKey) key, (TValue) _dictionary[key]);
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return enumerate();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Returns the exception instead of throwing it, so each caller writes throw
        /// ReadOnlyException().
        /// </summary>
        private static Exception ReadOnlyException()
        {
            return new NotSupportedException("This dictionary is read-only");
        }

        #region IOrderedDictionary

        /// <summary>
        /// Hands back the wrapped dictionary's own DictionaryEntry enumerator, without casting keys
        /// or values.
        /// </summary>
        IDictionaryEnumerator IOrderedDictionary.GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        void IOrderedDictionary.Insert(int index, object key, object value)
        {
            throw ReadOnlyException();
        }

        void IOrderedDictionary.RemoveAt(int index)
        {
            throw ReadOnlyException();
        }

        /// <summary>
        /// Index is the insertion position; an out-of-range index throws from the wrapped
        /// dictionary.
        /// </summary>
        public TValue this[int index]
        {
            get { return (TValue) _dictionary[index]; }
        }

        object IOrderedDictionary.this[int index]
        {
            get { return _dictionary[index]; }
            set { throw ReadOnlyException(); }
        }


        #endregion

        #region IDictionary

        void IDictionary.Add(object key, object value)
        {
            throw ReadOnlyException();
        }

        void IDictionary.Clear()
        {
            throw ReadOnlyException();
        }

        bool IDictionary.Contains(object key)
        {
            return _dictionary.Contains(key);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        /// <summary>
        /// Reports the wrapped dictionary's flag, even though this view rejects every change.
        /// </summary>
        bool IDictionary.IsFixedSize
        {
            get { return _dictionary.IsFixedSize; }
        }

        bool IDictionary.IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the wrapped collections directly rather than snapshots, so they reflect later
        /// changes.
        /// </summary>
        ICollection IDictionary.Keys
        {
            get { return _dictionary.Keys; }
        }

        void IDictionary.Remove(object key)
        {
            throw ReadOnlyException();
        }

        ICollection IDictionary.Values
        {
            get { return _dictionary.Values; }
        }

        object IDictionary.this[object key]
        {
            get { return _dictionary[key]; }
            set { throw ReadOnlyException(); }
        }


        #endregion

        #region ICollection

        void ICollection.CopyTo(Array array, int index)
        {
            _dictionary.CopyTo(array, index);
        }

        int ICollection.Count
        {
            get { return _dictionary.Count; }
        }

        bool ICollection.IsSynchronized
        {
            get { return _dictionary.IsSynchronized; }
        }

        object ICollection.SyncRoot
        {
            get { return _dictionary.SyncRoot; }
        }

        #endregion

        #region Index

        /// <summary>
        /// Linear scan using key.Equals; with keys "a", "b", "c", IndexOfKey("c") returns 2, and a
        /// null or missing key returns -1.
        /// </summary>
        public int IndexOfKey(object key)
        {
            if (key == null)
                return -1;

            var count = 0;
            foreach (var o in _dictionary.Keys)
            {
                if (key.Equals(o))
                    return count;

                count++;
            }
            return -1;
        }

        /// <summary>
        /// Returns the position of the first matching value; null returns -1 even when a null value
        /// is stored.
        /// </summary>
        public int IndexOfValue(object value)
        {
            if (value == null)
                return -1;

            var count = 0;
            foreach (var o in _dictionary.Values)
            {
                if (value.Equals(o))
                    return count;

                count++;
            }

            return -1;
        }

        #endregion
    }
}
