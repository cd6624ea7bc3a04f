/*
 * Restructures a document's tree of child documents and pages in one of four ways picked by the
 * configuration: restructure actions built at existing structure levels, structuring from JSON
 * data, a hierarchy built from grouped pages one group at a time, or a recursive walk that splits
 * documents at the configured level. In the walk, the original children are captured first. One
 * index-to-page mapping is passed down the whole walk and then, with those originals, to a single
 * cleanup step. Every step is timed and traced through the debug logger that Process creates at
 * its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnonex.Activities.OCRInformationExtension;
using Alnonex.Pellelor.InvoiceSplitting;
using MIVONEX.Common.DTO;
using MIVONEX.RT.API.Activity;

namespace PRISAVIA.DocumentStructuring
{
    /// <summary>
    /// Gets ActivityConfiguration and ActivityInfo from its generic base, typed to
    /// DocumentStructuringConfig.
    /// </summary>
    public class DocumentStructuringActivity : MIVONEXUnattendedAbstract<DocumentStructuringConfig>
    {
        private const String CUSTOMVALUE_PAGEDUPLICATE = "DuplicatedFrom";
        /// <summary>
        /// Created anew at the start of each Process call from this instance's hash code. Every
        /// helper and timing trace in that run shares it, so the private methods below rely on
        /// Process having set it first.
        /// </summary>
        private ActivityDebugLogger _activityDebugLogger;

        /// <summary>
        /// The branches are exclusive and checked in order: same-level restructuring wins over
        /// StructureWithJSON, which wins over CreateDocumentHierarchyOnly. Only when all three are
        /// off does the recursive level walk run. In the hierarchy branch documentToProcess may be
        /// replaced by a newly built document, and the closing trace reports on whichever document
        /// it ends as.
        /// </summary>
        public override void Process(DtoWorkItemData workItemInProgress, MIVONEX.RT.API.Document.MIVONEXDocument documentToProcess)
        {
            _activityDebugLogger = new ActivityDebugLogger(this.ActivityInfo, GetHashCode());

            // runthroughTimer spans the whole call for the final Total trace, while currentTimer
            // is restarted before each traced step.
            var runthroughTimer = new DurationTimer();
            var currentTimer = new DurationTimer();

            runthroughTimer.StartDuration();

            // Only the level walk uses this single instance throughout; the hierarchy branch
            // replaces it with a fresh one for each group.
            var indexToGuidPagesMapping = new Dictionary<Int32, SplitDataPageMapping>();

            // if existing structure should be respected, create only at structure levels that exists
            if (ActivityConfiguration.AdvancedSettings != null &&
                ActivityConfiguration.AdvancedSettings.CreateStructureOnlyAtSameLevel)
            {
                // time critical part
                // time will grow with document complexity

                var duplicatesPagesDestroyed = new List<Guid>();
                // The three builds run in a fixed order on the same document: page actions, then
                // document types, then index fields. Each one is restructured before the next is
                // built.
                var restructurer =
                    new PRISAVIA.DocumentStructuring.Restructuring.DocumentRestructureBuilder(ActivityConfiguration);
                using (
                    var structuring = restructurer.BuildRestructureActions(documentToProcess, 0)
                    )
                {
                    // The IDs are read from the actions before DoRestructure runs and are then
                    // handed to the document type and index field builds. A SkipPage without a
                    // SourcePage adds nothing. Example: actions [SkipPage(page A), SkipPage(no
                    // source), another action] give the list [A.ID].
                    duplicatesPagesDestroyed = structuring.RestructureActions
                        .Where(act =>
                        {
                            var skipAct = act as PRISAVIA.DocumentStructuring.Restructuring.Actions.Page.SkipPage;
                            if (skipAct != null)
                                if (skipAct.SourcePage != null)
                                {
                                    return true;
                                }
                            return false;
                        }
                        ).Select(
                            act => (act as PRISAVIA.DocumentStructuring.Restructuring.Actions.Page.SkipPage).SourcePage.ID
                        ).ToList();

                    structuring.DoRestructure();
                }

                // Each structuring object is disposed by its using block once its restructure has
                // run.
                using (
                    var structuring = restructurer.BuildActionsForDocumentTypes(documentToProcess, 0,
                        duplicatesPagesDestroyed)
                    )
                {
                    structuring.DoRestructure();
                }

                using (
                    var structuring = restructurer.BuildActionsForIndexFields(documentToProcess, 0,
                        duplicatesPagesDestroyed)
                    )
                {
                    structuring.DoRestructure();
                }
            }
            else
            {
                if (ActivityConfiguration.StructureWithJSON)
                {
                    // The whole document goes to JsonStructuring along with the process info and
                    // the shared logger; nothing else in Process changes the document on this
                    // path.
                    var jsonStructuring = new JsonStructuring(ActivityConfiguration, ActivityInfo.Process,
                        _activityDebugLogger);
                    jsonStructuring.ProcessWithJSONData(documentToProcess);
                }
                else
                {
                    if (ActivityConfiguration.CreateDocumentHierarchyOnly)
                    {
                        currentTimer = new DurationTimer();
                        currentTimer.StartDuration();

                        var dcHelper = new DocumenBuilderHelper(ActivityConfiguration, this._activityDebugLogger);
                        // Pages come back grouped by DocBuilderInfo; a null or empty result leaves
                        // the document as it is.
                        var allDocsPagesDict = dcHelper.RetrieveDocumentsForStructuring(documentToProcess);
                        _activityDebugLogger.TraceActiviyTime(currentTimer.GetDuration(),
                            ActivityDebugLogger.TraceType.CollectData,
                            String.Format("Total time for Call (CreateDocumentHierarchyOnly) Process.IterateAllChildDocs:{0}", documentToProcess.Name));

                        if (allDocsPagesDict != null && allDocsPagesDict.Count>0  )
                        {
                            SplitInfo splitInfoResult;

                            MIVONEX.RT.API.Document.MIVONEXDocument newDocument=null;
                            // The same list is passed to every CreateDocumentHierarchy call, so
                            // all groups share it.
                            List<Guid> duplicatesPagesDestroyed =new List<Guid>();

                            var rHelper = new RestructHelper(ActivityConfiguration, ActivityInfo.Process, _activityDebugLogger);
                            
                            foreach (var groupedDocument in allDocsPagesDict)
                            {
                                currentTimer.StartDuration();
                                // Each group is handled on its own, with a one-entry dictionary
                                // and a fresh mapping, so one group's split info and page indexes
                                // never mix with another's. Example: three groups give three
                                // CreateSplitInfo calls and three CreateDocumentHierarchy calls.
                                Dictionary<DocBuilderInfo, List<MIVONEX.RT.API.Document.MIVONEXPage>> currPagesDict = new Dictionary<DocBuilderInfo, List<MIVONEX.RT.API.Document.MIVONEXPage>> ();
                                indexToGuidPagesMapping = new Dictionary<Int32, SplitDataPageMapping>();
                                currPagesDict.Add(groupedDocument.Key, groupedDocument.Value);

                                SplitData SplittingData = null;
                                string tmp = null; 
                                splitInfoResult = dcHelper.CreateSplitInfo(indexToGuidPagesMapping, out tmp, out SplittingData, currPagesDict);

                                _activityDebugLogger.TraceActiviyTime(currentTimer.GetDuration(),
                                    ActivityDebugLogger.TraceType.CollectData,
                                    String.Format(
                                        "Total time for Call (CreateDocumentHierarchyOnly) Process.CreateSplitInfos for page Count:{0}",
                                        indexToGuidPagesMapping.Count));

                                currentTimer.StartDuration();
                                // Doing document restructuring
                               newDocument = rHelper.CreateDocumentHierarchy(documentToProcess, splitInfoResult, indexToGuidPagesMapping, duplicatesPagesDestroyed, false, true);
                                _activityDebugLogger.TraceActiviyTime(currentTimer.GetDuration(),
                                    ActivityDebugLogger.TraceType.Structure,
                                   String.Format("Total time for Call (CreateDocumentHierarchyOnly) Process.Create Document Hierarchy for page Count:{0}", indexToGuidPagesMapping.Count));

                                // A non-null result becomes the document the next group is built
                                // on and the one named in the closing trace; a null result keeps
                                // the current document.
                                if (newDocument != null)
                                    documentToProcess = newDocument;
                           }
                        }
                    }
                    else
                    {

                        // Captures the children present before any restructuring, so the walk and
                        // the cleanup can tell original documents from ones created along the way.
                        var existingChildDocs = new List<MIVONEX.RT.API.Document.MIVONEXDocument>();
                        PRISAVIA.DocumentStructuring.OLDSTGHelper.GetOriginalChildDocuments(documentToProcess, existingChildDocs);


                        // process documents and corresponding pages 
                        // create document structure

                        // time critical part
                        // time will grow with document complexity
                        DocumentBuilderFromEachDocument(documentToProcess, indexToGuidPagesMapping,
                            (int) ActivityConfiguration.InputDocLevel, existingChildDocs);


                        // Runs once, after the whole walk, with the walk's mapping and the
                        // captured originals; ResetExistingStructure is passed on to it.
                        OLDSTGHelper.CleanUpMovedDocuments(indexToGuidPagesMapping, existingChildDocs,
                            ActivityConfiguration.ResetExistingStructure);
                    }
                }
            }
            _activityDebugLogger.TraceActiviyTime(runthroughTimer.GetDuration(), ActivityDebugLogger.TraceType.Total,
                String.Format("Processing total time for WorkItem:'{0}', ChildDoc count:{1}", documentToProcess.ID, documentToProcess.ChildDocuments.Count().ToString()));
        }

        /// <summary>
        /// Visits documentToProcess and, when dokLevel is above 0, recurses into each of its
        /// children. The children are read after this document has been restructured, so children
        /// just created here are visited as well. HandleDocumentFromDokLevel decides which visited
        /// documents are actually restructured. The same mapping and originals list go down every
        /// recursive call, and with dokLevel 0 only the given document is considered.
        /// </summary>
        private void DocumentBuilderFromEachDocument(MIVONEX.RT.API.Document.MIVONEXDocument documentToProcess,
            Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, int dokLevel, List<MIVONEX.RT.API.Document.MIVONEXDocument> existingDocs)
        {
            var timer = new DurationTimer();
            timer.StartDuration();
            
            //Document(s) of this level will be processed
            var isToProcessDocLevel = HandleDocumentFromDokLevel(documentToProcess, dokLevel, existingDocs);
            _activityDebugLogger.TraceActiviyTime(timer.GetDuration(), ActivityDebugLogger.TraceType.Total,
                String.Format("Total time for call DocumentBuilderFromEachDocument.HandleDocumentFromDokLevel for document'{0}'", documentToProcess.Name));



            if (isToProcessDocLevel)
            {
                int OCRedpages;
                // A flat structure, or a non-flat one whose existing structure is kept, goes to
                // DetectDocumentSeparation. Only a non-flat document with ResetExistingStructure
                // set has its children rebuilt and the old ones dismissed.
                if (OLDSTGHelper.IsFlatStructure(documentToProcess, out OCRedpages))
                {
                    timer.StartDuration();
                    DetectDocumentSeparation(documentToProcess, indexToGuidPagesMapping);
                    _activityDebugLogger.TraceActiviyTime(timer.GetDuration(), ActivityDebugLogger.TraceType.Total,
                        String.Format("Total time for call DocumentBuilderFromEachDocument(IsFlatStructure).DetectDocumentSeparation for document'{0}'", documentToProcess.Name));
                }
                else
                {
                    if (ActivityConfiguration.ResetExistingStructure == false )
                    {
                        timer.StartDuration();
                        DetectDocumentSeparation(documentToProcess, indexToGuidPagesMapping);
                        _activityDebugLogger.TraceActiviyTime(timer.GetDuration(), ActivityDebugLogger.TraceType.Total,
                            String.Format("Total time for call DocumentBuilderFromEachDocument(RetainExistingStructure).DetectDocumentSeparation for document'{0}'", documentToProcess.Name));
                    }
                    else
                    {
                        //only create new pagestructure
                        timer.StartDuration();
                        CreateNewChildStructureAndDismissExitsing(documentToProcess, indexToGuidPagesMapping);
                        _activityDebugLogger.TraceActiviyTime(timer.GetDuration(), ActivityDebugLogger.TraceType.Total,
                            String.Format("Total time for call DocumentBuilderFromEachDocument.CreateNewChildStructureAndDismissExitsing for document'{0}'", documentToProcess.Name));
                    }
                }
            }

            // if is next level child document
            if (dokLevel > 0)
            {
                foreach (MIVONEX.RT.API.Document.MIVONEXDocument childDoc in documentToProcess.ChildDocuments)
                {
                    timer.StartDuration();
                    DocumentBuilderFromEachDocument(childDoc, indexToGuidPagesMapping, dokLevel, existingDocs);
                    _activityDebugLogger.TraceActiviyTime(timer.GetDuration(), ActivityDebugLogger.TraceType.Total,
                        String.Format("Total time for call DocumentBuilderFromEachDocument (rekursiv call for child docs) for document'{0}'", childDoc.Name));
                }
            }
        }

        /// <summary>
        /// Rebuilds a document's children from the pages grouped by
        /// DocumentBuilderFromAllDocuments. With more than one group, each group builds its own
        /// hierarchy in turn, each on the document the previous one returned, and
        /// DeleteMovedDocuments then removes originals listed in destroyedDocs that have no pages
        /// left. With zero or one group, the children are created directly from a single split
        /// info.
        /// </summary>
        private void CreateNewChildStructureAndDismissExitsing(
            MIVONEX.RT.API.Document.MIVONEXDocument documentToProcess, Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping)
        {
                string json;
                SplitData splitdt;

                // The originals captured here, before any change, are the ones
                // DeleteMovedDocuments later checks.
                var existingChildDocs = new List<MIVONEX.RT.API.Document.MIVONEXDocument>();
                PRISAVIA.DocumentStructuring.OLDSTGHelper.GetOriginalChildDocuments(documentToProcess, existingChildDocs);


            
                var docBuilderDict = new Dictionary<DocBuilderInfo, List<MIVONEX.RT.API.Document.MIVONEXPage>> ();
                var dcHelper = new DocumenBuilderHelper(ActivityConfiguration, this._activityDebugLogger);
                dcHelper.DocumentBuilderFromAllDocuments(documentToProcess, docBuilderDict);
                if (docBuilderDict != null)
                {
                    var restructHelper = new RestructHelper(ActivityConfiguration, ActivityInfo.Process,
                        _activityDebugLogger);
                    if (docBuilderDict.Count > 1)
                    {
                        MIVONEX.RT.API.Document.MIVONEXDocument newDocument = null;
                        List<Guid> destroyedDocs=new List<Guid>();
                        // Example: groups A and B give two hierarchy builds, and B is built on the
                        // document returned for A, if that was not null.
                        foreach (var t in docBuilderDict)
                        {
                            Dictionary<DocBuilderInfo, List<MIVONEX.RT.API.Document.MIVONEXPage>> docBulderTemp =
                                new Dictionary<DocBuilderInfo, List<MIVONEX.RT.API.Document.MIVONEXPage>>();
                            // Assigning a fresh mapping changes the parameter for this call only,
                            // so each group's split info starts from an empty mapping.
                            indexToGuidPagesMapping = new Dictionary<Int32, SplitDataPageMapping>();

                            docBulderTemp.Add(t.Key, t.Value);
                            var dtInfo = dcHelper.CreateSplitInfo(indexToGuidPagesMapping, out json, out splitdt, docBulderTemp);

                            // destroyedDocs is shared by all groups and afterwards handed to
                            // DeleteMovedDocuments.
                            newDocument = restructHelper.CreateDocumentHierarchy(documentToProcess, dtInfo, indexToGuidPagesMapping, destroyedDocs, false, false);

                            if (newDocument != null)
                                documentToProcess = newDocument;
                        }
                        DeleteMovedDocuments(existingChildDocs, destroyedDocs,documentToProcess);
                    }
                    else
                    {
                        var dtInfo = dcHelper.CreateSplitInfo(indexToGuidPagesMapping, out json, out splitdt, docBuilderDict);
                        List<DocumentMovingMapping> duplicates;
                        // The IDs are taken before new children are created, so only children that
                        // existed beforehand are deleted below, not the ones
                        // CreateChildDocumentsFromSplitInfo adds.
                        var destroyedDocs = documentToProcess.ChildDocuments.Select(doc => doc.ID).ToList();
                        restructHelper.CreateChildDocumentsFromSplitInfo(documentToProcess, dtInfo, indexToGuidPagesMapping,
                            out duplicates, false);

                        // With InputDocLevel.EachLevels the old children stay. Any other level
                        // deletes each of them, finding it again by ID among the current children.
                        if (ActivityConfiguration.InputDocLevel != InputDocLevel.EachLevels)
                        {
                            foreach (Guid childDocumentID in destroyedDocs)
                            {
                                MIVONEX.RT.API.Document.MIVONEXDocument selectedDocument =
                                    documentToProcess.ChildDocuments.FirstOrDefault(d => d.ID == childDocumentID);
                                documentToProcess.DeleteChildDocument(selectedDocument);
                            }
                        }
                    }
                }
            
        }

        /// <summary>
        /// Deletes an original child only when all of these hold: it still has a parent, its ID is
        /// in DocumentToDelete, the input level is not EachLevels, and it has no pages left. The
        /// document is looked up by ID in the current tree, and its parent is read from that lookup
        /// rather than from the captured list. Example: with originals X (3 pages) and Y (0 pages),
        /// both listed, only Y is removed.
        /// </summary>
        private void DeleteMovedDocuments(List<MIVONEX.RT.API.Document.MIVONEXDocument> ExistingDocs,List<Guid> DocumentToDelete, MIVONEX.RT.API.Document.MIVONEXDocument documentToProcess)
        {
            for (int i = 0; i < ExistingDocs.Count; i++)
            {
                if (ExistingDocs[i].ParentDocument != null && DocumentToDelete.Contains(ExistingDocs[i].ID))
                {
                    MIVONEX.RT.API.Document.MIVONEXDocument selectedDocument = ConversionHelper.GetDocumentFromGuid(documentToProcess, ExistingDocs[i].ID);

                    var parent = selectedDocument.ParentDocument;
                    if (ActivityConfiguration.InputDocLevel != InputDocLevel.EachLevels && selectedDocument.Pages.Count == 0)  
                            parent.DeleteChildDocument(ExistingDocs[i]);
                }

            }
        }

        // returns true if document is to process according to doklevel
        private bool HandleDocumentFromDokLevel(MIVONEX.RT.API.Document.MIVONEXDocument documentToProcess, int dokLevel, List<MIVONEX.RT.API.Document.MIVONEXDocument> existingDocs)
        {
            // Level 10 skips the level comparison. Any original document (one found in
            // existingDocs) or a root document qualifies, while documents created during
            // restructuring do not.
            if (dokLevel == 10)
            {
                if (existingDocs.Exists(d => d.ID == documentToProcess.ID) || documentToProcess.ParentDocument == null)
                    //this is an original document //To ensure not to process documents which are created in the restructuring process           
                    return true;
                return false;
            }

            // For any other level, the document's level from OLDSTGHelper.GetLevel must equal
            // dokLevel exactly. Example: dokLevel 2 takes a document at level 2 and skips those at
            // levels 1 or 3.
            var Level = OLDSTGHelper.GetLevel(documentToProcess);
            var toProcess = false;
            if (Level == dokLevel)

            {
                toProcess = true;
            }

            return toProcess;
        }

        /// <summary>
        /// Splits one document in three timed steps. It groups the document's pages with
        /// DocumentBuilderDictionary, builds a split info from those groups using the caller's
        /// mapping, and then creates child documents from that split info.
        /// </summary>
        private void DetectDocumentSeparation(MIVONEX.RT.API.Document.MIVONEXDocument documentToProcess, Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping)
        {
            var currentTimer = new DurationTimer();
            var dbHelper = new DocumenBuilderHelper(ActivityConfiguration, this._activityDebugLogger);
            // the key value pair stores the document type as key (blank when no type) and 
            // if dok level isn´t maximum, the page list contains all pages from child documents as well
            string json;
            SplitData splitData = null;
            Dictionary<DocBuilderInfo, List<MIVONEX.RT.API.Document.MIVONEXPage>> docBuilderDict=null;
            currentTimer.StartDuration();

            docBuilderDict = dbHelper.DocumentBuilderDictionary(documentToProcess);
            _activityDebugLogger.TraceActiviyTime(currentTimer.GetDuration(),
                ActivityDebugLogger.TraceType.CollectData,
                String.Format("DetectDocumentSeparation.DocumentBuilderDictionary for document'{0}'",
                    documentToProcess.Name));

            currentTimer.StartDuration();
            var splitInfoResult = dbHelper.CreateSplitInfo(indexToGuidPagesMapping, out json, out splitData,
                docBuilderDict);

            // time critical part
            // time will grow with document complexity
            _activityDebugLogger.TraceActiviyTime(currentTimer.GetDuration(),
                ActivityDebugLogger.TraceType.CollectData,
                String.Format("DetectDocumentSeparation.CreateSplitInfo for document'{0}'", documentToProcess.Name));
            
            // Now doing document restructuring
            currentTimer.StartDuration();
            var restructHelper = new RestructHelper(ActivityConfiguration, ActivityInfo.Process, _activityDebugLogger);
            List<DocumentMovingMapping> duplicates;

            // The mapping given here is the same one passed to CreateSplitInfo, so both calls work
            // on the same page index entries.
            restructHelper.CreateChildDocumentsFromSplitInfo(documentToProcess, splitInfoResult, indexToGuidPagesMapping,
                out duplicates, false);

            _activityDebugLogger.TraceActiviyTime(currentTimer.GetDuration(),
                ActivityDebugLogger.TraceType.Structure,
                String.Format("DetectDocumentSeparation.CreateChildDocumentsFromSplitInfo for document'{0}'", documentToProcess.Name));
        }
    }
}
