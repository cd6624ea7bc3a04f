namespace Alnonex.Taldetro.Classification.ProjectDLL.Properties
{
    /// <summary>
    /// The message strings of the classification project library.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Raised when a document's assigned or its classified document type ID is not valid for
        /// the result matrix.
        /// </summary>
        internal const string ClassificationResultMatrix_CalculateResult_AssignedInvalidDocTypeID = "The document set contains an invalid assigned document type ID";
        internal const string ClassificationResultMatrix_CalculateResult_ClassifiedInvalidDocTypeID = "The document set contains an invalid classified document type ID";
        internal const string DocumentType_OwnerProject_DocTypeAlreadyAssigned = "The document type is already assigned to a project.";
        /// <summary>
        /// Raised by RemoveClassifier when the given engine is not in the module's list.
        /// </summary>
        internal const string Global_ClassifierNotContainedInClassificationModule = "The classifier is not contained in this classification module.";
        internal const string Project_ClassifyPages_ProgressMessage = "Classifying pages...";
        internal const string Project_SeparateDocument_ProgressMessage = "Classifying separated documents...";
        internal const string Project_SetDefaultClassificationResult_DefaultClassificationResultLesserThanZero = "The default classification result must not be less than zero.";
        internal const string Project_SetDefaultClassificationResult_DefaultClassificationResultNotInProject = "The default classification result is not a document type of the project.";
        /// <summary>
        /// Raised by AddClassifier when the module already holds its one classifier.
        /// </summary>
        internal const string SimpleClassificationModule_AddClassifier_SimpleClassificationModuleSingleClassifierAssigned = "A simple classification module can hold only one classifier.";
    }
}
