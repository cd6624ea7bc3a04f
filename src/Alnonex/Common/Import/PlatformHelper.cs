/*
 * Maps file extensions to the media type names used as keys of the media type cache, and fills
 * that cache either from MIVONEXMedia.AvailableMediaTypes or from a fixed set of five entries.
 * GetSystemMediaTypeFromExtension returns only the five constants, so its result can be used
 * directly as a key into a cache that holds those names. Callers pass in the dictionary, and both
 * initializers clear it first, so any earlier content is dropped.
 */
using System;
using System.Collections.Generic;
using MIVONEX.Common.DTO;
using MIVONEX.RT.API.Document;

namespace Alnonex.Common.Import
{
    public static class PlatformHelper
    {
        public const string MEDIATYPE_PDF = "PDF";
        public const string MEDIATYPE_JPG = "Jpg";
        public const string MEDIATYPE_TIF = "Tiff";
        public const string MEDIATYPE_TXT = "Text";
        public const string MEDIATYPE_UNKNOWN = "UnknownBinaryFile";

        /// <summary>
        /// Overload for DocumentMediaType extension is different than file extension (PDF, Jpg, Tiff, UnknownBinaryFile)
        /// </summary>
        public static string GetSystemMediaTypeFromExtension(string extension)
        {
            // A null extension maps to the unknown type rather than throwing, the same result as
            // any unlisted extension.
            if (extension == null)
            {
                return MEDIATYPE_UNKNOWN;
            }
            // Matching ignores case and expects the leading dot that Path.GetExtension returns:
            // ".TIFF" lowercases to ".tiff" and yields Tiff, while "tif" without the dot falls to
            // default and yields UnknownBinaryFile.
            switch (extension.ToLower())
            {
                case ".pdf":
                    return MEDIATYPE_PDF;
                case ".ps":
                    return MEDIATYPE_UNKNOWN;
                case ".tif":
                    return MEDIATYPE_TIF;
                case ".tiff":
                    return MEDIATYPE_TIF;
                case ".jpg":
                    return MEDIATYPE_JPG;
                case ".jpeg":
                    return MEDIATYPE_JPG;
                case ".eml":
                    return MEDIATYPE_UNKNOWN;
                case ".txt":
                    return MEDIATYPE_TXT;
                case ".htm":
                    return MEDIATYPE_UNKNOWN;
                case ".html":
                    return MEDIATYPE_UNKNOWN;
                case ".doc":
                    return MEDIATYPE_UNKNOWN;
                case ".docx":
                    return MEDIATYPE_UNKNOWN;
                case ".xls":
                    return MEDIATYPE_UNKNOWN;
                case ".xlsx":
                    return MEDIATYPE_UNKNOWN;
                case ".ppt":
                    return MEDIATYPE_UNKNOWN;
                case ".pptx":
                    return MEDIATYPE_UNKNOWN;
                default:
                    return MEDIATYPE_UNKNOWN;
            }
        }

        public static void InitializeMediaTypeCache(Dictionary<string, DtoMediaType> mediaTypeCache)
        {
            if (mediaTypeCache == null)
            {
                throw new ArgumentNullException("mediaTypeCache");
            }

            var mediaTypes = MIVONEXMedia.AvailableMediaTypes;
            mediaTypeCache.Clear();
            foreach (DtoMediaType media in mediaTypes)
            {
                // The indexer is used instead of Add, so if two available types share a
                // MediaTypeName, the later one replaces the earlier without an error.
                mediaTypeCache[media.MediaTypeName] = media;
            }
        }

        public static void InitializeMediaTypeCacheStatic(Dictionary<string, DtoMediaType> mediaTypeCache)
        {
            if (mediaTypeCache == null)
            {
                throw new ArgumentNullException("mediaTypeCache");
            }

            // Clearing first is needed because Add throws on an existing key; it also leaves the
            // cache holding exactly these five entries.
            mediaTypeCache.Clear();
            // Each key is the same constant stored in MediaTypeName, so a lookup by
            // GetSystemMediaTypeFromExtension's result returns the matching entry.
            mediaTypeCache.Add(MEDIATYPE_TIF, new DtoMediaType()
            {
                IsSystemMediaType = true,
                MediaTypeID = 1,
                MediaTypeMimeType = "mime/Tiff",
                MediaTypeName = MEDIATYPE_TIF
            });

            mediaTypeCache.Add(MEDIATYPE_PDF, new DtoMediaType()
            {
                IsSystemMediaType = true,
                MediaTypeID = 1,
                MediaTypeMimeType = "mime/PDF",
                MediaTypeName = MEDIATYPE_PDF
            });

            mediaTypeCache.Add(MEDIATYPE_JPG, new DtoMediaType()
            {
                IsSystemMediaType = true,
                MediaTypeID = 1,
                MediaTypeMimeType = "mime/Jpg",
                MediaTypeName = MEDIATYPE_JPG
            });

            mediaTypeCache.Add(MEDIATYPE_TXT, new DtoMediaType()
            {
                IsSystemMediaType = true,
                MediaTypeID = 1,
                MediaTypeMimeType = "text/plain",
                MediaTypeName = MEDIATYPE_TXT
            });

            mediaTypeCache.Add(MEDIATYPE_UNKNOWN, new DtoMediaType()
            {
                IsSystemMediaType = true,
                MediaTypeID = 1,
                MediaTypeMimeType = "application/octet-stream",
                MediaTypeName = MEDIATYPE_UNKNOWN
            });
        }
    }
}
