/*
 * Carries an index field assignment as plain text: the raising action, the document, the field
 * name and the text value, all set once in the constructor and read-only afterwards.
 * DocumentRestructurer.BroadcastMessage takes no action on it.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Actions;

using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring.Messages
{
    public class AssignIndexFieldMessage : IRestructureMessage
    {
        public IRestructureAction OriginAction { get; private set; }

        public MIVONEXDocument SourceDocument { get; private set; }

        public string IndexFieldName { get; private set; }

        public string IndexFieldTextValue { get; private set; }

        public AssignIndexFieldMessage(IRestructureAction originAction, MIVONEXDocument sourceDocument, string indexFieldName, string indexFieldTextValue)
        {
            OriginAction = originAction;
            SourceDocument = sourceDocument;
            IndexFieldName = indexFieldName;
            IndexFieldTextValue = indexFieldTextValue;
        }
    }
}
