/*
 * Stores page images as files through a stream provider and reads them back. SaveToStorage encodes
 * the image as a one-frame TIFF into a stream the provider opens, and returns the path the
 * provider reports. ReadFromStorage decodes the first frame from the stream for a path. The flag
 * and serializer properties are settable but neither method reads them.
 */
using System;
using System.IO;
using Alnonex.Taldetro;
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction.Util
{
    public class ImageStorageConverter : IStorageValueConverter
    {
        public bool IsBinary { get; set; }
        public bool IsDelayed { get; set; }
        public IModelObjectSerializer Serializer { get; set; }

        #region IStorageValueConverter Members


        public object ReadFromStorage(string path, IStreamProvider streamProvider)
        {

            if (path == null) throw new ArgumentNullException("path", "Path must not be null");
            if (streamProvider == null) throw new ArgumentNullException("streamProvider", "streamProvider must not be null");
            // The stream is disposed as the method returns, after frame 0 has been decoded; any
            // later frames are never read.
            using (Stream stream = streamProvider.GetReadStream(path))
            {
                var imageLoader = new ImageDecoder(stream);
                return imageLoader.GetImageFromFrame(0);
            }
        }

        public string SaveToStorage(object obj, string path, IStreamProvider streamProvider, bool dontGenerateGuidButOverwrite)
        {
            if (streamProvider == null) throw new ArgumentNullException("streamProvider", "streamProvider must not be null");
            var image = obj as Image;
            ImageEncoder imageEncoder;
            // Both branches create a TIFF encoder, so black-and-white images and all other pixel
            // formats end up in the same format.
            if (image.PixelFormat.PixelFormatType == PixelFormatEnum.BlackWhite)
                imageEncoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff);
            else
                imageEncoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff);
            try
            {
                imageEncoder.AddFrame(image);
                string pathOut = path;
                Stream stream = null;
                // The provider may hand back a different path through the out argument, and that
                // value is what gets returned, so callers must keep it to read the image again.
                // The overwrite flag is passed inverted.
                stream = streamProvider.GetWriteStream(pathOut, true, out pathOut, !dontGenerateGuidButOverwrite);
                using (stream)
                    imageEncoder.Save(stream);
                return pathOut;

            }
            finally
            {
                // Runs even when AddFrame, opening the stream or Save throws, so the encoder is
                // released on every path.
                imageEncoder.Dispose();
            }
        }


        #endregion

        #region IStorageValueConverter Members


        public bool IsExternal { get; set; }

        #endregion

        #region IStorageValueConverter Members
        public string SaveToXmlWriter(object obj, System.Xml.XmlTextWriter writer)
        {
            throw new NotImplementedException();
        }

        public object ReadFromXmlReader(System.Xml.XmlTextReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IStorageValueConverter Members


        public int VersionIntroduced
        {
            get { return 0; }
        }

        #endregion
    }
}
