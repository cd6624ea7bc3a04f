/*
 * Contract shared by document and page actions: run the action, attach or detach message channels,
 * and follow documents or pages that other steps replace.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions {
    public interface IRestructureAction {
        void UpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage);

        void UpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument);

        void AddMessageChannel(IRestructureMessageChannel messageChannel);

        void RemoveMessageChannel(IRestructureMessageChannel messageChannel);

        void ExecuteAction();
    }
}
