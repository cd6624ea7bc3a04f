namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Stored info for a feature of a text document.  This is the analog of PageFeature for text documents.
	/// </summary>
#if SS_INTERNAL
	internal class TextFeature : IClassifierFeature
#else
	public class TextFeature : IClassifierFeature
#endif
	{
		/// <summary>Offset into the document's text,</summary>
		private int _textOffset;
		/// <summary>Length of the the document's text to use in the feature.</summary>
		private int _textLength;
		/// <summary>ID for the document's type that this feature belongs to.</summary>
		private int _docTypeID;
		/// <summary>Score / weight type value for this feature.</summary>
		private double _featureScore;
		/// <summary>Identifier created by the box tree to identify this feature.</summary>
		private int _featureID;

		/// <summary>Constructor</summary>
		public TextFeature(int textOffset, int textLength, int docTypeID, double score, int featureID)
		{
			_textOffset = textOffset;
			_textLength = textLength;
			_docTypeID = docTypeID;
			_featureScore = score;
			_featureID = featureID;
		}

		/// <summary>Gets the assigned document type TypeID for this feature.</summary>
		public int DocumentTypeID
		{
			get
			{
				return _docTypeID;
			}
		}

		/// <summary>Gets the Weight / Score for detection of the feature.</summary>
		public double Score
		{
			get
			{
				return  _featureScore;
			}
		}

		/// <summary>Gets the text offset for the text to use as a feature.</summary>
		public int TextOffset
		{
			get
			{
				return _textOffset;
			}
		}

		/// <summary>Gets the length of text to use as a feature.</summary>
		public int TextLength
		{
			get
			{
				return _textLength;
			}
		}

		/// <summary>Gets the identifier of this feature.</summary>
		public int FeatureID
		{
			get
			{
				return _featureID;
			}
		}
	}
}
