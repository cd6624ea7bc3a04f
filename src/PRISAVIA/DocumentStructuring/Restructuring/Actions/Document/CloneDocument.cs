/*
 * Restructuring step that creates a copy of SourceDocument without pages and inserts it directly
 * after InsertAfterDocument, through MIVONEXHelper.CloneDocumentWithoutPages.
 * DocumentClonePlacholder holds whatever currently stands for the copy. Execution replaces it with
 * the new document and reports both the previous and the new object in a DocumentClonedMessage, so
 * receivers can redirect their references. Document swaps reported through UpdateDocument reach
 * the placeholder and the anchor, as well as SourceDocument in the base class.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Exceptions;
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Document {
    public class CloneDocument : BaseDocumentAction {
        public MIVONEXDocument DocumentClonePlacholder { get; private set; }

        public MIVONEXDocument InsertAfterDocument { get; private set; }

        public CloneDocument(MIVONEXDocument document, MIVONEXDocument insertAfterDocument, MIVONEXDocument documentClonePlacholder) : base(document) {
            DocumentClonePlacholder = documentClonePlacholder;
            InsertAfterDocument = insertAfterDocument;
        }

        protected override IRestructureMessage InternalExecuteAction() {
            if (SourceDocument == null) {
                throw new DocumentNotExistingException(
                    $"Can not clone a non existing document"
                );            
            }

            if (InsertAfterDocument == null) {
                throw new DocumentNotExistingException(
                    $"Must specify a target document after which to insert the cloned doucment"
                );            
            }

            // The source must have a parent here, even though the helper itself only checks the
            // anchor's parent.
            if (SourceDocument.ParentDocument == null) {
                throw new NoParentDocumentException(
                    SourceDocument.ID, $"Can not clone a document ({SourceDocument.ID}) without parent"
                );            
            }

            if (InsertAfterDocument.ParentDocument == null) {
                throw new NoParentDocumentException(
                    InsertAfterDocument.ID, $"Can not insert document after a document ({InsertAfterDocument.ID}) without parent"
                );            
            }

            // The previous placeholder is kept before being overwritten, so the message can pair
            // it with its replacement.
            MIVONEXDocument oldDocumentClonePlacholder = DocumentClonePlacholder;
            MIVONEXDocument newDocumentClonePlacholder = Helper.MIVONEXHelper.CloneDocumentWithoutPages(SourceDocument, InsertAfterDocument);

            DocumentClonePlacholder = newDocumentClonePlacholder;

            return new DocumentClonedMessage(this, oldDocumentClonePlacholder, newDocumentClonePlacholder, SourceDocument);
        }

        /// <summary>
        /// Each reference is checked on its own, so one swap updates both the placeholder and the
        /// anchor if both carry the old ID.
        /// </summary>
        protected override void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {
            if (DocumentClonePlacholder.ID == oldDocument.ID) {
                DocumentClonePlacholder = newDocument;
            }

            if (InsertAfterDocument.ID == oldDocument.ID) {
                InsertAfterDocument = newDocument;
            }
        }

        protected override void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {}
    }
}
