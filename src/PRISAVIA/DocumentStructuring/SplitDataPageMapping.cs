/*
 * Page identity records: each pairs a page ID with its parent document ID and rotation, and
 * SplitDataPageMapping adds a target document, separator, page index and visibility.
 */
using System;

namespace PRISAVIA.DocumentStructuring
{
    public class SplitDataPageMappingJS
    {
        public Guid PageId { get; set; }
        public Guid ParentDocumentId { get; set; }
        public int Rotation { get; set; }
    }

    public class SplitDataPageMapping
    {
        public Guid PageId { get; set; }
        public Guid ParentDocumentId { get; set; }
        public Guid TargetDocumentId { get; set; }
        public int Rotation { get; set; }
        public string Seperator { get; set; }
        public int PageIndex { get; set; }
        public Boolean Visible { get; set; }
    }
}
