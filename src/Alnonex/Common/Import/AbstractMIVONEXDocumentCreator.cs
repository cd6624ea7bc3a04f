/*
 * Turns extracted page-and-media groups into documents and hands them on as work items in the
 * process. CreateWorkitem first splits the groups into chunks by origin path. Depending on the
 * activity type, the document size and the chunk size, it then commits either one work item per
 * chunk or one work item that holds every chunk. For each group, a subclass picks the target
 * document through GetWorkingDocument and DoCreateChildDocument, and pages and media are appended
 * to it, with or without a page structure. CreateDocument builds root documents, optionally filled
 * from an XML or JSON property file found next to the import path, and GetDocumentName derives
 * names from the configured source.
 */
using MIVONEX.Common;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Interfaces;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// handles the creation of a MIVONEXDocument
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class AbstractMIVONEXDocumentCreator<T>
    {
        /// <summary>
        /// Activity instance data handed to each DocumentFactory that CreateDocument builds.
        /// </summary>
        private DtoActivityInstanceInfo _activityInfo;
        /// <summary>
        /// Configuration that picks the branches below: per-chunk work items, page structure or
        /// media only, property import, original media, the import list file and document naming.
        /// </summary>
        private CommonImportConfig<T> _activityConfig;
        /// <summary>
        /// Process definition passed on when the work item is moved in the process at commit.
        /// </summary>
        private DtoActivityProcessDefinition _activityProcessDefinition;
        /// <summary>
        /// Shared cache, used only when FilesListMediaCreator is built for an import list file.
        /// </summary>
        private Dictionary<string, DtoMediaType> _mediaTypeCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractMIVONEXDocumentCreator{T}" /> class.
        /// </summary>
        /// <param name="activityInfo">The activity information.</param>
        /// <param name="activityConfig">The activity configuration.</param>
        /// <param name="activityProcessDefinition">The activity process definition.</param>
        /// <param name="mediaTypeCache">The media type cache.</param>
        public AbstractMIVONEXDocumentCreator(DtoActivityInstanceInfo activityInfo, CommonImportConfig<T> activityConfig, DtoActivityProcessDefinition activityProcessDefinition, Dictionary<string, DtoMediaType> mediaTypeCache)
        {
            _activityInfo = activityInfo;
            _activityConfig = activityConfig;
            _activityProcessDefinition = activityProcessDefinition;
            _mediaTypeCache = mediaTypeCache;
        }

        /// <summary>
        /// Creates the workitem for all given pages and media.
        /// </summary>
        public void CreateWorkitem(ISTGProcess processLayer, ISTGConfiguration configurationLayer, IList<PagesAndMedia> allPagesAndMedia, string path)
        {
            // The subclass decides the chunk size; zero or less means a group is never split (see
            // BreakIntoChunks).
            int chunkSize = GetChunkSize();

            // ToList copies the input, because BreakIntoChunks empties the list it is given while
            // it works, so the caller's list stays untouched.
            List<List<PagesAndMedia>> allPagesAndMediaChunk = BreakIntoChunks(allPagesAndMedia.ToList(), chunkSize);
            // Only a batch importer that treats one file as one document and has a positive chunk
            // size gets one work item per chunk. For example, a chunk size of 10 and 25 entries
            // sharing one origin path give chunks of 10, 10 and 5, and so three work items.
            if (_activityConfig.CurrentActivityType == ActivityType.BATCH_IMPORTER && _activityConfig.DocumentSize == DocumentSize.OneFileIsOneDocument && chunkSize > 0)
            {
                CreateWorkItemBasedOnChunk(processLayer, configurationLayer, path, allPagesAndMediaChunk);
            }
            else
            {
                // Every other case still receives chunked input, but all chunks go into one root
                // document and one work item.
                CreateWorkItem(processLayer, configurationLayer, path, allPagesAndMediaChunk);
            }
        }

        /// <summary>
        /// Creates a workitem for each chunk defined with the chunkSize
        /// </summary>
        /// <param name="processLayer">The process layer.</param>
        /// <param name="configurationLayer">The configuration layer</param>
        /// <param name="path">The path.</param>
        /// <param name="pagesAndMedia">The pages and media.</param>
        private void CreateWorkItemBasedOnChunk(ISTGProcess processLayer, ISTGConfiguration configurationLayer, string path, List<List<PagesAndMedia>> pagesAndMedia)
        {
            //create workitem for each chunk
            foreach (var item in pagesAndMedia)
            {
                // Each chunk gets its own root document, so no work item here mixes chunks.
                MIVONEXDocument rootDoc = CreateDocument(processLayer, path, true);
                if (_activityConfig.CreatePageStructure)
                {
                    CreateDocumentPages(processLayer, item, path, rootDoc);
                }
                else
                {
                    CreateMediasOnly(processLayer, item, path, rootDoc);
                }

                // Runs after the chunk's pages and media are appended and before the commit.
                CreateImportFilesListMedia(path, rootDoc);

                // The root document's own work item is committed once per chunk.
                CommitWorkitem(processLayer, configurationLayer, rootDoc.WorkItem, rootDoc);
            }
        }

        /// <summary>
        /// Create a workitem with the given information.
        /// </summary>
        /// <param name="processLayer">The process layer.</param>
        /// <param name="configurationLayer">The configuration layer</param>
        /// <param name="path">The path.</param>
        /// <param name="pagesAndMedia">The pages and media.</param>
        private void CreateWorkItem(ISTGProcess processLayer, ISTGConfiguration configurationLayer, string path, List<List<PagesAndMedia>> pagesAndMedia)
        {
            // One root document is created up front and shared by all chunks below.
            MIVONEXDocument rootDoc = CreateDocument(processLayer, path, true);

            foreach (var item in pagesAndMedia)
            {
                // Each chunk goes through the chosen method with its index starting again at 0, so
                // DoCreateChildDocument sees index 0 once per chunk, not once per work item.
                if (_activityConfig.CreatePageStructure)
                {
                    CreateDocumentPages(processLayer, item, path, rootDoc);
                }
                else
                {
                    CreateMediasOnly(processLayer, item, path, rootDoc);
                }
            }

            // Same placement as in the per-chunk path: after all chunks are appended, before the
            // commit.
            CreateImportFilesListMedia(path, rootDoc);

            CommitWorkitem(processLayer, configurationLayer, rootDoc.WorkItem, rootDoc);
        }

        /// <summary>
        /// Creates the import list media only when the configuration asks for it; otherwise the
        /// document is left as it is.
        /// </summary>
        private void CreateImportFilesListMedia(string path, MIVONEXDocument rootDoc)
        {
            if (_activityConfig.CreateImportListFile)
            {
                FilesListMediaCreator filesListCreator = new FilesListMediaCreator(rootDoc, path, _mediaTypeCache);
                filesListCreator.CreateImportListFile();
            }
        }

        /// <summary>
        /// Break a list into smaller lists.
        /// </summary>
        /// <param name="list">The list to break</param>
        /// <param name="chunkSize"></param>
        /// <returns></returns>
        public static List<List<PagesAndMedia>> BreakIntoChunks(List<PagesAndMedia> list, int chunkSize)
        {
            // Each chunk holds entries of a single origin path, in input order.
            List<List<PagesAndMedia>> allChunks = new List<List<PagesAndMedia>>();

            while (list.Count > 0)
            {
                // GroupBy keeps the order in which keys first appear, so First() takes every
                // remaining entry that shares the origin path of the list's first entry.
                List<PagesAndMedia> fileGroup = list.GroupBy(x => x.OriginPath).First().ToList();
                int itemCount = fileGroup.Count;

                if (chunkSize > 0)
                {
                    // With a positive chunk size a group is capped. For example, origin paths
                    // A,A,A,B with chunk size 2 give chunks [A,A], [A], [B], while chunk size 0
                    // gives [A,A,A], [B].
                    itemCount = fileGroup.Count > chunkSize ? chunkSize : fileGroup.Count;
                }
                allChunks.Add(fileGroup.GetRange(0, itemCount));
                // Removing the taken entries from the input is what lets the while loop end, so
                // the list passed in is empty when this returns.
                foreach (var item in allChunks[allChunks.Count - 1])
                {
                    list.Remove(item);
                }
            }

            return allChunks;
        }

        #region documents

        private void CreateDocumentPages(ISTGProcess processLayer, IList<PagesAndMedia> allPagesAndMedia, string path, MIVONEXDocument rootDoc)
        {
            // Position of the entry within this chunk; it is the only input DoCreateChildDocument
            // gets.
            int index = 0;

            //create for each media and pages inside a new document
            foreach (var pagesAndMedia in allPagesAndMedia)
            {
                bool docRequired = DoCreateChildDocument(index);

                string mediaSourcePath = GetMediaSourcePath(pagesAndMedia);
                // An entry counts as attachment media only when it has both attached file paths
                // and attached media objects.
                bool isAtachmentMedia = pagesAndMedia.AttachedFiles.Count > 0 && pagesAndMedia.AttachedMedias.Count > 0;
                // The subclass picks the target document from these inputs; every page and media
                // of this entry goes into it.
                MIVONEXDocument workingDocument = GetWorkingDocument(processLayer, path, rootDoc, docRequired, mediaSourcePath, isAtachmentMedia);

                foreach (var pageInfo in pagesAndMedia.PageInfos)
                {
                    //append page
                    MIVONEXPage tmpPage = pageInfo.Page;
                    // The page is appended first, and the same page object then receives its media
                    // locations below.
                    workingDocument.AppendPage(tmpPage);

                    //append image based page to page
                    for (int mediaIndex = 0; mediaIndex < pageInfo.MediaInfos.Count; mediaIndex++)
                    {
                        // Null slots come from the importer's dual-stream padding, where a
                        // secondary media gets a page of its own; they are skipped here.
                        if (pageInfo.MediaInfos[mediaIndex] != null)
                        {
                            // A media shared by several pages, such as a multi-page file, is
                            // appended to the document only once, matched by ID.
                            if (workingDocument.Media.Where(x => x.ID.Equals(pageInfo.MediaInfos[mediaIndex].Media.ID)).FirstOrDefault() == null)
                            {
                                workingDocument.AppendMedia(pageInfo.MediaInfos[mediaIndex].Media);
                            }

                            // The location ties the page to one frame of the media: frame index,
                            // horizontal and vertical DPI, width and height, taken from the page's
                            // resolution info.
                            MIVONEXImageBasedPageLocation tmpLocation = new MIVONEXImageBasedPageLocation(pageInfo.MediaInfos[mediaIndex].Media.ID, pageInfo.MediaInfos[mediaIndex].PageFrameResolutionInfo.FrameIndex, pageInfo.MediaInfos[mediaIndex].PageFrameResolutionInfo.DpiX, pageInfo.MediaInfos[mediaIndex].PageFrameResolutionInfo.DpiY, pageInfo.MediaInfos[mediaIndex].PageFrameResolutionInfo.Width, pageInfo.MediaInfos[mediaIndex].PageFrameResolutionInfo.Height);
                            // Whether the page already holds media decides the last flag; later
                            // media, such as a second stream, go in with false.
                            if (tmpPage.Media != null && tmpPage.Media.Count > 0)
                            {
                                tmpPage.AppendMedia(pageInfo.MediaInfos[mediaIndex].Media, tmpLocation, false);
                            }
                            else
                            {
                                tmpPage.AppendMedia(pageInfo.MediaInfos[mediaIndex].Media, tmpLocation, true); //first media gets added to the page as primary
                            }
                            // Called for each media slot, but AddOriginalMediaToDocument adds each
                            // original file at most once per name.
                            AddOriginalMediaToDocument(workingDocument, pageInfo, mediaIndex);
                        }
                    }
                }

                // Attached media are appended after all pages, without any page location.
                foreach (var item in pagesAndMedia.AttachedMedias)
                {
                    workingDocument.AppendMedia(item);
                }

                index++;
            }
        }

        /// <summary>
        /// Takes the first page's first media path when there are pages, otherwise the first
        /// attached file, so an entry with no pages and attachment a.txt yields that path. An entry
        /// with neither throws, which ends this import.
        /// </summary>
        private string GetMediaSourcePath(PagesAndMedia pagesAndMedia)
        {
            string mediaSourcePath = string.Empty;
            if (pagesAndMedia.PageInfos != null && pagesAndMedia.PageInfos.Count > 0)
            {
                mediaSourcePath = pagesAndMedia.PageInfos[0].MediaInfos[0].SourceMediaPath;
            }
            else if (pagesAndMedia.AttachedFiles != null && pagesAndMedia.AttachedFiles.Count > 0)
            {
                mediaSourcePath = pagesAndMedia.AttachedFiles[0];
            }
            else
            {
                throw new Exception("Nothing to import.");
            }

            return mediaSourcePath;
        }

        private void CreateMediasOnly(ISTGProcess processLayer, IList<PagesAndMedia> allPagesAndMedia, string path, MIVONEXDocument rootDoc)
        {
            //create for each media and pages inside a new document
            Guid tmpMediaID = new Guid();
            // Only media are appended here; the pages in PageInfos are never added to the document
            // and only serve to reach their media.
            int index = 0;
            foreach (var pagesAndMedia in allPagesAndMedia)
            {
                bool docRequired = DoCreateChildDocument(index);

                string mediaSourcePath = GetMediaSourcePath(pagesAndMedia);
                bool isAtachmentMedia = pagesAndMedia.AttachedFiles.Count > 0 && pagesAndMedia.AttachedMedias.Count > 0;
                MIVONEXDocument workingDocument = GetWorkingDocument(processLayer, path, rootDoc, docRequired, mediaSourcePath, isAtachmentMedia);


                foreach (var pageInfo in pagesAndMedia.PageInfos)
                {
                    //append image based page to page
                    for (int mediaIndex = 0; mediaIndex < pageInfo.MediaInfos.Count; mediaIndex++)
                    {
                        // A media is appended only when its ID differs from the one seen just
                        // before in this call, so consecutive pages of the same file add it once.
                        // The last ID carries over across pages and entries.
                        if (tmpMediaID != pageInfo.MediaInfos[mediaIndex].Media.ID)
                        {
                            tmpMediaID = pageInfo.MediaInfos[mediaIndex].Media.ID;
                            workingDocument.AppendMedia(pageInfo.MediaInfos[mediaIndex].Media);
                            // Original media are only checked when a new media was just appended.
                            AddOriginalMediaToDocument(workingDocument, pageInfo, mediaIndex);
                        }
                    }
                }

                foreach (var item in pagesAndMedia.AttachedMedias)
                {
                    workingDocument.AppendMedia(item);
                }

                index++;
            }
        }

        /// <summary>
        /// Adds the original media to document.
        /// </summary>
        /// <param name="workingDocument">The working document.</param>
        /// <param name="pageInfo">The page information.</param>
        /// <param name="mediaIndex">Index of the media.</param>
        private void AddOriginalMediaToDocument(MIVONEXDocument workingDocument, PageInfo pageInfo, int mediaIndex)
        {
            // With KeepOriginalMedias set, the source file itself is added as a further media
            // named after its file name, for example scan.pdf, unless a media of that name already
            // exists, compared without case. It takes the media type of the page media it came
            // from.
            if (_activityConfig.KeepOriginalMedias)
            {
                string mediaName = Path.GetFileName(pageInfo.MediaInfos[mediaIndex].SourceMediaPath);
                if (workingDocument.Media.Where(x => x.Name.Equals(mediaName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() == null)
                {
                    DtoMediaType tmpType = pageInfo.MediaInfos[mediaIndex].Media.MediaType;
                    MIVONEXMedia tmpMediaMedia = MIVONEXMedia.Initialize(mediaName, tmpType, pageInfo.MediaInfos[mediaIndex].SourceMediaPath, false);
                    workingDocument.AppendMedia(tmpMediaMedia);
                }
            }
        }

        /// <summary>
        /// Gets the working document.
        /// </summary>
        /// <param name="processLayer"></param>
        /// <param name="path"></param>
        /// <param name="rootDoc"></param>
        /// <param name="createChildDoc"></param>
        /// <param name="mediaSourcePath"></param>
        /// <param name="isAtachment">determines if the document is solely for atachment media or not</param>
        /// <returns></returns>
        protected abstract MIVONEXDocument GetWorkingDocument(ISTGProcess processLayer, string path, MIVONEXDocument rootDoc, bool createChildDoc, string mediaSourcePath, bool isAtachment);

        /// <summary>
        /// Determines if a child document should be created.
        /// </summary>
        /// <returns>true - if child is required <para />
        /// false if otherwise</returns>
        protected abstract bool DoCreateChildDocument(int pagesAndMediaIndex);

        /// <summary>
        /// Gets the size of the chunk.
        /// </summary>
        /// <returns></returns>
        protected abstract int GetChunkSize();

        /// <summary>
        /// Create a document.
        /// </summary>
        /// <param name="processLayer">The layer talking to the PP process definition</param>
        /// <param name="path">The file path where the property file is located (If import property set)</param>
        /// <param name="isRootDocument">Will be used when properties are set to determine if the static or mapping there should count for root or child.</param>
        /// <returns></returns>
        public MIVONEXDocument CreateDocument(ISTGProcess processLayer, string path, bool isRootDocument)
        {
            MIVONEXDocument doc = null;
            // A new factory is built per call from the process layer and the stored activity data.
            DocumentFactory<T> documentFactory = new DocumentFactory<T>(processLayer, _activityInfo, _activityConfig);

            // Property import decides how the document is built: plain, or filled from a property
            // file that is opened read-only and closed once the factory returns.
            switch (_activityConfig.PropertyImport)
            {
                case PropertyImport.NoPropertyImport:
                    doc = documentFactory.CreateDocument();
                    break;
                case PropertyImport.ImportPropertiesFromXml:
                    // The file is found through GetPropertyFilePath; a missing file throws before
                    // any document exists.
                    var xmlFile = new FileInfo(GetPropertyFilePath(path, ".xml"));
                    using (FileStream fs = xmlFile.OpenRead())
                    {
                        doc = documentFactory.CreateDocumentFromXml(fs, isRootDocument);
                    }
                    break;
                case PropertyImport.ImportPropertiesFromJson:
                    var jsonFile = new FileInfo(GetPropertyFilePath(path, ".json"));
                    using (FileStream fs = jsonFile.OpenRead())
                    {
                        doc = documentFactory.CreateDocumentFromJson(fs, isRootDocument);
                    }
                    break;
            }
            // Each document built here records the path it was imported from as a custom value.
            doc.AddCustomValue("ORIGINAL_IMPORT_PATH", path, false);

            return doc;
        }

        private void DeletePropertyFile(string filePath)
        {
            if (_activityConfig.DeleteFilesAfterImport)
            {
                File.Delete(filePath);
            }
        }

        #endregion

        #region documentname

        /// <summary>
        /// Gets the name of the document.
        /// </summary>
        /// <param name="document">The document created by the activity.</param>
        /// <param name="path">The path.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="workItemID">The work item identifier.</param>
        /// <param name="documentNumber">The document number.</param>
        /// <returns></returns>
        public string GetDocumentName(MIVONEXDocument document, string path, string fileName, int workItemID, int documentNumber = 0)
        {
            // The document ID string is the fallback whenever the chosen source yields nothing
            // usable, and for DEFAULT or any unlisted value.
            string documentName = document.ID.ToString();
            switch (_activityConfig.DocumentNameSource)
            {
                case UseDocumentNameFrom.FOLDER:
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // DirectoryInfo.Name is the last path segment, so an import path ending in
                        // batch7 names the document batch7.
                        DirectoryInfo tmpExampleFile = new DirectoryInfo(path);
                        if (!string.IsNullOrWhiteSpace(tmpExampleFile.Name))
                        {
                            documentName = tmpExampleFile.Name;
                        }
                    }
                    break;
                case UseDocumentNameFrom.FILE:
                    if (!string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(fileName))
                    {
                        // Only the file name part is used, without its directory.
                        documentName = System.IO.Path.GetFileName(fileName);
                    }
                    break;
                case UseDocumentNameFrom.FIXED_NAME:
                    if (!string.IsNullOrWhiteSpace(_activityConfig.DefaultDocumentName))
                    {
                        // Four-digit zero padding: name Invoice with number 7 gives Invoice_0007;
                        // numbers above 9999 keep all their digits.
                        string tmpNumber = String.Format("{0:0000}", documentNumber);
                        documentName = string.Format("{0}_{1}", _activityConfig.DefaultDocumentName, tmpNumber);
                    }
                    break;
                case UseDocumentNameFrom.CUSTOM_VALUE:
                    if (!string.IsNullOrWhiteSpace(_activityConfig.DefaultDocumentName))
                    {
                        // Here the configured name is the key of a custom value on the document,
                        // not the name itself.
                        string docNameCustomValue = document.LoadCustomValue(_activityConfig.DefaultDocumentName);
                        if (!string.IsNullOrWhiteSpace(docNameCustomValue))
                        {
                            documentName = docNameCustomValue;
                        }
                    }
                    break;
                case UseDocumentNameFrom.INDEX_FIELD:
                    if (!string.IsNullOrWhiteSpace(_activityConfig.DefaultDocumentName))
                    {
                        // Here the configured name selects an index field, compared without case;
                        // the field's text becomes the name when it is not blank.
                        var tmpField = document.IndexFields.Where(x => x.FieldName.Equals(_activityConfig.DefaultDocumentName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                        if (tmpField != null && tmpField.FieldValue != null && !string.IsNullOrWhiteSpace(tmpField.FieldValue.GetText()))
                        {
                            documentName = tmpField.FieldValue.GetText();
                        }
                    }
                    break;
                case UseDocumentNameFrom.WORKITEM_ID_AND_FIXED_NAME:
                    if (!string.IsNullOrWhiteSpace(_activityConfig.DefaultDocumentName))
                    {
                        string tmpNumber = String.Format("{0:0000}", documentNumber);
                        // Same padding, with the work item ID in front: ID 42, name Invoice and
                        // number 7 give 42_Invoice_0007.
                        documentName = string.Format("{0}_{1}_{2}", workItemID.ToString(), _activityConfig.DefaultDocumentName, tmpNumber);
                    }
                    break;
                case UseDocumentNameFrom.DEFAULT:
                default:
                    break;
            }

            return documentName;
        }

        #endregion

        /// <summary>
        /// When one file is one document, the property file is looked up beside the media file, or
        /// inside a directory path; other document sizes expect it inside the import directory.
        /// </summary>
        private string GetPropertyFilePath(string path, string extension)
        {
            if (_activityConfig.DocumentSize == DocumentSize.OneFileIsOneDocument)
            {
                return GetPropertyFilePathFromMediaPath(path, extension);
            }
            else
            {
                return GetPropertyFileFromDirectoryPath(path, extension);
            }

        }

        /// <summary>
        /// Gets the property file path if no document is provided.
        /// </summary>
        /// <param name="path">The path to the media or directories in the import folder.</param>
        /// <param name="extension">The extension of the property file.</param>
        /// <returns></returns>
        private static string GetPropertyFilePathFromMediaPath(string path, string extension)
        {
            string filePath = string.Empty;
            // Attributes are read before any existence check, so a path that does not exist throws
            // here.
            var tmpFileAttributes = File.GetAttributes(path);
            if (tmpFileAttributes.HasFlag(FileAttributes.Directory))
            {
                // A directory path looks for a file named after the directory inside it, so folder
                // batch7 gives batch7.xml in that folder. A file path swaps the extension, so
                // scan1.pdf gives scan1.xml next to it.
                filePath = Path.Combine(path, new DirectoryInfo(path).Name + extension);
            }
            else
            {
                filePath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + extension);
            }
            if (File.Exists(filePath))
            {
                return filePath;
            }
            else
            {
                // A missing property file is an error, not a fallback to a plain document.
                throw new FileNotFoundException(string.Format("File '{0}' was not found in import directory.", filePath));
            }
        }

        /// <summary>
        /// Gets the property file from the given directory path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="extension">The extension of the property file.</param>
        /// <returns></returns>
        private static string GetPropertyFileFromDirectoryPath(string path, string extension)
        {
            // The pattern is the exact name, folder name plus extension, with no wildcard,
            // searched only at the top level of the folder.
            var tmpFiles = Directory.GetFiles(path, new DirectoryInfo(path).Name + extension, SearchOption.TopDirectoryOnly);
            int numberOfFiles = tmpFiles.Count();

            // Exactly one match is required; none or several both throw FileNotFoundException.
            if (numberOfFiles == 1)
            {
                return tmpFiles[0];
            }
            else if (numberOfFiles > 1)
            {
                throw new FileNotFoundException(string.Format("Directory '{0}' contain more than one (1) property file.", path));
            }
            else
            {
                throw new FileNotFoundException(string.Format("Directory '{0}' does not contain property file.", path));
            }
        }

        /// <summary>
        /// Commits the workitem.
        /// </summary>
        /// <param name="processLayer">The process layer.</param>
        /// <param name="configurationLayer">The configuration layer.</param>
        /// <param name="workItem">The work item.</param>
        /// <param name="rootDoc">The root document.</param>
        private void CommitWorkitem(ISTGProcess processLayer, ISTGConfiguration configurationLayer, DtoWorkItemData workItem, MIVONEXDocument rootDoc)
        {
            //move the workitem on in the process
            processLayer.MoveWorkItemInProcess(_activityProcessDefinition, rootDoc, workItem, configurationLayer);
        }
    }
}
