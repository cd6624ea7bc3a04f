/*
 * Read-only record of a document type assignment: the action that raised it, the document it
 * concerns and the type name, all set by the constructor. DocumentRestructurer.BroadcastMessage
 * ignores this message type.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Actions;
using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Messages
{
    public class AssignDocumentTypeMessage : IRestructureMessage
    {
        public IRestructureAction OriginAction { get; private set; }

        public MIVONEXDocument SourceDocument { get; private set; }

        public string DocumentTypeName { get; private set; }
        public AssignDocumentTypeMessage(IRestructureAction originAction, MIVONEXDocument sourceDocument, string documentTypeName)
        {
            OriginAction = originAction;
            SourceDocument = sourceDocument;
            DocumentTypeName = documentTypeName;
        }

    }
}
