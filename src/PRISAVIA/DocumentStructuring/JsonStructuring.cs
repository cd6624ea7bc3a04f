/*
 * Restructures a document from split instructions stored as JSON in one of its custom values.
 * ProcessWithJSONData records the IDs of the existing child documents. It then deserializes the
 * JSON, converts it into split info plus a page-index mapping, and passes both to RestructHelper
 * to build new child documents. On success the old children are deleted, the JSON is archived,
 * index fields are filled and the custom value is removed. On any exception only the newly added
 * children are deleted, the document is saved and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MIVONEX.RT.API.Document;
using MIVONEX.Common.DTO;
using Alnonex.Pellelor.InvoiceSplitting;
using MIVONEX.RT.API.Document.Helper;

namespace PRISAVIA.DocumentStructuring
{
    class JsonStructuring
    {
        private DocumentStructuringConfig _DocumentStructuringConfig;
        private DtoProcessInfo _process;
        private ActivityDebugLogger _activityDebugLogger;
        private string _splitDataString;
        private SplitData _JSONSplitData;

        public JsonStructuring(DocumentStructuringConfig documentStructuringConfig, DtoProcessInfo process, ActivityDebugLogger activityDebugLogger)
        {
            _DocumentStructuringConfig = documentStructuringConfig;
            _activityDebugLogger = activityDebugLogger;
            _process = process;
        }

        internal void ProcessWithJSONData(MIVONEXDocument mivoNexDocument)
        {
            // Without the configured custom value the document is left untouched.
            if (!SplitJSONPresent(mivoNexDocument))
                return;

            List<Guid> originalChildDocumentIDs = new List<Guid>();
            try
            {
                Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping = new Dictionary<int, SplitDataPageMapping>();
                if (mivoNexDocument != null)
                {
                    // Captured before any new children exist, so both the cleanup and the
                    // exception path can tell original children from those RestructHelper adds.
                    originalChildDocumentIDs = mivoNexDocument.ChildDocuments.Select(doc => doc.ID).ToList();
                }
                // Also sets _splitDataString and _JSONSplitData, which CleanupSplitFromJSON reads
                // later, so this call must come before the cleanup.
                var splitInfo = GetSplitInfoFromJSON(mivoNexDocument, indexToGuidPagesMapping);
                RestructHelper restructHelper = new RestructHelper(_DocumentStructuringConfig, _process, _activityDebugLogger);
                restructHelper.CreateChildDocumentsFromSplitInfo(mivoNexDocument, splitInfo, indexToGuidPagesMapping, out var pageMoving, _DocumentStructuringConfig.StructureWithJSON); 
                CleanupSplitFromJSON(mivoNexDocument, pageMoving, originalChildDocumentIDs);
            }
            catch (Exception)
            {
                HandleJSONSplitException(mivoNexDocument, originalChildDocumentIDs);
                throw;
            }
        }

        private SplitInfo GetSplitInfoFromJSON(MIVONEXDocument documentToProcess, Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping)
        {
            _splitDataString = documentToProcess.LoadCustomValue(_DocumentStructuringConfig.CustomValue_JSON);
            _JSONSplitData = JsonConvert.DeserializeObject<SplitData>(_splitDataString);
            return ConversionHelper.GetSplitInfoFromJSONSplitData(_JSONSplitData, string.Empty, _DocumentStructuringConfig.JSONName_TotalSum, indexToGuidPagesMapping);
        }

        private bool SplitJSONPresent(MIVONEXDocument documentToProcess)
        {
            // The key is matched by exact, case-sensitive comparison.
            if (documentToProcess.CustomValues.Where(cv => cv.Key == _DocumentStructuringConfig.CustomValue_JSON).FirstOrDefault() != null)
            {
                return true;
            }
            return false;
        }

        private void CleanupSplitFromJSON(MIVONEXDocument documentToProcess, List<DocumentMovingMapping> pageMoving, List<Guid> originalChildDocumentIDs)
        {
            //delte old structure
            foreach (var childDocumentID in originalChildDocumentIDs)
            {
                // Looked up again by ID because the child collection has changed since the IDs
                // were recorded.
                var document = documentToProcess.ChildDocuments.FirstOrDefault(d => d.ID == childDocumentID);

                documentToProcess.DeleteChildDocument(document);
            }

            OLDSTGHelper.ArchiveSplitJSON(documentToProcess, _splitDataString, _DocumentStructuringConfig.MediaName_JSON);

            OLDSTGHelper.AddDebugInfo(documentToProcess, pageMoving);

            // JSON index fields are copied onto document fields with the same name; a JSON field
            // with no matching document field is ignored. Removing the custom value afterwards
            // means a later run finds no JSON and skips restructuring.
            foreach (var JSONIndexField in _JSONSplitData.IndexFields)
            {
                var indexField = documentToProcess.IndexFields.Where(field => field.FieldName == JSONIndexField.Name).FirstOrDefault();
                if (indexField != null)
                {
                    indexField.FieldValue.SetText(JSONIndexField.Value);
                }
            }

            ((MIVONEXCustomValueHolder)documentToProcess).RemoveCustomValue(_DocumentStructuringConfig.CustomValue_JSON);
        }

        private void HandleJSONSplitException(MIVONEXDocument documentToProcess, List<Guid> originalChildDocumentIDs)
        {
            //delete all that is not original (cleanup)
            foreach (var childDocument in documentToProcess.ChildDocuments.ToList())
            {
                if (!originalChildDocumentIDs.Contains(childDocument.ID))
                {
                    var document = documentToProcess.ChildDocuments.FirstOrDefault(d => d.ID == childDocument.ID);

                    documentToProcess.DeleteChildDocument(document);
                }
            }

            // Saved here, before the catch block in ProcessWithJSONData rethrows the exception.
            documentToProcess.Save();
        }
    }
}
