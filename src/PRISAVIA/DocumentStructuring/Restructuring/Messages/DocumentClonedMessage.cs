/*
 * Message reporting a clone step. It names the action that produced it, the placeholder before the
 * step and the newly created copy that replaces it. It also holds ClonedDocument, which
 * CloneDocument fills with the source it copied from, not with the copy.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Actions;
using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Messages {
    public class DocumentClonedMessage : IRestructureMessage {
        public IRestructureAction OriginAction {get; private set;} 

        public MIVONEXDocument OldDocumentClonePlacholder { get; private set; }
        public MIVONEXDocument NewDocumentClonePlacholder { get; private set; }
        public MIVONEXDocument ClonedDocument { get; private set; }

        public DocumentClonedMessage(IRestructureAction originAction, MIVONEXDocument oldDocumentClonePlacholder, MIVONEXDocument newDocumentClonePlacholder, MIVONEXDocument clonedDocument) {
            OriginAction = originAction;
            OldDocumentClonePlacholder = oldDocumentClonePlacholder;
            NewDocumentClonePlacholder = newDocumentClonePlacholder;
            ClonedDocument = clonedDocument;
        }
    }
}
