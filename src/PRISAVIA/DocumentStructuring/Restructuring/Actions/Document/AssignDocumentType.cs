/*
 * Changes a document's type as one restructuring step. ExecuteAction in the base class broadcasts
 * the returned AssignDocumentTypeMessage to every attached channel. A null document throws
 * DocumentNotExistingException. A blank type name skips the change but still yields the message.
 * Any failure inside ChangeDocumentType is rethrown as a plain Exception, with the original as its
 * inner exception.
 */
using System;

using PRISAVIA.DocumentStructuring.Restructuring.Exceptions;
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Document {
    public class AssignDocumentType : BaseDocumentAction {
        public string DocumentTypeToAssign { get; private set; }

        public AssignDocumentType(MIVONEXDocument document, string documentTypeToAssign) : base(document) {
            DocumentTypeToAssign = documentTypeToAssign;
        }

        protected override IRestructureMessage InternalExecuteAction() {
            if (SourceDocument == null) {
                throw new DocumentNotExistingException(
                    $"Can not assign document type to a non existing document"
                );            
            }

            try {
                if (!string.IsNullOrWhiteSpace(DocumentTypeToAssign)) {
                    SourceDocument.ChangeDocumentType(DocumentTypeToAssign, true);
                }
            } catch (Exception ex) {
                throw new Exception(
                    $"Could not change document type to {DocumentTypeToAssign}. Please check if correct document types are specified in settings and that the process has the document types assigned.",ex
                );            
            }

            return new AssignDocumentTypeMessage(this, SourceDocument, DocumentTypeToAssign);
        }

        /// <summary>
        /// The base class already swaps SourceDocument, and this action holds no other document or
        /// page reference to update.
        /// </summary>
        protected override void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {}

        protected override void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {}
    }
}
