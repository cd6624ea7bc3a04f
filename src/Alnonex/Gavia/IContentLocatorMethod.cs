/*
 * Defines a content locator method. It is stored through the Save, Load and MethodName members it
 * inherits from IMethodStorage. It extracts into a Document, can be trained from documents and
 * snippets, and may split its output into named subfields and field groups. Its owner project,
 * document type and content locator are handed in as untyped objects through the setter methods.
 * The project item reference methods let the project ask about, remove or rename references to
 * items such as dictionaries or entity types.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IContentLocatorMethod.
    /// </summary>
    public interface IContentLocatorMethod : IMethodStorage
    {
        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        string DisplayName { get; }

        /// <summary>
        /// Extracts the content.
        /// </summary>
        void Extract(Document document);
        void ExtractForTest(Document document, string subfieldToTest);
        /// <summary>
        /// The outcome comes back as a TrainingResult, and the progress callback can return false
        /// to cancel.
        /// </summary>
        TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback);

        /// <summary>
        /// Gets the subfields.
        /// </summary>
        /// <value>The subfields.</value>
        List<string> Subfields { get; }

        /// <summary>
        /// Initializes the subfields.
        /// </summary>
        void InitializeSubfields(IList<string> subfields);

        bool SupportsSubfields { get; }

        bool SupportsFieldGroups { get; }
        bool SupportFieldGroupsInSubfield(string subfieldName);
        List<string> GetSubfieldFieldGroup(string subfieldName);
        bool SupportsTraining { get; }

        void SetOwnerProject(object ownerProject);
        void SetOwnerDocumentType(object ownerDocumentType);
        void SetOwnerContentLocator(object ownerContentLocator);
        bool IsProjectItemReferenced(ProjectItemType projectItemType, string projectItemName);
        void RemoveReferencedProjectItem(ProjectItemType projectItemType, string projectItemName);
        void AdjustReferencedProjectItem(ProjectItemType projectItemType, ProjectItemInformation renameInformation);

        /// <summary>
        /// Tells which of the three ContentLocatorExtractionPhase values this method belongs to.
        /// </summary>
        ContentLocatorExtractionPhase ExtractionPhase { get; }
        bool AllowMatchOverlapDefault { get; }
        int StorageVersion { get; }
    }
}
