/*
 * Rebuilds a document tree from a SplitInfo. For each split-document description, in order, it
 * finds or creates a target document, moves or copies the listed pages into it, records where each
 * page came from, and sets the document type and index fields. Page indices are resolved through a
 * dictionary of SplitDataPageMapping entries that give each page's id, owning document, rotation,
 * visibility and index. CreateChildDocumentsFromSplitInfo builds new children under a parent.
 * CreateDocumentHierarchy puts pages into positions chosen by OLDSTGHelper and can delete the
 * emptied source documents. In JSON mode pages are copied, not moved, and a page listed more than
 * once gets a custom value pointing to the first page made from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnonex.Pellelor.InvoiceSplitting;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Utilities.Messages;

namespace PRISAVIA.DocumentStructuring
{
    /// <summary>
    /// Keeps the structuring config, process info and debug logger given at construction. The
    /// config decides levels, reset behaviour and custom value names, and the process info is used
    /// to load document types by process id.
    /// </summary>
    internal class RestructHelper
    {
        private DocumentStructuringConfig _DocumentStructuringConfig = null;
        private ActivityDebugLogger _activityDebugLogger;
        private DtoProcessInfo _process;
        public RestructHelper(DocumentStructuringConfig documentStructuringConfig, DtoProcessInfo process, ActivityDebugLogger activityDebugLogger)
        {
            _DocumentStructuringConfig = documentStructuringConfig;
            _activityDebugLogger = activityDebugLogger;
            _process = process;
        }
        /// <summary>
        /// Creates or reuses one target document per SplitDocumentInfo and fills it with that
        /// info's pages. pageMoving receives one entry per split document, listing each page's
        /// source child-document index and its page index before the move. On success the index
        /// mapping is emptied, so callers cannot read it afterwards.
        /// </summary>
        internal void CreateChildDocumentsFromSplitInfo(MIVONEXDocument parentDocument, SplitInfo combinedSplitInfo, Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, out List<DocumentMovingMapping> pageMoving, bool is_JSON_MODE)
        {
            try
            {
                var sw_All = new DurationTimer();
                var sw_Move = new DurationTimer();
                // Collects the page ids that more than one split index points to. For example, if
                // index 3 appears in two split documents, or indices 3 and 7 map to the same page
                // id, that id is listed.
                var repeatedPageIndices = combinedSplitInfo.SplitDocumentInfos.SelectMany(docInfo => docInfo.PageIndices).GroupBy(index => indexToGuidPagesMapping[index].PageId).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                // Maps each repeated source page id to the id of the first page created from it.
                var processedRepeatedPageMapping = new Dictionary<Guid, Guid>();
                pageMoving = new List<DocumentMovingMapping>();
                // Kept across iterations: outside JSON mode each split document's position is
                // worked out from the previous one, starting from the parent.
                MIVONEXDocument childDocument = null;
                // children the parent already has: outside EachLevels a resetting caller deletes them afterwards, so the new structure is not put inside them
                var existingChildDocuments = _DocumentStructuringConfig.InputDocLevel == InputDocLevel.EachLevels ? new List<MIVONEXDocument>() : parentDocument.ChildDocuments.ToList();
                foreach (var newDocInfo in combinedSplitInfo.SplitDocumentInfos)
                {
                    sw_All.StartDuration();

                    if (is_JSON_MODE)
                    {
                        // In JSON mode every split document becomes a new direct child of the
                        // parent, and levels are ignored.
                        childDocument = parentDocument.AppendChild(new MIVONEXDocument());
                    }
                    else
                    {
                        if (childDocument == null)
                            childDocument = parentDocument;

                        // The current level comes from the tree, except in EachLevels mode, where
                        // the DocBuilderInfo supplies the source level.
                        int existingLevel = OLDSTGHelper.GetLevel(childDocument);
                        if (_DocumentStructuringConfig.InputDocLevel == InputDocLevel.EachLevels)
                            existingLevel = ((DocBuilderInfo)newDocInfo.Tag).SourceDocumentLevel;
                        int targetDocLevel = ((DocBuilderInfo)newDocInfo.Tag).TargetDocumentLevel;
                        // A target level of 0 or below leaves childDocument as it is, so the pages
                        // go into the previous target, or into the parent on the first pass.
                        if (targetDocLevel > 0)
                        {
                            MIVONEXDocument childDocumentTmp = childDocument;
                            if (existingLevel < targetDocLevel)
                            {
                                // Descends one level per step. For example, existing level 1 and
                                // target 3 gives two steps, each appending a child or, when
                                // resetting, reusing the last child if it was not there before
                                // this call.
                                for (int i = existingLevel; i < targetDocLevel; i++)
                                {
                                    if (!_DocumentStructuringConfig.ResetExistingStructure)
                                    {
                                        childDocumentTmp = childDocumentTmp.AppendChild(new MIVONEXDocument());
                                    }
                                    else
                                    {
                                        if (childDocumentTmp.ChildDocuments.Count > 0 && !existingChildDocuments.Contains(childDocumentTmp.ChildDocuments[childDocumentTmp.ChildDocuments.Count - 1]))
                                        {
                                            childDocumentTmp = childDocumentTmp.ChildDocuments[childDocumentTmp.ChildDocuments.Count - 1];
                                        }
                                        else
                                        {
                                            childDocumentTmp = childDocumentTmp.AppendChild(new MIVONEXDocument());
                                        }

                                    }
                                }
                                childDocument = childDocumentTmp;
                            }
                            // A target at or above the current level gets a new document appended
                            // to the node that GetParentNodeFromLevel returns for that level. For
                            // example, existing 3 and target 2 makes a sibling there instead of
                            // nesting deeper.
                            if (existingLevel >= targetDocLevel)
                            {
                                childDocument = OLDSTGHelper.GetParentNodeFromLevel(childDocument, targetDocLevel).AppendChild(new MIVONEXDocument());
                            }

                        }
                    }
                    // Without a type in the DocBuilderInfo, a reused document keeps the type it
                    // already had.
                    if (!string.IsNullOrWhiteSpace(((DocBuilderInfo)newDocInfo.Tag).DocumentType))
                    {
                        InitializeDocumentType(childDocument, ((DocBuilderInfo)newDocInfo.Tag).DocumentType);
                    }
                    _activityDebugLogger.TraceActiviyTime(sw_All.GetDuration(), ActivityDebugLogger.TraceType.Structure, string.Format("create child document'{0}'", childDocument.ID));

                    // Pages are placed at positions 0, 1, 2 and so on in the target, in the order
                    // of PageIndices.
                    int pageMovingIndex = 0;
                    var pageMappingInfo = new DocumentMovingMapping();
                    sw_All.StartDuration();

                    foreach (var pageIndex in newDocInfo.PageIndices)
                    {
                        var sourcePageID = indexToGuidPagesMapping[pageIndex].PageId;
                        MIVONEXDocument sourceDoc = null;
                        // The source is the parent itself or one of its direct children, matched
                        // by ParentDocumentId.
                        if (parentDocument.ID == indexToGuidPagesMapping[pageIndex].ParentDocumentId)
                            sourceDoc = parentDocument;
                        else
                            sourceDoc = parentDocument.ChildDocuments.Where(doc => doc.ID == indexToGuidPagesMapping[pageIndex].ParentDocumentId).FirstOrDefault();
                        int rotation = indexToGuidPagesMapping[pageIndex].Rotation;

                        if (sourcePageID == Guid.Empty)
                        {
                            throw new Exception("Page reference is not set.");
                        }

                        // Both indices are taken before the move. IndexOf returns -1 as the
                        // document index when the source is the parent itself rather than one of
                        // its children.
                        var page = sourceDoc.Pages.Where(p => p.ID == sourcePageID).FirstOrDefault();
                        int pageindex = sourceDoc.Pages.IndexOf(page);


                        int docIndex = parentDocument.ChildDocuments.IndexOf(sourceDoc);
                        pageMappingInfo.Pages.Add(new PageMovingMapping() { DocumentIndex = docIndex, PageIndex = pageindex });
                        sw_Move.StartDuration();
                        // In JSON mode this copies the page and leaves the original in place;
                        // otherwise the page itself is moved.
                        MIVONEXPage movedPage = MovePageToDocument(sourceDoc, sourcePageID, childDocument, pageMovingIndex, is_JSON_MODE);
                        _activityDebugLogger.TraceActiviyTime(sw_Move.GetDuration(), ActivityDebugLogger.TraceType.MovePage, string.Format("MovePageToDocument guid:'{0}' in mode {1}", sourcePageID, (!is_JSON_MODE) ? "moveTo" : "Copy nedia"));
                        OLDSTGHelper.AdjustRotation(movedPage, rotation);
                        if (!is_JSON_MODE) // JSON pages carry no visibility; MovePageToDocument has set it
                            movedPage.IsVisibile = indexToGuidPagesMapping[pageIndex].Visible;

                        // The first page created from a repeated source page is registered. Each
                        // later one gets CustomValue_PageDuplicate set to that first page's id.
                        // For example, page G listed in documents 1 and 2 leaves the copy in
                        // document 2 pointing to the copy in document 1.
                        if (repeatedPageIndices.Contains(sourcePageID))
                        {
                            if (processedRepeatedPageMapping.ContainsKey(sourcePageID))
                            {
                                movedPage.AddCustomValue(_DocumentStructuringConfig.CustomValue_PageDuplicate, processedRepeatedPageMapping[sourcePageID].ToString(), is_JSON_MODE);
                            }
                            else
                            {
                                processedRepeatedPageMapping.Add(sourcePageID, movedPage.ID);
                            }
                        }

                        pageMovingIndex++;
                    }
                    pageMoving.Add(pageMappingInfo);
                    _activityDebugLogger.TraceActiviyTime(sw_All.GetDuration(), ActivityDebugLogger.TraceType.MovePage,
                        string.Format("Total CreateChildDocumentsFromSplitInfo move Pages to child  document. PageCount'{0}'", newDocInfo.PageIndices.Count));

                    // Index fields come from SplitDataChildDocument in JSON mode, and from the
                    // SplitDataIndexFieldList otherwise.
                    var mivoNexHelper = new OLDSTGHelper(_DocumentStructuringConfig);
                    sw_All.StartDuration();

                    if (is_JSON_MODE)
                        mivoNexHelper.SetIndexFieldsFromSplitInfoAndChildDocument(childDocument, ((DocBuilderInfo)newDocInfo.Tag).SplitDataChildDocument, _DocumentStructuringConfig.JSONName_TotalSum);
                    else
                        SetIndexFieldsFromChildDocument(childDocument, ((DocBuilderInfo)newDocInfo.Tag).SplitDataIndexFieldList, mivoNexHelper);

                    _activityDebugLogger.TraceActiviyTime(sw_All.GetDuration(), ActivityDebugLogger.TraceType.Save, string.Format("CreateChildDocumentsFromSplitInfo set Index Fields  to child  document'{0}'", childDocument.ID));

                    // Runs after the index fields are set, so it works on their new values.
                    childDocument.AssignFieldValueAsCapturedValue();
                }
                indexToGuidPagesMapping.Clear();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// For each split document, gets a document to move from
        /// ConversionHelper.GetDocumentToMove, passing in the previous one. It then asks
        /// OLDSTGHelper.DetermineNewPositionDocument for a target and whether pages must move. When
        /// they must, the pages move in, the source id is added to docToDelete and, if
        /// deleteMovedDoc is set, the source is removed. The method returns the last document that
        /// needed no move, or null if every one moved. If docToDelete is null, the ids go into a
        /// local list the caller does not see.
        /// </summary>
        internal MIVONEXDocument CreateDocumentHierarchy(MIVONEXDocument parentDocument, SplitInfo combinedSplitInfo, Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, List<Guid> docToDelete, bool is_JSON_MODE, bool deleteMovedDoc = true)
        {
            try
            {
                // Unlike CreateChildDocumentsFromSplitInfo, repeats are found by split page index,
                // not by page id.
                var repeatedPageIndices = combinedSplitInfo.SplitDocumentInfos.SelectMany(docInfo => docInfo.PageIndices).GroupBy(index => index).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                var processedRepeatedPageMapping = new Dictionary<int, Guid>();
                if (docToDelete == null)
                {
                    docToDelete = new List<Guid>();
                }

                MIVONEXDocument conversionDocument = null;
                MIVONEXDocument documentToMove = null;
                foreach (var newDocInfo in combinedSplitInfo.SplitDocumentInfos)
                {
                    bool movePages = false;
                    documentToMove = ConversionHelper.GetDocumentToMove(parentDocument, indexToGuidPagesMapping, documentToMove);

                    int existingLevel = OLDSTGHelper.GetLevel(documentToMove);
                    int targetLevel = ((DocBuilderInfo)newDocInfo.Tag).TargetDocumentLevel;
                    // When resetting a structure outside hierarchy-only and EachLevels modes, the
                    // levels become the configured input level and the level below it. For
                    // example, an input level cast to 1 gives existing 1 and target 2.
                    if (!_DocumentStructuringConfig.CreateDocumentHierarchyOnly && _DocumentStructuringConfig.ResetExistingStructure)
                    {
                        if (_DocumentStructuringConfig.InputDocLevel != InputDocLevel.EachLevels)
                        {
                            existingLevel = (int)_DocumentStructuringConfig.InputDocLevel;
                            targetLevel = (int)_DocumentStructuringConfig.InputDocLevel + 1;
                        }

                    }

                    MIVONEXDocument existingDocument = OLDSTGHelper.DetermineNewPositionDocument(parentDocument, out movePages, existingLevel, targetLevel);
                    if (movePages)
                    {
                        // With no type in the DocBuilderInfo, the target takes the type of the
                        // document being moved.
                        if (!string.IsNullOrWhiteSpace(((DocBuilderInfo)newDocInfo.Tag).DocumentType))
                        {
                            InitializeDocumentType(existingDocument, ((DocBuilderInfo)newDocInfo.Tag).DocumentType);
                        }
                        else
                        {
                            InitializeDocumentType(existingDocument, documentToMove.DocumentType);
                        }

                        int pageMovingIndex = 0;
                        var pageMappingInfo = new DocumentMovingMapping();
                        foreach (var pageIndex in newDocInfo.PageIndices)
                        {
                            // A null result, meaning no entry matches by key or by PageIndex, ends
                            // the whole call with "Page reference is not set."
                            SplitDataPageMapping pageMovingData = GetSourcePageData(indexToGuidPagesMapping, pageIndex);

                            if (pageMovingData != null)
                            {
                                MIVONEXDocument sourceDoc = documentToMove;
                                sourceDoc = GetSourceDocument(parentDocument, pageMovingData);

                                int docIndex = parentDocument.ChildDocuments.IndexOf(sourceDoc);
                                // The page index recorded here is the one stored in the mapping,
                                // not one searched for in the source.
                                pageMappingInfo.Pages.Add(new PageMovingMapping() { DocumentIndex = docIndex, PageIndex = pageMovingData.PageIndex });
                                MIVONEXPage movedPage = MovePageToDocument(sourceDoc, pageMovingData.PageId, existingDocument, pageMovingIndex, is_JSON_MODE);
                                OLDSTGHelper.AdjustRotation(movedPage, pageMovingData.Rotation);

                                CheckDuplicatePage(is_JSON_MODE, repeatedPageIndices, processedRepeatedPageMapping, pageIndex, movedPage);

                                pageMovingIndex++;
                            }
                            else
                            {
                                throw new Exception("Page reference is not set.");
                            }
                        }


                        // The source id is recorded whether or not the document is deleted here.
                        docToDelete.Add(documentToMove.ID);
                        if (deleteMovedDoc)
                        {
                            OLDSTGHelper.DeletedMovedDocument(parentDocument, documentToMove, existingLevel);
                        }
                    }
                    else
                    {
                        // When no pages need to move, this document is kept as the candidate
                        // return value.
                        conversionDocument = documentToMove;
                    }
                }
                return conversionDocument;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Marks a page whose split index is repeated: the first occurrence registers its new page
        /// id, and each later one gets CustomValue_PageDuplicate set to that id.
        /// </summary>
        private void CheckDuplicatePage(bool is_JSON_MODE, List<int> repeatedPageIndices, Dictionary<int, Guid> processedRepeatedPageMapping, int pageIndex, MIVONEXPage movedPage)
        {
            if (repeatedPageIndices.Contains(pageIndex))
            {
                if (processedRepeatedPageMapping.ContainsKey(pageIndex))
                {
                    movedPage.AddCustomValue(_DocumentStructuringConfig.CustomValue_PageDuplicate, processedRepeatedPageMapping[pageIndex].ToString(), is_JSON_MODE);
                }
                else
                {
                    processedRepeatedPageMapping.Add(pageIndex, movedPage.ID);
                }
            }
        }

        /// <summary>
        /// Looks for the document with pageMovingData.ParentDocumentId in three places, in this
        /// order: the parent itself, its direct children, then the tree from the node
        /// GetParentNodeFromLevel returns for level 1, searched by
        /// ConversionHelper.GetDocumentFromGuid.
        /// </summary>
        private static MIVONEXDocument GetSourceDocument(MIVONEXDocument parentDocument, SplitDataPageMapping pageMovingData)
        {
            MIVONEXDocument result;
            if (parentDocument.ID == pageMovingData.ParentDocumentId)
            {
                result = parentDocument;
            }
            else
            {
                result = parentDocument.ChildDocuments.Where(doc => doc.ID == pageMovingData.ParentDocumentId).FirstOrDefault();
                if (result == null)
                    result = ConversionHelper.GetDocumentFromGuid(OLDSTGHelper.GetParentNodeFromLevel(parentDocument, 1), pageMovingData.ParentDocumentId);
            }

            return result;
        }

        /// <summary>
        /// Looks up the split index as a dictionary key first. If that fails and the dictionary is
        /// not empty, it takes the first entry whose own PageIndex equals the index. For example, a
        /// missing key 5 can match the entry under key 2 whose PageIndex is 5. It returns null when
        /// neither lookup matches.
        /// </summary>
        private SplitDataPageMapping GetSourcePageData(Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, int pageIndex)
        {
            SplitDataPageMapping pageIDnew = null;
            if (!indexToGuidPagesMapping.TryGetValue(pageIndex, out pageIDnew) && indexToGuidPagesMapping.Keys.Count > 0)
            {
                foreach (var tmpPageIndex in indexToGuidPagesMapping)
                {
                    if (tmpPageIndex.Value.PageIndex == pageIndex)
                    {
                        pageIDnew = tmpPageIndex.Value;
                        break;
                    }
                }
            }

            return pageIDnew;
        }

        /// <summary>
        /// When copying, the copy is placed at the target position and the original page stays in
        /// its source. A hidden source page makes the copy visible unless ConversionHelper finds
        /// CustomValue_PageWasDuplicate on it. When not copying, MoveTo moves the page itself and
        /// returns it.
        /// </summary>
        private MIVONEXPage MovePageToDocument(MIVONEXDocument sourceDocument, Guid sourcePageId, MIVONEXDocument targetDocument, int targetPageIndex, bool doCopyPage)
        {
            MIVONEXPage sourcePage = sourceDocument.Pages.Where(p => p.ID == sourcePageId).FirstOrDefault();
            MIVONEXPage movedPage = null;
            if (doCopyPage)
            {
                movedPage = sourcePage.Copy(true);
                movedPage.MoveTo(targetDocument, targetPageIndex);
                if (!ConversionHelper.GetIsDuplicateCustomValue(sourcePage, _DocumentStructuringConfig.CustomValue_PageWasDuplicate))
                    if (!sourcePage.IsVisibile)
                        movedPage.IsVisibile = true;
            }
            else
                movedPage = sourcePage.MoveTo(targetDocument, targetPageIndex);
            return movedPage;
        }
        /// <summary>
        /// Sets each listed field's name, value and confidence on the document, passing
        /// JSONName_TotalSum along each time. An empty list sets nothing.
        /// </summary>
        private void SetIndexFieldsFromChildDocument(MIVONEXDocument document, List<SplitDataIndexField> splitDataIndexFieldList, OLDSTGHelper mivoNexHelper)
        {
            foreach (var splitDataIndexField in splitDataIndexFieldList)
            {
                mivoNexHelper.SetIndexField(document, splitDataIndexField.Name, splitDataIndexField.Value, splitDataIndexField.Confidence, _DocumentStructuringConfig.JSONName_TotalSum);
            }
        }
        /// <summary>
        /// Loads the named document type for the current process id and initializes the document
        /// with it. A failure, including the ArgumentException for an empty name, is caught and
        /// rethrown as a NotSupportedException naming the type. For one process name fixed in the
        /// code, any failure returns the document unchanged instead.
        /// </summary>
        private MIVONEXDocument InitializeDocumentType(MIVONEXDocument mivonexDoc, string documentType)
        {
            try
            {
                if (string.IsNullOrEmpty(documentType))
                {

                    if (_process.ProcessName == "792fca82-eb32-4f51-9229-e52490f63b2b")
                    {
                        return mivonexDoc;
                    }
                    else
                    {
                        throw new ArgumentException("Document type is not set.");
                    }
                }

                var docType = MIVONEXDocumentType.Load(documentType, _process.ProcessID);
                mivonexDoc.Initialize(docType);
                return mivonexDoc;
            }
            catch (Exception ex)
            {
                if (_process.ProcessName == "792fca82-eb32-4f51-9229-e52490f63b2b")
                {
                    return mivonexDoc;
                }
                else
                {
                    throw new NotSupportedException(string.Format("The document type '{0}' could not be loaded.", documentType), ex);
                }
            }
        }
    }
}
