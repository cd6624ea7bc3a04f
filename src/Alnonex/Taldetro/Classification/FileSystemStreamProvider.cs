using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Alnonex.Taldetro.Classification.DocumentDLL.Properties;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// File System input document stream provider.
    /// </summary>
    public class FileSystemStreamProvider : IDocumentStreamProvider
    {
        /// <summary>
        /// Creates a document set.
        /// </summary>
        /// <param name="path">Path to the root directory.</param>
        /// <param name="recursive">Determines whether to load documents from the sub-folders as well.</param>
        /// <param name="fileExtensions">File extensions separated by pipes (|). Eg. *.jpg|*.jpeg|*.tiff
        /// </param>
        /// <param name="inputFormat">The StreamFormat of the images to be loaded.</param>
        /// <param name="documentTypeDictionary">A dictionary that maps the directory name to the 
        /// Document Type ID. Argument can be null, in which 
        /// case the Document Type of the loaded documents will be -1</param>
        /// <returns>Returns a new document set.</returns>
        public static DocumentSet LoadDocumentSet(string path, bool recursive, string fileExtensions, StreamFormat inputFormat, Dictionary<string, int> documentTypeDictionary)
        {
            
            // Existence is checked before the extension list, so a missing directory is reported
            // even when the extensions are empty too.
            DirectoryInfo directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                // The resource text comes first and the path second, giving "<message>: <path>.".
                throw (new ArgumentException(String.Format("{1}: {0}.", path, Resources.FileSystemStreamProvider_LoadDocumentSet_InvalidPath)));
            }
            if (String.IsNullOrEmpty(fileExtensions))
            {
                throw new ArgumentNullException("fileExtensions");
            }

            DocumentSet documentSet = new DocumentSet();
            // One provider instance serves every loaded document. It keeps no state, because each
            // document's identifier is its own full file path.
            FileSystemStreamProvider provider = new FileSystemStreamProvider();
            LoadDocuments(directory, documentSet, provider, recursive, fileExtensions, inputFormat, documentTypeDictionary);
            return documentSet;
        }

        private static void LoadDocuments(DirectoryInfo dirInfo, DocumentSet docSet, FileSystemStreamProvider streamProvider, bool recursive, string fileExtension, StreamFormat inputFormat, Dictionary<string, int> documentTypeDictionary)
        {
            // With no dictionary, or a folder name not in it, the type ID is 0. TryGetValue sets
            // the out value to 0 on a miss.
            int documentTypeId = 0;
            if (documentTypeDictionary != null)
            {
                // Only the folder's own name is the key, not its path. Folders with the same name
                // at different depths therefore get the same type ID.
                string nameDoc = dirInfo.Name;
                documentTypeDictionary.TryGetValue(nameDoc, out documentTypeId);
            }

            // Empty entries are dropped, so "*.jpg||*.tif|" gives the two patterns "*.jpg" and
            // "*.tif".
            var extensions = fileExtension.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            List<FileInfo> fileInfoList = new List<FileInfo>();
            foreach (string extension in extensions)
            {
                // Results from different patterns are not merged. With "*.jp*|*.jpg", a file a.jpg
                // is listed twice and becomes two documents.
                fileInfoList.AddRange(dirInfo.GetFiles(extension));
            }

            foreach (FileInfo fileInfo in fileInfoList)
            {
                // The identifier is the full file path, which GetDocumentInputStream later opens.
                // The last argument is the folder the file was found in.
                Document newDocument = new Document(fileInfo.FullName, streamProvider, inputFormat, dirInfo.FullName);
                newDocument.AssignedDocumentTypeId = documentTypeId;
                docSet.AddDocument(newDocument);
            }

            // A folder's files are added before those of its subfolders. Each subfolder looks up
            // its own name and does not inherit its parent's type ID.
            if (recursive)
            {
                DirectoryInfo[] children = dirInfo.GetDirectories();
                foreach (DirectoryInfo child in children)
                {
                    LoadDocuments(child, docSet, streamProvider, recursive, fileExtension, inputFormat, documentTypeDictionary);
                }
            }
        }

        /// <summary>
        /// Creates the document type dictionary by going through the subdirectories of the given directory.
        /// </summary>
        /// <param name="documentImportStructure"> DocumentImportStructure to use</param>
        /// <param name="duplicateClassNamesFound">Out parameter telling if name collisions were found while trying to convert paths into class names</param>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "3#", Justification = "Out parameter needed.")]
        public static Dictionary<string, int> CreateDocumentTypeDictionary(string path, bool recursive, DocumentImportStructure documentImportStructure, out bool duplicateClassNamesFound)
        {

            // Only subfolders become keys. The root folder's own name never does.
            DirectoryInfo directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                throw (new ArgumentException(String.Format("{1}: {0}.", path, Resources.FileSystemStreamProvider_LoadDocumentSet_InvalidPath)));
            }

            Dictionary<string, int> documentTypeDictionary = new Dictionary<string, int>();
            // IDs start at 1, so they never clash with the 0 that LoadDocuments gives to folders
            // not in the dictionary.
            int lastDocumentTypeID = 1;
            bool duplicateClassNames = false;

            // The counter and the flag are passed by ref so that every level of the recursion
            // shares them.
            ParseDirectory(directory, recursive, documentTypeDictionary, ref lastDocumentTypeID, ref duplicateClassNames, documentImportStructure);
            duplicateClassNamesFound = duplicateClassNames;

            return documentTypeDictionary;

        }

        /// <summary>
        /// Creates the document type dictionary by going through the subdirectories of the given directory.
        /// </summary>
        /// <param name="duplicateClassNamesFound">Out parameter telling if name collisions were found while trying to convert paths into class names</param>
        public static Dictionary<string, int> CreateDocumentTypeDictionary(string path, bool recursive, out bool duplicateClassNamesFound)
        {
            return CreateDocumentTypeDictionary(path, recursive, DocumentImportStructure.OneFileIsOneDocument, out duplicateClassNamesFound);
        }

        private static void ParseDirectory(DirectoryInfo dirInfo, bool recursive, Dictionary<string, int> documentTypeDictionary, ref int maxDocumentTypeID, ref bool duplicateClassNamesFound, DocumentImportStructure documentImportStructure)
        {
            DirectoryInfo[] children = dirInfo.GetDirectories();
            foreach (DirectoryInfo child in children)
            {
                // With OneFolderIsOneDocument, a folder with no subfolders is a single document,
                // not a type. It is skipped and not descended into. In every other mode each
                // subfolder becomes a type.
                if (documentImportStructure != DocumentImportStructure.OneFolderIsOneDocument || child.GetDirectories().Any())
                {
                    string childName = child.Name;
                    if (documentTypeDictionary.ContainsKey(childName))
                    {
                        // The name keeps the ID it got first. The collision is only flagged, and a
                        // recursive walk still descends into the duplicate folder.
                        duplicateClassNamesFound = true;
                    }
                    else
                    {
                        // Post-increment stores the current value and then advances the counter
                        // for the next new name.
                        documentTypeDictionary.Add(childName, maxDocumentTypeID++);
                    }

                    // The walk is depth-first, so a folder's ID comes before its children's. For A
                    // containing A1, followed by B, the result is A=1, A1=2, B=3.
                    if (recursive)
                    {
                        ParseDirectory(child, recursive, documentTypeDictionary, ref maxDocumentTypeID, ref duplicateClassNamesFound, documentImportStructure);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the document type hierarchy by going through the subdirectories of the given directory.
        /// </summary>
        /// <param name="ignoreLastFolderLevel">Flag indicating whether to ignore the last folder level</param>
        public static DocumentHierarchyRoot CreateDocumentTypeHierarchy(string path, bool ignoreLastFolderLevel)
        {

            DirectoryInfo directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                throw (new ArgumentException(String.Format("{1}: {0}.", path, Resources.FileSystemStreamProvider_LoadDocumentSet_InvalidPath)));
            }

            DocumentHierarchyRoot documentHierarchyRoot = new DocumentHierarchyRoot();
            
            ParseHierarchy(directory, ignoreLastFolderLevel, documentHierarchyRoot, null);

            return documentHierarchyRoot;

        }

        /// <summary>
        /// The walk is always recursive. parentName is null for the top level, and only folder
        /// names are passed on, never paths.
        /// </summary>
        private static void ParseHierarchy(DirectoryInfo dirInfo, bool ignoreLastFolderLevel, DocumentHierarchyRoot documentHierarchyRoot, string parentName)
        {
            DirectoryInfo[] children = dirInfo.GetDirectories();
            foreach (DirectoryInfo child in children)
            {
                // When the last level is ignored, leaf folders are left out, and so is the whole
                // branch below them (there is none).
                if (!ignoreLastFolderLevel || child.GetDirectories().Any())
                {
                    string childName = child.Name;
                    documentHierarchyRoot.AddChild(childName, parentName);
                    ParseHierarchy(child, ignoreLastFolderLevel, documentHierarchyRoot, childName);
                }
            }
        }

        #region IDocumentStreamProvider Members

        /// <summary>
        /// Return a stream for reading the input for the given identifier. 
        /// This method is called when the document is accessed for reading.
        /// </summary>
        ///<param name="documentIdentifier">The document identifier that was provided when creating the document</param>
        /// <returns>Stream that can be used for reading input</returns>
        public Stream GetDocumentInputStream(object documentIdentifier)
        {
            // The cast requires a string path; any other identifier type fails the cast. The
            // caller owns the returned stream and must dispose it.
            Stream file = File.OpenRead((string)documentIdentifier);
            return file;
        }

        /// <summary>This method is called after the input stream has been closed and the input operation complete.
        /// Some Document Stream Providers, such as EMC, are not able to pass on files for which there is an 
        /// open file handle. This method may be used to move the file when it is closed and complete. Instead 
        /// of reading from the file then, put the document in an "IN_PROCESS" directory. Then when the read 
        /// operation is complete, call this method to move the file. This gives EMC a chance to squish the 
        /// open file handle.</summary>
        /// <param name="documentIdentifier">Document identifier associated with the document, as provided modifed by earlier 
        /// processing.When the batch is complete then call this method for each document identifier for which a document 
        /// input stream was opened.</param>
        /// <exception cref="ArgumentException">Thrown if the given documentIdentifier does is not identified as being part of this batch</exception>
        /// <exception cref="NotSupportedException">Thrown if reading the input is not supported</exception>
        public void AfterInputStreamClosed(object documentIdentifier)
        {
        }

        /// <summary>
        /// Return a stream for writing the output for the given identifier. 
        /// This method is called after the document has been processed and 
        /// output classification information is requested.
        /// </summary>
        /// <param name="documentIdentifier">The document identifier that was provided when creating the document</param>
        /// <returns>Stream that can be used for writing output</returns>
        public Stream GetDocumentOutputStream(object documentIdentifier)
        {
            // This provider only reads. Both output members always throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This method is called after the output operation to the output stream is done and the output 
        /// stream is closed.
        /// </summary>
        /// <param name="documentIdentifier">Document identifier associated with the document, as provided modifed by earlier 
        /// processing. When the batch is complete then call this method for each document identifier for which a document 
        /// input stream was opened.</param>
        public void AfterOutputStreamClosed(object documentIdentifier)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
