/*
 * Document action that changes nothing. Executing it only broadcasts a NOPMessage naming itself,
 * and it adds no reference updates to the base class's SourceDocument swap.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Exceptions;
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Document {
    public class NOPDocument : BaseDocumentAction {
        public NOPDocument(MIVONEXDocument document) : base(document) {}

        protected override IRestructureMessage InternalExecuteAction() {
            return new NOPMessage(this);
        }

        protected override void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {}

        protected override void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {}
    }
}
