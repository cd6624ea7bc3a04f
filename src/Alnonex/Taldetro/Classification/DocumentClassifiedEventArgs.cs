using System;

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Notification argument used when a document has been classified
    /// </summary>
    public class DocumentClassifiedEventArgs : EventArgs {
        /// <summary>
        /// This is the DocumentIdentifier property of the class Document
        /// </summary>
        public object DocumentIdentifier {
            get;
            set;
        }
        /// <summary>
        /// This is the ClassificationProperty property of the class Document
        /// </summary>
        public ClassificationResult Result {
            get;
            set;
        }
        /// <summary>
        /// Set this to true if the classification of the document is not wanted.
        /// </summary>
        public bool Cancel {
            get;
            set;
        }
        /// <summary>
        /// The constructor. Package the result from the classification of the document.
        /// </summary>
        /// <param name="identifier">Identifier to be used when the classification is requested.</param>
        /// <param name="result">Classification result.</param>
        public DocumentClassifiedEventArgs(object identifier, ClassificationResult result) {
            // Both constructors start Cancel as false, so a handler has to set it to true to
            // reject the classification.
            this.DocumentIdentifier = identifier;
            this.Result = result;
            this.Cancel = false; // Just default
        }
        /// <summary>
        /// The constructor. Package the result from the classification of the document.
        /// </summary>
        /// <param name="doc">Document classified.</param>
        public DocumentClassifiedEventArgs(Document doc) {
            // Checked up front because the identifier and result are read from the document on the
            // next lines.
            if (doc == null) {
                throw new ArgumentNullException("doc");
            }
            this.DocumentIdentifier = doc.DocumentIdentifier;
            // Copies the document's current result reference. If the document's property is later
            // assigned a new result, these args keep the old one.
            this.Result = doc.ClassificationResult;
            this.Cancel = false; // Just default
        }
    }
}
