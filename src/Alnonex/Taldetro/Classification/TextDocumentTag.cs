#define CODE_ANALYSIS

using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Tag for a text doc, for using part of a text document as a training doc
    /// </summary>
#if SS_INTERNAL
    internal class TextDocumentTag : ITrainingTag, IDocumentStreamProvider
#else
    public class TextDocumentTag : ITrainingTag, IDocumentStreamProvider
#endif
    {
        #region Xml Tags
        /// <summary>Gets the xml Tag associated with the TextDocumentTag class</summary>
        internal const string _xmlTag = "tag";
		#endregion

        #region Private Members
        /// <summary>Document type ID.</summary>
        private int _docTypeID;
        /// <summary>Revision ID in the training set.</summary>
        private int _revisionID;
        /// <summary>Start offset to text in this tag</summary>
        private int _startOffset;
        /// <summary>Lenght of the text in th tag</summary>
        private int _textLength;
        #endregion

        #region Constructors
        /// <summary>Constructor</summary>
        public TextDocumentTag()
        {
        }

        /// <summary>Constructor.</summary>
        /// <param name="docTypeID">document type id</param>
        /// <param name="startOffset">start offset to text for the tag</param>
        /// <param name="textLength">length of the text for the tag</param>
        /// <param name="revisionID">revision id for the tag</param>
        public TextDocumentTag(int docTypeID, int startOffset, int textLength, int revisionID)
        {
            if (docTypeID < -1)
            {
                throw new ArgumentException("invalid value", "docTypeID");
            }

            if (revisionID < 0)
            {
                throw new ArgumentException("invalid value", "revisionID");
            }

            _docTypeID = docTypeID;
            _startOffset = startOffset;
            _textLength = textLength;
            _revisionID = revisionID;
        }

        /// <summary>Constructor.</summary>
        /// <param name="docTypeID">document type id</param>
        /// <param name="revisionID">revision id for the tag</param>
        public TextDocumentTag(int docTypeID, int revisionID)
            : this(docTypeID, 0, -1, revisionID)
        {
        }
        #endregion

        #region ITrainingTag Members
        /// <summary>Makes a copy of the Document tag.</summary>
        /// <returns>returns a copied tag instance</returns>
        public ITrainingTag Copy()
        {
            return new TextDocumentTag(DocumentTypeID, StartOffset, TextLength, RevisionID);
        }

        /// <summary>Creates default tag of this type.</summary>
        /// <param name="documentTypeID">specified document type id</param>
        /// <param name="revisionID">specified revision id for the tag</param>
        /// <returns>returns a new default instance of this tag</returns>
        public ITrainingTag CreateDefault(int documentTypeID, int revisionID)
        {
            return new TextDocumentTag(documentTypeID, revisionID);
        }

        /// <summary>Gets the document type id.</summary>
        public int DocumentTypeID
        {
            get { return _docTypeID; }
        }

        /// <summary>Gets the revision id.</summary>
        public int RevisionID
        {
            get { return _revisionID; }

            set { _revisionID = value; }
        }

        /// <summary>Gets or set start offset of this tag.</summary>
        public int StartOffset
        {
            get { return _startOffset; }

            set { _startOffset = value; }
        }

        /// <summary>Gets or sets the length of this tag.</summary>
        public int TextLength
        {
            get { return _textLength; }

            set { _textLength = value; }
        }

        /// <summary>Gets the default stream format for this tag type.</summary>
        public StreamFormat DefaultStreamFormat
        {
            get { return StreamFormat.StreamFormatText; }
        }

        /// <summary>Writes out the specified xml to include new tag.</summary>
        /// <param name="writer">xml stream</param>
        public void Save(XmlTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartElement(_xmlTag);

            writer.WriteAttributeString("id", _docTypeID.ToString());
            writer.WriteAttributeString("offset", _startOffset.ToString());
            writer.WriteAttributeString("length", _textLength.ToString());
            writer.WriteAttributeString("rev", _revisionID.ToString());

            writer.WriteEndElement();
        }

        /// <summary>Loads the tag with the specificed xml.</summary>
        /// <param name="reader">xml input</param>
        public void Load(XmlTextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            for (bool foundAttribute = reader.MoveToFirstAttribute(); foundAttribute; foundAttribute = reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "id":
                        if (!int.TryParse(reader.Value, out _docTypeID))
                        {
                            throw new InvalidDataException("Invalid xml id attribute");
                        }
                        break;
                    case "offset":
                        if (!int.TryParse(reader.Value, out _startOffset))
                        {
                            throw new InvalidDataException("Invalid xml offset attribute");
                        }
                        break;
                    case "length":
                        if (!int.TryParse(reader.Value, out _textLength))
                        {
                            throw new InvalidDataException("Invalid xml length attribute");
                        }
                        break;
                    case "rev":
                        if (!int.TryParse(reader.Value, out _revisionID))
                        {
                            throw new InvalidDataException("Invalid xml rev attribute");
                        }
                        break;
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>Creates a document that represents this tag type.</summary>
        /// <param name="originalDocument">the original document</param>
        /// <returns>the cloned document with offset and tagging information applied</returns>
        public Document GetTrainingDocumentFromTag(Document originalDocument)
        {
            if (originalDocument == null)
            {
                throw new ArgumentNullException("originalDocument");
            }

            // if the text offset and length are defaults, the document is tagged to the complete document because it doesn't need to be sliced.
            if (_startOffset == 0 && _textLength == -1 && originalDocument.AssignedDocumentTypeId == DocumentTypeID)
            {
                return originalDocument;
            }

            // specially handle the document so it constructs the proper doc type id
            Document retDoc = new Document(originalDocument, this, StreamFormat.StreamFormatText);
            retDoc.AssignedDocumentTypeId = DocumentTypeID;

            return retDoc;
        }

        /// <summary>Gets the document input stream.</summary>
        /// <param name="documentIdentifier">identifier for the document to get the stream for</param>
        /// <returns>return the stream of the text file</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Stream GetDocumentInputStream(object documentIdentifier)
        {
            Document doc = documentIdentifier as Document;

            if (doc == null)
            {
                throw new ArgumentException("documentIdentifier is not of type Document");
            }

            bool needToUnload = false;
            if (!doc.IsLoaded)
            {
                needToUnload = true;
                doc.Load();
            }

            // read the full text 
            string allText = doc.Pages[0].GetPageText();

            // find the requested text
            string offsetText;
            if (_textLength == -1)
            {
                offsetText = allText.Substring(_startOffset);
            }
            else
            {
                offsetText = allText.Substring(_startOffset, _textLength);
            }

            // move to stream
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms, Encoding.Default);
            sw.Write(offsetText);
            sw.Flush();

            ms.Position = 0;

            if (needToUnload)
            {
                doc.Unload();
            }

            return ms;
        }

        /// <summary>Closing call for the input stream.</summary>
        /// <param name="documentIdentifier">identifier associated with the stream</param>
        public void AfterInputStreamClosed(object documentIdentifier)
        {
            // do nothing
        }

        /// <summary>Gets the document output stream.</summary>
        /// <param name="documentIdentifier">identifier for the document to get the stream for</param>
        /// <returns>not allowed to write back to a text document</returns>
        /// <exception cref="NotImplementedException">Cannot write the document back.</exception>
        public Stream GetDocumentOutputStream(object documentIdentifier)
        {
            throw new NotImplementedException();
        }

        /// <summary>Closing call to the document output stream.</summary>
        /// <param name="documentIdentifier">identifier associated with the stream</param>
        /// <exception cref="NotImplementedException">Cannot write the document back.</exception>
        public void AfterOutputStreamClosed(object documentIdentifier)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
