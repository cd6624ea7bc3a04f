using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Type of the classifier defining the general functionality and provided feature representations.
	/// </summary>
	public enum GeneralClassifierType
	{
		/// <summary>
		/// Unknown, no decision on the classification method possible.
		/// </summary>
		Unknown,
		/// <summary>
		/// Layout classifier, rule based classification with exact/fuzzy search of reference forms based on the provided word coordinates.
		/// </summary>
		Layout,
		/// <summary>
		/// ID card classifier, dedicated ICAO Machine Readable Zone detection.
		/// </summary>
		IDCard,
		/// <summary>
		/// Content classifier, trained classifier of text content or images.
		/// </summary>
		Content,
		/// <summary>
		/// The classification of a whole document (all modules).
		/// </summary>
		DocumentClassifier,
		/// <summary>
		/// The classification modules classifying pages for separation.
		/// </summary>
		ClassificationModuleForSeparation
	}

	/// <summary>
	/// General interface for a classifier (e.g. unconstrained content classifier or layout classifiers)
	/// </summary>
	public interface IClassifier
	{
		/// <summary>
		/// Internal string defining the classifier type
		/// </summary>
		String ClassifierType { get; }

		/// <summary>
		/// Display friendly name of the classifier type
		/// </summary>
		String ClassifierDisplayName { get; }

		/// <summary>
		/// User defined name of a specific classifier
		/// </summary>
		String InstanceName { get; set; }

		/// <summary>
		/// Get the type of the classifier in order to identify the big functional groups like layout classifiers. 
		/// </summary>
		/// <returns>Functional type of the classifier according to the GeneralClassifierType enumeration</returns>
		GeneralClassifierType GeneralClassifierType { get; }

		/// <summary>
		/// Returns an XML string that can be used as keys to store information about which features of a page have been highlighted
		/// by the classifier in the output (e.g. image.) The request makes sense for classifiers that are not based on textual 
		/// learning features but rather internally convert the page image to feature values used within the classifier and allow
		/// these features to be indicated in the output by a mask like mechanism. 
		/// </summary>
		String FeatureHighlightingKey { get; }

		/// <summary>
		/// This determines if a classifier internally requires a textual representation of the page in order to perform
		/// as the person that uses the classifier is not allowed to improve the existing text info. 
		/// </summary>
		/// <returns>Returns true if the referenced classifier requires a given textual representation of the page and
		/// false otherwise.</returns>
		Boolean RequiresTextRepresentation();
		
		/// <summary>
		/// This determines if a classifier internally requires an image representation of the page in order to perform
		/// as the person that uses the classifier is not allowed to improve the existing image info.
		/// </summary>
		/// <returns>Returns true if the referenced classifier requires a given image representation of the page and
		/// false otherwise.</returns>
		Boolean RequiresImageRepresentation();
		
		/// <summary>
		/// Retrieve whether this component uses word coordinate information during classification.
		/// These coordinates are necessary for exact copy detection, and some similar forms detection (such as
		/// a restricted proximity search for similar field locations before/behind the template fields).
		/// </summary>
		/// <returns>True if the classifier requires the document to have valid word coordinates, false otherwise.</returns>
		Boolean RequiresWordCoordinates();

		/// <summary>
		/// Gets whether this classifier supports batch training or not.
		/// </summary>
		/// <returns>Returns whether the classifier supports batch training.</returns>
		Boolean SupportsBatchTraining();

		/// <summary>
		/// Gets whether this classifier supports incremental training or not.
		/// </summary>
		/// <returns>Returns whether the classifier supports incremental training.</returns>
		Boolean SupportsIncrementalTraining();

		/// <summary>
		/// Gets whether the classifier supports decremental online learning, e.g. removing without completely retraining
		/// </summary>
		/// <returns>Returns whether the classifier supports decremental training.</returns>
		Boolean SupportsDecrementalTraining();

		/// <summary>
		/// Runs the classification on a given page.
		/// WARNING: Is not thread safe!
		/// </summary>
		/// <param name="doc">The document to be classified.</param>
		/// <param name="pageIndex">The target page index.</param>
		/// <returns>The classification result.</returns>
		ClassificationResult ClassifyPage(Document doc, int pageIndex);

		/// <summary>
		/// Uses the specified training set to do batch training of the classifier.
		/// NOTE: The last recognized text mode is used for training. If no representation exists
		/// in this mode, you must create an OCR Document for the training documents in this mode first.
		/// </summary>
		/// <param name="trainingSet">Set of training documents.</param>
		void BatchTraining(DocumentSet trainingSet);

        /// <summary>
        /// Uses the specified training set to do batch training of the classifier.
        /// NOTE: The last recognized text mode is used for training. If no representation exists
        /// in this mode, you must create an OCR Document for the training documents in this mode first.
        /// </summary>
        /// <param name="trainingSet">Set of training documents.</param>
		void BatchTraining(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter);

		/// <summary>
		/// Uses the specified training set to do incremental training of the classifier.
		///   NOTE: The last recognized text mode is used for training. If no representation exists
		///   in this mode, you must create an OCR Document for the training documents in this mode first.
		/// </summary>
		/// <param name="addTrainingSet">Set of documents to add to the trained classifier.</param>
		/// <param name="removeTrainingSet">Set of documents to remove from the trained classifier.</param>
		void IncrementalTraining(DocumentSet addTrainingSet, DocumentSet removeTrainingSet);

		/// <summary>
		/// Uses the specifed training document to do incremental training of the classifier.
		/// NOTE: The last recognized text mode is used for training. If no representation exists
		/// in this mode, you must create an OCR Document for the training documents in this mode first.
		/// </summary>
		/// <param name="addDocument">Document to add to the trained classifier.</param>
		void IncrementalTraining(Document addDocument);

		/// <summary>
		/// Uses the specifed training document to do decremental training of the classifier.
		/// NOTE: The last recognized text mode is used for training. If no representation exists
		/// in this mode, you must create an OCR Document for the training documents in this mode first.
		/// </summary>
		/// <param name="removeDocument">Document to remove from the trained classifier.</param>
		void DecrementalTraining(Document removeDocument);

		/// <summary>
		/// Clears and resets the classifier.
		/// </summary>
		void Clear();

		/// <summary>
		/// Allows to remove an entire class from the classifiers feature space
		/// </summary>
		bool RemoveDocumentType(int DocumentTypeID);

		/// <summary>
		/// Event raised after a page has been processed by a batch training.
		/// </summary>
		event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;

		/// <summary>
		/// Gets whether this classifier supports unload or not.
		/// </summary>
		/// <returns>True if the created classifier supports unloading, false otherwise.</returns>
		Boolean SupportsUnload();

        /// <summary>
        /// Tells the classifier to unload itself if supported.
        /// </summary>
        void Unload();

        /// <summary>
        /// Indicates if the classifier needs a license activation or not.
        /// </summary>
        /// <returns>True is license activation is needed. False otherwise.</returns>
        Boolean RequiresLicenseActivation();

        /// <summary>
        /// Gets the ID of the license that is used by the classifier.
        /// </summary>
        /// <returns>The license ID for the Licensing Server.</returns>
        int GetLicenseID();

        /// <summary>
        /// Activates the classifier using the given username, company, expiration date and checksums.
        /// </summary>
        /// <param name="username">The licensee name provided by our sales personel.</param>
        /// <param name="company">The company name provided by our sales personel.</param>
        /// <param name="expirationDate">The expiration date provided by our sales personel.
        /// Format must be YYYY-MM-DD.</param>
        /// <param name="checksum1">The first checksum provided by our sales personel.</param>
        /// <param name="checksum2">The second checksum provided by our sales personel.</param>
        /// <returns>True if activation is succesful. False otherwise.</returns>
        Boolean ActivateClassifierLicense(String username, String company, String expirationDate,
                                 String checksum1, String checksum2);

        /// <summary>
        /// Verifies the license status for the classifier.
        /// </summary>
        /// <returns>True if license verification is succesful. False otherwise.</returns>
        Boolean VerifyLicenseActivation();

		/// <summary>
		/// Saves a classifier to streams, where one contains any xml properties, and the other contains the binary data.
		/// </summary>
		/// <param name="xmlPropertyStream">Stream with xml data.</param>
		/// <param name="binaryDataStream">Stream with binary data.</param>
		void Save(Stream xmlPropertyStream, Stream binaryDataStream);

		/// <summary>
		/// Loads a classifier from streams, where one contains any xml properties, and the other contains the binary data.
		/// </summary>
		/// <param name="xmlPropertyStream">Stream with xml data.</param>
		/// <param name="binaryDataStream">Stream with binary data.</param>
		void Load(Stream xmlPropertyStream, Stream binaryDataStream);

		/// <summary>
		/// Makes a clone of a classifier using streams, where one contains any xml properties, and the other contains the binary data.
		/// </summary>
		/// <returns>A new cloned classifier instance.</returns>
		IClassifier Clone();
	}
}
