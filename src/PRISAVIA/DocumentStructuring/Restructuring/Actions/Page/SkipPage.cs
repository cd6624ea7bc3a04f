/*
 * Page action that leaves its page where it is; executing only broadcasts a NOPMessage. Its
 * duplicate for another page is a NOPPage, not a SkipPage, which produces the same message on
 * execution. The index is ignored.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Messages;
using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Page {
    public class SkipPage : BasePageAction {
        public SkipPage(MIVONEXPage page, MIVONEXDocument sourceDocument) : base(page, sourceDocument) {}

        public override BasePageAction DuplicateActionOnSameDocument(MIVONEXPage newPage, int destinationIndex) {
            return new NOPPage(newPage, SourceDocument);
        }

        protected override IRestructureMessage InternalExecuteAction() {
            return new NOPMessage(this);
        }

        protected override void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {}

        protected override void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {}
    }
}
