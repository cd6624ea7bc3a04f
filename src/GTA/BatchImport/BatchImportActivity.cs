/*
 * Runs the batch import. Process takes Ready work folders from the configured import folder one at
 * a time, rebuilds the extractor, document creator and importers for each, and passes the folder
 * to ProcessWorkfolder. ProcessWorkfolder chooses the importer and path list from the document
 * size and activity type. ImportWorkFolder then feeds each path to that importer and turns the
 * returned statuses into the folder's StatusOnClose. Terminate only sets a flag, which is checked
 * before each path and after each folder, and an interrupted folder keeps the status Ready.
 */
namespace GTA.BatchImport {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using MIVONEX.Common.DTO;
    using MIVONEX.Common.Interfaces;
    using MIVONEX.Common.Interfaces.Activities;
    using MIVONEX.Common.UT;
    using MIVONEX.RT.API.Activity;
    using MIVONEX.RT.API.Document;
    using MIVONEX.RT.API.Document.Enum;
    using MIVONEX.RT.API.Interfaces;
    using MIVONEX.RT.API.Utils;
    using Alnonex.Common.Import;

    public class BatchImportActivity : MIVONEXProcessTimerAbstract<BatchImportConfig>, ISTGActivityNotification {
        private Dictionary<string, MIVONEXDocumentType> _docTypeCache;
        private Dictionary<string, DtoMediaType> _mediaTypeCache;
        private DtoActivityProcessDefinition _activityProcessDefinition;
        private PlatformHeartbeatDelegate _platformHeartbeat;
        // terminate flag
        private bool _mustTerminate;
        // Attachment/media/page extractor
        private PageAndMediaExtractor<BatchImportConfig> _pageAndMediaExtractor;
        // Document creator
        private AbstractMIVONEXDocumentCreator<BatchImportConfig> _documentCreator;
        // Importer
        private SingleFileImporter<BatchImportConfig> _singleFileImporter;
        private SingleSubfolderImporter<BatchImportConfig> _singleSubFolderImporter;

        /// <summary>
        /// Do the import
        /// </summary>
        /// <param name="processLayer">external interfacing</param>
        /// <param name="configurationLayer">configuration layer</param>
        public override void Process(ISTGProcess processLayer, ISTGConfiguration configurationLayer) {
            var infoLogger = new ActivityDebugLogger(ActivityInfo, Log);
            // this activity is not stand alone DLL thats why we need to initialize the DLLFactory for DTO instanecs 
            infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Process - Start");
            infoLogger.AppendMessagesToLogFile();
            DllFactory.Initialize();
            // Holding the lock for the whole run stops two Process calls on this instance from
            // working through folders at once. The nested lock in ProcessWorkfolder is taken by
            // the same thread and does not block, because Monitor locks are reentrant.
            lock (this) {
                infoLogger.Log(ActivityDebugLogger.Logtype.Info, string.Format("Start working {0}", ActivityInfo.ActivityInstanceID));
                infoLogger.AppendMessagesToLogFile();
                var importPath = ActivityConfiguration.ImportFolder;
                // A missing import folder aborts the run with an ApplicationException; a blank
                // setting gets its own message.
                if (!Directory.Exists(importPath)) {
                    var exceptionMessage = string.Format("{0}(v.{1}.{2}). Message:The specified import folder '{3}' doesn't exist.",
                        ActivityInfo.Process.ProcessName, ActivityInfo.Process.ProcessVersionMajor, ActivityInfo.Process.ProcessVersionMinor, importPath);
                    if (String.IsNullOrWhiteSpace(importPath)) {
                        exceptionMessage = String.Format("{0}(v.{1}.{2}). Message:The specified import path is not set.",
                            ActivityInfo.Process.ProcessName, ActivityInfo.Process.ProcessVersionMajor, ActivityInfo.Process.ProcessVersionMinor);
                    }
                    infoLogger.Log(ActivityDebugLogger.Logtype.Info, exceptionMessage);
                    throw new ApplicationException(exceptionMessage);
                }
                WorkFolder nextWorkfolder;
                while ((nextWorkfolder = WorkFolder.GetNextWorkFolder(importPath, WorkfolderStatus.Ready, infoLogger)) != null) {
                    using (nextWorkfolder) {
                        if (nextWorkfolder != null) {
                            // The extractor, document creator and importers are recreated for
                            // every folder. The media-type cache and process definition are kept
                            // once they are loaded.
                            InitActivityCache(configurationLayer);
                        }

                        infoLogger.Log(ActivityDebugLogger.Logtype.Info, "ProcessWorkfolder - Start {0}",
                            nextWorkfolder.BaseFolder);
                        infoLogger.AppendMessagesToLogFile();

                        ProcessWorkfolder(processLayer, configurationLayer, infoLogger, nextWorkfolder);

                        infoLogger.Log(ActivityDebugLogger.Logtype.Info, "ProcessWorkfolder - End {0}",
                            nextWorkfolder.BaseFolder);
                        infoLogger.AppendMessagesToLogFile();
                        infoLogger.AppendMessagesToLogFile();

                        if (_mustTerminate) {
                            infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Terminate message received");
                            break;
                        }
                    }
                }

                infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Process - End");
                infoLogger.AppendMessagesToLogFile();
                // Clearing this makes the next Process call reload it from the configuration layer
                // in InitActivityCache.
                _activityProcessDefinition = null;
            }
        }

        /// <summary>
        /// The extractor and document creator must exist before the two importers, which receive
        /// them in their constructors. The media-type cache is filled only while it is null, so it
        /// is reused across folders and runs.
        /// </summary>
        private void InitActivityCache(ISTGConfiguration configurationLayer) {
            if (_mediaTypeCache == null) {
                _mediaTypeCache = new Dictionary<string, DtoMediaType>();
                PlatformHelper.InitializeMediaTypeCache(_mediaTypeCache);
            }
            _pageAndMediaExtractor = new PageAndMediaExtractor<BatchImportConfig>(ActivityConfiguration, _mediaTypeCache);

            if (_activityProcessDefinition == null) {
                _activityProcessDefinition = configurationLayer.LoadActivityInstanceProcessSettings(ActivityInfo);
            }

            _documentCreator = new BatchDocImportDocumentCreator(ActivityInfo, ActivityConfiguration,
                _activityProcessDefinition, _mediaTypeCache);
            _singleFileImporter =
                new SingleFileImporter<BatchImportConfig>(ActivityConfiguration, _pageAndMediaExtractor,
                    _documentCreator);
            _singleSubFolderImporter =
                new SingleSubfolderImporter<BatchImportConfig>(ActivityConfiguration, _pageAndMediaExtractor,
                    _documentCreator);
            _docTypeCache = new Dictionary<string, MIVONEXDocumentType>();
        }

        /// <summary>
        /// Takes the process definition and media-type cache from the caller instead of loading
        /// them, then rebuilds the extractor, doc-type cache and document creator from them.
        /// </summary>
        public void InitActivityCache(DtoActivityProcessDefinition activityProcessDefinition, Dictionary<string, DtoMediaType> mediaTypeCache) {
            _mediaTypeCache = mediaTypeCache;
            _pageAndMediaExtractor = new PageAndMediaExtractor<BatchImportConfig>(ActivityConfiguration, _mediaTypeCache);
            _docTypeCache = new Dictionary<string, MIVONEXDocumentType>();
            _activityProcessDefinition = activityProcessDefinition;
            _documentCreator = new BatchDocImportDocumentCreator(ActivityInfo, ActivityConfiguration, _activityProcessDefinition, _mediaTypeCache);
        }

        public void SetPlatformHeartbeatDelegate(PlatformHeartbeatDelegate platformHeartbeatDelegate) {
            _platformHeartbeat = platformHeartbeatDelegate;
        }

        /// <summary>
        /// This does not interrupt an import call already running; the flag takes effect at the
        /// next path check or after the current folder.
        /// </summary>
        public void Terminate() {
            _mustTerminate = true;
        }

        /// <summary>
        /// One import folder. 
        /// This methode is thread safe.
        /// </summary>
        /// <param name="processLayer"></param>
        /// <param name="configurationLayer"></param>
        /// <param name="infoLogger"></param>
        /// <param name="nextWorkfolder">The next import folder</param>
        private void ProcessWorkfolder(ISTGProcess processLayer, ISTGConfiguration configurationLayer,
            ActivityDebugLogger infoLogger, WorkFolder nextWorkfolder) {
            // One Workfolder at a time
            lock (this) {
                infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Start importing folder {0}.",
                    nextWorkfolder.BaseFolder);

                var importedSuccessfully = false;
                // Deleted is the starting status. ImportWorkFolder may change it to Done, Error or
                // Ready, and the rules below settle the final value.
                nextWorkfolder.StatusOnClose = WorkfolderStatus.Deleted;
                try {
                    // Start importing 
                    if (ActivityConfiguration.DocumentSize == DocumentSize.OneFileIsOneDocument) {
                        var allPathsToImport = Directory.EnumerateFiles(nextWorkfolder.BaseFolder, "*.*",
                          SearchOption.AllDirectories);

                        if (ActivityConfiguration.PropertyImport == PropertyImport.ImportPropertiesFromXml) {
                            // When properties come from XML, XML files that pair with another file
                            // are removed from the list; see ClearFiles.
                            allPathsToImport = ClearFiles(allPathsToImport, ".xml");
                        }
                        var givenEnumarable = Enumerable.Repeat(nextWorkfolder.BaseFolder, 1);
                        // The config's constructor sets BATCH_IMPORTER, so by default the base
                        // folder is passed as a single path to the subfolder importer instead of
                        // one path per file.
                        if (ActivityConfiguration.CurrentActivityType == ActivityType.DOCUMENT_IMPORTER) {
                            // document importer: every file is a work item of its own
                            importedSuccessfully = ImportWorkFolder(processLayer, configurationLayer, nextWorkfolder, infoLogger, _singleFileImporter, allPathsToImport);
                        } else {
                            importedSuccessfully = ImportWorkFolder(processLayer, configurationLayer, nextWorkfolder, infoLogger, _singleSubFolderImporter, givenEnumarable);
                        }
                    } else if (ActivityConfiguration.DocumentSize == DocumentSize.OneFolderIsOneDocument) {
                        // A DocumentSize that matches neither branch imports nothing and leaves
                        // importedSuccessfully false, so the folder ends as Error unless
                        // termination was requested.
                        var givenEnumarable = Enumerable.Repeat(nextWorkfolder.BaseFolder, 1);
                        importedSuccessfully = ImportWorkFolder(processLayer, configurationLayer, nextWorkfolder, infoLogger, _singleSubFolderImporter, givenEnumarable);
                    }
                } catch (Exception ex) {
                    // After an exception the status is Error whether or not termination was
                    // requested, because the branch below only sets Error again.
                    nextWorkfolder.StatusOnClose = WorkfolderStatus.Error;
                    nextWorkfolder.ExceptionMessage = ex.Message;
                    importedSuccessfully = false;
                    infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Error: {0}; Message: {1}", ex.GetType().ToString(), ex.Message);
                }

                // When deletion is on, a completed run keeps Done and turns any other status,
                // Error included, into Deleted. When deletion is off, the folder becomes Done.
                if (importedSuccessfully) {
                    if (ActivityConfiguration.DeleteFilesAfterImport) {
                        // Delete or unset
                        if (nextWorkfolder.StatusOnClose != WorkfolderStatus.Done) {
                            // only set when not partial
                            nextWorkfolder.StatusOnClose = WorkfolderStatus.Deleted;
                        }
                    } else {
                        // Save
                        nextWorkfolder.StatusOnClose = WorkfolderStatus.Done;
                    }
                } else {
                    // A false result during termination keeps the Ready status set by
                    // ImportWorkFolder, so the folder stays available to GetNextWorkFolder for
                    // Ready folders.
                    if (!_mustTerminate) {
                        // Import error: set folder to error
                        nextWorkfolder.StatusOnClose = WorkfolderStatus.Error;
                    }
                }

                infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Finished import {0}. Next status <{1}>",
                    nextWorkfolder.BaseFolder, nextWorkfolder.StatusOnClose);
            }
        }


        /// <summary>
        /// Clear files that have the same filename (without extension) as the candidates.
        /// </summary>
        /// <param name="allFilenames"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        private static IEnumerable<string> ClearFiles(IEnumerable<string> allFilenames, string extension) {
            // The extension test lowercases the path, so .XML matches too. Pairing uses StartsWith
            // on the full path without extension, so a.xml pairs with a.tif and also with a2.tif.
            var candidates =
                    allFilenames.Where(x => x.ToLower().EndsWith(extension));
            // Except also removes duplicate paths. All of this is lazy, so the source listing is
            // walked again each time these sequences are enumerated, once per candidate in the
            // loop included.
            var nonCandidates = allFilenames.Except(candidates);
            // make sure we can recreate the list at the end of this method
            allFilenames = nonCandidates;
            foreach (var candidate in candidates) {
                // path without extension
                var fileNameWithoutExtension = Path.Combine(
                    Path.GetDirectoryName(candidate),
                    Path.GetFileNameWithoutExtension(candidate)
                    );
                // find file with the same
                var correspondingNoneCandidateFile =
                    nonCandidates.Where(x => x.StartsWith(fileNameWithoutExtension)).FirstOrDefault();
                // if not found, add to list again
                if (correspondingNoneCandidateFile == null) {
                    // Example: {a.tif, a.xml, b.xml} gives {a.tif, b.xml}. a.xml has a partner and
                    // is dropped; b.xml has none and is appended after the other files.
                    allFilenames = allFilenames.Concat(new[] { candidate });
                }
            }
            return allFilenames;

        }

        /// <summary>
        /// Import the workfolder
        /// </summary>
        /// <param name="processLayer"></param>
        /// <param name="configurationLayer"></param>
        /// <param name="workfolder"></param>
        /// <param name="infoLogger"></param>
        /// <param name="importer">Singlefileimporter or SingleSubfolderImporter</param>
        /// <param name="allPathsToImport">IEnumerable with the absolute paths to import with the given importer</param>
        /// <returns></returns>
        private bool ImportWorkFolder(ISTGProcess processLayer, ISTGConfiguration configurationLayer,
            WorkFolder workfolder, ActivityDebugLogger infoLogger,
            ISingleImporter importer,
            IEnumerable<string> allPathsToImport
            ) {
            infoLogger.Log(ActivityDebugLogger.Logtype.Info, "Start importing folder {0}", workfolder.BaseFolder);
            foreach (var path in allPathsToImport) {
                // terminate request received
                if (_mustTerminate) {
                    infoLogger.Log(ActivityDebugLogger.Logtype.Info,
                        "Terminate request received. Cancel import on current folder");
                    // import aborted! Save the folder for next time!
                    workfolder.StatusOnClose = WorkfolderStatus.Ready;
                    // abort import, return
                    return false;
                }

                // import the current path
                var status = importer.Import(processLayer, configurationLayer, path,
                    infoLogger,
                    new List<string>());

                // decide the status of the current folder
                switch (status) {
                    // A failed move to the error folder still counts as Done unless an earlier
                    // path already set Error. A failed delete sets Error. StatusOK, or any status
                    // not listed, leaves the status unchanged.
                    case ImportStatus.MoveToErrorFolderFailed:
                        if (workfolder.StatusOnClose != WorkfolderStatus.Error) workfolder.StatusOnClose = WorkfolderStatus.Done;
                        break;
                    case ImportStatus.DeleteFailed:
                        workfolder.StatusOnClose = WorkfolderStatus.Error;
                        break;
                    // don't do anything
                    case ImportStatus.StatusOK:
                        break;
                }
            }

            // get the status variable so it's easily readable
            var folderStatus = workfolder.StatusOnClose;

            // delete the folder
            if (ActivityConfiguration.DeleteFilesAfterImport && folderStatus != WorkfolderStatus.Done) {
                // The whole base folder is deleted; on success the status becomes Done, and on
                // failure it is left as it was. For example, if every path returns StatusOK, the
                // status starts as Deleted, the folder is removed and the result is Done.
                if (FileSystemHelper.DeleteFolder(workfolder.BaseFolder)) {
                    workfolder.StatusOnClose = WorkfolderStatus.Done;
                }
            }
            // True only means the loop finished; the caller reads StatusOnClose to decide between
            // Done, Deleted and Error.
            return true;
        }
    }
}
