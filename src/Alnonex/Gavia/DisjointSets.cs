using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Union-find over element IDs 0 to count-1. Union always links the higher root under the lower
    /// one, so every root is the smallest ID in its set.
    /// </summary>
    internal class DisjointSets
    {
        private int _elementCount;
        private List<Node> _nodes;

        /// <summary>
        /// Initializes new isntance of disjoint set.
        /// </summary>
        public DisjointSets()
            : this(0)
        { }

        /// <summary>
        /// Initializes new isntance of disjoint set with some number
        /// of items in the different sets.
        /// </summary>
        /// <param name="count">Number of elements to initialize disjoint sets with.</param>
        public DisjointSets(int count)
        {
            _elementCount = 0;
            _nodes = new List<Node>();
            AddElements(count);
        }

        /// <summary>
        /// Find set for element.
        /// </summary>
        /// <param name="elementId">Element ID for which to find the parent element</param>
        /// <returns>ID of the parent set</returns>
        /// <remarks>Amortized(1)</remarks>
        /// <remarks>
        /// Reference: http://en.wikipedia.org/wiki/Disjoint-set_data_structure
        /// </remarks>
        public int FindSet(int elementId)
        {
            // Only the upper bound is checked.
            if (elementId >= _elementCount)
            {
                throw new ArgumentOutOfRangeException("elementId");
            }

            Node start = _nodes[elementId];
            Node setRoot = start;
            // The first pass finds the root, which is the node with a null Parent.
            while (setRoot.Parent != null)
            {
                setRoot = setRoot.Parent;
            }

            Node node = _nodes[elementId];
            // The second pass points every node on the walked path straight at the root, so later
            // lookups for them take one step.
            while (node != setRoot)
            {
                Node prev = node.Parent;
                node.Parent = setRoot;
                node = prev;
            }

            return setRoot.Index;
        }

        /// <summary>
        /// Joins two different SETs. Keeping lower index element as a parent.
        /// </summary>
        /// <param name="elementId1">Element 1 for which to join/find sets</param>
        /// <param name="elementId2">Element 2 for which to join/find sets</param>
        /// <remarks>Amortized(1)</remarks>
        /// <remarks>
        /// Reference: http://en.wikipedia.org/wiki/Disjoint-set_data_structure
        /// </remarks>
        public void Union(int elementId1, int elementId2)
        {
            if (elementId1 >= _elementCount)
            {
                throw new ArgumentOutOfRangeException("elementId1");
            }

            if (elementId2 >= _elementCount)
            {
                throw new ArgumentOutOfRangeException("elementId2");
            }

            if (elementId1 == elementId2)
            {
                // Special case. Need to skip this because algorithm assumes 
                // element1 is not modified if it is accessed prior to element2 
                // (which is actually how is implemented)
                return;
            }

            int root1 = FindSet(elementId1);
            int root2 = FindSet(elementId2);
            if (root1 == root2)
            {
                return;
            }

            Node one = _nodes[root1];
            Node two = _nodes[root2];
            // There is no rank or size, so tree depth is kept low only by path compression. For
            // example, Union(5, 2) sets 5's parent to 2, and FindSet(5) then returns 2.
            if (root1 > root2)
            {
                one.Parent = two;
            }
            else
            {
                two.Parent = one;
            }            
        }

        /// <summary>
        /// Add new element to the DisjointSets for specified count.
        /// </summary>
        /// <param name="addCount">
        /// Numer of elements to add into disjoint set data structure with set parent 
        /// as themselfes.
        /// </param>
        public void AddElements(int addCount)
        {
            if (addCount < 0)
            {
                throw new ArgumentOutOfRangeException("addCount");
            }

            // The loop bound stays fixed because _elementCount is updated only after the loop.
            // With 3 elements, AddElements(2) adds IDs 3 and 4, and a count of zero adds nothing.
            for (int i = _elementCount; i < _elementCount + addCount; i++)
            {
                Node node = new Node();
                node.Parent = null;
                node.Index = i;

                _nodes.Add(node);
            }

            _elementCount += addCount;
        }

        /// <summary>
        /// Add new element to the DisjointSets..
        /// </summary>
        /// <remarks>
        /// Overload to add one element in disjoint set data structure 
        /// which has parent set as itself.
        /// </remarks>
        public void AddElement()
        {
            Node node = new Node();
            node.Parent = null;
            node.Index = _elementCount;

            _nodes.Add(node);
            _elementCount++;
        }

        /// <summary>
        /// A root is marked by a null Parent rather than a parent pointing to itself.
        /// </summary>
        class Node
        {
            public int Index;
            public Node Parent;
        }
    }
}
