namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// This class holds the information to exclude
    /// a combination of a "AssignedDocumentTypeId" and a "ClassifiedDocumentTypeId" from the result matrix
    /// and create a new count which counts matches of such pairs.
    /// </summary>
    public class ResultMatrixException
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ResultMatrixException"/>.
        /// </summary>
        /// <param name="expectedDocType">Assigned document type id.</param>
        /// <param name="classifiedDocType">Classified document type id.</param>
        /// <param name="exceptionType">Way of handling result ot this combination of document types.</param>
        public ResultMatrixException(int expectedDocType, int classifiedDocType, ResultMatrixExceptionType exceptionType)
        {
            // Values are fixed after construction. The pair of ids names one assigned/classified
            // combination. ExceptionType decides which counter a match of that pair reaches; for
            // example, HandleAsRejected counts it as rejected in the assigned row rather than
            // exported.
            ExpectedDocType = expectedDocType;
            ClassifiedDocType = classifiedDocType;
            ExceptionType = exceptionType;
        }

        /// <summary>
        /// gets the "AssignedDocumentTypeID" of the pair.
        /// </summary>
        public int ExpectedDocType { get; private set; }

        /// <summary>
        /// gets the "ClassifiedDocumentTypeID" of the pair.
        /// </summary>
        public int ClassifiedDocType { get; private set; }

        /// <summary>
        /// gets the type of the exception. (changes the way how the matches of the pair of document types are handled (correct/incorrect/rejected))
        /// </summary>
        public ResultMatrixExceptionType ExceptionType { get; private set; }
    }
}
