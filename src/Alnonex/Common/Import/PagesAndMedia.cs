using System.Collections.Generic;
using System.IO;
using MIVONEX.RT.API.Document;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Groups the pages, media and attachment paths extracted from one input file, which are handed
    /// on together to create a single workitem.
    /// </summary>
    public class PagesAndMedia
    {
        public PagesAndMedia(string originPath)
        {
            PageInfos = new List<PageInfo>();
            AttachedMedias = new List<MIVONEXMedia>();
            AttachedFiles = new List<string>();
            // Stores the directory, not the file path. For example, "C:\in\a.pdf" gives "C:\in".
            OriginPath = Path.GetDirectoryName(originPath);
        }

        /// <summary>
        /// All page information for input file
        /// </summary>
        public IList<PageInfo> PageInfos { get; set; }

        /// <summary>
        /// Directory containing the input file
        /// </summary>
        public string OriginPath { get; internal set; }

        /// <summary>
        /// All attachments
        /// </summary>
        public List<MIVONEXMedia> AttachedMedias { get; set; }

        /// <summary>
        /// Attachment file paths - used for deleting input attachments after import
        /// </summary>
        public List<string> AttachedFiles { get; set; }
    }
}
