using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// The members take the implicit values 0, 1 and 2, so default(PageCountMode) is Automatic.
	/// Inserting or reordering members changes the numbers that callers and stored data rely on.
	/// </summary>
	public enum PageCountMode
	{
		Automatic,
		Undefined,
		Manual
	};

	/// <summary>
	/// Common progress callback type that can be used for document structuring purposes.
	/// OCR, classification, etc. can call the callback specified when doing the structuring.  The
	/// callback can then be used to update a GUI with the progress of the operation.
	/// If the progress contains information that is not relevant in a given mode, the
	/// specified values can be set to 0.
	/// </summary>
	/// <param name="progressMessage">Message containing information about the progress.</param>
	/// <param name="progressIndex">Current state of the progress, in range ['0'..'maxProgressCount'].</param>
	/// <param name="maxProgressCount">Maximum value for the progress.</param>
	/// <returns>True if processing should continue, false to stop.</returns>
	public delegate bool SeparationProgressCallback(string progressMessage, int progressIndex, int maxProgressCount);

	/// <summary>
	/// Interface for separator which is capable of splitting binary documents such as TIFF and PDF
	/// </summary>
	public interface ISeparator
	{
		/// <summary>
		/// Internal string defining the separator type
		/// </summary>
		string SeparatorType { get; }

		/// <summary>
		/// Display friendly name of the separator type
		/// </summary>
		string SeparatorDisplayName { get; }

		/// <summary>
		/// Indicates if the separator supports training or not.
		/// </summary>
		/// <returns>True if the separator supports training, false otherwise.</returns>
		bool SupportsTraining();

		/// <summary>
		/// Clears and resets the separator.
		/// </summary>
		void Clear();

		/// <summary>
		/// Uses the document together with the OCR callback to structure the document.
		/// The structuring progress can be specified using the progress callback.
		/// </summary>
		/// <param name="doc">The document to be structured.</param>
		/// <param name="pageClassifier">Page level classification is used during structuring.</param>
		/// <param name="ocrCallback">Callback that is called when pages should be OCR'ed.</param>
		/// <param name="progressCallback">Callback that is called for updating progress information of the structuring.</param>
		void StructureDocument(Document doc, IPageClassifier pageClassifier, IOCROnDemand ocrCallback,
							   SeparationProgressCallback progressCallback);

		/// <summary>
		/// Default batch training method.
		/// </summary>
		/// <param name="trainingSet">Structuring training set with ground truth (i.e. at which pages documents should be split).</param>
		void TrainStructuring(TaggedTrainingSet trainingSet, IPageClassifier pageClassifier, 
							  int maxDocumentTypeID, SeparationProgressCallback progressCallback);

		/// <summary>
		/// This allows to specifically trigger that a document type is a multi-page or a single-page document.
		/// This can be in addition realized by training or on an implementation level by other methods such
		/// as hard-coded rules or automatic splitting.
		/// </summary>
		void SetDocumentTypePageCount(int documentTypeID, PageCountMode pageCountMode, int minPageCount, int maxPageCount);

        /// <summary>
        /// Indicates if the separator needs a license activation or not.
        /// </summary>
        /// <returns>True is license activation is needed. False otherwise.</returns>
		bool RequiresLicenseActivation();

        /// <summary>
        /// The license ID property.
        /// </summary>
		int LicenseID { get; }

        /// <summary>
        /// Activates the separator using the given username, company, expiration date and checksums.
        /// </summary>
        /// <param name="username">The licensee name provided by our sales personel.</param>
        /// <param name="company">The company name provided by our sales personel.</param>
        /// <param name="expirationDate">The expiration date provided by our sales personel.
        /// Format must be YYYY-MM-DD.</param>
        /// <param name="checksum1">The first checksum provided by our sales personel.</param>
        /// <param name="checksum2">The second checksum provided by our sales personel.</param>
        /// <returns>True if activation is succesful. False otherwise.</returns>
		bool ActivateSeparatorLicense(string username, string company, string expirationDate,
									  string checksum1, string checksum2);

        /// <summary>
        /// Verifies the license status for the separator.
        /// </summary>
        /// <returns>True if license verification is succesful. False otherwise.</returns>
		bool VerifyLicenseActivation();

		/// <summary>
		/// Saves a separator to streams, where one contains any xml properties, and the other contains the binary data.
		/// </summary>
		/// <param name="xmlPropertyStream">Stream with xml data.</param>
		/// <param name="binaryDataStream">Stream with binary data.</param>
		void Save(Stream xmlPropertyStream, Stream binaryDataStream);

		/// <summary>
		/// Loads a separator from streams, where one contains any xml properties, and the other contains the binary data.
		/// </summary>
		/// <param name="xmlPropertyStream">Stream with xml data.</param>
		/// <param name="binaryDataStream">Stream with binary data.</param>
		void Load(Stream xmlPropertyStream, Stream binaryDataStream);
	}
}
