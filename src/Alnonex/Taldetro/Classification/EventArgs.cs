/*
 * Event argument types for training-set notifications; each passes its value through the
 * constructor and exposes it as a settable property.
 */
using System;

namespace Alnonex.Taldetro.Classification
{
	#region TrainingSet Events
	public class DocTypeAssignmentChangedEventArgs : EventArgs
	{
		public DocTypeAssignmentChangedEventArgs(int docTypeID)
		{
			this.DocumentTypeID = docTypeID;
		}

		public int DocumentTypeID { get; set; }
	}

	public class TrainingDocumentMovedEventArgs : EventArgs
	{
		/// <summary>
		/// Both keys are stored exactly as given, with no checking, so either may be null.
		/// </summary>
		public TrainingDocumentMovedEventArgs(String oldKey, String newKey)
		{
			this.OldKey = oldKey;
			this.NewKey = newKey;
		}

		public String OldKey { get; set; }

		public String NewKey { get; set; }
	}

	public class RevisionTouchedEventArgs : EventArgs
	{
		public RevisionTouchedEventArgs(int revisionID)
		{
			this.RevisionID = revisionID;
		}

		public int RevisionID { get; set; }
	}
	#endregion
}
