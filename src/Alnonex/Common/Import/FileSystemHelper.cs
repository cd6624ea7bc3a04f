using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Common.Import
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// Returns false when the file was moved. Returns true when the move failed with an I/O or
        /// access error, which is swallowed.
        /// </summary>
        public static bool MoveFileToErrorFolder(string filename, int folderLevel, string errorFolder, string errorMessage)
        {
            // Grab FileInfo object
            var fileInfo = new FileInfo(filename);

            // Grab folder info from input
            var pathFolders = new List<string>();
            // Collects up to folderLevel parent folder names, innermost first. Example:
            // "C:\in\a\b\x.tif" with folderLevel 2 gives [b, a], and the file goes to
            // "<errorFolder>\a\b\x.tif". With folderLevel 0 it goes straight into errorFolder.
            for (DirectoryInfo folder = fileInfo.Directory; folderLevel > 0 && folder != null; folder = folder.Parent, folderLevel--)
            {
                pathFolders.Add(folder.Name);
            }

            try
            {
                // Check for each folder if it exists in error-folder; create folder if it does not
                string currentParentFolder = errorFolder;
                // Walks the list backwards to rebuild the folders outermost first.
                for (int folderIndex = pathFolders.Count - 1; folderIndex >= 0; folderIndex--)
                {
                    currentParentFolder = Path.Combine(currentParentFolder, pathFolders[folderIndex]);
                    if (!Directory.Exists(currentParentFolder))
                    {
                        Directory.CreateDirectory(currentParentFolder);
                    }
                }

                // File.Move throws an IOException if a file of that name is already in the target,
                // and that case also returns true.
                var errorFilePath = Path.Combine(currentParentFolder, Path.GetFileName(filename));

                // Move the file into the correct error folder
                File.Move(filename, errorFilePath);
            }
            catch (IOException)
            {
                // Could not move single file (already moved to other folder/deleted?) -> ignore
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Could not move single file (already moved to other folder/deleted?) -> ignore
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same convention as above: false on success, true when an I/O or access error was
        /// swallowed.
        /// </summary>
        public static bool DeleteFile(string filename)
        {
            try
            {
                // Finally, delete the input file
                File.Delete(filename);
            }
            catch (IOException)
            {
                // Could not delete single file (already moved to other folder/deleted?) -> ignore
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Could not delete single file (already moved to other folder/deleted?) -> ignore
                return true;
            }

            return false;
        }

        public static bool DeleteFolder(string path)
        {
            try
            {
                // Recursive, so all files and subfolders are removed as well.
                Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException)
            {
                // A folder that is already gone counts as success.
                return false;
            }
            catch (IOException)
            {
                // Could not delete single file (already moved to other folder/deleted?) -> ignore
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Could not delete single file (already moved to other folder/deleted?) -> ignore
                return true;
            }

            return false;
        }
    }
}
