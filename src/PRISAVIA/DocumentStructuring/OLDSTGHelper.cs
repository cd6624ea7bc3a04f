/*
 * Helpers for the document structuring step. They read document-type and confidence custom values
 * from pages and write index fields, parsing the total-sum field as a number in the configured
 * culture. They also archive the split JSON as a text media and walk and reshape the parent/child
 * document tree. The instance methods read the configuration passed to the constructor; the static
 * ones work only on the documents they are given. Levels count from the root at 0 along
 * ParentDocument links, and GetLevel, GetParentNodeFromLevel, DetermineNewPositionDocument and
 * DeletedMovedDocument all share that numbering. Removals from the tree go through
 * DeleteChildDocument and are persisted by SaveDocumentAndParent, which saves nothing when the
 * existing structure is retained.
 */
using MIVONEX.RT.API.Document;
using System;
using System.Collections.Generic;
using System.Linq;
using PRISAVIA.DocumentStructuring;
using MIVONEX.RT.API.Document.Helper;
using Newtonsoft.Json;
using System.IO;
using MIVONEX.Common.DTO.Document;
using System.Threading;
using System.Globalization;
using MIVONEX.Common.DTO;

namespace PRISAVIA.DocumentStructuring
{
    internal class OLDSTGHelper
    {
        /// <summary>
        /// Name of the media type that ArchiveSplitJSON looks up among the available media types;
        /// if no type has this name, First throws InvalidOperationException.
        /// </summary>
        private const string TEXT_MEDIA_TYPE_NAME = "Text";
        /// <summary>
        /// Custom value key under which AddDebugInfo stores the serialized page mapping.
        /// </summary>
        private const string PAGE_MAPPING_CUSTOM_VALUE_NAME = "TransformationDone";
        /// <summary>
        /// Suffix appended to a custom value name to find its confidence value, e.g. "Amount" is
        /// looked up as "AmountConfidence".
        /// </summary>
        private const string CONFIDENCE = "Confidence";
        /// <summary>
        /// Holds the document type sets, the culture choice and other settings. It stays null when
        /// the parameterless constructor is used, so the instance methods that read it need the
        /// constructor taking a configuration.
        /// </summary>
        private DocumentStructuringConfig _ActivityConfiguration;

        public OLDSTGHelper()
        {

        }

        public OLDSTGHelper(DocumentStructuringConfig activutyConfiguration)
        {
            _ActivityConfiguration = activutyConfiguration;
        }

        /// <summary>
        /// Shortcut method for interacting with DocumentTypeSet configuration entry.
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        internal string CheckDocTypeAssignment(MIVONEXPage page)
        {
            // Stays empty when no configured set yields a match, and that empty string is what
            // callers receive.
            string documentTypeAssignment = string.Empty;

            // Sets are tried in configuration order and the first one whose pattern check returns
            // a non-blank type wins. A blank custom value skips the pattern check for that set.
            foreach (DoucmentTypeSet documentTypeInfo in _ActivityConfiguration.AdvancedSettings.DoucmentTypeSetList)
            {
                string customValueData = ConversionHelper.GetCustomValue(page, documentTypeInfo.CustomValueName);
                if (!string.IsNullOrWhiteSpace(customValueData))
                {
                    documentTypeAssignment = ConversionHelper.CheckDocTypeAssignmentPattern(customValueData, documentTypeInfo);
                    if (!string.IsNullOrWhiteSpace(documentTypeAssignment))
                    {
                        return documentTypeAssignment;
                    }
                }
            }
            return documentTypeAssignment;
        }

        /// <summary>
        /// Method to Get Confidence value for Custum Values which contains confidence co-relation.
        /// if not returns -1
        /// </summary>
        /// <param name="page"></param>
        /// <param name="customValueName"></param>
        /// <returns></returns>
        internal double checkCustomValueWithConfidenceSuffix(MIVONEXPage page, string customValueName)
        {
            string confidenceCustomValue = customValueName + CONFIDENCE;
            // -1 is the no-confidence value that SetIndexField tests with fieldConfidence > -1, so
            // a missing confidence leaves the field's own confidence alone.
            double customValueConfidence = -1;
            string customValueData = ConversionHelper.GetCustomValue(page, confidenceCustomValue);
            if (!string.IsNullOrWhiteSpace(customValueData))
            {
                // A decimal comma becomes a point, so both "0,85" and "0.85" parse to 0.85 under
                // the invariant culture. Text that still is not a number after the replacement
                // makes double.Parse throw.
                customValueData = customValueData.Replace(",", ".");
                customValueConfidence = double.Parse(customValueData, CultureInfo.InvariantCulture);
            }
            return customValueConfidence;
        }

        internal void SetIndexFieldsFromSplitInfoAndChildDocument(MIVONEXDocument document, SplitDataChildDocument splitDataDocument, string indexFieldJSONName_TotalSum)
        {
            // Each index field from the split data goes through SetIndexField, so a name with no
            // matching field on the document ends up as a document custom value.
            foreach (var indexFieldInfo in splitDataDocument.IndexFields)
            {
                SetIndexField(document, indexFieldInfo.Name, indexFieldInfo.Value, indexFieldInfo.Confidence, indexFieldJSONName_TotalSum);
            };
        }

        internal void SetIndexField(MIVONEXDocument document, string indexFieldName, string indexFieldValue, double fieldConfidence, string indexFieldJSONName_TotalSum)
        {
            // Only the first field whose name equals indexFieldName exactly (case-sensitive) is
            // updated.
            var indexField = document.IndexFields.Where(field => field.FieldName == indexFieldName).FirstOrDefault();
            if (indexField != null)
            {
                try
                {
                    //In order to put the correct FieldValue to MIVONEXField, first need to set it to MivoNexField 
                    indexField.FieldValue.SetText(indexFieldValue);

                    //In order to put the correct FieldValue to MIVONEXField, need to set the culture info and then set it to MivoNexField            
                    if (indexField.FieldName.Equals(indexFieldJSONName_TotalSum))
                    {
                        // Only the field named by indexFieldJSONName_TotalSum is parsed as a
                        // number in the configured culture; every other field keeps its text.
                        SetIndexFieldWithSpecificCulture(indexFieldValue, indexField);
                    }
                    else
                    {
                        indexField.FieldValue.SetText(indexFieldValue);
                    }

                    // A confidence of -1 or lower leaves the field's existing confidence
                    // untouched.
                    if (fieldConfidence > -1)
                    {
                        indexField.Confidence = fieldConfidence;
                    }
                }
                catch
                {
                    // Any exception while setting the value, the culture-specific number or the
                    // confidence falls back to storing the raw text.
                    indexField.FieldValue.SetText(indexFieldValue);
                }
            }
            else
            {
                // With no index field of that name, the value is stored as a document custom value
                // instead.
                document.AddCustomValue(indexFieldName, indexFieldValue, false);
            }
        }


        /// <summary>
        /// Parses the value according to the field type: Number as double, Decimal as decimal, and
        /// any other type as text.
        /// </summary>
        internal void SetIndexFieldWithSpecificCulture(string indexFieldValue, MIVONEXField indexField)
        {
            // The parse helpers switch the thread culture, so the current culture is saved here
            // and put back on both the success path and the failure path.
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {

                var dataType = indexField.FieldType;
                switch (dataType)
                {
                    case DtoMIVONEXDataType.Number:
                        double doubleVal;
                        // Under the de setting, e.g. "1.234,56" becomes 1234.56 before being set
                        // on the field.
                        GetValueWithCultureInfoFormated(indexFieldValue, out doubleVal);
                        indexField.FieldValue.Set(doubleVal);
                        break;
                    case DtoMIVONEXDataType.Decimal:
                        decimal decimalVal;
                        GetValueWithCultureInfoFormated(indexFieldValue, out decimalVal);
                        indexField.FieldValue.Set(decimalVal);
                        break;
                    default:
                        // Field types other than Number and Decimal keep the value as text even
                        // for the total-sum field.
                        indexField.FieldValue.SetText(indexFieldValue);
                        break;
                }
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
            catch
            {
                // A value the culture cannot parse, e.g. "12,5x", is stored as plain text.
                indexField.FieldValue.SetText(indexFieldValue);
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }

        /// <summary>
        /// Sets the thread culture before converting and does not restore it;
        /// SetIndexFieldWithSpecificCulture does that. Under de, "1.234,56" becomes 1234.56; under
        /// en, "1,234.56" becomes 1234.56. Any other setting converts with whatever culture the
        /// thread already has.
        /// </summary>
        internal void GetValueWithCultureInfoFormated(string indexFieldValue, out double doubleVal)
        {
            switch (_ActivityConfiguration.CultureSpecific)
            {
                case Culturetypes.de:
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                    doubleVal = Convert.ToDouble(indexFieldValue);
                    break;
                case Culturetypes.en:
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
                    doubleVal = Convert.ToDouble(indexFieldValue);
                    break;
                default:
                    doubleVal = Convert.ToDouble(indexFieldValue);
                    break;
            }
        }

        /// <summary>
        /// Same culture handling as the double overload, producing a decimal so the digits after
        /// the separator are kept exactly.
        /// </summary>
        internal void GetValueWithCultureInfoFormated(string indexFieldValue, out decimal decimalVal)
        {
            switch (_ActivityConfiguration.CultureSpecific)
            {
                case Culturetypes.de:
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                    decimalVal = Convert.ToDecimal(indexFieldValue);
                    break;
                case Culturetypes.en:
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
                    decimalVal = Convert.ToDecimal(indexFieldValue);
                    break;
                default:
                    decimalVal = Convert.ToDecimal(indexFieldValue);
                    break;
            }
        }

        /// <summary>
        /// Rotates the page, removing any flags associated with rotation and adding them again with the appropriate one
        /// </summary>
        /// <param name="page"></param>
        /// <param name="rotation"></param>
        internal static void AdjustRotation(MIVONEXPage page, int rotation)
        {
            // Only 90, 180 and 270 are acted on. A value of 0 or any other number returns without
            // touching the flags, so an existing rotation stays in place.
            switch (rotation)
            {
                case 90:
                    // Clearing first leaves exactly one rotation flag set, e.g. a page flagged
                    // Rotate90 and asked for 270 ends with only Rotate270; FreeRotate and Mirrored
                    // are cleared as well.
                    RemoveAllRotationFlags(page);
                    page.PageFlags |= DtoPageFlags.Rotate90;
                    break;
                case 180:
                    RemoveAllRotationFlags(page);
                    page.PageFlags |= DtoPageFlags.Rotate180;
                    break;
                case 270:
                    RemoveAllRotationFlags(page);
                    page.PageFlags |= DtoPageFlags.Rotate270;
                    break;
            }
        }

        /// <summary>
        /// Removes all possible rotation flags
        /// </summary>
        /// <param name="page"></param>
        internal static void RemoveAllRotationFlags(MIVONEXPage page)
        {
            //Free rotation
            page.PageFlags &= ~MIVONEX.Common.DTO.Document.DtoPageFlags.FreeRotate;
            //Mirrored
            page.PageFlags &= ~MIVONEX.Common.DTO.Document.DtoPageFlags.Mirrored;
            //90°
            page.PageFlags &= ~MIVONEX.Common.DTO.Document.DtoPageFlags.Rotate90;
            //270°
            page.PageFlags &= ~MIVONEX.Common.DTO.Document.DtoPageFlags.Rotate270;
            //180°
            page.PageFlags &= ~MIVONEX.Common.DTO.Document.DtoPageFlags.Rotate180;
        }

        /// <summary>
        /// Archives the json split structure at the document
        /// </summary>
        /// <param name="documentToProcess"></param>
        /// <param name="splitDataString"></param>
        internal static void ArchiveSplitJSON(MIVONEXDocument documentToProcess, string splitDataString, string mediaName_JSON)
        {
            //get media type
            var mediaType = MIVONEXMedia.AvailableMediaTypes.Where(availableType => availableType.MediaTypeName == TEXT_MEDIA_TYPE_NAME).First();
            //build a media object
            var builder = new MIVONEXMediaBuilder();
            // The JSON text is written into memory and handed to the media builder; leaving the
            // using blocks closes the writer and the stream afterwards.
            using (var memStream = new MemoryStream())
            {
                using (var writer = new StreamWriter(memStream))
                {
                    // StreamWriter writes UTF-8 by default.
                    writer.Write(splitDataString);
                    // Flush pushes the buffered text into the stream; without it the stream could
                    // still be empty when the builder reads it.
                    writer.Flush();
                    // Writing leaves the position at the end, so the stream is rewound to be read
                    // from its first byte.
                    memStream.Seek(0, SeekOrigin.Begin);

                    // The media takes its name from the caller and gets the .json extension.
                    var media = builder.CreateMedia(mediaName_JSON, ".json", mediaType)
                        .WithStream(memStream)
                        .UseCopyOfStream() // we need to copy the created memory stream, as we throw it away after the using block
                        .Finish();

                    //Add the media to the document
                    documentToProcess.AppendMedia(media);
                }
            }
        }

        /// <summary>
        /// Recursion method to Get all Child Documents
        /// </summary>
        /// <param name="documentToProcess"></param>
        /// <param name="existingDocs"></param>
        internal static void GetOriginalChildDocuments(MIVONEXDocument documentToProcess, List<MIVONEXDocument> existingDocs)
        {
            //parent document not necessary to track
            if (documentToProcess.ParentDocument != null)
            {
                // The list fills in pre-order, each document before its children, so
                // CleanUpMovedDocuments, walking the list backwards, reaches children before their
                // parents.
                existingDocs.Add(documentToProcess);
            }

            foreach (var curentChildDoc in documentToProcess.ChildDocuments)
            {
                // Recursion goes as deep as the tree. The list is only appended to, so entries
                // already in it are kept.
                GetOriginalChildDocuments(curentChildDoc, existingDocs);
            }
        }

        /// <summary>
        /// Saves the mapping information to the intermediate result. Can be used for debugging purposes.
        /// </summary>
        /// <param name="documentToProcess"></param>
        /// <param name="pageMoving"></param>
        internal static void AddDebugInfo(MIVONEXDocument documentToProcess, List<DocumentMovingMapping> pageMoving)
        {
            // The whole mapping list is serialized to one JSON string.
            documentToProcess.AddCustomValue(PAGE_MAPPING_CUSTOM_VALUE_NAME, JsonConvert.SerializeObject(pageMoving), false);
        }

        /// <summary>
        /// Returns the Level of the ChildDocuments
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        internal static int GetLevel(MIVONEXDocument document)
        {
            var parent = document;
            // Starting at -1 makes the root level 0: a child of the root ends at 1, and a
            // grandchild ends at 2.
            int level = -1;
            while (parent != null)
            {
                level++;
                parent = parent.ParentDocument;
            }
            return level;
        }

        /// <summary>
        /// Returns the parent of the current level
        /// </summary>
        /// <param name="currentDocument"></param>
        /// <param name="selectedLevel"></param>
        /// <returns></returns>
        internal static MIVONEXDocument GetParentNodeFromLevel(MIVONEXDocument currentDocument, int selectedLevel)
        {
            var parent = currentDocument;
            int level = GetLevel(currentDocument);
            // Walks up until the level drops below selectedLevel, so the result is the ancestor at
            // selectedLevel - 1. For example, a document at level 3 with selectedLevel 2 climbs
            // twice and returns its level-1 ancestor. A selectedLevel of 0 climbs past the root
            // and returns null, and a selectedLevel above the document's own level returns the
            // document itself.
            while (level >= selectedLevel)
            {
                level--;
                parent = parent.ParentDocument;
            }
            return parent;
        }

        /// <summary>
        /// Method to identify flat structure 
        /// To handle "rather than creating all child docs as sibling docs at root level" scenario
        /// </summary>
        /// <param name="documentToProcess"></param>
        /// <param name="docLevel"></param>
        /// <returns></returns>
        internal static bool IsFlatStructure(MIVONEXDocument documentToProcess, out int DokLevel)
        {
            try
            {
                var isFlatStructure = false;
                // The out value is the depth from GetDepth. A document without children gives 0
                // and is reported as flat; any deeper tree returns false along with its depth.
                DokLevel = GetDepth(documentToProcess);
                if (DokLevel == 0) // if 0, it's flat structure 
                {
                    isFlatStructure = true;
                }
                return isFlatStructure;
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal static int GetDepth(MIVONEXDocument currentDocument)
        {
            // A null document, or one without children, has depth 0.
            if (currentDocument == null || currentDocument.ChildDocuments.Count == 0)
            { return 0; }
            var leafline = currentDocument.ChildDocuments.Select(b => b).AsEnumerable();
            if (!leafline.Any())
                return 1;
            var children = from ifsChild in leafline.Cast<MIVONEXDocument>() //my objects are strongly type to consider casting t
                           select ifsChild;
            // Each child's depth is computed recursively and the largest plus one is returned; a
            // root whose only child has one child gives 1 + 1 = 2.
            var maxVlaueCounter = children.Select(GetDepth);
            if (maxVlaueCounter.Any()) //this will account for situations where my object has no children.
                return maxVlaueCounter.Max() + 1;
            else
                return 1;
        }

        /// <summary>
        /// Detaches each collected document from its current parent and saves the changed parent
        /// chains unless the existing structure is retained. Nothing happens when either collection
        /// is empty.
        /// </summary>
        internal static void CleanUpMovedDocuments(Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, List<MIVONEXDocument> existingDocs, bool retainExistingStructure)
        {
            //if no document structure received and changes are to be applied, cleanup of not needed documents is done
            if (existingDocs.Count > 0 && indexToGuidPagesMapping.Count > 0)
            {
                //index 0 = root document can be skipped in this list
                for (int i = existingDocs.Count - 1; i > 0; i--)
                {

                    // ignore all documents which are not touched at all by doc structuring
                    if (existingDocs[i].ParentDocument != null)
                    {
                        //remove child document from parent documents
                        var parent = existingDocs[i].ParentDocument;
                        // DeleteChildDocument changes the parent in memory; the save below only
                        // happens when retainExistingStructure is false.
                        parent.DeleteChildDocument(existingDocs[i]);
                        SaveDocumentAndParent(parent, retainExistingStructure);
                    }
                }
            }
        }

        internal static void SaveDocumentAndParent(MIVONEXDocument document, bool retainExistingStructure)
        {
            // With the existing structure retained, nothing is saved at all, neither this document
            // nor its ancestors.
            if (retainExistingStructure)
            {
                return;
            }
            // The document is saved first, then each qualifying ancestor in turn.
            document.Save();

            // skip saving the root node
            if (document.ParentDocument != null && document.ParentDocument.ID != Guid.Empty)
            {
                // Recursion climbs one parent at a time, so a document at level 3 can cause up to
                // three further saves.
                SaveDocumentAndParent(document.ParentDocument, retainExistingStructure);
            }
        }

        internal static void DeletedMovedDocument(MIVONEXDocument parentDocument, MIVONEXDocument movedDocument, int currentlevel)
        {
            // GetParentNodeFromLevel returns the ancestor at currentlevel - 1; with currentlevel 0
            // it returns null and nothing is removed.
            var oldparentDocument = GetParentNodeFromLevel(movedDocument, currentlevel);
            if (oldparentDocument != null)
            {
                // Matching is by ID, not by object reference.
                MIVONEXDocument toRemoveDocument = oldparentDocument.ChildDocuments.FirstOrDefault(d => d.ID == movedDocument.ID);
                if (toRemoveDocument == null)
                {
                    // When that ancestor does not hold the document, the children of
                    // parentDocument's own parent are searched instead. If the document is in
                    // neither place, nothing is removed.
                    if (parentDocument.ParentDocument != null)
                    {
                        toRemoveDocument = parentDocument.ParentDocument.ChildDocuments.FirstOrDefault(d => d.ID == movedDocument.ID);
                        if (toRemoveDocument != null)
                        {
                            parentDocument.ParentDocument.DeleteChildDocument(toRemoveDocument);
                        }
                    }
                }
                else
                {
                    oldparentDocument.DeleteChildDocument(toRemoveDocument);
                }
            }
        }

        /// <summary>
        /// Picks where moved pages go when the target level differs from the current one. It
        /// returns null with movePages false when selectedLevel is 0 or less, or when both levels
        /// are equal.
        /// </summary>
        internal static MIVONEXDocument DetermineNewPositionDocument(MIVONEXDocument parentDocument, out bool movePages, int currentlevel, int selectedLevel)
        {
            MIVONEXDocument newPositionDocument = null;
            movePages = false;
            if (selectedLevel > 0)
            {
                MIVONEXDocument targetDocument = parentDocument;
                if (currentlevel < selectedLevel)
                {
                    //if target is deeper than the current level, we need to create the targets
                    for (int i = currentlevel; i < selectedLevel; i++)
                    {
                        // Creates one nested empty document per missing level: from currentlevel 1
                        // to selectedLevel 3, two documents are appended, the second inside the
                        // first, and the deepest one is returned.
                        targetDocument = targetDocument.AppendChild(new MIVONEXDocument()) as MIVONEXDocument;
                    }
                    newPositionDocument = targetDocument;
                    movePages = true;
                }
                // Going up, one new empty document is appended under the ancestor at selectedLevel
                // - 1. For example, currentlevel 3 with selectedLevel 1 appends under the root, so
                // the new document sits at level 1.
                if (currentlevel > selectedLevel)
                {
                    //find the correct target document
                    newPositionDocument = GetParentNodeFromLevel(parentDocument, selectedLevel).AppendChild(new MIVONEXDocument()) as MIVONEXDocument;
                    movePages = true;
                }
            }

            return newPositionDocument;
        }
    }
}
