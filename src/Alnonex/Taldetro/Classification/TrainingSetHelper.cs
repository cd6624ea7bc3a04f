using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Provides static access for document training helpers (e.g. sourceTrainingSetPath from file system).
   /// </summary>
   public static class TrainingSetHelper
   {   
      /// <summary>
      /// Defaults to one file per document with no binarization, and discards per-document
      /// failures.
      /// </summary>
      public static TaggedTrainingSet ImportTrainingSet(string sourcePath, string destinationPath,
              string fileExtension,
              StreamFormat inputStreamFormat,
              Dictionary<string, int> docTypeDictionary)
      {
         return ImportTrainingSet(sourcePath, destinationPath, fileExtension, inputStreamFormat, docTypeDictionary, DocumentImportStructure.OneFileIsOneDocument, null);
      }
      
      public static TaggedTrainingSet ImportTrainingSet(string sourcePath, string destinationPath,
              string fileExtension,
              StreamFormat inputStreamFormat,
              Dictionary<string, int> docTypeDictionary,
              DocumentImportStructure importStructure)
      {
          return ImportTrainingSet(sourcePath, destinationPath, fileExtension, inputStreamFormat, docTypeDictionary, importStructure, null);
      }

      public static TaggedTrainingSet ImportTrainingSet(string sourcePath, string destinationPath,
              string fileExtension,
              StreamFormat inputStreamFormat,
              Dictionary<string, int> docTypeDictionary,
              DocumentImportStructure importStructure,
              Func<Image, Image> binarizeImageCallback)
      {
          Dictionary<string, string> docExceptions = new Dictionary<string, string>();
          // The dictionary is replaced by the out call, and this overload discards the failures it
          // collects.
          return ImportTrainingSet(sourcePath, destinationPath, fileExtension, inputStreamFormat, docTypeDictionary, importStructure, binarizeImageCallback, out docExceptions);
      }      
   
      /// <summary>
      /// Loads the training set.
      /// </summary>
      /// <param name="sourcePath">The source path.</param>
      /// <param name="destinationPath">The destination path.</param>
      /// <param name="fileExtension">The extensions of files that contain documents.</param>
      /// <param name="inputStreamFormat">The format of the stream to be used when reading pages.</param>
      /// <param name="docTypeDictionary">The dictionary of document types as file names and their associated document type ids.</param>
      /// <returns>
      /// A TaggedTrainingSet object representing the training set in the source directory.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", Justification = "documentExceptions must be as out, because we cannot change the function signature.")]
      public static TaggedTrainingSet ImportTrainingSet(string sourcePath, string destinationPath,
         string fileExtension,
         StreamFormat inputStreamFormat,
         Dictionary<string,int> docTypeDictionary,
         DocumentImportStructure importStructure,       
         Func<Image, Image> binarizeImageCallback,
         out Dictionary<string, string> documentExceptions)
      {
         // All import paths record per-document failures in this dictionary by ref instead of
         // throwing, so one bad document does not stop the rest.
         documentExceptions = new Dictionary<string, string>();

         // 1. Validate arguments
         if (string.IsNullOrEmpty(sourcePath) || !Directory.Exists(sourcePath))
         {
             throw new ArgumentException(DocumentDLL.Properties.Resources.TrainingSetHelper_ImportTrainingSet_InvalidRootDirectory, "sourcePath");
         }

         if (string.IsNullOrEmpty(destinationPath))
         {
            throw new ArgumentNullException("destinationPath");
         }

         if (string.IsNullOrEmpty(fileExtension))
         {
            throw new ArgumentNullException("fileExtension");
         }

         if (docTypeDictionary == null)
         {
            throw new ArgumentNullException("docTypeDictionary");
         }

         // handle document import structure
         if (importStructure == DocumentImportStructure.OneFileIsOneDocument)
         {
             // PDF input ignores fileExtension and skips the copy step. Only *.pdf files are read,
             // and each one becomes a .cdoc in a folder named after its document type.
             if (inputStreamFormat == StreamFormat.StreamFormatPDF)
             {
                 return ImportTrainingSetFromPDF(sourcePath, destinationPath, docTypeDictionary, binarizeImageCallback, ref documentExceptions);
             }

             // Extensions arrive as a '|'-separated pattern list such as "*.tif|*.png", and empty
             // segments are dropped.
             var extensions = fileExtension.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
             for (int i = 0; i < extensions.Count(); i++)
             {
                 // Strips the wildcard so "*.tif" becomes ".tif", which is the dotted form
                 // Path.GetExtension returns for the comparison below.
                 extensions[i] = extensions[i].Replace("*", "");
             }

             // Files are copied only if at least one file anywhere under sourcePath has one of the
             // listed extensions. Otherwise the import below reads whatever already sits in
             // destinationPath.
             if (Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).Where(file => extensions.Contains(Path.GetExtension(file))).FirstOrDefault() != null)
             {
                 directoryCopyFiles(sourcePath, destinationPath, binarizeImageCallback, ref documentExceptions);
             }
             // This runs even when nothing was copied, so it reads whatever destinationPath
             // already holds.
             return ImportTrainingSetFromSingleFile(destinationPath, fileExtension, inputStreamFormat, docTypeDictionary, ref documentExceptions);
         }

         // Any structure other than OneFileIsOneDocument is treated as one folder per document.
         return ImportTrainingSetFromSingleFolder(sourcePath, destinationPath, fileExtension, inputStreamFormat, docTypeDictionary,
                                                   binarizeImageCallback, ref documentExceptions);
      }

      /// <summary>
      /// Imports a list of training documents from a csv file.
      /// </summary>
      /// <param name="destinationPath">The destination path to save the trainingset documents.</param>
      /// <param name="csvFile">The full path to the csv file</param>
      /// <param name="hasHeader">If the <paramref name="csvFile"/> has a header, set this to true, and the first line will be ignored, otherwise
      /// set this to false</param>
      /// <param name="encoding">The encoding to return in, or null to try to infer the encoding.</param>
      /// <param name="delimiter">The character to use to separate words in a sentence. It must be same as the delimiter set while creating the <paramref name="csvFile"/>.</param>
      /// <param name="docTypeColumnIndex">The zero based column index specifying the column number from where the document type(s) are to be read 
      /// from. A document type can be accepted as single input or multiple documenttypes can also be provided as input. In the later scenario, the document types
      /// must be delimited by plus(+) character.
      /// Example:
      /// * Invoice
      /// * Invoice + Receipt
      /// </param>
      /// <param name="contentColumnIndices">An enumeration of columns that contain the content of the document.
      /// They will be concatenated left to right in the order they are specified.</param>      /// <param name="docTypeDictionary">The dictionary of document types as file names and their associated document type ids.</param>
      /// <param name="documentExceptions">An enumeration of files and their associated exception messages that failed to import.</param>
      /// <returns>An array of training documents whose document type is listed in the doctTypeDiconary. No actual document files are created,
      /// instead the TaggedTrainingDocument objects uses the csv file as a virtual document repository.</returns>
      /// <exception cref="ArgumentNullException">
      /// <paramref name="csvFile"/> is null.
      /// </exception>
      /// <exception cref="ArgumentException">
      /// <paramref name="csvFile"/> doesn't exist.
      /// <paramref name="docTypeColumnIndex"/> is not greater than or equal to zero
      /// </exception>
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "8#", Justification = "documentExceptions must be as out, because we cannot change the function signature.")]
      public static TaggedTrainingSet ImportTrainingSet(string destinationPath, string csvFile, bool hasHeader, System.Text.Encoding encoding, string delimiter,
         int docTypeColumnIndex, IEnumerable<int> contentColumnIndices, Dictionary<string, int> docTypeDictionary, out Dictionary<string, string> documentExceptions)
      {
         if (string.IsNullOrEmpty(csvFile))
         {
            throw new ArgumentNullException("csvFile");
         }

         if (!File.Exists(csvFile))
         {
            throw new ArgumentException(string.Format("File not found: {0}", csvFile), "csvFile");
         }

         if (docTypeColumnIndex < 0)
         {
            throw new ArgumentException("docTypeColumnIndex must be greater of equal to zero", "docTypeColumnIndex");
         }

         if (contentColumnIndices == null)
         {
            throw new ArgumentNullException("contentColumnIndices");
         }

         // The out dictionary is assigned only after all argument checks pass.
         documentExceptions = new Dictionary<string, string>();
         return ImportTrainingSetFromCSVFile(destinationPath, csvFile, hasHeader, encoding, delimiter, docTypeColumnIndex, contentColumnIndices, docTypeDictionary, ref documentExceptions);
      }
      
      /// <summary>
      /// Imports a list of training documents from a csv file.
      /// </summary>
      /// <param name="trainingSetPath">Training set path where training documents are located.</param>
      /// <param name="csvFile">The full path to the csv file</param>
      /// <param name="hasHeader">If the <paramref name="csvFile"/> has a header, set this to true, and the first line will be ignored, otherwise
      /// set this to false</param>
      /// <param name="encoding">The encoding to return in, or null to try to infer the encoding.</param>
      /// <param name="delimiter">The character to use to separate words in a sentence.It must be same as the delimiter set while creating the <paramref name="csvFile"/>.</param>
      /// <param name="docTypeColumnIndex">The zero based column index specifying the column number from where the document type(s) are to be read.A document type can be accepted 
      /// as arbitrary single input or multiple documenttypes can also be provided as input. In the later scenario, the document types must be delimited by plus(+) character.
      /// 
      /// Example:
      /// * Invoice
      /// * Invoice + Receipt
      /// </param>
      /// <param name="contentColumnIndices">An enumeration of columns that contain the content of the document.
      /// They will be concatenated left to right in the order they are specified.</param>      /// <param name="docTypeDictionary">The dictionary of document types as file names and their associated document type ids.</param>
      /// <param name="documentExceptions">An enumeration of files and their associated exception messages that failed to import.</param>
      /// <returns>An array of training documents whose document type is listed in the doctTypeDiconary. No actual document files are created,
      /// instead the TaggedTrainingDocument objects uses the csv file as a virtual document repository.</returns>
      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch any exceptions so that the all documents try to get loaded.")]
      private static TaggedTrainingSet ImportTrainingSetFromCSVFile(string trainingSetPath, string csvFile, bool hasHeader, System.Text.Encoding encoding, string delimiter,
         int docTypeColumnIndex, IEnumerable<int> contentColumnIndices, Dictionary<string, int> docTypeDictionary, ref Dictionary<string, string> documentExceptions)
      {
         // Documents here are built in memory from CSV rows, one per line.
         TaggedTrainingSet trainingSet = new TaggedTrainingSet(trainingSetPath);
         int lineCounter = 0;

         foreach (string line in CSVStreamProvider.LoadAllLines(csvFile, hasHeader, encoding))
         {
            try
            {
               string[] columns = CSVStreamProvider.GetColumnsFromLine(line, delimiter);
               int documentTypeID = 0;
               if (docTypeColumnIndex < columns.Length)
               {
                  string cs_documentTypeName = CSVStreamProvider.GetDocumentTypeName(columns, docTypeColumnIndex);
                  if (docTypeDictionary != null)
                  {
                     // TryGetValue leaves 0 when the name is missing, and 0 is the skip marker
                     // checked below.
                     docTypeDictionary.TryGetValue(cs_documentTypeName, out documentTypeID);
                  }
               }

               // A row is skipped when it is too short to hold the type column, when its type name
               // is not in the dictionary, or when the name maps to 0.
               if (documentTypeID == 0)
               {
                  // ignore, because something happened when trying to get match the document type, or the document type dictionary
                  // doesn't match. We cannot differentiate the causes
                  lineCounter++;
                  // continue skips the increment at the bottom of the loop, so the counter was
                  // advanced just above. This keeps generated names tied to the line's position.
                  continue;
               }

               // The doc type has been provided - create a new training doc
               string fileName = CSVStreamDocumentIdentifier.CreateDocumentFileName(lineCounter, csvFile);
               Document trainingDoc = new Document();
               System.Text.StringBuilder sb = new System.Text.StringBuilder();

               // Any words passing the filtering go into the word list
               foreach (int column in contentColumnIndices)
               {
                  // Content indices beyond this row's column count are ignored, so short rows
                  // still import.
                  if (column < columns.Length)
                  {
                     // Empty and whitespace-only cells are skipped, so they add no extra
                     // separators.
                     if (!string.IsNullOrWhiteSpace(columns[column]))
                     {
                        sb.Append(columns[column]);
                        sb.Append(" ");
                     }
                  }
               }

               if (sb.Length > 0)
               {
                  // Every appended column was followed by one space, so the final character is
                  // always that space. For example, columns "a" and "b" give "a b " and then "a
                  // b". When no content column had text, the page text stays empty.
                  sb.Remove(sb.Length - 1, 1); // remove last blank that was added
               }

               Page p = new Page();
               p.SetPageText(sb.ToString());
               trainingDoc.Pages.Add(p);

               trainingDoc.Filename = fileName;
               trainingDoc.AssignedDocumentTypeId = documentTypeID;

               // Keep track of this document to fit the training set
               TaggedTrainingDocument taggedTrainingDoc = createNewInlineTaggedTrainingDocument(trainingDoc, fileName);
               trainingSet.AddTrainingDocument(taggedTrainingDoc);
            }
            catch (Exception ex)
            {
               // This regenerates the name the document would have had, so the failure is keyed by
               // the line's position.
               string fileName = CSVStreamDocumentIdentifier.CreateDocumentFileName(lineCounter, csvFile);
               documentExceptions[fileName] = ex.Message;
            }

            // The counter advances after both successful and failed lines. Together with the skip
            // path, it stays equal to the index of the line among those LoadAllLines returns.
            lineCounter++;
         }

         return trainingSet;
      }

      private static TaggedTrainingSet ImportTrainingSetFromPDF(string sourcePath, string destinationPath,
          Dictionary<string, int> docTypeDictionary, Func<Image, Image> binarizeImageCallback, ref Dictionary<string, string> docExceptions)
      {
          FileSystemStreamProvider fsStreamProvider = new FileSystemStreamProvider();
          TaggedTrainingSet trainingSet = new TaggedTrainingSet(destinationPath);

          loadDocumentsFromPDF(new DirectoryInfo(sourcePath), destinationPath, trainingSet, fsStreamProvider, docTypeDictionary,
                                   binarizeImageCallback, ref docExceptions);
          return trainingSet;
      }
      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch any exceptions so that the all documents try to get loaded.")]
      private static void loadDocumentsFromPDF(DirectoryInfo srcDirInfo, string destinationPath,
                                                 TaggedTrainingSet trainingSet,
                                                 FileSystemStreamProvider fsStreamProvider,
                                                 Dictionary<string, int> documentTypeDictionary,
                                                 Func<Image, Image> binarizeImageCallback,
                                                 ref Dictionary<string, string> documentExceptions)
      {
          // The directory's own name selects the document type, and an unknown name leaves 0.
          int documentTypeID = 0;
          if (documentTypeDictionary != null)
          {
              string dirname = srcDirInfo.Name;
              documentTypeDictionary.TryGetValue(dirname, out documentTypeID);
          }
          // This looks up the name for the ID. If several names share the ID, the first one
          // enumerated wins. If no entry has the ID (for example 0 for an unknown folder), the
          // default pair has a null Key, so the name is empty and documents go directly into
          // destinationPath.
          string docTypeName = documentTypeDictionary.Where(d => d.Value == documentTypeID).FirstOrDefault().Key ?? string.Empty;
          string destinationDirName = Path.Combine(destinationPath, docTypeName);
          if (!Directory.Exists(destinationDirName))
          {
              Directory.CreateDirectory(destinationDirName);
          }

          // Only this directory's own PDFs are read here. Each subfolder is handled by the
          // recursion below and gets its type from its own name, so a nested folder missing from
          // the dictionary gets 0 rather than its parent's type.
          FileInfo[] files = srcDirInfo.GetFiles("*.pdf");
          foreach (FileInfo file in files)
          {
              try
              {
                  string destDocName = Path.Combine(destinationDirName, Path.ChangeExtension(file.Name, "cdoc"));
                  Document doc = createNewDocumentFromPDF(file, destinationDirName, destDocName, binarizeImageCallback);
                  doc.AssignedDocumentTypeId = documentTypeID;
                  TaggedTrainingDocument taggedTrainingDoc = createNewTaggedTrainingDocument(doc, destinationPath, destDocName);
                  trainingSet.AddTrainingDocument(taggedTrainingDoc);
                  // The document is unloaded after it has been tagged and added, so converted
                  // documents are not all kept in memory.
                  if (doc.CanUnload)
                  {
                      doc.Unload();
                  }
              }
              catch (Exception ex)
              {
                  documentExceptions[file.FullName] = ex.Message;
              }
          }

          //nested directories?
          DirectoryInfo[] dirs = srcDirInfo.GetDirectories();
          foreach (DirectoryInfo dir in dirs)
          {
              loadDocumentsFromPDF(dir, destinationPath, trainingSet, fsStreamProvider, documentTypeDictionary,
                                      binarizeImageCallback, ref documentExceptions);
          }
      }

      private static Document createNewDocumentFromPDF(FileInfo pdfFile, string destinationDirName, string destDocName,
                                                          Func<Image, Image> binarizeImageCallback)
      {
          Document doc;
          Document tempDoc = new Document(pdfFile.FullName, new FileSystemStreamProvider(), StreamFormat.StreamFormatPDF);
          tempDoc.CopyTo(destDocName, true, binarizeImageCallback);
          tempDoc = null;
          // The converted .cdoc is reopened, so the returned Document is backed by the XML file
          // rather than the PDF. The true passed to CopyTo above allows an existing .cdoc to be
          // overwritten.
          doc = new Document(destDocName, new FileSystemStreamProvider(), StreamFormat.StreamFormatXML, destinationDirName);

          return doc;
      }


      /// <summary>
      /// Loads all the documents in a given single flat directory (since it doesnt assume the different
      /// subdirectories as document types).
      /// </summary>
      /// <param name="path">The directory containing the documents.</param>
      /// <param name="fileExtension">The file extension.</param>
      /// <param name="inputStreamFormat">The input and output stream format.</param> 
      /// <returns>
      /// A training set of all pages in a single directory.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch any exceptions so that the all documents try to get loaded.")]
      internal static TaggedTrainingSet ImportTrainingSetFromSingleFile(string path, string fileExtension,
         StreamFormat inputStreamFormat, Dictionary<string, int> docTypeDictionary, ref Dictionary<string, string> documentExceptions)
      {
         TaggedTrainingSet ret = new TaggedTrainingSet(path);

         DocumentSet docSet = FileSystemStreamProvider.LoadDocumentSet(path, true, fileExtension, inputStreamFormat, docTypeDictionary);

         List<int> docTypeIDs = docSet.GetAllDocumentTypeIDs();

         foreach (int docTypeID in docTypeIDs)
         {
            List<Document> docsByType = docSet.GetDocumentsByDocumentTypeID(docTypeID);

            foreach (Document doc in docsByType)
            {
               try
               {
                  // The identifier is used as the document's full file path, and the saved name
                  // and key are derived from it.
                  string docFullPath = doc.DocumentIdentifier as string;
                  doc.Load();

                  //NOTE: It is important to convert the document to ensure that every document will be saved as XML, even if loaded from PNG or TXT
                  string targetDocFullFilename = Path.ChangeExtension(docFullPath, "cdoc");
                  Document newDoc = getNewDocument(doc, inputStreamFormat, docFullPath);

                  // The .cdoc is written next to the file it came from, inside path, because the
                  // extension is swapped on the same full path.
                  newDoc.Save(targetDocFullFilename);
                  doc.Unload(); //save some memory

                  // The key is the saved path relative to the set root, with the leading separator
                  // kept. For example, path "C:\set" and file "C:\set\Invoice\a.cdoc" give
                  // "\Invoice\a.cdoc". Every document must lie under path.
                  string docKey = targetDocFullFilename.Substring(path.Length);

                  TaggedTrainingDocument taggedTrainingDoc = new TaggedTrainingDocument(newDoc, docKey);

                  if (docTypeID != 0) // 0 is the Unknown Type, and doesn't need to be assigned
                  {
                     ITrainingTag tag = new XmlDocumentTag(docTypeID, 0);
                     taggedTrainingDoc.AddTag(tag);
                  }

                  ret.AddTrainingDocument(taggedTrainingDoc);
               }
               catch (Exception ex)
               {
                  string fileName = doc.DocumentIdentifier as string;
                  documentExceptions[fileName] = ex.Message;
               }
            }
         }

         return ret;
      }
      internal static TaggedTrainingSet ImportTrainingSetFromSingleFolder(string sourcePath, string destinationPath,
         string fileExtension, StreamFormat inputStreamFormat, Dictionary<string, int> docTypeDictionary,
         Func<Image, Image> binarizeImageCallback, ref Dictionary<string, string> documentExceptions)
      {
        FileSystemStreamProvider fsStreamProvider = new FileSystemStreamProvider();
        TaggedTrainingSet trainingSet = new TaggedTrainingSet(destinationPath);
        loadDocumentsAsOneFolderIsOneDocument(new DirectoryInfo(sourcePath), destinationPath, trainingSet, fsStreamProvider, fileExtension, inputStreamFormat, docTypeDictionary, binarizeImageCallback, ref documentExceptions);
        return trainingSet;
      }
      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch any exceptions so that the all documents try to get loaded.")]
      private static void loadDocumentsAsOneFolderIsOneDocument(DirectoryInfo srcDirInfo, string destinationPath,
                                                                TaggedTrainingSet trainingSet,
                                                                FileSystemStreamProvider streamProvider,
                                                                string fileExtension, StreamFormat inputFormat,
                                                                Dictionary<string, int> documentTypeDictionary,
                                                                Func<Image, Image> binarizeImageCallback,
                                                                ref Dictionary<string, string> documentExceptions)
      {
         int documentTypeID = 0;
         if (documentTypeDictionary != null)
         {
            string dirname = srcDirInfo.Name;
            documentTypeDictionary.TryGetValue(dirname, out documentTypeID);
         }
         string docTypeName = documentTypeDictionary.Where(d => d.Value == documentTypeID).FirstOrDefault().Key ?? string.Empty;
         string destinationDirName = Path.Combine(destinationPath, docTypeName);
         if (!Directory.Exists(destinationDirName))
         {
             Directory.CreateDirectory(destinationDirName);
         }
         
         DirectoryInfo[] subDirs = srcDirInfo.GetDirectories();
         foreach (DirectoryInfo subDir in subDirs)
         {
            // A folder with no subfolders is a leaf and becomes one document, with its files as
            // pages. A folder that has subfolders is descended into, and any files directly inside
            // it are not read.
            if (!subDir.GetDirectories().Any())
            {
               string destDocName = string.Format("{0}{1}{2}{3}", destinationDirName, Path.DirectorySeparatorChar, subDir.ToString(), ".cdoc");
               try
               {
                  Document doc = createNewDocumentFromDirectory(subDir, destinationDirName, destDocName, fileExtension, inputFormat, streamProvider, binarizeImageCallback);
                  // Null means the leaf had no matching files. Such folders are skipped without an
                  // entry in documentExceptions.
                  if (doc != null)
                  {
                     // The type comes from the directory being walked, which is the leaf's parent,
                     // not from the leaf's own name.
                     doc.AssignedDocumentTypeId = documentTypeID;
                     TaggedTrainingDocument taggedTrainingDoc = createNewTaggedTrainingDocument(doc, destinationPath, destDocName);
                     trainingSet.AddTrainingDocument(taggedTrainingDoc);
                     if (doc.CanUnload)
                     {
                        doc.Unload();
                     }
                  }
               }
               catch (Exception ex)
               {
                  documentExceptions[subDir.FullName] = ex.Message;
               }
            }
            else
            {
               // The recursion resolves the type again from the subfolder's name, so an
               // intermediate folder missing from the dictionary resets the type to 0.
               loadDocumentsAsOneFolderIsOneDocument(subDir, destinationPath, trainingSet, streamProvider, fileExtension, inputFormat, documentTypeDictionary, binarizeImageCallback, ref documentExceptions);
            }
         }
      }

      private static Document createNewDocumentFromDirectory(DirectoryInfo srcDirInfo, string destDir, string destDocName, string fileExtension,
         StreamFormat inputStreamFormat, FileSystemStreamProvider streamProvider,
         Func<Image, Image> binarizeImageCallback)
      {
         Document doc;
         // Here the patterns go to GetFiles unchanged, so "*.tif" stays a wildcard. This differs
         // from the '*' stripping in ImportTrainingSet.
         List<string> fileExts = fileExtension.Split(new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries).ToList();
         List<FileInfo> files = new List<FileInfo>();
         foreach (string ext in fileExts)
         {
            // A file that matches two patterns is added once for each, so it becomes two pages.
            files.AddRange(srcDirInfo.GetFiles(ext));
         }

         Document tempDoc = new Document();
         // Pages follow the default string order of file names. For example, "p10.tif" sorts
         // before "p2.tif".
         files = files.OrderBy(f => f.Name).ToList();

         if (files.Count > 0)
         {
            foreach (FileInfo file in files)
            {
               Page page = new Page();
               switch (inputStreamFormat)
               {
                  case StreamFormat.StreamFormatImage:
                     page.SetPageImage(file.FullName, 0);
                     break;
                  case StreamFormat.StreamFormatText:
                     using (StreamReader sr = new StreamReader(file.FullName))
                     {
                        page.SetPageText(sr.ReadToEnd());
                     }
                     break;
                  // XML input adds one empty page per file.
                  case StreamFormat.StreamFormatXML:
                        break;
               }

               tempDoc.Pages.Add(page);
            }

            // As with PDF, the pages are written to an XML .cdoc and the document is reopened from
            // that file.
            tempDoc.CopyTo(destDocName, true, binarizeImageCallback);
            tempDoc = null;
            doc = new Document(destDocName, streamProvider, StreamFormat.StreamFormatXML, destDir);
         }
         else
         {
            doc = null;
         }
         return doc;
      }

      private static TaggedTrainingDocument createNewInlineTaggedTrainingDocument(Document inputDocument, string taggedDocKey)
      {
         TaggedTrainingDocument trainingDoc = new TaggedTrainingDocument(inputDocument, taggedDocKey, true);
         AssignTagToTaggedDocument(inputDocument, trainingDoc);
         return trainingDoc;
      }

      private static TaggedTrainingDocument createNewTaggedTrainingDocument(Document inputDocument, string destinationPath, string destDocName)
      {
         TaggedTrainingDocument trainingDoc;
         // The key is destDocName with the destinationPath prefix removed, so destDocName must
         // start with destinationPath.
         string docKey = destDocName.Substring(destinationPath.Length);
         trainingDoc = new TaggedTrainingDocument(inputDocument, docKey, false);
         AssignTagToTaggedDocument(inputDocument, trainingDoc);
         return trainingDoc;
      }

      private static void AssignTagToTaggedDocument(Document inputDocument, TaggedTrainingDocument taggedTrainingDoc)
      {
         // 0 is the unknown type and gets no tag, matching the check in
         // ImportTrainingSetFromSingleFile.
         if (inputDocument.AssignedDocumentTypeId != 0)
         {
            ITrainingTag tag = new XmlDocumentTag(inputDocument.AssignedDocumentTypeId, 0);
            taggedTrainingDoc.AddTag(tag);
         }
      }

      private static Document getNewDocument(Document inputDocument, StreamFormat inputStreamFormat, string sourceFilename)
      {
         Document newDoc = new Document();
         int pageIndex;
         // The new document gets the same number of pages as the input.
         for (pageIndex = 0; pageIndex < inputDocument.Pages.Count; pageIndex++)
         {
            newDoc.Pages.Add(new Page());
         }

         newDoc.AssignedDocumentTypeId = inputDocument.AssignedDocumentTypeId;

         switch (inputStreamFormat)
         {
            case StreamFormat.StreamFormatImage:
               // Only the bare file name is stored for each image page, not its directory.
               string file = Path.GetFileName(sourceFilename);
               for (pageIndex = 0; pageIndex < newDoc.Pages.Count; pageIndex++)
               {
                  newDoc.Pages[pageIndex].SetPageImage(file, pageIndex);
               }
               break;

            case StreamFormat.StreamFormatText:
               for (pageIndex = 0; pageIndex < newDoc.Pages.Count; pageIndex++)
               {
                  newDoc.Pages[pageIndex].SetPageText(inputDocument.Pages[pageIndex].GetPageText());
               }
               break;
            // XML input leaves the new pages without content.
            case StreamFormat.StreamFormatXML:
               break;
         }
         return newDoc;
      }

      /// <summary>
      /// Builds documents in memory only, without writing any .cdoc files.
      /// </summary>
      public static DocumentSet LoadDocumentSetFromSingleFolder(string sourcePath, string fileExtension, StreamFormat inputStreamFormat,
         Dictionary<string, int> docTypeDictionary)
      {
         DocumentSet docSet = new DocumentSet();
         loadDocumentsAsOneFolderIsOneDocument(new DirectoryInfo(sourcePath), docSet, fileExtension, inputStreamFormat, docTypeDictionary);
         return docSet;
      }

      private static void loadDocumentsAsOneFolderIsOneDocument(DirectoryInfo srcDirInfo, DocumentSet docSet,
                                                                string fileExtension, StreamFormat inputStreamFormat,
                                                                Dictionary<string, int> documentTypeDictionary)
      {
         int documentTypeID = 0;
         if (documentTypeDictionary != null)
         {
            string dirname = srcDirInfo.Name;
            documentTypeDictionary.TryGetValue(dirname, out documentTypeID);
         }

         DirectoryInfo[] subDirs = srcDirInfo.GetDirectories();
         foreach (DirectoryInfo subDir in subDirs)
         {
            if (!subDir.GetDirectories().Any())
            {
               // Unlike the training path, a leaf with no matching files still yields a document
               // here, with zero pages.
               Document doc = createNewDocumentFromDirectory(subDir, fileExtension, inputStreamFormat);
               doc.AssignedDocumentTypeId = documentTypeID;
               docSet.AddDocument(doc);
            }
            else
            {
               loadDocumentsAsOneFolderIsOneDocument(subDir, docSet, fileExtension, inputStreamFormat, documentTypeDictionary);
            }
         }
      }

      private static Document createNewDocumentFromDirectory(DirectoryInfo srcDirInfo, string fileExtension, StreamFormat inputStreamFormat)
      {
         List<string> fileExts = fileExtension.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
         List<FileInfo> files = new List<FileInfo>();
         foreach (string ext in fileExts)
         {
            files.AddRange(srcDirInfo.GetFiles(ext));
         }

         Document doc = new Document();
         // The document is named after the leaf folder's full path.
         doc.Filename = srcDirInfo.FullName;
         files = files.OrderBy(f => f.Name).ToList();
         foreach (FileInfo file in files)
         {
            Page page = new Page();
            switch (inputStreamFormat)
            {
               case StreamFormat.StreamFormatImage:
                  page.SetPageImage(file.FullName, 0);
                  break;
               case StreamFormat.StreamFormatText:
                  using (StreamReader sr = new StreamReader(file.FullName))
                  {
                     page.SetPageText(sr.ReadToEnd());
                  }
                  break;
               case StreamFormat.StreamFormatXML:
                  break;
            }
            doc.Pages.Add(page);
         }

         return doc;
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch any exceptions so that the all documents try to get loaded.")]
      private static void directoryCopyFiles(string sourceDirName, string destDirName, Func<Image, Image> binarizeImageCallback, ref Dictionary<string, string> documentExceptions)
      {
         // Get the subdirectories for the specified directory.
         DirectoryInfo dir = new DirectoryInfo(sourceDirName);
         DirectoryInfo[] dirs = dir.GetDirectories();

         if (!dir.Exists)
         {
             throw new DirectoryNotFoundException(string.Format(@"{1}: {0}", sourceDirName, DocumentDLL.Properties.Resources.TrainingSetHelper_DirectoryCopyFiles_SourceDirectoryDoesntExist));
         }

         // If the destination directory doesn't exist, create it. 
         if (!Directory.Exists(destDirName))
         {
            Directory.CreateDirectory(destDirName);
         }

         // Get the files in the directory and copy them to the new location.
         FileInfo[] files = dir.GetFiles();
         foreach (FileInfo file in files)
         {
            try
            {
               string temppath = Path.Combine(destDirName, file.Name);
               // An existing destination file is never replaced, so a second import keeps the
               // earlier copies. That includes earlier bitonal conversions.
               if (!File.Exists(temppath))
               {
                  if (binarizeImageCallback == null)
                  {
                     file.CopyTo(temppath, false);
                  }
                  else
                  {
                     CopyAndConvertToBitonal(file.FullName, temppath, binarizeImageCallback);
                  }
               }
               // Attributes are reset even when the file was already there. This clears flags such
               // as read-only that a copy inherits from its source.
               File.SetAttributes(temppath, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
               documentExceptions[file.FullName] = ex.Message;
            }
         }

         // Copy subdirectories and their contents to new location.
         foreach (DirectoryInfo subdir in dirs)
         {
            // The destination tree mirrors the source tree, folder by folder.
            string temppath = Path.Combine(destDirName, subdir.Name);
            directoryCopyFiles(subdir.FullName, temppath, binarizeImageCallback, ref documentExceptions);
         }
      }

      private static void CopyAndConvertToBitonal(string sourceImageFileName, string destImageFileName,
          Func<Image, Image> binarizeImageCallback)
      {
          ImageDecoder imageDecoder = null;
          ImageEncoder imageEncoder = null;
          try
          {
              // Open the existing image
              imageDecoder = new ImageDecoder(sourceImageFileName);
              int frameCount = imageDecoder.FrameCount;
              // The encoder always writes TIFF, whatever extension the destination has. The
              // destination keeps the source file name, so "scan.png" holds TIFF data after
              // conversion.
              imageEncoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff);

              Dictionary<ImageFilterProperty, int> filterDic = new Dictionary<ImageFilterProperty, int>();
              // The same error-diffusion setting is passed with every frame.
              filterDic.Add(ImageFilterProperty.BilevelConversionMode,
                  (int)BilevelConversionMode.ErrorDiffusion);
              
            // Create the result image that will have 2 gray levels
              for (int i = 0; i < frameCount; i++)
              {
                  Image page = imageDecoder.GetImageFromFrame(i);
                  // Frames that are already black and white are added unchanged. Every other frame
                  // goes through the caller's binarization callback.
                  if (page.PixelFormat == ImagePixelFormats.BlackWhite)
                  {
                      imageEncoder.AddFrame(page, filterDic);
                  }
                  else
                  {
                      Image imgDest = binarizeImageCallback(page);
                      page = null;
                      imageEncoder.AddFrame(imgDest, filterDic);
                  }
              }
              // Saving happens only after every frame has been added. If a frame fails, no output
              // file is written by this call, and the finally block still disposes both objects.
              imageEncoder.Save(destImageFileName);
          }
          finally
          {
              // Both objects are released even when construction or a frame fails part way.
              if (imageDecoder != null)
              {
                  imageDecoder.Dispose();
                  imageDecoder = null;
              }
              if (imageEncoder != null)
              {
                  imageEncoder.Dispose();
                  imageEncoder = null;
              }
          }
      }
   }
}
