using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIVONEX.Common.DTO;
using MIVONEX.RT.API.Document;
using Alnonex.Taldetro;
using Alnonex.Taldetro.PDF;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Initializer for pages and all its medias
    /// </summary>
    public class PageAndMediaExtractor<T>
    {
        private Dictionary<string, DtoMediaType> _mediaTypeCache;

        private CommonImportConfig<T> _activityConfig;

        public PageAndMediaExtractor(CommonImportConfig<T> activityConfig, Dictionary<string, DtoMediaType> mediaTypeCache)
        {
            _mediaTypeCache = mediaTypeCache;
            _activityConfig = activityConfig;
        }

        /// <summary>
        /// Filename can represent both a single file (image) or a multipage file (such as PDF or TIF)
        /// Based on configuration, the file will either be split or just assigned itself (as single) to each page
        /// </summary>
        public PagesAndMedia GetAllPagesAndMediasForFile(string filename, int pageCount, string mediaTypeName, List<ResolutionInfo> resolutionInfos, List<string> addedAttachmentsList, bool isSecondFromDualStream = false)
        {
            PagesAndMedia pagesAndMedia = new PagesAndMedia(Path.GetFullPath(filename));
            //get media type
            DtoMediaType mediaType = this.GetCachedMediaType(mediaTypeName);
            //media name for import purpose: configured media name, default will be file name
            string mediaName = this.GetMediaName(filename, isSecondFromDualStream);

            //get medias for import (for each page 1 media / whole file = 1 media)
            List<MIVONEXMedia> mediasToImport = this.GetMediasForImport(mediaName, mediaType, filename, pageCount);
            //for all pages
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                // One PageInfo per page, each with exactly one MediaInfo. MEDIATYPE_UNKNOWN
                // produces no medias, so pageCount must be 0 for it or picking a media fails.
                PageInfo pageInfo = new PageInfo();
                MIVONEXPage pageForImport = new MIVONEXPage();
                pageInfo.Page = pageForImport;
                // Null when no entry has this frame index, e.g. after verification without
                // decodeAllPages. It is read only with CreatePageStructure or VerifyInputFiles
                // set, which therefore need an entry per frame.
                ResolutionInfo resolution = resolutionInfos.Where(x => x.FrameIndex.Equals(pageIndex)).FirstOrDefault();
                //add media info for the page
                this.AddMediaInfoToPageInfo(mediasToImport, pageIndex, pageInfo, resolution, filename);
                
                pagesAndMedia.PageInfos.Add(pageInfo);
            }

            //attachments (Attachments should be added after any other type of media - because of system displayer logic)
            if (_activityConfig.ImportAdditionalFiles)
            {
                this.ImportAdditionalFiles(filename, pagesAndMedia, mediaType, addedAttachmentsList);
            }
            return pagesAndMedia;
        }

        /// <summary>
        /// Dual-stream import picks the first or second configured name. An empty name falls back
        /// to the file name with extension.
        /// </summary>
        private string GetMediaName(string filename, bool isSecondFromDualStream)
        {
            string mediaName;

            if (!_activityConfig.EnableDualStreamImport)
            {
                mediaName = string.IsNullOrEmpty(_activityConfig.DefaultMediaName) ? Path.GetFileName(filename) : _activityConfig.DefaultMediaName;
            }
            else
            {
                if (!isSecondFromDualStream)
                    mediaName = string.IsNullOrEmpty(_activityConfig.FirstMediaName) ? Path.GetFileName(filename) : _activityConfig.FirstMediaName;
                else
                    mediaName = string.IsNullOrEmpty(_activityConfig.SecondMediaName) ? Path.GetFileName(filename) : _activityConfig.SecondMediaName;
            }
            return mediaName;
        }

        private void AddMediaInfoToPageInfo(List<MIVONEXMedia> mediasToImport, int pageIndex, PageInfo pageInfo, ResolutionInfo resolutionForMedia, string fileName)
        {
            // Flat media: every page shares entry 0. Split media: page n uses entry n, so the list
            // must hold one entry per page.
            MediaInfo mediaInfo = new MediaInfo();
            mediaInfo.SourceMediaPath = fileName;
            mediaInfo.SourceDirectory = Path.GetDirectoryName(fileName);
            //get media to add
            if (!_activityConfig.SplitMultiPageMedias)
            {
                // just add flat media
                mediaInfo.Media = mediasToImport[0];
            }
            else
            {
                //add splitted media
                mediaInfo.Media = mediasToImport[pageIndex];
            }

            if (_activityConfig.CreatePageStructure || _activityConfig.VerifyInputFiles)
            {
                mediaInfo.PageFrameResolutionInfo = new ResolutionInfo();
                mediaInfo.PageFrameResolutionInfo.DpiY = resolutionForMedia.DpiY;
                mediaInfo.PageFrameResolutionInfo.DpiX = resolutionForMedia.DpiX;
                mediaInfo.PageFrameResolutionInfo.Height = resolutionForMedia.Height;
                mediaInfo.PageFrameResolutionInfo.MediaID = resolutionForMedia.MediaID;
                mediaInfo.PageFrameResolutionInfo.Width = resolutionForMedia.Width;
                // With splitting, page 3 of a TIF becomes its own one-frame file referenced at
                // frame 0. Unsplit, it stays frame 2 of the whole file.
                if (_activityConfig.SplitMultiPageMedias)
                {
                    //in case of splitting file - each mediainfo must have frameindex set to 0 (after removing frames, always first frame of media is 0 in case of multipage media (tif, pdf))
                    mediaInfo.PageFrameResolutionInfo.FrameIndex = 0;
                }
                else
                {
                    //frameindex is same as page index
                    mediaInfo.PageFrameResolutionInfo.FrameIndex = resolutionForMedia.FrameIndex;
                }
            }

            pageInfo.MediaInfos.Add(mediaInfo);
        }

        /// <summary>
        /// Imports additional files as attachments. For UDI import of single documents all files with the same name
        /// but a different extension are attached, otherwise only the file itself
        /// </summary>
        private void ImportAdditionalFiles(string filename, PagesAndMedia pagesAndMedia, DtoMediaType mediaType, List<string> addedAttachmentsList)
        {
            // Document importer with one-file-one-document looks at every sibling sharing the base
            // name; all other cases look only at the file itself.
            if (_activityConfig.CurrentActivityType == ActivityType.DOCUMENT_IMPORTER &&
                _activityConfig.DocumentSize == DocumentSize.OneFileIsOneDocument)
            {
                ImportAdditiopnalFilesForSpecialCase(filename, pagesAndMedia, addedAttachmentsList);
            }
            else
            {
                ImportAdditiopnalFiles(filename, pagesAndMedia, addedAttachmentsList);
            }
        }

        /// <summary>
        /// Adds the file as attachment unless it is a property file or a supported image/pdf type
        /// </summary>
        private void ImportAdditiopnalFiles(string filename, PagesAndMedia pagesAndMedia, List<string> addedAttachmentsList)
        {
            //get file extension
            string extension = Path.GetExtension(filename).Replace(".", "").ToUpper();

            //check if file is xml and xml usage is to import properties
            if ((_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromXml && extension == "XML"))
            {
                // Property files are recorded in the list but not attached, so they become neither
                // pages nor attachments.
                addedAttachmentsList.Add(filename);
                return;
            }

            //check if file is json and json configured as properties
            if ((_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromJson && extension == "JSON"))
            {
                addedAttachmentsList.Add(filename);
                return;
            }

            // Supported page types are skipped since they are imported as pages. Only the exact
            // extensions JPG, TIF and PDF match, so .jpeg and .tiff become attachments.
            if (_activityConfig.SupportJPG && extension == "JPG")
                return;
            if (_activityConfig.SupportTiff && extension == "TIF")
                return;
            if (_activityConfig.SupportPDF && extension == "PDF")
                return;

            AddFileAsAttachment(filename, pagesAndMedia, extension, addedAttachmentsList);
        }

        /// <summary>
        /// Special case for UDI import settings (ActivityType) - one document for all files (Additional files stored as attachments)
        /// Additional files are all files with same name but with different extension
        /// </summary>
        private void ImportAdditiopnalFilesForSpecialCase(string filename, PagesAndMedia pagesAndMedia, List<string> addedAttachmentsList)
        {
            string dirName = Path.GetDirectoryName(filename);
            // C:\in\scan1.pdf searches C:\in for scan1.*, which includes scan1.pdf itself. It is
            // skipped only when PDF is a supported type, otherwise it is attached too.
            string fileName = Path.GetFileNameWithoutExtension(filename) + ".*";
            //get all files with same name but different extension and add them as attachments
            foreach (string additionalFileName in Directory.EnumerateFiles(dirName, fileName, SearchOption.TopDirectoryOnly))
            {
                //get file extension
                string extension = Path.GetExtension(additionalFileName).Replace(".", "").ToUpper();

                //check if xml and configured as properties
                if (_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromXml && extension == "XML")
                {
                    addedAttachmentsList.Add(additionalFileName);
                    continue;
                }

                if (_activityConfig.PropertyImport == PropertyImport.ImportPropertiesFromJson && extension == "JSON")
                {
                    addedAttachmentsList.Add(additionalFileName);
                    continue;
                }

                if (_activityConfig.SupportJPG && extension == "JPG")
                    continue;
                if (_activityConfig.SupportTiff && extension == "TIF")
                    continue;
                if (_activityConfig.SupportPDF && extension == "PDF")
                    continue;

                AddFileAsAttachment(additionalFileName, pagesAndMedia, extension, addedAttachmentsList);
            }
        }

        private void AddFileAsAttachment(string filename, PagesAndMedia pagesAndMedia, string extension, List<string> addedAttachmentsList)
        {
            if (addedAttachmentsList == null)
            {
                addedAttachmentsList = new List<string>();
            }
            // add information for deleting source file after import
            pagesAndMedia.AttachedFiles.Add(filename);
            // Cache keys are upper-case extensions without the dot, e.g. TXT.
            DtoMediaType extensionMedia = this.GetAttachmentMediaTypeFromExtension(filename, extension);
            pagesAndMedia.AttachedMedias.Add(MIVONEXMedia.Initialize(Path.GetFileName(filename), extensionMedia, filename, false));
            addedAttachmentsList.Add(filename);
        }

        private DtoMediaType GetAttachmentMediaTypeFromExtension(string filename, string extension)
        {
            try
            {
                // An unregistered extension falls back to MEDIATYPE_UNKNOWN. If that is
                // unregistered too, GetCachedMediaType throws ArgumentException.
                return _mediaTypeCache[extension];
            }
            catch (KeyNotFoundException)
            {
                //if cached media type can not be found because file is unknown - then use unknown media type and save into storage as unknown type
                return this.GetCachedMediaType(PlatformHelper.MEDIATYPE_UNKNOWN);
            }
        }

        /// <summary>
        /// Creates media instances for import. If document is splitted multiple media instances will be returned
        /// </summary>
        /// <returns></returns>
        private List<MIVONEXMedia> GetMediasForImport(string mediaName, DtoMediaType mediaType, string filename, int framesCount)
        {
            // Unknown types return an empty list.
            List<MIVONEXMedia> mediasToImport = new List<MIVONEXMedia>();
            //unknown binary files get no page media
            if (mediaType.MediaTypeName != PlatformHelper.MEDIATYPE_UNKNOWN)
            {
                //check if it is multipage file - and split it if needed
                if (_activityConfig.SplitMultiPageMedias)
                {
                    //get number of medias by number of frames/pages
                    this.SplitMultipageMedia(mediaName, mediaType, filename, framesCount, mediasToImport);
                }
                else
                {
                    //initialize media
                    MIVONEXMedia flatMedia = MIVONEXMedia.Initialize(mediaName, mediaType, filename, false);
                    mediasToImport.Add(flatMedia);
                }
            }
            return mediasToImport;
        }

        /// <summary>
        /// In case of multipage documents - this method wil split the file and create 1 media per frame/page.
        /// </summary>
        private void SplitMultipageMedia(string mediaName, DtoMediaType mediaType, string filename, int framesCount, List<MIVONEXMedia> mediasToImport)
        {
            // Type is matched by substring of the upper-cased type name, TIF before PDF before
            // JPG. A name with none of these adds nothing, leaving fewer medias than pages.
            for (int frameIndex = 0; frameIndex < framesCount; frameIndex++)
            {
                if (mediaType.MediaTypeName.ToUpper().Contains("TIF"))
                {
                    this.SplitTifMedia(mediaName, mediaType, filename, mediasToImport, frameIndex, framesCount);
                }
                else if (mediaType.MediaTypeName.ToUpper().Contains("PDF"))
                {
                    this.SplitPDFMedia(mediaName, mediaType, filename, mediasToImport, frameIndex, framesCount);
                }
                else if (mediaType.MediaTypeName.ToUpper().Contains("JPG"))
                    this.SplitJpgMedia(mediaName, mediaType, filename, mediasToImport, frameIndex, framesCount);
            }
        }

        private void SplitTifMedia(string mediaName, DtoMediaType mediaType, string filename, List<MIVONEXMedia> mediasToImport, int frameIndex, int framesCount)
        {
            Alnonex.Taldetro.Image decodedImage;
            // The file is reopened for every frame, so splitting n frames opens it n times.
            using (ImageDecoder reader = new ImageDecoder(filename))
            {
                decodedImage = reader.GetImageFromFrame(frameIndex);
            }

            // Obavezno podesiti filtere da se tif sacuva sa proper bit encodingom 
            List<ImageFilterPropertyValue> filtersList = this.GetImageFilterPropertiesForTif();

            MemoryStream imageAsStream = new MemoryStream();
            using (ImageEncoder encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff, filtersList))
            {
                encoder.AddFrame(decodedImage);
                encoder.Save(imageAsStream);
            }
            // Rewound so the media reads the encoded TIF from the start.
            imageAsStream.Position = 0;

            var media = MIVONEXMedia.Initialize(this.GetMediaName(mediaName, frameIndex, ".tif", framesCount), ".tif", mediaType, imageAsStream);
            mediasToImport.Add(media);
        }

        private void SplitJpgMedia(string mediaName, DtoMediaType mediaType, string filename, List<MIVONEXMedia> mediasToImport, int frameIndex, int framesCount)
        {
            // JPG is not split: each frame index gets the whole file under the unchanged media
            // name.
            MIVONEXMedia media = MIVONEXMedia.Initialize(mediaName, mediaType, filename, false);
            mediasToImport.Add(media);
        }

        private void SplitPDFMedia(string mediaName, DtoMediaType mediaType, string filename, List<MIVONEXMedia> mediasToImport, int frameIndex, int framesCount)
        {
            Stream pageAsStream = new MemoryStream();
            using (PDFDocumentCreator creator = new PDFDocumentCreator())
            {
                // Copies one page, at the zero-based frameIndex, into a new PDF.
                creator.AddPagesFromPdf(filename, frameIndex, 1);
                creator.SaveToStream(pageAsStream);
            }
            // Rewound so the media reads the new PDF from the start.
            pageAsStream.Position = 0;

            var media = MIVONEXMedia.Initialize(this.GetMediaName(mediaName, frameIndex, ".pdf", framesCount), ".pdf", mediaType, pageAsStream);
            mediasToImport.Add(media);
        }

        /// <summary>
        /// Method that will get file name for media (based on mediaName (media name could be a file name or filename from media operation), frame index and name config
        /// </summary>
        private string GetMediaName(string mediaName, int frameIndex, string extension, int framesCount)
        {
            // scan.pdf with 5 frames and frameIndex 2 gives scan_PAGE_3.pdf; a single frame keeps
            // scan.pdf. A non-blank DefaultMediaName replaces both, so every page gets the same
            // name, e.g. Invoice.pdf.
            string retval = Path.GetFileName(mediaName);
            if (framesCount > 1)
            {
                retval = string.Format("{0}_PAGE_{1}{2}"
                    , Path.GetFileNameWithoutExtension(mediaName)
                    , (frameIndex + 1).ToString()
                    , extension);
            }
            //check name config
            if (!string.IsNullOrWhiteSpace(_activityConfig.DefaultMediaName))
            {
                retval = string.Format("{0}{1}", _activityConfig.DefaultMediaName, extension);
            }
            return retval;
        }

        /// <summary>
        /// Tif image encoder properties
        /// </summary>
        private List<ImageFilterPropertyValue> GetImageFilterPropertiesForTif()
        {
            return new List<ImageFilterPropertyValue>()
            {
                new ImageFilterPropertyValue() { PropertyType = ImageFilterProperty.CompressionType, Value = 4 },
                new ImageFilterPropertyValue() { PropertyType = ImageFilterProperty.CompressionType, Value = 5 }
            };
        }

        /// <summary>
        /// Media type cache lookup - if we can not find media type, throwing exception which can be caught in activityFramework
        /// </summary>
        private DtoMediaType GetCachedMediaType(string mediaTypeName)
        {
            DtoMediaType mediaType = null;
            // Unregistered names throw ArgumentException rather than returning null.
            if (!_mediaTypeCache.TryGetValue(mediaTypeName, out mediaType))
            {
                throw new ArgumentException(string.Format("Unregistered media type: {0}", mediaTypeName));
            }

            return mediaType;
        }

        /// <summary>
        /// Check is media type registered
        /// </summary>
        private bool ExistsCachedMediaType(string mediaTypeName)
        {
            return _mediaTypeCache.ContainsKey(mediaTypeName);
        }
    }
}
