using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// This class is used for settings on classifier training
	/// </summary>
	public class ClassifierTrainingSettings
	{
		public ClassifierTrainingSettings()
		{
			// The defaults use only the first page of each document and no pages from the end. The
			// ignored set starts empty; its reference cannot be replaced, but its contents can
			// change.
			IgnoredDocumentTypes = new HashSet<int>();
			StartPages = 1;
			EndPages = 0;
		}
		/// <summary>
		/// Number of pages from beginning of document to use for creating training statistics
		/// </summary>
		public int StartPages { get; set; }

		/// <summary>
		/// Number of pages from end of document to use for creating training statistics
		/// </summary>
		public int EndPages { get; set; }

		/// <summary>
		/// A hash set of ignored document types to exclude from the training set
		/// </summary>
		public HashSet<int> IgnoredDocumentTypes { get; private set; }
	}
}
