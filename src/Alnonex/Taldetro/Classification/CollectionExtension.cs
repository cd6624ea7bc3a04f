using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Provides additional behaviour for collections.
    /// </summary>
    public static class CollectionExtension
    {
        /// <summary>
        /// sorts the items of <paramref name="collection"/>.
        /// </summary>
        /// <param name="collection">the collection to sort.</param>
        /// <typeparam name="T">the type of the items.</typeparam>
        /// <exception cref="ArgumentNullException"><paramref name="collection"/> cannot be null.</exception>
        public static void Sort<T>(this ObservableCollection<T> collection) where T : IComparable
        {
            // An empty collection passes this check, and the loop below then does nothing.
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            // OrderBy uses Comparer<T>.Default, which goes through IComparable, and it is stable.
            // This copy is the target order; the collection itself is only ever changed by Move.
            var sorted = collection.OrderBy(x => x).ToList();
            // After step i, positions 0..i hold their final items. Cost is O(n²) in comparisons
            // and up to n Move notifications.
            for (int i = 0; i < sorted.Count(); i++)
            {
                // The search starts at i because earlier slots are final. sorted[i] is always
                // found at some j >= i, since both lists hold the same items.
                int j = i;
                // With duplicates, the first equal item found is taken. Equal items are
                // interchangeable, so it does not matter which one moves.
                while (!EqualityComparer<T>.Default.Equals(collection[j], sorted[i]))
                {
                    j++;
                }

                // Move instead of Clear/Add keeps the same item instances, and observers get move
                // notifications instead of a reset. Example: [3,1,2], i=0 moves 1 from 1 to 0
                // giving [1,3,2], and i=1 moves 2 from 2 to 1 giving [1,2,3].
                collection.Move(j, i);
            }
        }
    }
}
