/*
 * Copies name/value pairs from a property source onto one existing document, either into its index
 * fields or as custom values.
 */
using System.Linq;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;

namespace Alnonex.Common.Import
{
    public class DocumentDataSetter
    {
        readonly MIVONEXDocument _document;
        public DocumentDataSetter (MIVONEXDocument document)
        {
            if(document == null)
                throw new System.ArgumentNullException("document");
            this._document = document;
        }
        public void FillDocumentField(PropertyData fieldInfo)
        {
            // Names match case-insensitively by upper-casing both sides; a pair with no matching
            // field is skipped silently, and if names collide the first match wins.
            var mivonexField = _document.IndexFields.FirstOrDefault(f => f.FieldName.ToUpper() == fieldInfo.Name.ToUpper());
            if(mivonexField != null){
                mivonexField.FieldValue.SetText(fieldInfo.Value);
            }
        }
        public void FillDocumentCustomValue(PropertyData fieldInfo)
        {
            _document.AddCustomValue(fieldInfo.Name, fieldInfo.Value, false);
        }
    }
}
