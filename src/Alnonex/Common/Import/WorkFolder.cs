using System;
using System.IO;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Work folder that can be used for never-ending processing.
    /// A trigger file is used for signaling between different sub-processes (e.g. the batch provider and the importers)
    /// </summary>
    public class WorkFolder : IDisposable
    {
        /// <summary>
        /// Notification/state file: Ready for processing,
        /// Type is "Container"
        /// </summary>
        private const string TRIGGER_EXT_READY = "rdy";

        /// <summary>
        /// Notification/state file: Currently locked for processing.
        /// Type is "Container"
        /// </summary>
        private const string TRIGGER_EXT_LOCKED = "lck";

        /// <summary>
        /// Notification/state file: Processing done.
        /// Type is "Page" (tranferred to the batch queue)
        /// </summary>
        private const string TRIGGER_EXT_DONE = "done";

        /// <summary>
        /// Notification/state file: Error. Exception occurred during processing
        /// Type is "Page"
        /// </summary>
        private const string TRIGGER_EXT_ERROR = "err";

        /// <summary>
        /// Notification/state file: Deleted (and not found by FileEnqueueing)
        /// Type is "Page"
        /// </summary>
        private const string TRIGGER_EXT_DELETED = "del";

        /// <summary>
        /// Held open with FileShare.None and DeleteOnClose for the lifetime of this object; closing
        /// it removes the .lck file. It is null once closed.
        /// </summary>
        private FileStream _lockFile;
        private WorkfolderStatus _statusOnClose;
        private string _baseFolder;
        private ActivityDebugLogger _logger;
        private string _exceptionMessage;

        private WorkFolder(string path, FileStream lockFile)
        {
            _baseFolder = path;
            _lockFile = lockFile;
            // The status stays Done unless the caller changes StatusOnClose before closing.
            // _logger stays null until Logger is set, and without it Close failures go unlogged.
            _statusOnClose = WorkfolderStatus.Done;
            _exceptionMessage = string.Empty;
        }

        /// <summary>
        /// Returns the next available workfolder.
        /// Search for the trigger files of the given type ("ready", "locked", "done")  and no associated file "processing" or "processed"  exists:
        /// The associated .lck file must not exist.
        /// Take first path that can be created.
        /// The returned WorkFolder needs be closed or disposed explicitly!
        /// </summary>
        /// <param name="basePath">
        /// The base folder containing the sub-folders.
        /// </param>
        /// <param name="folderStatus">must be one of the workfolder states (Do not use WorkfolderStatus.None)</param>
        /// <param name="logger">Logger for the trigger handling</param>
        /// <returns>
        /// The next available work folder data.
        /// Null if there is no free next workfolder.
        /// </returns>
        public static WorkFolder GetNextWorkFolder(string basePath, WorkfolderStatus folderStatus, ActivityDebugLogger logger)
        {
            string fileExtension = null;
            bool triggerFileIsLockFile = false;
            // WorkfolderStatus.None and unknown values throw.
            switch (folderStatus)
            {
                case WorkfolderStatus.Ready:
                    fileExtension = "*." + TRIGGER_EXT_READY;
                    break;
                // Locked is searched by the lock extension, but InternalGetNextWorkFolder does
                // nothing for lock triggers, so this status always returns null.
                case WorkfolderStatus.Locked:
                    fileExtension = "*." + TRIGGER_EXT_LOCKED;
                    triggerFileIsLockFile = true;
                    break;
                case WorkfolderStatus.Done:
                    fileExtension = "*." + TRIGGER_EXT_DONE;
                    break;
                case WorkfolderStatus.Error:
                    fileExtension = "*." + TRIGGER_EXT_ERROR;
                    break;
                case WorkfolderStatus.Deleted:
                    fileExtension = "*." + TRIGGER_EXT_DELETED;
                    break;
                default:
                    throw new ArgumentException((String.Format("Unexpected folder status: {0}", folderStatus)));
            }

            return InternalGetNextWorkFolder(basePath, fileExtension, triggerFileIsLockFile, logger);
        }

        /// <summary>
        /// Returns the next available workfolder.
        /// Search for the trigger files and no associated lock file exists.
        /// Take first path that can be created.
        /// </summary>
        /// <param name="basePath">
        /// The base folder containing the sub-folders.
        /// </param>
        /// <param name="fileExtension">
        /// File extension of trigger files
        /// </param>
        /// <param name="triggerFileIsLockFile">
        /// Flag to indicate if the trigger file is already the lock file.
        /// In this case no work folder is returned.
        /// </param>
        /// <param name="logger">Logger for the trigger handling</param>
        /// <returns>
        /// The next available work folder data.
        /// Null if there is no free next workfolder.
        /// </returns>
        private static WorkFolder InternalGetNextWorkFolder(string basePath, string fileExtension, bool triggerFileIsLockFile, ActivityDebugLogger logger)
        {
           
            // A trigger file sits beside its subfolder with the same name plus a state extension:
            // in/batch01.rdy belongs to folder in/batch01, and its lock is in/batch01.lck. Folder
            // names must not contain a dot, because ChangeExtension on the folder path in Close
            // would replace that part.
            DirectoryInfo di = new DirectoryInfo(basePath);
       
            // Loop through all trigger files for the specified state.
            // Find matching sub-directory for the "next" trigger file.
            foreach (FileInfo fi in di.GetFiles(fileExtension))
            {
                FileStream fs = null;
                string triggerFileName = fi.FullName;
                string subDirName = Path.ChangeExtension(triggerFileName, null);
                // This whole block is skipped for lock triggers, so nothing is returned for them.
                if (!triggerFileIsLockFile)
                {
                    // Check for existing old trigger file.
                    // The async batch processing can handle a lot of sub-folders.
                    // There's a delay when creating the lock file.
                    // The batch provider gets a copy of the list of trigger files to handle.
                    // The trigger file still exist when the lock file "takes the spot" (and is created with FileOptions.DeleteOnClose)
                    // This results in an unnecessary exception "ReadOnly-Exception" in the BatchProvider...
                    // This will cause the "already in use" exception and skip this sub-dir until the next "run" of getNextWorkfolderPath.

                    // Added an extra check for the trigger file after lock file creation:
                    // If the trigger file still exist AND the folder also is still there: Use this folder, otherwise proceed with the next...

                    ///////////////////////////////////////////////////////
                    // Test 1: Lock file
                    // Try to open existing lock file, immediately create it if it doesn't exist.
                    // FileShare.None makes the file exclusive. FileOptions.DeleteOnClose automatically deletes the lock file on disposing.
                    // If an exception occurs here, consider that lock as "taken": Remember subfolder as already worked-on and skip it.
                    string lockFileName = CreateLockFilename(triggerFileName);
                    // File.Create opens with FileShare.None. A lock held open elsewhere raises
                    // IOException, and the folder is skipped for this run. A leftover .lck that
                    // nobody holds is truncated and taken over.
                    try
                    {
                        fs = File.Create(lockFileName, 512, FileOptions.DeleteOnClose);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Log(ActivityDebugLogger.Logtype.Warn, "File {0} already locked.", lockFileName);
                        continue;
                    }
                    catch (IOException exception)
                    {
                        logger.Log(ActivityDebugLogger.Logtype.Debug, "IO Exception when trying to lock {0}: {1}.", lockFileName, exception.Message);
                        continue;
                    }
                    catch (Exception exception)
                    {
                        // Other failures propagate. No lock is held at this point, because each
                        // earlier iteration either returned or closed its stream.
                        logger.Log(ActivityDebugLogger.Logtype.Warn, "Unexpected exception when trying to lock {0}: {1}.", lockFileName, exception.Message);
                        throw;
                    }

                    ///////////////////////////////////////////////////////
                    // Test 2: Check existence of trigger file

                    // When the lock can be taken, check remaining existence of trigger file and linked sub-dir.
                    // There may be the case when a former lock was occupied on an old trigger,
                    // which was removed shortly before resulting in a lock failure, because the old trigger does not exist anymore.
                    if (!File.Exists(triggerFileName))
                    {
                        if (fs != null)
                        {
                            // Delete the created lock file and continue with next ("normal") trigger...
                            fs.Close();
                            fs = null;
                        }
                        continue;
                    }
                    
                    ///////////////////////////////////////////////////////
                    // Test 3: Check existence of sub-dir
                    if (!Directory.Exists(subDirName))
                    {
                        if (fs != null)
                        {
                            // Delete the created lock file and continue with next ("normal") trigger...
                            fs.Close();
                            fs = null;
                        }
                        // The trigger is left in place, so this warning repeats on every search
                        // until the trigger is removed.
                        logger.Log(ActivityDebugLogger.Logtype.Warn, "No corresponding folder found for trigger-file {0}.", triggerFileName);
                        continue;
                    }
                    
                    ///////////////////////////////////////////////////////
                    // Lock is ok and sub-dir is there.
                    // Remove (the now worked-on) trigger file.
                    try
                    {
                        // The trigger is deleted only while the lock is held. Another search then
                        // no longer lists the trigger, and if it still did, it could not open the
                        // lock.
                        File.Delete(triggerFileName);
                    }
                    catch (IOException exception)
                    {
                        // Could not delete trigger file, sub-folder will be worked-on next time, 
                        // so we close the lock and skip this sub-folder...
                        if (fs != null)
                        {
                            // Delete the created lock file and continue with next ("normal") trigger...
                            fs.Close();
                            fs = null;
                        }
                        logger.Log(ActivityDebugLogger.Logtype.Warn, "Failed to delete trigger file {0}. {1}", triggerFileName, exception.Message);
                        continue;
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        // Could not delete trigger file, sub-folder will be worked-on next time,
                        // so we close the lock and skip this sub-folder...
                        if (fs != null)
                        {
                            // Delete the created lock file and continue with next ("normal") trigger...
                            fs.Close();
                            fs = null;

                        }
                        logger.Log(ActivityDebugLogger.Logtype.Warn, "Failed to delete trigger file {0}.", triggerFileName, exception.Message);
                        continue;
                    }

                    ///////////////////////////////////////////////////////
                    // New trigger file and lock file was created
                    return new WorkFolder(subDirName, fs);
                }
            }

            ///////////////////////////////////////////////////////
            // No "new" trigger file found.
            return null;
        }

        /// <summary>
        /// Generate the lock filename from the trigger filename. Pattern is "directoryname".lck (means: same path as "dircetoryname", with
        /// extension "lck"
        /// </summary>
        /// <param name="triggerFilename">the trigger filename</param>
        /// <returns>the lock filename </returns>
        private static string CreateLockFilename(string triggerFilename)
        {
            // Example: in/batch01.rdy becomes in/batch01.lck, the same name whatever the trigger's
            // state.
            string lockedFilename = Path.ChangeExtension(triggerFilename, TRIGGER_EXT_LOCKED);
            return lockedFilename;
        }

        /// <summary>
        /// Get the base folder of the workfolder
        /// </summary>
        public string BaseFolder
        {
            get { return _baseFolder; }
        }

        /// <summary>
        /// Set the new status of the workfolder on closing
        /// </summary>
        public WorkfolderStatus StatusOnClose
        {
            get { return _statusOnClose; }
            set { _statusOnClose = value; }
        }

        /// <summary>
        /// Get the activity debug logger to log the trigger-changes
        /// </summary>
        public ActivityDebugLogger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Gets or sets the exception message that occurred during the batch import
        /// </summary>
        public string ExceptionMessage
        {
            get { return _exceptionMessage; }
            set { _exceptionMessage = value; }
        }

        /// <summary>
        /// Close a never-ending work folder: Removes the lock-file, activates the given workfolder state
        /// </summary>
        public void Close()
        {
            // Create new trigger file
            if (_lockFile != null)
            {
                string newTriggerfile = null;
                switch (_statusOnClose)
                {
                    case WorkfolderStatus.Ready:
                        newTriggerfile = Path.ChangeExtension(_baseFolder, TRIGGER_EXT_READY);
                        break;
                    case WorkfolderStatus.Locked:
                        newTriggerfile = Path.ChangeExtension(_baseFolder, TRIGGER_EXT_LOCKED);
                        break;
                    case WorkfolderStatus.Done:
                        newTriggerfile = Path.ChangeExtension(_baseFolder, TRIGGER_EXT_DONE);
                        break;
                    case WorkfolderStatus.Error:
                        newTriggerfile = Path.ChangeExtension(_baseFolder, TRIGGER_EXT_ERROR);
                        break;
                    case WorkfolderStatus.Deleted:
                        newTriggerfile = Path.ChangeExtension(_baseFolder, TRIGGER_EXT_DELETED);
                        break;
                    // None writes no trigger. Once the lock goes, the folder matches no state and
                    // GetNextWorkFolder never finds it again.
                    case WorkfolderStatus.None:
                    default:
                        newTriggerfile = null;
                        break;
                }

                // The new trigger is created while the lock is still open. A search that sees it
                // before the lock closes fails on the lock and skips the folder for that run.
                if (!String.IsNullOrEmpty(newTriggerfile))
                {
                    try
                    {
                        // Failures are logged only when Logger is set and never stop Close, so the
                        // lock is still released. The folder may then be left with no trigger at
                        // all.
                        File.Create(newTriggerfile).Close();
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        if (_logger != null)
                        {
                            _logger.Log(ActivityDebugLogger.Logtype.Warn, "Failed to create new state file {0}. {1}", newTriggerfile, e.Message);
                        }
                    }
                    catch (IOException ioException)
                    {
                        if (_logger != null)
                        {
                            _logger.Log(ActivityDebugLogger.Logtype.Warn, "Failed to create new state file {0}: {1}.", newTriggerfile, ioException.Message);
                        }
                    }
                    catch (Exception exception)
                    {
                        if (_logger != null)
                        {
                            _logger.Log(ActivityDebugLogger.Logtype.Warn, "Unexpected exception when trying to create new state file {0}: {1}.", newTriggerfile, exception.Message);
                        }
                    }
                }
                // The error text overwrites the trigger just created. This also runs when creating
                // it failed.
                if (_statusOnClose == WorkfolderStatus.Error)
                {
                    WriteErrorToTriggerFile(newTriggerfile);
                }

            //Delete lock file and close
            _lockFile.Close();  // Lock file is deleted here, has been created with DeleteOnClose
            // Setting null makes Close idempotent, so a Dispose after Close does nothing.
            _lockFile = null;
        }
    }

        /// <summary>
        /// Writes the exception message of the error to the trigger file used for error handling by later tasks
        /// </summary>
        private void WriteErrorToTriggerFile(String newTriggerfile)
        {
            try
            {
                // _exceptionMessage starts empty, so the file stays empty unless ExceptionMessage
                // was set.
                File.WriteAllText(newTriggerfile, _exceptionMessage);
            }
            catch
            {
                //without a proper logger, can not log an error here
            }           
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer never calls Close, so a WorkFolder that is not disposed writes no new
        /// trigger.
        /// </summary>
        ~WorkFolder()
        {
            Dispose(false);
        }

        /// <summary>
        /// The garbage collector will call Dispose once to free the object. Do not change this!
        /// Implementation of the IDisposable interface: Here the explicit diposing
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Close touches the lock stream, another managed object, so it runs only on explicit
            // Dispose and not from the finalizer.
            if (disposing)
            {
                Close();
            }
        }
    }
}
