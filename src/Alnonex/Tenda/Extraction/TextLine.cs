/*
 * Represents one line of text as a bounding box plus a set of words held as indexes into a
 * page-wide word list. The words are resolved from those indexes on first use and cached. They are
 * exposed through a read-only wrapper, which is rebuilt whenever it is missing or wraps a
 * different list than the resolved one.
 */
namespace Alnonex.Tenda.Extraction
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Xml.Schema;
    using Alnonex.Tenda.Common.Model;
    
    public class TextLine : ModelObject
    {
        /// <summary>
        /// Read-only wrapper handed out by Words; null means the next read of Words rebuilds it.
        /// </summary>
        private ReadOnlyCollection<Word> _readOnlyWords;
        /// <summary>
        /// The list _readOnlyWords wraps; Words compares it by reference with InternalWords to
        /// detect a stale wrapper.
        /// </summary>
        private List<Word> _readOnlyWordsBuiltOn;

        private List<Word> _internalWords;

        private List<Word> _pageWords;
        private int[] _internalWordIndexes;

        public int Left { get; internal set; }

        public int Top { get; internal set; }

        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public ReadOnlyCollection<Word> Words
        {
            get
            {
                if (_readOnlyWords == null || _readOnlyWordsBuiltOn != InternalWords)
                {
                    RebuildReadOnlyWords(InternalWords);
                }

                return _readOnlyWords;
            }
        }

        internal List<Word> PageWords
        {
            set
            {
                if (_pageWords != value)
                {
                    _pageWords = value;
                    // Clearing the wrapper forces the Words getter to rebuild it on the next read.
                    _readOnlyWords = null;
                }
            }
        }

        internal int[] InternalWordIndexes
        {
            get
            {
                return _internalWordIndexes;
            }
            set
            {
                if (_internalWordIndexes != value)
                {
                    _internalWordIndexes = value;
                    if (_pageWords == null)
                    {
                        throw new InvalidOperationException("pageWords must be set before setting wordIndexes");
                    }

                    RebuildReadOnlyWords(InternalWords);
                }
            }
        }

        internal List<Word> InternalWords
        {
            get
            {
                if (_internalWords == null)
                {
                    // Resolved once and cached; e.g. indexes {3, 0} over page words [a, b, c, d]
                    // give [d, a].
                    _internalWords = InternalWordIndexes.Select(wi => _pageWords[wi]).ToList();
                }
                return _internalWords;
            }
        }

        private void RebuildReadOnlyWords(List<Word> value)
        {
            if (value == null)
            {
                _readOnlyWords = null;
                return;
            }

            _readOnlyWords = value.AsReadOnly();

            _readOnlyWordsBuiltOn = value;
        }

        public Rect AsRect()
        {
            Rect result = new Rect(Left, Top, Width, Height);

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "Performance reasons")]
        public TextLine(int left, int top, int width, int height, int[] wordIndexes, List<Word> pageWords)
        {
            // Must come before the index assignment, whose setter throws while the page list is
            // still null.
            _pageWords = pageWords;

            InternalWordIndexes = wordIndexes;

            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public TextLine() { }

        public override string ToString()
        {
            return string.Join(" ", Words.Select(w => w.Text).ToArray());
        }

        public bool IntersectsWithWords(Rect rect)
        {
            // Iterates the list the read-only wrapper was built on, which the index setter fills;
            // returns true at the first word whose box meets rect.
            foreach (var w in _readOnlyWordsBuiltOn)
            {
                if (w.AsRect().IntersectsWith(rect))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
