namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Defines how to handle unexpected classification exceptions when generating result matrix
    /// </summary>
    public enum ResultMatrixExceptionType {

        /// <summary>
        /// Treat results which failed for some reason as invalid/wrong results rejecting the page in the process.
        /// The result is a false negative for the reject rate but is included to the result matrix error rate.
        /// </summary>
        HandleAsIncorrect = 0,
        /// <summary>
        /// The page is not included to the negative automatically because it will be classified during actual recognition process
        /// and fail for the same reason as it did in the reject rate calculation. The result is a false positive.
        /// </summary>
        HandleAsRejected = 1,
        /// <summary>
        /// Exception is ignored. The page will be included to the result matrix without any processing.
        /// The result is false negative.
        /// </summary>
        HandleAsCorrect = 2,

    }
}
