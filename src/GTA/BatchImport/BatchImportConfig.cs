/*
 * Holds the batch importer's dashboard settings: two batch options in their own group, plus
 * inherited dual-stream and media-name settings overridden only to carry [Ignore]. The
 * constructor's defaults mark this configuration as a batch importer for the shared import code.
 */
namespace GTA.BatchImport {
    using System.ComponentModel.DataAnnotations;
    using MIVONEX.Common.DTO.Metadata;
    using Alnonex.Common.Import;

    /// <summary>
    /// Import configuration shown in dashboard
    /// </summary>
    public class BatchImportConfig : CommonImportConfig<BatchImportConfig> {
        /// <summary>
        /// Display group
        /// </summary>
        private const string BATCH_SETTINGS_GROUP = "Batch Import Settings";

        /// <summary>
        /// BATCH_IMPORTER makes BatchImportActivity pass the whole work folder to the subfolder
        /// importer when one file is one document. Dual stream is off and multi-page splitting is
        /// on by default, although both settings carry [Ignore].
        /// </summary>
        public BatchImportConfig() {
            this.ApplyPropertiesToChildDocuments = false;
            this.EnableDualStreamImport = false;
            this.SplitMultiPageMedias = true;
            base.CurrentActivityType = ActivityType.BATCH_IMPORTER;
        }

        /// <summary>
        /// Decides in BatchDocImportDocumentCreator whether each child is built with CreateDocument
        /// or as a bare document typed like the root.
        /// </summary>
        [Display(Name = "Apply properties to child documents",
            Description = "When checked properties are applied to every child document.",
            GroupName = BATCH_SETTINGS_GROUP, Order = 1)]
        [InputType(InputType.CheckBox)]
        [VariableInput(true, InputType.CheckBox)]
        public bool ApplyPropertiesToChildDocuments { get; set; }

        /// <summary>
        /// BatchDocImportDocumentCreator also reports a negative value as 0.
        /// </summary>
        [Display(Name = "Number of files before batch split",
            Description = "0 = no split of batch",
            GroupName = BATCH_SETTINGS_GROUP, Order = 2)]
        [InputType(InputType.NumericBox)]
        [VariableInput(true, InputType.NumericBox)]
        public int NumberOfFilesPerChunk { get; set; }

        #region ingorable properties

        [Ignore]
        public override string DefaultMediaName { get; set; }

        [Ignore]
        public override bool EnableDualStreamImport { get; set; }

        [Ignore]
        public override DualStreamMediaTypes FirstMediaType { get; set; }

        [Ignore]
        public override string FirstMediaName { get; set; }

        [Ignore]
        public override DualStreamMediaTypes SecondMediaType { get; set; }

        [Ignore]
        public override string SecondMediaName { get; set; }

        [Ignore]
        public override DualStreamFilenameMapping FilenameMapping { get; set; }

        /// <summary>
        /// The splitting has no 'real' meaning in a batch.
        /// </summary>
        [Ignore]
        public override bool SplitMultiPageMedias { get; set; }

        #endregion
    }
}
