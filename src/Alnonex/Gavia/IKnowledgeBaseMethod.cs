using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IKnowledgeBaseMethod.
    /// </summary>
    public interface IKnowledgeBaseMethod
    {
        /// <summary>
        /// Gets the type of the content locator method.
        /// </summary>
        /// <value>The type of the content locator method.</value>
        KnowledgeBaseMethodType MethodType { get; }

        /// <summary>
        /// Gets the name of the content locator method.
        /// </summary>
        /// <value>The name of the content locator method.</value>
        String MethodName { get; }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        string DisplayName { get; }

        /// <summary>
        /// Gets a value indicating whether this instance has subfields.
        /// </summary>
        /// <value><c>true</c> if this instance has subfields; otherwise, <c>false</c>.</value>
        bool HasSubfields { get; }

        /// <summary>
        /// Gets the KB subfields.
        /// </summary>
        /// <value>The KB subfields.</value>
        List<KBSubfield> KBSubfields { get; }

        /// <summary>
        /// Retrieves training snippets for method training from the specified documents.
        /// </summary>
        /// <param name="trainingDocuments">The training documents.</param>
        /// <param name="progressCallback">The progress callback.</param>
        /// <returns>The <see cref="bool"/> to specify if training method should be executed.</returns>
        bool PrepareKnowledgeBase([System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]IList<Document> trainingDocuments, TrainingProgressCallback progressCallback);

        /// <summary>
        /// Creates a clone of this instance.
        /// </summary>
        /// <returns>A clone instance of this instance.</returns>
        IKnowledgeBaseMethod Clone();

        /// <summary>
        /// Method properties and model data are written to two separate streams.
        /// ImportFromKnowledgeBase takes them back as that same pair, property stream first.
        /// </summary>
        void StoreMethodProperties(Stream stream);
        KnowledgeBaseStatistics GetKBStatistics();

        /// <summary>
        /// Gets the training snippets.
        /// </summary>
        /// <returns>The list of training snippets.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        IList<Document> GetTrainingSnippets();

        /// <summary>
        /// CA1024 is suppressed so this stays a method, as GetTrainingSnippets does.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        IList<IExtractionPattern> GetExtractionPatterns();

        void StoreModelData(Stream stream);
        void ImportFromKnowledgeBase(Stream propertyStream, Stream modelStream);
        /// <summary>
        /// The int-to-int field ID mapping is supplied with the patterns being merged.
        /// </summary>
        void MergeExtractionPatterns(IList<IExtractionPattern> extractionPatterns, Dictionary<int, int> fieldIDMapping);
        /// <summary>
        /// Patterns are selected by the same int KBID that IExtractionPattern exposes.
        /// </summary>
        int RemoveExtractionPatterns(int KBID);
        /// <summary>
        /// The version argument describes the data being read and can differ from
        /// ExtractionPatternStorageVersion. Readers need it to handle patterns saved under another
        /// storage version.
        /// </summary>
        IExtractionPattern LoadExtractionPattern(BinaryReader binReader, int version);
        int ExtractionPatternStorageVersion { get; }
    }
}
