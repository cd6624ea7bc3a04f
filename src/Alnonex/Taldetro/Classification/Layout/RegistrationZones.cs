using System;
using System.Collections.Generic;
using System.IO;
using Alnonex.Taldetro.ImageProcessing;
using Taldetro.Classification.Layout.Properties;

namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary>
    /// Contains image used for layout analysis, previously detected layout zones and calculated projection related thumbnails.
    /// Main functionality is provided for layout detection purpose (image, layout zone, and projection creation).
    /// For storing purpose provides load/save methods that allow to store / load the data from a given stream.
    /// </summary>
    internal class RegistrationZones
    {

        #region Private variables

        private int _docTypeID;
        private Image _image;
        private byte[] _encodedImage;
        private WeakReference _imageRef;
        private List<ZoneRectangle> _zones;
        private Dictionary<int, ThumbnailProjection> _smallProjections;
        private ThumbnailProjection _largeProjection;
        private List<ProjectionTileSize> _tilesSizesX;
        private List<ProjectionTileSize> _tilesSizesY;
        private double _imageSkewAngle;

        /// <summary>
        /// Current storage version.
        /// </summary>
        public const int CurrentStorageVersion = 1;

        #endregion

        #region Constructor

        /// <summary>
        /// Standard constructor.
        /// Initializes the zone list.
        /// </summary>
        public RegistrationZones()
        {
            _zones = new List<ZoneRectangle>();
            // Projections and tile lists stay null until their Set methods run, so the Get methods
            // return null before that.
            _smallProjections = null;
            _largeProjection = null;
            _tilesSizesX = null;
            _tilesSizesY = null;
        }

        /// <summary>
        /// Constructor that loads the data from a given reader.
        /// </summary>
        /// <param name="reader">Where to read from.</param>
        /// <param name="registrationZonesVersion">Version number (stored in the layout file header).</param>
        public RegistrationZones(BinaryReader reader, int registrationZonesVersion) : this()
        {
            Load(reader, registrationZonesVersion);
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Gets the list of layout zones.
        /// </summary>
        public List<ZoneRectangle> Zones { get { return _zones; } }

        /// <summary>
        /// Doc type identifier.
        /// </summary>
        public int DocTypeID { get { return _docTypeID; } set { _docTypeID = value; } }
        
        /// <summary>
        /// Grayscale image that was used for layout analysis.
        /// </summary>
        public Image Image
        {
            get
            {
                // An image assigned through the setter always wins over loaded bytes.
                if (_image != null)
                {
                    return _image;
                }

                Image image = null;
                if (_imageRef != null)
                {
                    // Decoded images are held only weakly, so after garbage collection the bytes
                    // are decoded again on the next read. Returns null when no image was set and
                    // no bytes were loaded.
                    image = _imageRef.Target as Image;
                }
                if (image == null)
                {
                    if (_encodedImage != null)
                    {
                        image = decodeImageBytes();
                        _imageRef = new WeakReference(image);
                    }
                }

                return image;
            }
            set
            {
                _image = value;
                // Accepted resolutions are above 10 and at most 1200 dpi on each axis. For
                // example, 300 passes, while 10 and 1201 throw.
                if (_image.XResolution <= 10 || _image.XResolution > 1200)
                {
                    throw new NotSupportedException("unsupported x DPI " + _image.XResolution);
                }
                if (_image.YResolution <= 10 || _image.YResolution > 1200)
                {
                    throw new NotSupportedException("unsupported y DPI " + _image.YResolution);
                }
                // invalidate encoded image
                _encodedImage = null;
                // The weak cache is dropped too, so the getter cannot hand out an image decoded
                // from the old bytes, and Save encodes the new image.
                _imageRef = null;
            }
        }

        /// <summary>
        /// Gets or sets the image skew angle.
        /// </summary>
        public double ImageSkewAngle { get { return _imageSkewAngle; } set { _imageSkewAngle = value; } }
        #endregion

        #region Public methods
        
        /// <summary>
        /// Adds a given layout zone to the existing ones.
        /// </summary>
        /// <param name="zone">Rectangle that defines the zone.</param>
        public void AddZone(ZoneRectangle zone)
        {
            _zones.Add(zone);
        }
        
        /// <summary>
        /// Saves previously detected layout zones, the doc type identifier and the image in a given stream.
        /// Stream is expected to be opened for writing.
        /// </summary>
        /// <param name="writer">Where to save the data.</param>
        public void Save(BinaryWriter writer)
        {
            int recCount = 0;
            if (_zones != null)
            {
                recCount = _zones.Count;
            }
            // Field order is count, zones, doc type id, image length, image bytes. Load reads
            // exactly this order, so both must change together. A null zone list is written as a
            // count of 0.
            writer.Write(recCount);
            for (int i = 0; i < recCount; i++)
            {
                _zones[i].Save(writer);
            }
            writer.Write(_docTypeID);
            saveImageIntoStream(writer);
        }

        #endregion

        #region Private methods
        
        /// <summary>
        /// Loads previously detected layout zones, the doc type identifier and the encoded image from a given stream.
        /// </summary>
        /// <param name="reader">Where to load the data from.</param>
        /// <param name="registrationZonesVersion">Version number (stored in the layout file header).</param>
        private void Load(BinaryReader reader, int registrationZonesVersion)
        {
            // Older and equal versions are accepted. Only a version newer than
            // CurrentStorageVersion is rejected.
            if (registrationZonesVersion > CurrentStorageVersion)
            {
                throw new Exception(Resources.RegistrationZones_Load_Error_Version);
            }

            int recordCount = 0;
            recordCount = reader.ReadInt32();
            // A negative count marks corrupt data. A count of 0 is valid and leaves the zone list
            // empty.
            if (recordCount < 0)
            {
                throw new Exception(Resources.RegistrationZones_Load_Error_Data);
            }
            for (int i = 0; i < recordCount; i++)
            {
                ZoneRectangle zone = new ZoneRectangle(reader);
                AddZone(zone);
            }

            _docTypeID = reader.ReadInt32();
            int encImageSize = reader.ReadInt32();
            // A truncated stream gives a shorter array here instead of an exception, because
            // BinaryReader.ReadBytes returns only the bytes available. The bytes stay encoded
            // until Image is first read.
            _encodedImage = reader.ReadBytes(encImageSize);
        }

        /// <summary>
        /// Decode image in bytes.
        /// </summary>
        /// <returns>Decoded image.</returns>
        private Image decodeImageBytes()
        {
            // The stream wraps the loaded array read-only without copying it, and the decoder is
            // disposed before the stream.
            using (MemoryStream ms = new MemoryStream(_encodedImage, 0, _encodedImage.Length, false, true))
            {
                ms.Position = 0;
                using (ImageDecoder decoder = new ImageDecoder(ms))
                {
                    return decoder.GetImageFromFrame(0);
                }
            }
        }

        /// <summary>
        /// Encode image from registration zones image to bytes.
        /// </summary>
        /// <param name="ms">Memory stream.</param>
        private void encodeImageBytes(MemoryStream ms)
        {
            Dictionary<ImageFilterProperty, int> prop = new Dictionary<ImageFilterProperty, int>();
            // Only black-and-white images can be encoded. Any other pixel format makes Save throw
            // NotSupportedException when no encoded bytes are kept.
            if (Image.PixelFormat.PixelFormatType == PixelFormatEnum.BlackWhite)
            {
                prop.Add(ImageFilterProperty.CompressionLevel, 4);
            }
            else
            {
                throw new NotSupportedException(Resources.RegistrationZones_ImageNotBitonal_Error);
            }

            var imageFilterList = new List<ImageFilterPropertyValue>
            {
                new ImageFilterPropertyValue
                    {
                        PropertyType = ImageFilterProperty.CompressionLevel,
                        Value = 4
                    }
            };

            using (ImageEncoder enc = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff
                , imageFilterList
                ))
            {
                enc.AddFrame(Image, prop);
                ms.Position = 0;
                enc.Save(ms);
            }
        }

        /// <summary>
        /// Save image into stream.
        /// </summary>
        /// <param name="binWriter">Required stream.</param>
        private void saveImageIntoStream(BinaryWriter binWriter)
        {
            // Bytes kept from Load are written back unchanged, so a loaded instance saves without
            // decoding or re-encoding the image. Both branches write an int32 length and then the
            // raw bytes, which Load reads in the same order.
            if (_encodedImage != null)
            {
                binWriter.Write(_encodedImage.Length);
                binWriter.Write(_encodedImage);
            }
            else
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    encodeImageBytes(ms);
                    // GetBuffer returns the whole internal buffer, which is usually longer than
                    // the data, so only the first Length bytes are written. For example, a
                    // 10000-byte TIFF in a 16384-byte buffer writes the length 10000 and then
                    // 10000 bytes.
                    byte[] buffer = ms.GetBuffer();
                    int imageBytesCount = (int)ms.Length;
                    binWriter.Write(imageBytesCount);
                    binWriter.Write(buffer, 0, imageBytesCount);
                }
            }
        }
        #endregion

        #region Projections & Tiles

        /// <summary> Calculates the horizontal and vertical images projection. </summary>
        /// <param name="largeProjection">The large projection.</param>
        /// <returns>A dictionary that contains a set of small projections.</returns>
        public Dictionary<int, ThumbnailProjection> SetSmallProjections(ThumbnailProjection largeProjection)
        {
            if (largeProjection == null)
            {
                throw new ArgumentNullException("largeProjection");
            }
            var localSmallProjections = new Dictionary<int, ThumbnailProjection>();

            int xMargin = largeProjection.MarginLeft / 2;
            int yMargin = largeProjection.MarginTop / 2;
            // Halving uses integer division. For example, a 1001 x 1400 large projection with left
            // margin 31 gives a 500 x 700 base and an x margin of 15.
            int newWidth = largeProjection.Width / 2;
            int newHeight = largeProjection.Height / 2;
            int scaleDelta; // will contain the percentage offset relative to the 50% projection
            int scaleX;     // will contain the target width of the downscaled projection
            int scaleY;     // will contain the target height of the downscaled projection

            // create the projection on scale 50% and add it to the dictionary
            scaleDelta = 0;
            scaleX = newWidth;
            scaleY = newHeight;
            ThumbnailProjection tmpProjection = new ThumbnailProjection(xMargin, yMargin);
            tmpProjection.DownscaleProjection(largeProjection, scaleX, scaleY);
            // The dictionary ends with 13 entries keyed 0, ±2 … ±12. The keys are distinct, so Add
            // never meets a duplicate.
            localSmallProjections.Add(scaleDelta, tmpProjection);

            // create the next 6 thumbnails (2% down to 12% smaller) from the 50% projection and add them to the dictionary
            for (scaleDelta = -2; scaleDelta >= -12; scaleDelta -= 2)
            {
                // For a base width of 500, -2 gives 500 + round(-10) = 490 and -12 gives 440.
                // Math.Round rounds halves to even, so a width of 25 at -2 yields round(-0.5) = 0
                // and stays 25.
                scaleX = newWidth + (int)Math.Round((double)newWidth * scaleDelta / 100);
                scaleY = newHeight + (int)Math.Round((double)newHeight * scaleDelta / 100);
                ThumbnailProjection tmpDerivedProjection = new ThumbnailProjection(xMargin, yMargin);
                // These targets are no larger than the 50% projection, so it serves as the source.
                tmpDerivedProjection.DownscaleProjection(tmpProjection, scaleX, scaleY);
                localSmallProjections.Add(scaleDelta, tmpDerivedProjection);
            }

            // create the next 6 thumbnails (2% up to 12% larger) from the large projection and add them to the dictionary
            for (scaleDelta = 2; scaleDelta <= 12; scaleDelta += 2)
            {
                scaleX = newWidth + (int)Math.Round((double)newWidth * scaleDelta / 100);
                scaleY = newHeight + (int)Math.Round((double)newHeight * scaleDelta / 100);
                ThumbnailProjection tmpDerivedProjection = new ThumbnailProjection(xMargin, yMargin);
                // These targets exceed the 50% size (510 to 560 for a base of 500), so they are
                // taken from the large projection, which is about twice that size.
                tmpDerivedProjection.DownscaleProjection(largeProjection, scaleX, scaleY);
                localSmallProjections.Add(scaleDelta, tmpDerivedProjection);
            }

            // Each call replaces the stored set entirely.
            _smallProjections = localSmallProjections; // group into dictionary, with the % offsets as keys
                                          
            return _smallProjections;
        }

        /// <summary> Get a dictionary that contains small image projections. </summary>
        /// <returns>A dictionary that contains a set of small projections.</returns>
        public Dictionary<int, ThumbnailProjection> GetSmallProjections()
        {
            return _smallProjections;
        }

        /// <summary> Add the the large projection object. </summary>
        /// <param name="image">The image that will be used to generate projection.</param>
        /// <param name="xMargin">The number of margin pixels on X axis.</param>
        /// <param name="yMargin">The number of margin pixels on Y axis.</param>
        /// <returns> The large projection. </returns>
        public ThumbnailProjection SetLargeProjection(
            Image image,
            int xMargin,
            int yMargin)
        {
            // Only the large projection is replaced. Small projections and tile lists set earlier
            // are kept and are not recomputed.
            _largeProjection = new ThumbnailProjection(xMargin, yMargin, image);

            return _largeProjection;
        }

        /// <summary> Get the large projection. </summary>
        /// <returns> The large projection. </returns>
        public ThumbnailProjection GetLargeProjection()
        {
            return _largeProjection;
        }

        /// <summary> Build a list of VerticalProjectionTileSize. </summary>
        /// <param name="largeProjection">The large projection.</param>
        /// <param name="tileCount">The number of tiles.</param>
        /// <param name="minTileSize">Smallest allowable tile size.</param>
        /// <returns>A list of VerticalProjectionTileSize.</returns>
        public List<ProjectionTileSize> SetTilesSizesX(
            ThumbnailProjection largeProjection,
            uint tileCount,
            uint minTileSize)
        {
            if (largeProjection == null)
            {
                throw new ArgumentNullException("largeProjection");
            }
            // A null projection is rejected before any state changes. The result is stored for
            // GetTilesSizesX.
            _tilesSizesX = largeProjection.CreateTilesX(tileCount, minTileSize);
            return _tilesSizesX;
        }

        /// <summary> Get the list of VerticalProjectionTileSize. </summary>
        /// <returns> A list of VerticalProjectionTileSize. </returns>
        public List<ProjectionTileSize> GetTilesSizesX()
        {
            return _tilesSizesX;
        }

        /// <summary> Build a list of HorizontalProjectionTileSize. </summary>
        /// <param name="largeProjection">The large projection.</param>
        /// <param name="tileCount">The number of tiles.</param>
        /// <param name="minTileSize">Smallest allowable tile size.</param>
        /// <returns>A list of HorizontalProjectionTileSize.</returns>
        public List<ProjectionTileSize> SetTilesSizesY(
            ThumbnailProjection largeProjection,
            uint tileCount,
            uint minTileSize)
        {
            if (largeProjection == null)
            {
                throw new ArgumentNullException("largeProjection");
            }
            // A null projection is rejected before any state changes. The result is stored for
            // GetTilesSizesY.
            _tilesSizesY = largeProjection.CreateTilesY(tileCount, minTileSize);
            return _tilesSizesY;
        }

        /// <summary> Get the list of HorizontalProjectionTileSize. </summary>
        /// <returns> A list of HorizontalProjectionTileSize. </returns>
        public List<ProjectionTileSize> GetTilesSizesY()
        {
            return _tilesSizesY;
        }
        #endregion
    }
}
