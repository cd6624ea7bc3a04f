using System;
using System.IO;
using Alnonex.Taldetro;

namespace Alnonex.Tenda.Extraction
{
    public static class DocumentBuilder
    {
        public static Document CreateDocument(string imageFilename)
        {
            // An empty string also throws ArgumentNullException.
            if (string.IsNullOrEmpty(imageFilename))
            {
                throw new ArgumentNullException("imageFilename");
            }
            if (!System.IO.File.Exists(imageFilename))
            {
                throw new ArgumentException("The specified image filename doesn't exist.");
            }

            var fileInfo = new FileInfo(imageFilename);
            // The comparison ignores case, so ".PDF" also takes the PDF path. Any other extension,
            // or none, is treated as an image.
            if (fileInfo.Extension.ToLowerInvariant() == ".pdf")
            {
                var result = new Document();
                result.LoadFromPDFFile(imageFilename);
                return result;
            }

            //Not PDF
            return CreateDocumentFromImageFile(imageFilename);
        }

        /// <summary>
        /// Creates a document from an image file.
        /// Image file include all the image types supported by the Taldetro ImageDecoder class.
        /// </summary>
        /// <param name="imageFilename">An image file such as jpg, gif, png, bmp.</param>
        /// <returns>A document with one page per frame in that image file</returns>
        private static Document CreateDocumentFromImageFile(string imageFilename)
        {

            int frameCount = -1;
            // The stream is closed once the frame count is read. Pages are given only the filename
            // and frame index, so the stream need not stay open.
            using (var fileStream = File.OpenRead(imageFilename))
            {
                var codec = new ImageDecoder(fileStream);
                frameCount = codec.FrameCount;
            }

            // An image the decoder reports as having zero frames produces no document.
            if (frameCount > 0)
            {
                Document doc = new Document();
                for (int i = 0; i < frameCount; i++)
                {
                    var page = doc.AddPage();
                    page.ImageFilename = imageFilename;
                    // Page i maps to frame i, so a three-frame image gives pages for frames 0 to
                    // 2.
                    page.ImageFrameIndex = i;
                }

                doc.DocumentFolder = Document.GetDocumentFolder(imageFilename);

                return doc;
            }
            else
            {
                throw new InvalidOperationException("A file must have pages");
            }
        }
    }
}
