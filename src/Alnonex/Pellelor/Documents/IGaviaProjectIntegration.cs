/*
 * Lookups Document uses to turn a Gavia extraction into Pellelor fields: finding the document type
 * and field definition, then choosing export, area handling and mapped names.
 */
using Alnonex.Gavia;


namespace Alnonex.Pellelor.Documents
{
    public interface IGaviaProjectIntegration
    {
        Gavia.FieldType GetGaviaDocTypeField(Gavia.DocumentType gaviaDocType, Gavia.Field field);

        bool DoExport(Gavia.FieldType doctypeField);
        string GetMappedFieldName(Gavia.Document gaviaDocument, Gavia.Field field);
        string GetMappedSubFieldName(Gavia.Document gaviaDocument, Gavia.Subfield subField);
        bool IsArea(Gavia.DocumentType gaviaDocType, Gavia.FieldType field);
        Gavia.DocumentType GetDocType(Gavia.Document gaviaDocument);
    }


    
}
