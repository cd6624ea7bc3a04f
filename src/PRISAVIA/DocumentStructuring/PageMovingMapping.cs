/*
 * Pairs a document index with a page index; DocumentMovingMapping groups such pairs in a list that
 * starts empty.
 */
using System.Collections.Generic;

namespace PRISAVIA.DocumentStructuring
{
    class PageMovingMapping
    {
        public int DocumentIndex { get; set; }
        public int PageIndex { get; set; }
    }

    class DocumentMovingMapping
    {
        public DocumentMovingMapping()
        {
            Pages = new List<PageMovingMapping>();
        }
        public List<PageMovingMapping> Pages { get; set; }
    }
}
