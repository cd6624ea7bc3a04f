/*
 * Writes a text value into one named index field of a document as a restructuring step. The first
 * field whose name matches is set through SetText, and an AssignIndexFieldMessage is returned for
 * broadcast. When no field matches, nothing changes and a NOPMessage is returned instead. A null
 * document throws DocumentNotExistingException.
 */
using System.Linq;

using PRISAVIA.DocumentStructuring.Restructuring.Exceptions;
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;

namespace PRISAVIA.DocumentStructuring.Restructuring.Actions.Document {
    public class AssignIndexField : BaseDocumentAction {
        public string IndexFieldName { get; private set; }

        public string IndexFieldTextValue { get; private set; }

        public AssignIndexField(MIVONEXDocument document, string indexFieldName, string indexFieldTextValue) : base(document) {
            IndexFieldName = indexFieldName;
            IndexFieldTextValue = indexFieldTextValue;
        }

        protected override IRestructureMessage InternalExecuteAction() {
            if (SourceDocument == null) {
                throw new DocumentNotExistingException(
                    $"Can not assign index field to a non existing document"
                );            
            }

            // Names are compared with string equality, so case must match exactly, and duplicate
            // names resolve to the first field.
            MIVONEXField indexField = SourceDocument
                .IndexFields
                .Where( ixF => ixF.FieldName == IndexFieldName)
                .FirstOrDefault();

            if (indexField != null) {
                indexField.FieldValue.SetText(IndexFieldTextValue);

                return new AssignIndexFieldMessage(this, SourceDocument, IndexFieldName, IndexFieldTextValue);
            }

            return new NOPMessage(this);
        }

        protected override void InternalUpdateDocument(MIVONEXDocument oldDocument, MIVONEXDocument newDocument) {}

        protected override void InternalUpdatePage(MIVONEXPage oldPage, MIVONEXPage newPage) {}
    }
}
