using System.Collections.Generic;
using Alnonex.Taldetro.ImageProcessing;

namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary> Container of different thumbnail checksums. </summary>
    public class ThumbnailSet
    {
        /// <summary> Initializes a new instance of the ThumbnailSet class. </summary>
        public ThumbnailSet()
        {
            // initialize everything as empty
            BestThumbnail = null;
            // Every list starts as null, not empty, and nothing here allocates them, so readers
            // must null-check each property before enumerating or adding. These assignments only
            // repeat the default of reference-type auto-properties.
            Thumbnail6DPI_00 = null;
            Thumbnail6DPI_01 = null;
            Thumbnail6DPI_10 = null;
            Thumbnail6DPI_11 = null;
            Thumbnail3DPI = null;
            // The setters are public, so callers may replace a whole list, including with null, at
            // any time.
            Thumbnail1DPI = null;
        }

        /// <summary> Gets or sets the best thumbnail. </summary>
        ///
        /// <value> The best thumbnail. </value>
        public ImageThumbnail BestThumbnail { get; set; }

        /// <summary> Gets or sets the list of 6DPI_00 formated thumbnails. </summary>
        ///
        /// <value> The thumbnail 6 DPI 00. </value>
        public List<ImageThumbnail> Thumbnail6DPI_00 { get; set; }

        /// <summary> Gets or sets the list of 6DPI_01 formated thumbnails. </summary>
        ///
        /// <value> The thumbnail 6 DPI 01. </value>
        public List<ImageThumbnail> Thumbnail6DPI_01 { get; set; }

        /// <summary> Gets or sets the list of 6DPI_10 formated thumbnails. </summary>
        ///
        /// <value> The thumbnail 6 DPI 10. </value>
        public List<ImageThumbnail> Thumbnail6DPI_10 { get; set; }

        /// <summary> Gets or sets the list of 6DPI_11 formated thumbnails. </summary>
        ///
        /// <value> The thumbnail 6 DPI 11. </value>
        public List<ImageThumbnail> Thumbnail6DPI_11 { get; set; }

        /// <summary> Gets or sets the list of 3DPI formated thumbnails. </summary>
        ///
        /// <value> The thumbnail 3dpi. </value>
        public List<ImageThumbnail> Thumbnail3DPI { get; set; }

        /// <summary> Gets or sets the list of 1DPI formated thumbnails. </summary>
        ///
        /// <value> The thumbnail 1dpi. </value>
        public List<ImageThumbnail> Thumbnail1DPI { get; set; }
    }
}
