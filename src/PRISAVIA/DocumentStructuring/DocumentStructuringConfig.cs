/*
 * Holds the settings of the structuring activity and the SplitData shapes used for split results.
 * The activity reads these settings through ActivityConfiguration to choose its path:
 * AdvancedSettings for same-level restructuring, StructureWithJSON with the custom value and media
 * names, CreateDocumentHierarchyOnly, or InputDocLevel and ResetExistingStructure for the level
 * walk. The constructor sets every default, so a new config has a non-null AdvancedSettings and
 * InputDocLevel.Rootlevel.
 */
using System.Collections.Generic;
using MIVONEX.RT.API.Activity;
using System.ComponentModel.DataAnnotations;
using MIVONEX.Common.DTO;
using MIVONEX.Common.DTO.Metadata;
using StructuringPath;

namespace PRISAVIA.DocumentStructuring
{
  
    public class DocumentStructuringConfig : ActivityConfigBase<DocumentStructuringConfig>
    {
        [Ignore]
        public InputDocLevel InputDocLevel { get; set; }

        [Ignore]
        public bool IgnoreHiddenPages { get; set; }
        [Ignore]
        public bool IgnoreExistingEtructure { get; set; }
        [Ignore]
        public bool RetainExistingStructure { get; set; }
        [Ignore]
        public bool ResetExistingStructure { get; set; } 
        [Ignore]
        public bool  CreateDocumentHierarchyOnly { get; set; } 

        /// <summary>
        /// Checked by the activity only when same-level restructuring is off, and then it takes
        /// precedence over CreateDocumentHierarchyOnly.
        /// </summary>
        [Display(Name = "Structuring from JSON data", Description = "select page attribute", GroupName = "General Structuring Settings", Order = 5)]
        [VariableInput(true, InputType.Bool)]
        [InputType(InputType.Bool)]
        public bool StructureWithJSON { get; set; }


        /// <summary>
        /// The Display Order values list the JSON group as media name, input JSON, duplicate
        /// marker, then duplicate check, which is not the order the properties are declared in.
        /// </summary>
        [Display(Name = "Media name for JSON archive", Description = "Name of media that will be created to archive JSON", Order = 1, GroupName = "JSON Custom Values Mapping")]
        [InputType(InputType.String)]
        [VariableInput(true, InputType.String)]
        public string MediaName_JSON { get; set; }

        [Display(Name = "Custom value name for marking duplicate pages", Description = "Name of custom value into which data if the page is duplicate is written", Order = 3, GroupName = "JSON Custom Values Mapping")]
        [InputType(InputType.String)]
        [VariableInput(true, InputType.String)]
        public string CustomValue_PageDuplicate { get; set; }

        [Display(Name = "Custom value name for checking if page is duplicate", Description = "Name of custom value from which is read if the page is duplicate", Order = 4, GroupName = "JSON Custom Values Mapping")]
        [InputType(InputType.String)]
        [VariableInput(true, InputType.String)]
        public string CustomValue_PageWasDuplicate { get; set; }

        [Display(Name = "Custom value name for INPUT JSON", Description = "Name of custom value from which JSON data from splitting is read", Order = 2, GroupName = "JSON Custom Values Mapping")]
        [InputType(InputType.String)]
        [VariableInput(true, InputType.String)]
        public string CustomValue_JSON { get; set; }

        [Ignore]
        public int StartPageIndex { get; set; }

        /// <summary>
        /// Set in the constructor. Process checks it for null before reading
        /// CreateStructureOnlyAtSameLevel, so setting it to null falls through to the other paths.
        /// </summary>
        [Ignore]
        public AdvancedSettings AdvancedSettings { get; set; }

        [Ignore]
        public Culturetypes CultureSpecific { get; set; }

        [Ignore]
        public string JSONName_TotalSum { get; set; }


        public DocumentStructuringConfig()
        {
            this.AdvancedSettings = new AdvancedSettings();
            this.InputDocLevel = InputDocLevel.Rootlevel;
            this.CultureSpecific = Culturetypes.de;
            
            this.StructureWithJSON = false;
            this.RetainExistingStructure = false;
            this.ResetExistingStructure = false;
            this.CreateDocumentHierarchyOnly = false;

            this.CustomValue_JSON = "DSA_JSON";
            // Holds the same text as the activity's CUSTOMVALUE_PAGEDUPLICATE constant.
            this.CustomValue_PageDuplicate = "DuplicatedFrom";
            this.CustomValue_PageWasDuplicate = "IS_DUPLICATE";
            this.MediaName_JSON = "DSA_JSON_ARCHIVE";

            this.StartPageIndex = 1;
        }
    }

    /// <summary>
    /// The SplitData that CreateSplitInfo returns through its out parameter: a document with its
    /// index fields and child documents, where each child carries its own index fields, page
    /// mappings and document type.
    /// </summary>
    public class SplitData
    {
        public System.Guid DocumentId { get; set; }
        public IList<SplitDataIndexField> IndexFields { get; set; }
        public IList<SplitDataChildDocument> ChildDocuments { get; set; }
    }

    public class SplitDataChildDocument
    {
        public IList<SplitDataIndexField> IndexFields { get; set; }
        public IList<SplitDataPageMapping> Pages { get; set; }
        public string DocumentType { get; set; }
    }

    public class SplitDataIndexField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// A double with no range enforced in this class.
        /// </summary>
        public double Confidence { get; set; }
    }

}
