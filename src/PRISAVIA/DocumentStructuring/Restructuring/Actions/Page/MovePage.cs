/*
 * Moves one page from its source document into a destination document at a given index. At
 * execution the stored index is clamped to the destination's current page count. The page is then
 * moved with MoveTo, and a MovePageMessage reports source, destination, page and the index
 * actually used. A null document, page or destination throws the matching exception before
 * anything moves. A replaced destination document is followed by ID.
 */
using System;

using PRISAVIA.DocumentStructuring.Restructuring.Exceptions;
using PRISAVIA.DocumentStructuring.Restructuring.Messages;


using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Page {
    public class MovePage : BasePageAction {
        public MIVONEXDocument DestinationDocument { get; private set; }
        public int DestinationDocumentPageIndex { get; private set; }

        public MovePage(MIVONEXPage page, MIVONEXDocument sourceDocument, MIVONEXDocument destinationDocument, int destinationDocumentPageIndex) : base(page, sourceDocument) {
            DestinationDocument = destinationDocument;
            DestinationDocumentPageIndex = destinationDocumentPageIndex;
        }

        /// <summary>
        /// The new action shares this one's source and destination documents and takes the given
        /// page and index.
        /// </summary>
        public override BasePageAction DuplicateActionOnSameDocument(MIVONEXPage newPage, int newDestinationIndex) {
            return new MovePage(newPage, SourceDocument, DestinationDocument, newDestinationIndex);
        }

        protected override IRestructureMessage InternalExecuteAction() {
            if (SourceDocument == null) {
                throw new DocumentNotExistingException(
                    $"Can not move a page from a non existing document"
                );            
            }

            if (SourcePage == null) {
                throw new PageNotExistingException(
                    $"Can not move a page that does not exist on document GUID {SourceDocument.ID}"
                ); 
            }

            if (DestinationDocument == null) {
                throw new DocumentNotExistingException(
                    $"Can not move a page to a non existing document"
                );            
            }

            // if the size of the destination document is less than the destination index, 
            // move the page to the end of the document
            int destinationDocumentPageIndex = DestinationDocumentPageIndex;
            // Worked case: with 4 pages in the destination and a stored index of 9, the page goes
            // in at 4, the end. An index of 4 or less is used unchanged.
            if (destinationDocumentPageIndex > DestinationDocument.Pages.Count) {
                destinationDocumentPageIndex = DestinationDocument.Pages.Count;
            }

            SourcePage.MoveTo(DestinationDocument, destinationDocumentPageIndex);

            // The message carries the clamped index, not the stored DestinationDocumentPageIndex.
            return new MovePageMessage(this, SourceDocument, DestinationDocument, SourcePage, destinationDocumentPageIndex);
        }

        protected override void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {
            if (DestinationDocument.ID == oldDocument.ID) {
                DestinationDocument = newDocument;
            } 
        }

        protected override void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {}
    }
}
