namespace Alnonex.Taldetro.Classification {

    /// <summary>
    /// Types supported by the documents.
    /// </summary>
    public enum DocumentPageType {

        /// <summary>
        /// Uses the same 0 and 10 numbering as Document and Pages in
        /// ClassificationResultMatrixType.
        /// </summary>
        Document = 0,

        Page = 10,

    }

}
