namespace Alnonex.Taldetro.Classification {

    /// <summary>
    /// <para>
    /// Classification modules classify a single page (which is represented by an index in a document).
    /// </para>
    /// <para>
    /// The page index that is passed into the module, can be relative to:
    /// - The complete document  (e.g. pages 1-10 of a 100-page document)
    /// - The page splitter segment that contains it (e.g. pages 1-10 of a 10-page segment)
    /// </para>
    /// </summary>
    public enum ClassificationPageHandling {

        /// <summary>
        /// The default operation mode of a classification module: index of a single page
        /// in a 1x document is passed.
        /// </summary>
        SinglePageProcessing,

        /// <summary>
        /// Not supported yet. Will be possibility to pass all pages of one classification
        /// segment maybe.
        /// </summary>
        CompleteDocumentProcessing,

    }

}
