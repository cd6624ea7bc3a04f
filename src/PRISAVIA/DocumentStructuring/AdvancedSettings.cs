/*
 * Holds the advanced settings of a document-structuring activity: four lists of rule rows
 * (separators, document types, index data, hierarchy levels), flags that choose how a structure is
 * built, and values such as the page count per document and sequence values. The constructor gives
 * each list an empty instance, so callers can add rows without a null check. It also sets
 * defaults: structuring by custom value on, changed-value and one-document-per-page structuring
 * off, one page per document, and same-level-only structuring off. The classes after it are plain
 * data rows with no logic of their own.
 */
using MIVONEX.Common.DTO.Metadata;
using MIVONEX.RT.API.Activity;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PRISAVIA.DocumentStructuring
{
    /// <summary>
    /// Only the flags and values after the HierarchyWithDocType property lack the Ignore attribute
    /// that the lists and the first and last of the earlier flags carry.
    /// </summary>
    public class AdvancedSettings : ActivityConfigBase<AdvancedSettings>
    {
        [Ignore]
        public bool CreateStructureOnlyAtSameLevel { get; set; }

        [Ignore]
        public List<SeparatorSet> SeparatorsetList { get; set; }

        [Ignore]
        public List<DoucmentTypeSet> DoucmentTypeSetList { get; set; }

        [Ignore]
        public List<DoucmentIndexDataSet> DoucmentIndexDataSetList { get; set; }

        [Ignore]
        public List<HierarchicalLevel> HierarchicalLevelSetList { get; set; }

        [Ignore]
        public bool HierarchyWithDocType { get; set; }

        public bool CreateStructureByChangedCustomValue { get; set; }

        public string CustomValueForDocStructure { get; set; }

        public bool CreateStructureOneDocumentPerPage { get; set; }

        public bool CreateStructureByCustomValue { get; set; }

        public int PageNumberPerDocument { get; set; }

        public string SequenceCustomValue { get; set; }
        public string SequenceStaticValue { get; set; }

        public AdvancedSettings()
        {
            SeparatorsetList = new List<SeparatorSet>();
            DoucmentTypeSetList = new List<DoucmentTypeSet>();
            DoucmentIndexDataSetList = new List<DoucmentIndexDataSet>();
            HierarchicalLevelSetList = new List<HierarchicalLevel>();
            CreateStructureByChangedCustomValue = false;
            CreateStructureOneDocumentPerPage = false;
            // CreateStructureByCustomValue is the only structuring flag that starts out true.
            CreateStructureByCustomValue = true;
            // One page per document is the starting value, even though the one-document-per-page
            // flag starts out false.
            PageNumberPerDocument = 1;
            CreateStructureOnlyAtSameLevel = false;
        }
    }

    public class SeparatorSet
    {
        public int Id { get; set; }
        public string CustomValueName { get; set; }
        public SeparatorAction SeparatorAction { get; set; }
        public string CustomValuePattern { get; set; }
        public string Sequence { get; set; }
        public bool Hidden { get; set; }

        /// <summary>
        /// A new separator row compares its custom value using EqualWithRegEx and starts hidden
        /// unless the caller changes these.
        /// </summary>
        public SeparatorSet()
        {
            this.SeparatorAction = SeparatorAction.EqualWithRegEx;
            Hidden = true;
        }
    }

    public class DoucmentTypeSet
    {
        public int Id { get; set; }
        public string CustomValueName { get; set; }
        public string CustomValuePattern { get; set; }
        public string DocumentTypeName { get; set; }
    }

    public class DoucmentIndexDataSet
    {
        public int Id { get; set; }
        public string CustomValueName { get; set; }
        public string IndexFieldName { get; set; }
    }

    public class HierarchicalLevel
    {
        public int Id { get; set; }
        public string CustomValueName { get; set; }
        public string DocumentTypeName { get; set; }
        public string CustomValuePattern { get; set; }
        public InputDocLevel DocumentLevel { get; set; }
    }
}
