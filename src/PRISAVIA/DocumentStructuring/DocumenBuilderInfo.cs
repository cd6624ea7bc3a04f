/*
 * Describes one document to build: its type, source and target levels, the page mappings and index
 * fields it carries, and the split child it came from, if any. Both lists start empty.
 */
using System.Collections.Generic;


namespace PRISAVIA.DocumentStructuring
{
    public class DocBuilderInfo
    {
        public List<SplitDataPageMapping> SplitDataPageMappingList { get; set; }

        public SplitDataChildDocument SplitDataChildDocument { get; set; }

        public string DocumentType { get; set; }

        public int TargetDocumentLevel { get; set; }

        public int SourceDocumentLevel { get; set; }
        public List<SplitDataIndexField> SplitDataIndexFieldList { get; set; }

        public DocBuilderInfo()
        {
            SplitDataPageMappingList = new List<SplitDataPageMapping>();
            SplitDataIndexFieldList = new List<SplitDataIndexField>();
        }
    }
}
