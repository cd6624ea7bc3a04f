/*
 * Imports one hotfolder file. It maps the extension to a media type and skips the file when that
 * type is disabled or when the file was already taken as a property file or attachment. Otherwise
 * it verifies the file, and the page count and resolution list feed PageAndMediaExtractor, whose
 * result goes to the document creator as a one-item list. Afterwards the file and its attachments
 * may be deleted, or an invalid file moved to the error folder, and the outcome is returned as an
 * ImportStatus.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Importer.DataObject;
using MIVONEX.RT.API.Interfaces;

namespace Alnonex.Common.Import
{
    public class SingleFileImporter<T> : ISingleImporter
    {
        private readonly CommonImportConfig<T> _activityConfig;
        private readonly PageAndMediaExtractor<T> _pageAndMediaExtractor;
        private readonly AbstractMIVONEXDocumentCreator<T> _docCreator;

        public SingleFileImporter(CommonImportConfig<T> activityConfig, PageAndMediaExtractor<T> pageAndMediaExtractor, AbstractMIVONEXDocumentCreator<T> docCreator)
        {
            _activityConfig = activityConfig;
            _pageAndMediaExtractor = pageAndMediaExtractor;
            _docCreator = docCreator;
        }
        
        /// <summary>
        /// Import a file from hotfolder into the database
        /// </summary>
        /// <param name="processLayer"></param>
        /// <param name="configurationLayer"></param>
        /// <param name="filename"></param>
        /// <param name="infoLogger"></param>
        /// <param name="addedAttachmentsList"></param>
        public ImportStatus Import(ISTGProcess processLayer, ISTGConfiguration configurationLayer, string filename, ActivityDebugLogger infoLogger, List<string> addedAttachmentsList)
        {
            //assume all went well
            ImportStatus retval = ImportStatus.StatusOK;

            //check extension
            string mediaType = PlatformHelper.GetSystemMediaTypeFromExtension(Path.GetExtension(filename).ToLower());

            // Every skip path returns StatusOK, so the caller cannot tell an ignored file from an
            // imported one. Text files map to Text and land in default, so they are never imported
            // on their own.
            switch (mediaType)
            {
                case PlatformHelper.MEDIATYPE_PDF:
                    if (!_activityConfig.SupportPDF)
                        return retval;
                    break;
                case PlatformHelper.MEDIATYPE_TIF:
                    if (!_activityConfig.SupportTiff)
                        return retval;
                    break;
                case PlatformHelper.MEDIATYPE_JPG:
                    if (!_activityConfig.SupportJPG)
                        return retval;
                    break;
                case PlatformHelper.MEDIATYPE_UNKNOWN:
                    // Unknown files such as .docx are imported only when additional-file import is
                    // enabled.
                    if (!_activityConfig.ImportAdditionalFiles)
                        return retval;
                    break;
                default:
                    return retval;
            }

            //check if not already added via xml import/json import
            if (
                !string.IsNullOrWhiteSpace(
                    addedAttachmentsList.Where(x => x.Equals(filename, System.StringComparison.InvariantCultureIgnoreCase))
                        .FirstOrDefault()))
            {
                // A case-insensitive match in addedAttachmentsList means an earlier file already
                // claimed this one as a property file or attachment; the list must not be null,
                // since Where is called on it.
                return retval;
            }

            //verify and extract page infos / media infos
            VerificationInfo verificationInfo = this.VerifyPdfTiffOrUnknown(filename, mediaType);
            if (verificationInfo.IsValid)
            {
                // Inside the extractor, the media type name is used as the cache key, and the
                // lookup throws ArgumentException if that name is not registered.
                PagesAndMedia pagesAndMedia = _pageAndMediaExtractor.GetAllPagesAndMediasForFile(filename, verificationInfo.PageCount, mediaType, verificationInfo.ResolutionInfos, addedAttachmentsList);

                //create task / workitem
                _docCreator.CreateWorkitem(processLayer, configurationLayer, new List<PagesAndMedia> { pagesAndMedia }, filename);

                //delete after import
                if (_activityConfig.DeleteFilesAfterImport)
                {
                    // A true result from DeleteFile maps to DeleteFailed and the attachments are
                    // kept. On false, the attachment paths collected by the extractor are deleted
                    // and those results are ignored.
                    if (FileSystemHelper.DeleteFile(filename))
                    {
                        retval = ImportStatus.DeleteFailed;
                    }
                    else
                    {
                        //only delete attachments that are successfuly imported (there could have been an error in attachment retrieval process)
                        foreach (string attachedFile in pagesAndMedia.AttachedFiles)
                        {
                            FileSystemHelper.DeleteFile(attachedFile);
                        }
                    }
                }
            }
            else //move to error folder
            {
                infoLogger.Log(ActivityDebugLogger.Logtype.Warn, "Invalid file format detected: {0} - {1}", filename, verificationInfo.ErrorMessage);
                // A true result from MoveFileToErrorFolder likewise maps to
                // MoveToErrorFolderFailed; otherwise the status stays StatusOK.
                if (FileSystemHelper.MoveFileToErrorFolder(filename, 1, _activityConfig.ErrorFolder, verificationInfo.ErrorMessage))
                {
                    retval = ImportStatus.MoveToErrorFolderFailed;
                }
            }
            return retval;
        }

        private VerificationInfo VerifyPdfTiffOrUnknown(string filename, string mediaType)
        {
            VerificationInfo retval;
            switch (mediaType)
            {
                case PlatformHelper.MEDIATYPE_PDF:
                    // Per-page rendering runs only when verification or page-structure creation is
                    // configured, the same condition under which the extractor reads per-page
                    // resolutions.
                    retval = ImageVerification.VerifyPDFFile(filename, _activityConfig.VerifyInputFiles || _activityConfig.CreatePageStructure);
                    break;
                case PlatformHelper.MEDIATYPE_JPG:
                case PlatformHelper.MEDIATYPE_TIF:
                    //always decode all pages in images (otherwhise if meda is split, we cant get properties)
                    retval = ImageVerification.VerifyImageFile(filename, _activityConfig.VerifyInputFiles || _activityConfig.CreatePageStructure);
                    break;
                case PlatformHelper.MEDIATYPE_UNKNOWN:
                    retval = ImageVerification.VerifyUnknownFile(filename);
                    break;
                default:
                    // Import never reaches this, because it has already limited the type to the
                    // four handled cases.
                    retval = new VerificationInfo { IsValid = false, ErrorMessage = "File format is not supported" };
                    break;
            }
            return retval;
        }
    }
}
