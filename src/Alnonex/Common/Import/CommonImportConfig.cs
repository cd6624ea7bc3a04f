/*
 * Holds the settings of an import activity together with their defaults. Attributes describe how
 * each setting appears in a configuration form: a label, help text, a group and a position in that
 * group, and for some an input control or a fixed list of dropdown choices. The constructor sets
 * every default except CreateImportListFile and CurrentActivityType, which keep their type
 * defaults.
 */
using System;
using System.ComponentModel.DataAnnotations;
using MIVONEX.Common.DTO.Metadata;
using MIVONEX.RT.API.Activity;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// T is only forwarded to ActivityConfigBase; nothing in this class uses it.
    /// </summary>
    public class CommonImportConfig<T> : ActivityConfigBase<T>
    {
        /// <summary>
        /// The group names begin with 1. to 4.; Order values restart at 1 inside each group and
        /// position a setting only among others with the same GroupName.
        /// </summary>
        private const string GENERAL_SETTINGS_GROUP = "1. General Settings";
        private const string SUPPORTED_FILE_TYPES_GROUP = "2. Supported File Types";
        private const string ADV_SETTINGS_GROUP = "3. Advanced Settings";
        private const string DUAL_STREAM_GROUP = "4. Dual Stream Settings";
        /// <summary>
        /// Several properties set below are virtual, so if a derived class overrides one, the
        /// override runs here, before the derived constructor's body has run.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public CommonImportConfig()
        {
            // These empty defaults do not satisfy the Required attributes on the two paths,
            // because Required rejects empty strings unless told otherwise, so a fresh config
            // stays invalid until both paths are filled in.
            this.ImportFolder = string.Empty;
            this.ErrorFolder = string.Empty;
            this.DocumentSize = DocumentSize.OneFileIsOneDocument;
            this.DefaultDocumentType = string.Empty;
            this.SupportTiff = true;
            this.SupportPDF = true;
            this.SupportJPG = true;

            this.CreatePageStructure = true;
            this.SplitMultiPageMedias = true;
            this.KeepOriginalMedias = false;
            this.VerifyInputFiles = true;
            this.DeleteFilesAfterImport = true;
            this.DefaultMediaName = String.Empty;
            this.PropertyImport = PropertyImport.NoPropertyImport;
            this.DocumentNameSource = UseDocumentNameFrom.FILE;
            this.DefaultDocumentName = string.Empty;
            this.ImportAdditionalFiles = false;
            this.EnableDualStreamImport = false;
            this.FirstMediaType = DualStreamMediaTypes.JPG;
            this.FirstMediaName = "COLOR";
            this.SecondMediaType = DualStreamMediaTypes.TIF;
            this.SecondMediaName = "BITONAL";
            this.FilenameMapping = DualStreamFilenameMapping.SameFilename;            
        }

        [Required]
        [Display(Name = "Import path", Description = "Path where the activity is searching for new documents.", GroupName = GENERAL_SETTINGS_GROUP, Order = 1)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public string ImportFolder { get; set; }

        [Required]
        [Display(Name = "Error path", Description = "Any files that are corrupted will be moved into the folder.", GroupName = GENERAL_SETTINGS_GROUP, Order = 2)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public string ErrorFolder { get; set; }

        /// <summary>
        /// The dropdown offers only keys 0 and 1, so no other DocumentSize value can be picked in
        /// the form.
        /// </summary>
        [Display(Name = "Import mode", Description = "How to create documents from input files.", GroupName = GENERAL_SETTINGS_GROUP, Order = 3)]
        [InputType(InputType.DropDownList, "[{'Key':0, 'Value':'One file is one document'},{'Key':1,'Value':'One folder is one document'}]")]
        public DocumentSize DocumentSize { get; set; }

        /// <summary>
        /// Left empty, no document type is applied by default; DocumentFactory copies this value,
        /// and a document type read from a property file replaces it.
        /// </summary>
        [Display(Name = "Default document type (optional)", Description = "The document type to be used for created documents.", GroupName = GENERAL_SETTINGS_GROUP, Order = 4)]
        [InputType(InputType.Text)]
        public string DefaultDocumentType { get; set; }

        /// <summary>
        /// The three file-type flags have empty descriptions, so only their Name labels explain
        /// them in the form.
        /// </summary>
        [Display(Name = "Tiff files (*.tif)", Description = "", GroupName = SUPPORTED_FILE_TYPES_GROUP, Order = 1)]
        [InputType(InputType.Checkbox)]
        public bool SupportTiff { get; set; }

        [Display(Name = "PDF files (*.pdf)", Description = "", GroupName = SUPPORTED_FILE_TYPES_GROUP, Order = 2)]
        [InputType(InputType.Checkbox)]
        public bool SupportPDF { get; set; }

        [Display(Name = "JPG files (*.jpg)", Description = "", GroupName = SUPPORTED_FILE_TYPES_GROUP, Order = 3)]
        [InputType(InputType.Checkbox)]
        public bool SupportJPG { get; set; }

        [Display(Name = "Create page structure", Description = "When selected, the created documents will have as many pages as the imported media. If not selected the document will be created without pages.", GroupName = ADV_SETTINGS_GROUP, Order = 1)]
        [InputType(InputType.Checkbox)]
        public bool CreatePageStructure { get; set; }

        /// <summary>
        /// Virtual, unlike most neighbouring settings, so a derived config can override it; the
        /// constructor's default of true is then assigned through that override.
        /// </summary>
        [Display(Name = "Split media into single pages", Description = "When selected, multi-tiff or PDF files will be split into single-page media.", GroupName = ADV_SETTINGS_GROUP, Order = 2)]
        [InputType(InputType.Checkbox)]
        public virtual bool SplitMultiPageMedias { get; set; }

        /// <summary>
        /// Only has an effect together with SplitMultiPageMedias, as the description states.
        /// </summary>
        [Display(Name = "Keep original media", Description = "When selected and ‘Split media into single pages’ is also selected, then keep the original media in the created document.", GroupName = ADV_SETTINGS_GROUP, Order = 3)]
        [InputType(InputType.Checkbox)]
        public bool KeepOriginalMedias { get; set; }

        [Display(Name = "Verify input files", Description = "When selected all input files will be decoded for verification. Any documents that cannot be verified will be moved into the error path.", GroupName = ADV_SETTINGS_GROUP, Order = 4)]
        [InputType(InputType.Checkbox)]
        public bool VerifyInputFiles { get; set; }

        /// <summary>
        /// When false, imported files stay in place and, per the description, a done-file marks the
        /// folder as imported instead.
        /// </summary>
        [Display(Name = "Delete imported files", Description = "When selected all successfully imported files will be deleted. When not selected, a done-file will mark the folder as imported.", GroupName = ADV_SETTINGS_GROUP, Order = 5)]
        [InputType(InputType.Checkbox)]
        public bool DeleteFilesAfterImport { get; set; }

        [Display(Name = "Media name (optional)", Description = "The media name to be used for imported files.", GroupName = ADV_SETTINGS_GROUP, Order = 6)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public virtual string DefaultMediaName { get; set; }

        /// <summary>
        /// Three choices, keys 0 to 2: none, XML files or JSON files; DocumentFactory has
        /// CreateDocumentFromXml and CreateDocumentFromJson for the latter two.
        /// </summary>
        [Display(Name = "Document properties", Description = "Defines how additional document properties can be imported", GroupName = ADV_SETTINGS_GROUP, Order = 7)]
        [InputType(InputType.DropDownList, "[{'Key':0, 'Value':'No property import'},{'Key':1,'Value':'Import properties from xml-files'},{'Key':2,'Value':'Import properties from json-files'}]")]
        public PropertyImport PropertyImport { get; set; }

        /// <summary>
        /// Seven naming choices with keys 0 to 6; DefaultDocumentName supplies the fixed part for
        /// the choices that use one.
        /// </summary>
        [Display(Name = "Document name", Description = "Defines what will be used to set document name", GroupName = ADV_SETTINGS_GROUP, Order = 8)]
        [InputType(InputType.DropDownList, "[{'Key':0, 'Value':'Default (ID)'},{'Key':1,'Value':'Import directory name'},{'Key':2,'Value':'Imported file name'},{'Key':3,'Value':'Index field'},{'Key':4,'Value':'Custom value'},{'Key':5,'Value':'Fixed prefix and document number'},{'Key':6,'Value':'[WorkItem ID]_[Fixed name]_[Document number]'}]")]
        public UseDocumentNameFrom DocumentNameSource { get; set; }

        [Display(Name = "Fixed name (optional)", Description = "The fixed name part of the document name.", GroupName = ADV_SETTINGS_GROUP, Order = 9)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public string DefaultDocumentName { get; set; }

        [Display(Name = "Support attachments", Description = "Import all additional files with the same base name as attachment.", GroupName = ADV_SETTINGS_GROUP, Order = 10)]
        [InputType(InputType.Checkbox)]
        public bool ImportAdditionalFiles { get; set; }

        [Display(Name = "Log original state of import folder", Description = "Selecting this will make a list of all folders and files that are found in the source folder.", GroupName = ADV_SETTINGS_GROUP, Order = 11)]
        [InputType(InputType.Checkbox)]
        public bool CreateImportListFile { get; set; }

        /// <summary>
        /// Unlike the other settings it has no Display attribute, and the constructor never sets
        /// it.
        /// </summary>
        [Ignore]
        public ActivityType CurrentActivityType { get; set; }


        /// <summary>
        /// When on, a page can hold more than one media, described by the two type and name pairs
        /// below.
        /// </summary>
        [Display(Name = "Enable dual-stream import", Description = "When checked, dual stream is enabled (more than one media per page).", GroupName = DUAL_STREAM_GROUP, Order = 1)]
        [InputType(InputType.Checkbox)]
        [VariableInput(true, InputType.Checkbox)]
        public virtual bool EnableDualStreamImport { get; set; }

        /// <summary>
        /// Both media type lists use the same keys, 0 to 2 for JPG, TIF and PDF; the defaults pair
        /// a JPG named COLOR with a TIF named BITONAL.
        /// </summary>
        [Display(Name = "First media type", Description = "", GroupName = DUAL_STREAM_GROUP, Order = 2)]
        [InputType(InputType.DropDownList, "[{'Key':0, 'Value':'JPG'},{'Key':1,'Value':'TIF'},{'Key':2,'Value':'PDF'}]")]        
        public virtual DualStreamMediaTypes FirstMediaType { get; set; }

        [Display(Name = "First media name", Description = "", GroupName = DUAL_STREAM_GROUP, Order = 3)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public virtual string FirstMediaName { get; set; }

        [Display(Name = "Second media type", Description = "", GroupName = DUAL_STREAM_GROUP, Order = 4)]
        [InputType(InputType.DropDownList, "[{'Key':0, 'Value':'JPG'},{'Key':1,'Value':'TIF'},{'Key':2,'Value':'PDF'}]")]
        public virtual DualStreamMediaTypes SecondMediaType { get; set; }

        [Display(Name = "Second media name", Description = "", GroupName = DUAL_STREAM_GROUP, Order = 5)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public virtual string SecondMediaName { get; set; }

        /// <summary>
        /// Three options, keys 0 to 2; the constructor defaults to SameFilename.
        /// </summary>
        [Display(Name = "Filename mapping", Description = "", GroupName = DUAL_STREAM_GROUP, Order = 6)]
        [InputType(InputType.DropDownList, "[{'Key':0, 'Value':'Same filename'},{'Key':1,'Value':'Filename +1'},{'Key':2,'Value':'Filename -1'}]")]
        public virtual DualStreamFilenameMapping FilenameMapping { get; set; }

    }
}
