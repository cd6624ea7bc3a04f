/*
 * Describes a single page move: the raising action, the source and target documents, the moved
 * page and the index the page is given in the target. All values are set only in the constructor.
 * DocumentRestructurer.BroadcastMessage does not handle this message type.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Actions;

using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Messages
{
    public class MovePageMessage : IRestructureMessage
    {
        public IRestructureAction OriginAction { get; private set; }

        public MIVONEXDocument SourceDocument { get; private set; }

        public MIVONEXDocument TargetDocument { get; private set; }

        public MIVONEXPage MovedPage { get; private set; }

        public int TargetPageIndex { get; private set; }

        public MovePageMessage(IRestructureAction originAction, MIVONEXDocument sourceDocument, MIVONEXDocument targetDocument, MIVONEXPage movedPage, int targetPageIndex)
        {
            OriginAction = originAction;
            SourceDocument = sourceDocument;
            TargetDocument = targetDocument;
            MovedPage = movedPage;
            TargetPageIndex = targetPageIndex;
        }
    }
}
