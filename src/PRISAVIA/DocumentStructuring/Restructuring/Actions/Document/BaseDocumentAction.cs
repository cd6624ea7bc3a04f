/*
 * Common base for actions that work on a whole document. ExecuteAction runs the subclass's
 * InternalExecuteAction and passes its message to each added channel, in the order the channels
 * were added. When another step replaces a document, UpdateDocument swaps SourceDocument on a
 * matching ID and then lets the subclass swap its own references. UpdatePage only forwards to the
 * subclass.
 */
using System.Collections.Generic;

using PRISAVIA.DocumentStructuring.Restructuring.Messages;

using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Document {
    public abstract class BaseDocumentAction : IRestructureAction {
        public MIVONEXDocument SourceDocument { get; protected set; }

        /// <summary>
        /// Because channels are held in a list, adding one channel twice delivers each message to
        /// it twice, and a single RemoveMessageChannel call drops only one entry.
        /// </summary>
        private List<IRestructureMessageChannel> _messageChannels = new List<IRestructureMessageChannel>();

        public BaseDocumentAction(MIVONEXDocument document) {
            SourceDocument = document;
        }

        public void ExecuteAction() {
            BroadcastMessage(InternalExecuteAction());
        }

        public void UpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {
            // Matching is by ID, so a held document is replaced whenever its ID equals
            // oldDocument's, even if it is a different object.
            if (SourceDocument.ID == oldDocument.ID) {
                SourceDocument = newDocument;
            }

            InternalUpdateDocument(oldDocument, newDocument);
        }

        public void UpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {
            InternalUpdatePage(oldPage, newPage);
        }

        public virtual void BroadcastMessage(IRestructureMessage message) {
            foreach (IRestructureMessageChannel messageChannel in _messageChannels) {
                messageChannel.BroadcastMessage(message);
            }
        }

        public void AddMessageChannel(IRestructureMessageChannel messageChannel) {
            _messageChannels.Add(messageChannel);
        }

        public void RemoveMessageChannel(IRestructureMessageChannel messageChannel) {
            _messageChannels.Remove(messageChannel);
        }

        protected abstract IRestructureMessage InternalExecuteAction();

        protected abstract void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument);

        protected abstract void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage);


    }
}
