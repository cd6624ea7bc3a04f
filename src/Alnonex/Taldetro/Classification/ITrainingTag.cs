using System.Xml;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Document tag interface
   /// </summary>
   public interface ITrainingTag
   {
      /// <summary>
      /// ID of assigned document type
      /// </summary>
      int DocumentTypeID { get; }

      /// <summary>
      /// revision id of document
      /// </summary>
      int RevisionID { get; set; }

      /// <summary>
      /// Default format for document streams. 
      /// Each document tag and classifier (inlcuding its sub classifiers) should 
      /// choose an appropriate stream type according to the documents it can handle.
      /// </summary>
      StreamFormat DefaultStreamFormat { get; }

      /// <summary>
      /// creates a deep copy of the document tag
      /// </summary>
      /// <returns>the created document tag</returns>
      ITrainingTag Copy();

      /// <summary>
      /// Create a default tag with the given document type ID and revision ID.
      /// Such a tag is default and not based on image or text.
      /// </summary>
      /// <param name="documentTypeID">document type ID of the tag</param>
      /// <param name="revisionID">revision ID of the tag</param>
      /// <returns>new ITrainingTag</returns>
      ITrainingTag CreateDefault(int documentTypeID, int revisionID);

      /// <summary>
      /// creates a training document from a original document according to the tag
      /// </summary>
      /// <param name="originalDocument">the original document</param>
      /// <returns>the training document</returns>
      Document GetTrainingDocumentFromTag(Document originalDocument);

      /// <summary>
      /// saves the tag with all contents to XmlWriter
      /// </summary>
      /// <param name="writer">the writer instance to be used</param>
      void Save(XmlTextWriter writer);
      /// <summary>
      /// load the tag from XmlReader
      /// </summary>
      /// <param name="reader">the reader instance to be used</param>
      [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Load",
         Justification = "DE028343: Do not change public API.")]
      void Load(XmlTextReader reader);
   }
}
