using MIVONEX.Common;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Interfaces;
using MIVONEX.RT.API;
using MIVONEX.RT.API.Document;
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using Newtonsoft.Json;

namespace Alnonex.Common.Import
{
    /// <summary>
    ///  A class that organizes verification info for a tif,tiff,jpg,pdf,txt file.
    /// </summary>
    public class VerificationInfo
    {
        /// <summary>
        ///     Gets or sets the page count.
        /// </summary>
        /// <value>
        ///     The number of pages the file contains.
        /// </value>
        public int PageCount { get; set; }

        /// <summary>
        ///     Gets or sets the type of the media.
        /// </summary>
        /// <value>
        ///     The type of the media whether its a pdf, tiff, jpg, or unknown file type.
        /// </value>
        public string MediaType { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="VerificationInfo" /> is a valid media format.
        /// </summary>
        /// <value>
        ///     <c>true</c> if valid; otherwise, <c>false</c> if the format is not a acceptable type.
        /// </value>
        public bool IsValid { get; set; }

        /// <summary>
        ///     Gets or sets the error message.
        /// </summary>
        /// <value>
        ///     The error message.
        /// </value>
        public string ErrorMessage { get; set; }

        /// <summary>
        ///     Gets or sets the resolution information.
        /// </summary>
        /// <value>
        ///     The resolution information.
        /// </value>
        public List<ResolutionInfo> ResolutionInfos { get; set; }

    }

    /// <summary>
    /// Info for the MIVONEXPage and the list of mediainfos belonging to the page.
    /// </summary>
    public class PageInfo
    {
        /// <summary>
        ///     Gets or sets the page.
        /// </summary>
        /// <value>
        ///     The page.
        /// </value>
        public MIVONEXPage Page { get; set; }

        /// <summary>
        ///     Gets or sets the media.
        /// </summary>
        /// <value>
        ///     The media the page should be added to.
        /// </value>
        public List<MediaInfo> MediaInfos { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PageInfo"/> class.
        /// </summary>
        public PageInfo()
        {
            // Start with an empty list so media can be added to a new PageInfo right away without
            // a null check. An empty list means the page is not yet assigned to any media. The
            // setter stays public, so a caller can still replace this list or set it to null, and
            // code that reads MediaInfos cannot count on it being non-null.
            MediaInfos = new List<MediaInfo>();
        }
    }

    /// <summary>
    /// Info for a single MIVONEXPage to be added with the given media.
    /// </summary>
    public class MediaInfo
    {
        /// <summary>
        ///     Gets or sets the media.
        /// </summary>
        /// <value>
        ///     The media the page should be added to.
        /// </value>
        public MIVONEXMedia Media { get; set; }

        /// <summary>
        ///     Gets or sets the page frame resolution info.
        /// </summary>
        /// <value>
        ///     The resolutioninfo for a prtiucular page.
        /// </value>
        public ResolutionInfo PageFrameResolutionInfo { get; set; }

        /// <summary>
        ///     Gets or sets the source media path.
        /// </summary>
        /// <value>
        ///     The source media path.
        /// </value>
        public string SourceMediaPath { get; set; }

        /// <summary>
        ///     Gets or sets the source directory.
        /// </summary>
        /// <value>
        ///     The source directory.
        /// </value>
        public string SourceDirectory { get; set; }
    }

    /// <summary>
    /// Resolution info.
    /// </summary>
    public class ResolutionInfo
    {
        /// <summary>
        /// Gets or sets the media identifier.
        /// </summary>
        public Guid MediaID { get; set; }

        /// <summary>
        /// Gets or sets the index of the frame.
        /// </summary>
        public  int FrameIndex { get; set; }

        /// <summary>
        /// Gets or sets the DPI "X".
        /// </summary>
        public double DpiX { get; set; }

        /// <summary>
        /// Gets or sets the DPI "Y".
        /// </summary>
        public double DpiY { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        public int Height { get; set; }
    }
}
