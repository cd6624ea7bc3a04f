using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MIVONEX.Common.DTO;
using MIVONEX.RT.API;
using MIVONEX.RT.API.Document;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Creates a list of files and puts it into media
    /// </summary>
    public class FilesListMediaCreator
    {
        /// <summary>
        /// Path we are importing from
        /// </summary>
        private string _path;

        private MIVONEXDocument _document;

        private Dictionary<string, DtoMediaType> _mediaTypeCache;
        /// <summary>
        /// The cache must hold the system media type for ".txt". Otherwise CreateImportListFile
        /// throws an ArgumentException.
        /// </summary>
        public FilesListMediaCreator(MIVONEXDocument document, string path, Dictionary<string,DtoMediaType> mediaTypeCache)
        {
            this._path = path;
            this._document = document;
            this._mediaTypeCache = mediaTypeCache;
        }

        /// <summary>
        /// Logs all the existing files in the import directory, put them on a media and appends the media to the document
        /// </summary>
        public void CreateImportListFile()
        {
            // _path may be a folder or a single file.
            var allFilenames = GetFileNames(this._path);
            var sb = CreateTextFromFilesList(this._path, allFilenames);

            var ms = CreateListFileStream(sb);

            var media = CreateListFileMedia(ms);

            this._document.AppendMedia(media);

        }


        /// <summary>
        /// Browses the import directory and it's subdirectories to find all files
        /// </summary>
        /// <param name="path">The path where to start looking for files</param>
        /// <returns>A sequence of files that are found</returns>
        private static IEnumerable<string> GetFileNames(string path)
        {
            // Find out if this is a file or a folder
            FileAttributes fileAttributes = File.GetAttributes(path);

            // Set import folder for folder or file
            string batchImportFolder = string.Empty;
            // For a file, its containing folder is listed, so sibling files and subfolders appear
            // too.
            if (fileAttributes.HasFlag(FileAttributes.Directory))
            {
                batchImportFolder = path;
            }
            else
            {
                batchImportFolder = Path.GetDirectoryName(path);
            }

            // Recursive and lazy, so the files are enumerated while the text is being built.
            return Directory.EnumerateFiles(batchImportFolder, "*.*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Creates a text stream from a list of file names containing header and meta data.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="allFilenames"></param>
        /// <returns></returns>
        private static StringBuilder CreateTextFromFilesList(string path, IEnumerable<string> allFilenames)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // The header shows the path as given, even when it is a file.
            stringBuilder.Append(
                String.Format("FILES LIST FOR DIRECTORY {0}", path));

            stringBuilder.Append(Environment.NewLine);

            foreach (string filename in allFilenames)
            {
                stringBuilder.Append(Environment.NewLine);
                FileInfo fileInfo = new FileInfo(filename);
                // Each line holds creation time (current culture), size in bytes and full path,
                // e.g. "<creation time> 2048 C:\import\a.tif".
                stringBuilder.Append(fileInfo.CreationTime + " ");
                stringBuilder.Append(fileInfo.Length + " ");
                stringBuilder.Append(filename);
            }
            return stringBuilder;
        }
        /// <summary>
        /// Creates a memory-based stream from a strinbuilder and returns it
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        private static MemoryStream CreateListFileStream(StringBuilder sb)
        {
            MemoryStream result = new MemoryStream();
            // The writer is not disposed, since disposing it would close the stream the media
            // still reads. StreamWriter writes UTF-8 by default.
            StreamWriter writer = new StreamWriter(result);
            writer.Write(sb.ToString());
            
            // Make sure to flush the stream, otherwise it will end up empty
            writer.Flush();

            // Set position to beginning
            result.Position = 0;

            // Read the data to activate it
            result.ToArray();

            // Reset position to beginning
            result.Position = 0;

            // Returned at position 0, so the media reads from the start.
            return result;
        }

        /// <summary>
        /// Constructs a media out of a memory-stream
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        private MIVONEXMedia CreateListFileMedia(MemoryStream ms)
        {
            // The cache is keyed by the system media type name, not by the extension itself.
            string mediaType = PlatformHelper.GetSystemMediaTypeFromExtension(".txt");
            DtoMediaType dtoMediaType = null;

            if(!this._mediaTypeCache.TryGetValue(mediaType, out dtoMediaType))
            {
                throw new ArgumentException(string.Format("Unregistered media type: {0}", mediaType));
            }

            // The media name is "ORIGINAL_STATE_OF_IMPORT_FOLDER" with extension ".txt".
            return MIVONEXMedia.Initialize("ORIGINAL_STATE_OF_IMPORT"
                            + "_FOLDER", ".txt", dtoMediaType, ms);
        }
    }
}
