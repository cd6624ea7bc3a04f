using System;
using System.Xml;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Tag holding information of an image document (used to train the DocumentClassifier)
    /// </summary>
    public class ImageDocumentTag : ITrainingTag, IDocumentStreamProvider
    {
        /// <summary>
        /// Save writes this element name. Load does not check the name and relies on the reader
        /// already being on the element.
        /// </summary>
        internal const string _xmlTag = "tag";

        /// <summary>
        /// The constructor accepts -1 as well as IDs of 0 and above. The parameterless constructor
        /// leaves both fields at 0 until Load fills them.
        /// </summary>
        private int _docTypeID;                 // Document Type ID
        private int _revisionID;                // Document revision ID
       
        /// <summary>Simple constructor. Fields are filled in the load from XML</summary>
        public ImageDocumentTag()
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="docTypeID">Document Type ID</param>
        /// <param name="revisionID">Document revision ID</param>
        public ImageDocumentTag(int docTypeID, int revisionID)
        {
            // -1 is the lowest accepted type ID. 0 is accepted too.
            if (docTypeID < -1)
            {
                throw (new ArgumentException("invalid value", "docTypeID"));
            }
            // A revision of 0 is valid. Only negative revisions are rejected.
            if (revisionID < 0)
            {
                throw (new ArgumentException("invalid value", "revisionID"));
            }
            this._docTypeID = docTypeID;
            this._revisionID = revisionID;
        }

        /// <summary>Copies this tag</summary>
        /// <returns>Exact copy of this tag</returns>
        public ITrainingTag Copy()
        {
            // The copy goes through the checking constructor. A tag whose values came from Load or
            // from the RevisionID setter, and are outside the allowed ranges, throws here.
            return (new ImageDocumentTag(this.DocumentTypeID, this.RevisionID));
        }

        /// <summary>Creates a new, default version of this tag</summary>
        /// <param name="documentTypeID">New document type id</param>              
        /// <param name="revisionID">New revision id</param>        
        /// <returns>A new tag</returns>
        public ITrainingTag CreateDefault(int documentTypeID, int revisionID)
        {
            return (new ImageDocumentTag(documentTypeID, revisionID));
        }

        /// <summary>Document type ID</summary>
        /// <returns>Document type ID</returns>
        public int DocumentTypeID
        {
            get { return _docTypeID; }
        }

        /// <summary>Document revision ID</summary>
        /// <returns>Document revision ID</returns>
        public int RevisionID
        {
            // Unlike the constructor, the setter does not reject negative values.
            set { _revisionID = value; }
            get { return _revisionID; }
        }

        /// <summary>
        /// Gets the default StreamFormat to use for documents using this tag.
        /// </summary>
        /// <returns>Returns the StreamFormat</returns>
        public StreamFormat DefaultStreamFormat
        {
            get { return StreamFormat.StreamFormatImage; }
        }


        /// <summary>Gets a Document for this tag</summary>
        /// <param name="originalDocument">originalDocument This is the path and filename of the image document</param>
        /// <returns>Returns a Document</returns>
        public Document GetTrainingDocumentFromTag(Document originalDocument)
        {
            if (originalDocument == null)
            {
                throw new ArgumentNullException("originalDocument");
            }
            else
            {
                // This tag becomes the stream provider. Its GetDocumentInputStream accepts only a
                // Document identifier whose own DocumentIdentifier is a string path.
                Document trainingDoc = new Document(originalDocument, this, StreamFormat.StreamFormatImage);
                // The tag's type ID replaces whatever the original document had assigned.
                trainingDoc.AssignedDocumentTypeId = this.DocumentTypeID;
                return trainingDoc;
            }
        }

        /// <summary>Save this tag as XML in XML Writer</summary>
        /// <param name="writer">XML Writer, already positioned at the element that will hold this tag</param>
        public void Save(XmlTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            else
            {
                // A type ID of -1 with revision 2 is written as a self-closing tag element with
                // id="-1" and rev="2".
                writer.WriteStartElement(_xmlTag);
                writer.WriteAttributeString("id", _docTypeID.ToString());
                writer.WriteAttributeString("rev", _revisionID.ToString());
                writer.WriteEndElement();
            }
        }

        /// <summary>Load this tag from XML in XML Reader</summary>
        /// <param name="reader">XML Reader, already positioned at the beginning of the element that holds this tag</param>
        public void Load(XmlTextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            else
            {
                // Attributes may come in any order, and unknown ones are ignored. A missing
                // attribute keeps its previous value. Afterwards the reader stays on the last
                // attribute, not on the element.
                for (bool moreAttributes = reader.MoveToFirstAttribute(); moreAttributes; moreAttributes = reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "id":
                            // On failure TryParse has already set the field to 0 before the
                            // exception is thrown. A value that parses is not range-checked,
                            // unlike in the constructor.
                            if (!Int32.TryParse(reader.Value, out _docTypeID))
                            {
                                throw (new System.IO.InvalidDataException("Invalid xml id attribute"));
                            }
                            break;
                        case "rev":
                            if (!Int32.TryParse(reader.Value, out _revisionID))
                            {
                                throw (new System.IO.InvalidDataException("Invalid xml rev attribute"));
                            }
                            break;
                    }
                }
            }
        }

        #region IDocumentStreamProvider Members


        ///<summary>
        /// Return a stream for reading the input for the given identifier. 
        /// This method is called when the document is accessed for reading.
        ///</summary>
        /// <param name="documentIdentifier">The document identifier that was provided when creating the document</param>
        /// <returns>Stream that can be used for reading input</returns>
        ///<exception cref="ArgumentException">Thrown if the given documentIdentifier does is not associated with document information</exception>
        ///<exception cref="NotSupportedException">Thrown if reading the input is not supported</exception>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Stream GetDocumentInputStream(object documentIdentifier)
        {
            // The identifier must be the Document itself, not a path.
            Document document = documentIdentifier as Document;
            if (document == null)
            {
                throw new System.ArgumentException("documentIdentifier is not of type Document");
            }

            // The path is read from the document's own identifier. Any non-string identifier is
            // rejected.
            string path = document.DocumentIdentifier as string;
            if (path == null)
            {
                throw new System.ArgumentException("documentIdentifier.DocumentIdentifier is not of type string");
            }

            // FileMode.Open throws if the file does not exist. The caller owns the stream and must
            // dispose it, which is why the dispose warning is suppressed.
            Stream file = new FileStream(path, FileMode.Open, FileAccess.Read);
            return file;
        }

        ///<summary>
        /// This method is called after the input stream has been closed and the input operation complete.
        /// Some Document Stream Providers, such as EMC, are not able to pass on files for which there is an 
        /// open file handle. This method may be used to move the file when it is closed and complete. Instead 
        /// of reading from the file then, put the document in an "IN_PROCESS" directory. Then when the read 
        /// operation is complete, call this method to move the file. This gives EMC a chance to squish the 
        /// open file handle.
        ///</summary>
        /// <param name="documentIdentifier">Document identifier associated with the document, as provided modifed by earlier 
        /// processing. When the batch is complete then call this method for each document identifier for which a document 
        /// input stream was opened.</param>
        ///<exception cref="ArgumentException">Thrown if the given documentIdentifier does is not identified as being part of this batch</exception>
        ///<exception cref="NotSupportedException">Thrown if reading the input is not supported</exception>
        public void AfterInputStreamClosed(object documentIdentifier)
        {
            // Do nothing
        }

        /// <summary>
        /// Return a stream for writing the output for the given identifier. 
        /// This method is called after the document has been processed and 
        /// output classification information is requested.
        /// </summary>
        /// <param name="documentIdentifier">The document identifier that was provided when creating the document</param>
        /// <returns>Stream that can be used for writing output</returns>
        /// <exception cref="ArgumentException">Thrown if the given documentIdentifier does is not associated with document informatio</exception>
        /// <exception cref="NotSupportedException">Thrown if writing the output is not supported</exception>
        public Stream GetDocumentOutputStream(object documentIdentifier)
        {
            // This tag only supplies input. Both output members always throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This method is called after the output operation to the output stream is done and the output 
        /// stream is closed.
        /// </summary>
        /// <param name="documentIdentifier">Document identifier associated with the document, as provided modifed by earlier 
        /// processing. When the batch is complete then call this method for each document identifier for which a document 
        /// input stream was opened.</param>
        /// <exception cref="ArgumentException">Thrown if the given documentIdentifier does is not identified as being part of this batch</exception>
        /// <exception cref="NotSupportedException">Thrown if writing the output is not supported</exception>
        public void AfterOutputStreamClosed(object documentIdentifier)
        {
            throw new NotSupportedException();
        }
        #endregion

    }
}
