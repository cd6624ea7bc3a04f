/*
 * Imports one subfolder by gathering its files, turning each supported and valid one into
 * page-and-media entries through the extractor, and passing all entries with the folder path to
 * the document creator, which builds and commits the work item. In normal mode every file in the
 * folder tree is read. In dual-stream mode only top-level files are read, and each primary-type
 * file must have a matching secondary-type file, whose pages are then merged into the primary
 * pages as a second media. Invalid files are logged and moved to the error folder, and the
 * returned status reflects that move.
 */
using MIVONEX.Common;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Interfaces;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Interfaces;
using System;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

using Directory = System.IO.Directory;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Handles importing a single subfolder
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SingleSubfolderImporter<T> : ISingleImporter
    {
        private CommonImportConfig<T> _activityConfig;
        /// <summary>
        /// Turns one verified file into a page-and-media entry.
        /// </summary>
        private PageAndMediaExtractor<T> _pageAndMediaExtractor;
        /// <summary>
        /// Receives all entries of the folder at the end of Import.
        /// </summary>
        private AbstractMIVONEXDocumentCreator<T> _docCreator;

        /// <summary>
        /// Initializes a new instance of the <see cref="SingleSubfolderImporter{T}" /> class.
        /// </summary>
        /// <param name="activityConfig">The activity configuration.</param>
        /// <param name="pageAndMediaExtractor">The page and media extractor.</param>
        /// <param name="docCreator">The document creator.</param>
        public SingleSubfolderImporter(CommonImportConfig<T> activityConfig, PageAndMediaExtractor<T> pageAndMediaExtractor, AbstractMIVONEXDocumentCreator<T> docCreator)
        {
            _activityConfig = activityConfig;
            _pageAndMediaExtractor = pageAndMediaExtractor;
            _docCreator = docCreator;
        }

        #region ISingleImporter

        /// <summary>
        /// Import files into PP
        /// </summary>
        /// <param name="processLayer"></param>
        /// <param name="configurationLayer"></param>
        /// <param name="subDirectoryPath"></param>
        /// <param name="infoLogger"></param>
        /// <param name="addedAttachmentsList"></param>
        /// <returns>ImportStatus.StatusOK - no problems<para />
        /// ImportStatus.MoveToErrorFolderFailed - moving an invalid file to the error folder was reported<para /></returns>
        public ImportStatus Import(ISTGProcess processLayer, ISTGConfiguration configurationLayer, string subDirectoryPath, ActivityDebugLogger infoLogger, List<string> addedAttachmentsList)
        {
            // Starts as StatusOK and is threaded through the helpers, which can only change it to
            // MoveToErrorFolderFailed.
            ImportStatus importStatus = ImportStatus.StatusOK;
            List<PagesAndMedia> allPagesAndMedia = new List<PagesAndMedia>();

            #region read files and create pages structure

            if (!_activityConfig.EnableDualStreamImport)
            {
                // Normal mode reads files in all nested folders, not only the top level.
                var allFilenames = Directory.EnumerateFiles(subDirectoryPath, "*.*", SearchOption.AllDirectories);
                importStatus = CreateDocumentPagesFromMedia(subDirectoryPath, infoLogger, importStatus, allPagesAndMedia, allFilenames);
            }
            else
            {
                // Dual-stream mode reads only the top level and pairs files by name.
                importStatus = CreateDocumentPagesFromMediaAsDualStream(subDirectoryPath, infoLogger, importStatus, allPagesAndMedia);
            }

            #endregion

            #region create document + workitem

            // The subfolder path becomes the creator's path for property file lookup and for the
            // ORIGINAL_IMPORT_PATH value.
            _docCreator.CreateWorkitem(processLayer, configurationLayer, allPagesAndMedia, subDirectoryPath);
            
            #endregion

            return importStatus;
        }



        private ImportStatus CreateDocumentPagesFromMediaAsDualStream(string subDirectoryPath, ActivityDebugLogger infoLogger, ImportStatus importStatus, List<PagesAndMedia> allPagesAndMedia)
        {
            // Only top-level files are paired; nested folders are ignored in this mode.
            var allFilenames = Directory.EnumerateFiles(subDirectoryPath, "*.*", SearchOption.TopDirectoryOnly);

            if (_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromXml)
            {
                // The XML property file is taken out here so it cannot count as a primary file;
                // JSON is removed later, in CreateDocumentPagesFromMedia.
                allFilenames = ClearFiles(allFilenames, subDirectoryPath, ".xml");
            }

            //read primary media
            var primaryStreamFiles = allFilenames
                .Where(x => x.ToUpper().Contains($".{_activityConfig.FirstMediaType}"))
                .ToList();

            // Primary files are those whose upper-cased full path contains a dot followed by the
            // configured first media type, so the type matches only as written in upper case.
            // Secondary files are collected in the same order as their primaries.
            List<string> secondaryStreamFiles = new List<string>();
            foreach (var file in primaryStreamFiles)
            {
                var filenameWOExtension = Path.GetFileNameWithoutExtension(file);
                string matchingSecondaryStreamFile = string.Empty;

                // Example with second type JPG and primary 0005.TIF: SameFilename looks for a name
                // starting with 0005.JPG, Filename_Plus_1 for 0006.JPG and Filename_Minus_1 for
                // 0004.JPG. The first match in enumeration order wins.
                switch (_activityConfig.FilenameMapping)
	            {
                    case DualStreamFilenameMapping.SameFilename:
                        matchingSecondaryStreamFile = allFilenames
                            .Where(x => Path.GetFileName(x).ToUpper().StartsWith($"{filenameWOExtension.ToUpper()}.{_activityConfig.SecondMediaType}"))
                            .FirstOrDefault();
                        break;
                    case DualStreamFilenameMapping.Filename_Plus_1:
                        string filenameP1 = NextFile(filenameWOExtension);
                        matchingSecondaryStreamFile = allFilenames
                            .Where(x => Path.GetFileName(x).ToUpper().StartsWith($"{filenameP1.ToUpper()}.{_activityConfig.SecondMediaType}"))
                            .FirstOrDefault();
                        break;
                    case DualStreamFilenameMapping.Filename_Minus_1:
                        string filenameM1 = PreviousFile(filenameWOExtension);
                        matchingSecondaryStreamFile = allFilenames
                            .Where(x => Path.GetFileName(x).ToUpper().StartsWith($"{filenameM1.ToUpper()}.{_activityConfig.SecondMediaType}"))
                            .FirstOrDefault();
                        break;
                    default:
                        break;
		        }



                // A primary without a partner, or an unlisted mapping, throws and stops the import
                // of the whole folder before any entry is built.
                if (string.IsNullOrWhiteSpace(matchingSecondaryStreamFile))
                {
                    throw new InvalidDataException($"No matching additional media found for '{file}'.");
                }
                else
                {
                    secondaryStreamFiles.Add(matchingSecondaryStreamFile);
                }
            }

            // Primaries run first so that their pages exist. The secondary pass, with
            // createNewPagesFromFiles false and mediaOrder 2, then slots each secondary page in as
            // the second media of those pages.
            importStatus = CreateDocumentPagesFromMedia(subDirectoryPath, infoLogger, importStatus, allPagesAndMedia, primaryStreamFiles);
            importStatus = CreateDocumentPagesFromMedia(subDirectoryPath, infoLogger, importStatus, allPagesAndMedia, secondaryStreamFiles, false, 2);

            return importStatus;
        }

        #region CalculateNextPreviousFile
        /// <summary>
        ///  Increments the number in the string and pads it with zeros to the original length
        /// </summary>
        /// <exception cref="System.ArgumentException">If a non-number pass in as arugment</exception>
        /// <param name="currentId">The numeric string to calculate the next value with</param>
        /// <returns>string with the next number</returns>
        /// 
        public string NextFile(string currentId)
        {
            // The original length is the pad width, so 0009 becomes 0010 and 0099 becomes 0100. A
            // longer result, such as 99 to 100, is not cut. Names that do not parse as Int32,
            // including ones too large for it, throw.
            int len = currentId.Length;
            int CurrentNumericID = 0;
            if (Int32.TryParse(currentId, out CurrentNumericID))
            {
                CurrentNumericID++;
                return CurrentNumericID.ToString().PadLeft(len, '0');
            }
            else
            {
                throw new System.ArgumentException("Non-numeric string passed as argument");
            }
        }
        /// <summary>
        ///  Decrements the number in the string and pads it with zeros to the original length
        /// </summary>
        /// <exception cref="System.ArgumentException">If a non-number pass in as arugment</exception>
        /// <param name="currentId">The numeric string to calculate the previous value with</param>
        /// <returns>string with the previous number</returns>
        /// 
        public string PreviousFile(string currentId)
        {
            // Mirrors NextFile: 0010 becomes 0009, and 0 becomes -1.
            int len = currentId.Length;
            int CurrentNumericID = 0;
            if (Int32.TryParse(currentId, out CurrentNumericID))
            {
                CurrentNumericID--;
                return CurrentNumericID.ToString().PadLeft(len, '0');
            }
            else
            {
                throw new System.ArgumentException("Non-numeric string passed as argument");
            }
        }
        #endregion

        private ImportStatus CreateDocumentPagesFromMedia(string subDirectoryPath, ActivityDebugLogger infoLogger, ImportStatus importStatus, List<PagesAndMedia> allPagesAndMedia, IEnumerable<string> allFilenames, bool createNewPagesFromFiles = true, int mediaOrder = 1)
        {
            // Property files named after the folder are filtered out so they are not imported as
            // unknown files.
            if (_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromXml)
            {
                allFilenames = ClearFiles(allFilenames, subDirectoryPath, ".xml");
            }
            if (_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromJson)
            {
                allFilenames = ClearFiles(allFilenames, subDirectoryPath, ".json");
            }

            foreach (var filename in allFilenames)
            {
                // The extension decides the media type. Types other than the four handled below,
                // and types turned off in the configuration, are skipped without logging or
                // moving.
                var tmpMediaType = PlatformHelper.GetSystemMediaTypeFromExtension(Path.GetExtension(filename).ToLower());
                switch (tmpMediaType)
                {
                    case "PDF":
                        if (!_activityConfig.SupportPDF)
                        {
                            continue;
                        }
                        break;
                    case "Tiff":
                        if (!_activityConfig.SupportTiff)
                        {
                            continue;
                        }
                        break;
                    case "Jpg":
                        if (!_activityConfig.SupportJPG)
                        {
                            continue;
                        }
                        break;
                    case "UnknownBinaryFile":
                        if (!_activityConfig.ImportAdditionalFiles)
                        {
                            continue;
                        }
                        break;
                    default:
                        continue;
                }

                //check if the file has the correct format
                var tmpMediaVerification = VerifyPdfTiffOrUnknown(filename, tmpMediaType);
                // The first pass adds one new entry per valid file.
                if (tmpMediaVerification.IsValid && createNewPagesFromFiles != false)
                {
                    //add all pages from the media
                    PagesAndMedia pagesAndMedia = _pageAndMediaExtractor.GetAllPagesAndMediasForFile(filename, tmpMediaVerification.PageCount, tmpMediaType, tmpMediaVerification.ResolutionInfos, new List<string>(), false);
                    allPagesAndMedia.Add(pagesAndMedia);
                }
                else if (tmpMediaVerification.IsValid && !createNewPagesFromFiles)
                {
                    // Secondary pass: the extractor is called with its last flag true, and only
                    // each page's first media info is used.
                    PagesAndMedia pagesAndMedia = _pageAndMediaExtractor.GetAllPagesAndMediasForFile(filename, tmpMediaVerification.PageCount, tmpMediaType, tmpMediaVerification.ResolutionInfos, new List<string>(), true);
                    // Each secondary page fills the first page, across all entries in order, that
                    // holds fewer media than mediaOrder. For example, primaries A with 2 pages and
                    // B with 1, plus a 3-page secondary, put its pages on A1, A2 and B1.
                    for (int i = 0; i < pagesAndMedia.PageInfos.Count; i++)
                    {
                        bool wasAppended = false;
                        foreach (var allItem in allPagesAndMedia)
                        {
                            foreach (var item in allItem.PageInfos)
                            {
                                if (item.MediaInfos.Count < mediaOrder)
                                {
                                    item.MediaInfos.Add(pagesAndMedia.PageInfos[i].MediaInfos[0]);
                                    wasAppended = true;
                                    break;
                                }
                            }
                            if (wasAppended)
                            {
                                break;
                            }
                        }
                        // Leftover secondary pages get an entry of their own, with nulls padding
                        // the slots before mediaOrder, giving [null, media] for mediaOrder 2;
                        // CreateDocumentPages skips those nulls.
                        if (!wasAppended)
                        {
                            PagesAndMedia newPagesAndMedia = new PagesAndMedia(filename);
                            PageInfo tmp = new PageInfo();
                            tmp.Page = pagesAndMedia.PageInfos[i].Page;
                            for (int j = 1; j < mediaOrder; j++)
                            {
                                tmp.MediaInfos.Add(null);
                            }
                            tmp.MediaInfos.Add(pagesAndMedia.PageInfos[i].MediaInfos[0]);
                            newPagesAndMedia.PageInfos.Add(tmp);
                            allPagesAndMedia.Add(newPagesAndMedia);
                        }
                    }
                }
                else
                {
                    //log invalid file and move it to the error folder
                    infoLogger.Log(ActivityDebugLogger.Logtype.Warn, "Invalid file format detected: {0} - {1}", filename, tmpMediaVerification.ErrorMessage);
                    // Only a true result from the move call changes the status, and nothing later
                    // resets it for this folder.
                    if (FileSystemHelper.MoveFileToErrorFolder(filename, 1, _activityConfig.ErrorFolder, tmpMediaVerification.ErrorMessage))
                    {
                        importStatus = ImportStatus.MoveToErrorFolderFailed;
                    }
                }
            }
            return importStatus;
        }

        private IEnumerable<string> ClearFiles(IEnumerable<string> allFilenames, string subDirectoryPath, string extension)
        {
            // Matches the exact name, folder name plus extension, without case, so folder batch7
            // drops batch7.xml wherever it appears in the list, nested folders included.
            var filename = (Path.GetFileName(subDirectoryPath) + extension);
            var files = allFilenames.Where(x => Path.GetFileName(x).Equals(filename, StringComparison.InvariantCultureIgnoreCase));
            return allFilenames.Except(files);
        }

        private VerificationInfo VerifyPdfTiffOrUnknown(string filename, string mediaType)
        {
            VerificationInfo tmpMediaVerification;
            switch (mediaType)
            {
                case "PDF":
                    // The second argument is true when VerifyInputFiles is set, and otherwise
                    // equals CreatePageStructure; the same rule applies to images below.
                    tmpMediaVerification = ImageVerification.VerifyPDFFile(filename, _activityConfig.VerifyInputFiles ? true : _activityConfig.CreatePageStructure);
                    break;
                case "Jpg":
                case "Tiff":
                    tmpMediaVerification = ImageVerification.VerifyImageFile(filename, _activityConfig.VerifyInputFiles ? true : _activityConfig.CreatePageStructure);
                    break;
                case "UnknownBinaryFile":
                    // Unknown binary files get their own verification, which takes no flag.
                    tmpMediaVerification = ImageVerification.VerifyUnknownFile(filename);
                    break;
                default:
                    // Any other type gives an invalid result carrying this message.
                    tmpMediaVerification = new VerificationInfo { IsValid = false, ErrorMessage = "File format is not supported" };
                    break;
            }

            return tmpMediaVerification;
        }
        #endregion
    }
}
