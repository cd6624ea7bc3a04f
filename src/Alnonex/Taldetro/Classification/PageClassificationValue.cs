namespace Alnonex.Taldetro.Classification {

    /// <summary>
    /// Enumeration of special document type identifiers
    /// </summary>
    public enum PageClassificationValue {

        /// <summary>
        /// Value reserved for results from complete document processing indicating that results for this page
        /// were neither available not useful. Training set may treat this token either as error or can be tolerant
        /// to this value.
        /// </summary>
        UnclassifiedPage = 0,

        /// <summary>
        /// When the page above or after this substring maps to any document (beginning or subsequent page).
        /// </summary>
        AnyResultSinglePage = -1,

        /// <summary>
        /// When the page above or after this substring maps to any document (beginning or subsequent page).
        /// </summary>
        AnyResultMultiplePages = -2,

        /// <summary>
        /// When the page above this substring maps to nothing (for example beginning of a document which will be 
        /// recognized by standard algorithms).
        /// </summary>
        DocumentStart = -3,

        /// <summary>
        /// All special identifiers are zero or negative, which keeps them apart from any positive
        /// value. AnyResultZeroOrMorePages already takes -5, so the next free special value is -6.
        /// </summary>
        DocumentEnd = -4,

        /// <summary>
        /// Ambiguous substring denoting a transition from any state to any state, including same state.
        /// </summary>
        AnyResultZeroOrMorePages = -5,

    }

}
