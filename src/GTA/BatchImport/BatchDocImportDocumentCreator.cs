/*
 * Decides where each imported media file is placed in a work item's document tree.
 * GetWorkingDocument builds or picks one document per media file. When one folder is one document,
 * it measures how deep the file's folder sits below the import path and walks down to that level
 * through PutChildDocumentAtCorrectLvl, creating a missing parent document on the way. Otherwise
 * it appends a new child to the root document, except for an attachment named after the import
 * folder. The config decides both the shape of the tree and the chunk size reported through
 * GetChunkSize.
 */
namespace GTA.BatchImport {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using MIVONEX.Common.DTO;
    using MIVONEX.RT.API.Document;
    using MIVONEX.RT.API.Document.Helper;
    using MIVONEX.RT.API.Interfaces;
    using Alnonex.Common.Import;

    public class BatchDocImportDocumentCreator : AbstractMIVONEXDocumentCreator<BatchImportConfig> {
        private BatchImportConfig _activityConfig;
        private readonly Dictionary<string, DtoMediaType> _mediaTypeCache;
        private DtoActivityInstanceInfo _activityInfo;

        public BatchDocImportDocumentCreator(DtoActivityInstanceInfo activityInfo, BatchImportConfig activityConfig,
            DtoActivityProcessDefinition activityProcessDefinition, Dictionary<string, DtoMediaType> mediaTypeCache)
            : base(activityInfo, activityConfig, activityProcessDefinition, mediaTypeCache) {
            _activityInfo = activityInfo;
            _activityConfig = activityConfig;
            _mediaTypeCache = mediaTypeCache;
        }

        /// <summary>
        /// Only an index of zero or below yields true, so of a file's pages and media just the
        /// first entry is marked for a new child document.
        /// </summary>
        protected override bool DoCreateChildDocument(int pagesAndMediaIndex) {
            bool createDoc = true;
            if (pagesAndMediaIndex > 0) {
                createDoc = false;
            }
            return createDoc;
        }

        /// <summary>
        /// A count of zero or less is reported as 0, which the config describes as no batch split;
        /// for example, -5 gives 0 and 20 gives 20.
        /// </summary>
        protected override int GetChunkSize() {
            if (_activityConfig.NumberOfFilesPerChunk > 0) {
                return _activityConfig.NumberOfFilesPerChunk;
            }
            return 0;
        }

        /// <summary>
        /// Get the working document where pages and media needs to end up.
        /// </summary>
        /// <param name="processLayer"></param>
        /// <param name="path">current import path</param>
        /// <param name="rootDoc"></param>
        /// <param name="createChildDoc">bool which document is used for this specific mediafile</param>
        /// <param name="mediaSourcePath"></param>
        /// <param name="isAtachment"></param>
        /// <returns></returns>
        protected override MIVONEXDocument GetWorkingDocument(ISTGProcess processLayer, string path, MIVONEXDocument rootDoc,
            bool createChildDoc, string mediaSourcePath, bool isAtachment) {
            MIVONEXDocument workingDocument = null;

            // Setup document
            var documentType = rootDoc.DocumentType;
            // With this option the child is built through CreateDocument. Otherwise it is a bare
            // document initialized with the root's document type, or left uninitialized when the
            // root has no type.
            if (_activityConfig.ApplyPropertiesToChildDocuments) {
                workingDocument = CreateDocument(processLayer, path, false);
            } else {
                workingDocument = new MIVONEXDocument();
                if (!String.IsNullOrWhiteSpace(documentType)) {
                    var batchDocumentType = MIVONEXDocumentType.Load(documentType, _activityInfo.Process.ProcessID);
                    workingDocument.Initialize(batchDocumentType);
                }
            }

            if (_activityConfig.DocumentSize == DocumentSize.OneFolderIsOneDocument) {
                // find the level where the media was picked up
                var mediaSourceDirectory = Path.GetDirectoryName(mediaSourcePath);

                // get to the (root) import path
                mediaSourceDirectory = mediaSourceDirectory.Replace(path, "");

                // defaults to put the media in the document on the same location as the (root) import path.
                var levelToPutNewDocument = 0;

                // Example: import path C:\in and media C:\in\A\B\f.tif leave \A\B, two segments,
                // so level 1 places the document one level below the root's last child.
                // C:\in\A\f.tif gives level 0, directly under the root. Replace removes every
                // occurrence of path, not only a leading one.
                if (mediaSourceDirectory != String.Empty) {
                    // split the pads
                    levelToPutNewDocument = GetPathSegments(mediaSourceDirectory).Length - 1;
                    // put the document on the correct level
                    workingDocument = PutChildDocumentAtCorrectLvl(processLayer, mediaSourcePath, rootDoc,
                        workingDocument, levelToPutNewDocument, createChildDoc, rootDoc.WorkItem.WorkItemID);
                } else {
                    // folder is the root folder
                    workingDocument = rootDoc;
                }
            } else {
                var currentDirectory = (new DirectoryInfo(path)).Name;
                var mediaFileName = Path.GetFileNameWithoutExtension(mediaSourcePath);

                // An attachment whose file name, without extension and ignoring case, equals the
                // import folder's own name goes onto the root document instead of a new child; for
                // example, import path C:\in\Batch7 and attachment Batch7.pdf.
                if (isAtachment && currentDirectory.Equals(mediaFileName, StringComparison.InvariantCultureIgnoreCase)) {
                    workingDocument = rootDoc;
                } else {
                    // Append the document to the root doc
                    rootDoc.AppendChild(workingDocument);
                    // The name is computed after AppendChild, so the sibling count already
                    // includes the new document and the first child of the root gets count 1.
                    workingDocument.Name = GetDocumentName(workingDocument, Path.GetDirectoryName(mediaSourcePath),
                        Path.GetFileName(mediaSourcePath), rootDoc.WorkItem.WorkItemID,
                        workingDocument.ParentDocument.ChildDocuments.Count);
                }
            }
            // Set on whichever document is returned, including the root document in the branches
            // that reuse it.
            workingDocument.AddCustomValue("ORIGINAL_IMPORT_PATH", Path.GetDirectoryName(mediaSourcePath), false);

            return workingDocument;
        }

        /// <summary>
        /// Empty entries are dropped, so the leading separator left after stripping the import path
        /// is not counted: \A\B gives [A, B].
        /// </summary>
        private static string[] GetPathSegments(string currentPath) {
            return currentPath.Split(new[] { Path.DirectorySeparatorChar }).Where(w => w != "").ToArray();
        }

        /// <summary>
        /// Each call goes down one level into the current parent's last child and creates that
        /// child only when the parent has none, so an existing last child is reused as the
        /// intermediate document. At level 0 the new document is appended when createNewChildDoc is
        /// true; otherwise the parent's last child is returned and newDocument is not attached.
        /// </summary>
        private MIVONEXDocument PutChildDocumentAtCorrectLvl(ISTGProcess processLayer, string sourceMediaPath,
            MIVONEXDocument parentDoc, MIVONEXDocument newDocument, int levelToPutNewDocument, bool createNewChildDoc, int workItemID) {
            if (levelToPutNewDocument > 0) {
                levelToPutNewDocument--;
                if (parentDoc.ChildDocuments == null || parentDoc.ChildDocuments.Count == 0) {
                    // Setup new document
                    var newChildDoc = CreateDocument(processLayer, sourceMediaPath, false);
                    parentDoc.AppendChild(newChildDoc);
                    newChildDoc.Name = GetDocumentName(newChildDoc, Path.GetDirectoryName(sourceMediaPath),
                        Path.GetFileName(sourceMediaPath), workItemID, newChildDoc.ParentDocument.ChildDocuments.Count);
                }
                return PutChildDocumentAtCorrectLvl(processLayer, sourceMediaPath,
                    parentDoc.ChildDocuments[parentDoc.ChildDocuments.Count - 1],
                    newDocument,
                    levelToPutNewDocument,
                    createNewChildDoc, workItemID);
            }
            if (createNewChildDoc) {
                parentDoc.AppendChild(newDocument);
                newDocument.Name = GetDocumentName(newDocument, Path.GetDirectoryName(sourceMediaPath),
                    Path.GetFileName(sourceMediaPath), workItemID, parentDoc.ChildDocuments.Count);
                return newDocument;
            }
            return parentDoc.ChildDocuments[parentDoc.ChildDocuments.Count - 1];
        }
    }
}
