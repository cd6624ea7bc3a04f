using System;
using System.IO;
using System.Xml;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Benchmark reference information attached to a document (beside the document file or as a DB attachment).
    /// Its XML content is kept as it was loaded.
    /// </summary>
    public class BenchmarkInfo
    {
        /// <summary>
        /// With XmlResolver null, no external DTDs or entities are fetched while loading; the
        /// loaded document is saved back as it is.
        /// </summary>
        private XmlDocument _xml = new XmlDocument { XmlResolver = null };

        /// <summary>
        /// File extension (including the '.') of BenchmarkInfo XMLs
        /// </summary>
        public static string DefaultFileExtension
        {
            get { return ".bmref"; }
        }

        /// <summary>
        /// Attachment type of BenchmarkInfo attachments in the database
        /// </summary>
        public static string DefaultAttachmentType
        {
            get { return "BmInfo"; }
        }

        public BenchmarkInfo(Stream stream)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            _xml.Load(stream);
        }

        /// <summary>
        /// An empty filename is rejected with ArgumentNullException too, not ArgumentException;
        /// SaveXML does the same for an empty path.
        /// </summary>
        public BenchmarkInfo(string filename)
        {
            if (String.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }
            _xml.Load(filename);
        }

        public void SaveXML(Stream stream)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            _xml.Save(stream);
        }

        public void SaveXML(string path)
        {
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            _xml.Save(path);
        }
    }
}
