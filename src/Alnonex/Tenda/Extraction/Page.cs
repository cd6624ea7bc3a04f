using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Alnonex.Taldetro;
using Alnonex.Tenda.Common;
using Alnonex.Tenda.Common.Configuration;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.Extraction.Util;
using Path = System.IO.Path;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Page class holds extraction results of a page, OCR information,
    /// image and some page metadata.
    /// </summary>
    public class Page : ModelObject
    {
        ReadOnlyCollection<Word> _readOnlyWords;
        ReadOnlyCollection<TextLine> _readOnlyTextLines;
        /// <summary>
        /// These record which OCR lists the read-only views wrap, so the getters can tell when
        /// PageOCR's lists have been replaced.
        /// </summary>
        private List<Word> _readOnlyWordsBuiltOn;
        private List<TextLine> _readOnlyTextLinesBuiltOn;
        /// <summary>
        /// This is a weak reference, so a loaded image can be collected and later reloaded through
        /// GetPageImage.
        /// </summary>
        WeakReference _imageRef;
        string _documentFolder;
        // are we using the weak reference or the provider for loading the images
        IImageProvider _imageProvider;
        // Need to store this image-provider-specific information somewhere
        int _defaultImageFrameIndex;
        string _documentTag;
        // char width
        private int? _charWidth;

        /// <summary>
        /// Unlike the other properties, this is kept in a plain field and not through
        /// GetValue/SetValue.
        /// </summary>
        public int? CharWidth
        {
            get { return _charWidth; }
            set { _charWidth = value; }
        }
        #region Constructors
        protected override string GetStorageFolder()
        {
            return "Pages";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Page">Page</see> class.
        /// </summary>
        public Page(TextLineAnalyzer lineAnalyzer)
            : this()
        {
            TextLineAnalizer = lineAnalyzer;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Page">Page</see> class.
        /// </summary>
        public Page()
        {
            // Both properties are delayed, so the image and OCR data are only read from storage on
            // first access.
            SetAttributeForProperty(
                "StoredImage",
                new StorageConverterAttribute(typeof(ImageStorageConverter))
                {
                    IsBinary = true,
                    IsDelayed = true
                });
            SetAttributeForProperty(
                "PageOCR",
                new StorageConverterAttribute(typeof(OCRDataStorageConverter))
                {
                    IsBinary = false,
                    IsDelayed = true
                });
            TextLineAnalizer = new TextLineAnalyzer();
            this._charWidth = null;
        }

        /// <summary>
        /// Connects the text lines of loaded OCR data with the page words.
        /// </summary>
        protected override void AfterDeserialization()
        {
            GetUpdatedLinesWithPageWords();
        }

        void ApplyPageWordsToTextLines(List<TextLine> lines)
        {
            foreach (TextLine textLine in lines)
            {
                // Every line shares the same word list instance with the page.
                textLine.PageWords = InternalWords;
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// This method is called from the <see cref="Page.Image"/> property (public getter).
        /// The image is taken, in this order, from:
        ///   1. the weak reference to an already loaded image
        ///   2. the image stored in the document
        ///   3. the image file
        ///   4. the image provider
        /// </summary>
        private Alnonex.Taldetro.Image GetPageImage()
        {
            Alnonex.Taldetro.Image image = null;
            if (_imageRef != null)
            {
                image = _imageRef.Target as Alnonex.Taldetro.Image;
                if (image != null)
                {
                    return image;
                }
            }
            // Sources are tried in order, and the first that yields an image wins. A stored image
            // hides the file, and the file hides the provider.
            try
            {
                if (StoredImage != null)
                {
                    image = StoredImage;
                    _imageRef = new WeakReference(image);
                    return image;
                }
                if (!String.IsNullOrEmpty(ImageFilename))
                {
                    image = LoadImageFromFile();
                    if (image != null)
                    {
                        _imageRef = new WeakReference(image);
                    }
                    return image;
                }
                if (_imageProvider != null)
                {
                    // Store the image into weak reference, if possible
                    image = _imageProvider.LoadPageImage(_defaultImageFrameIndex, _documentTag, StoredXResolution, StoredYResolution);
                    if (image != null)
                    {
                        _imageRef = new WeakReference(image);
                    }
                }
            }
            finally
            {
                // The PixelWidth getter can itself load the image. Because the weak reference is
                // already set above, that nested load returns the cached image from the first
                // branch, and the properties are filled only once.
                if (image != null && PixelWidth == 0)
                {
                    UpdatePageProperties(image);
                }
            }
            return image;
        }

        /// <summary>
        /// This overwrites any size and resolution already set with the image's own values.
        /// </summary>
        internal void UpdatePageProperties(Alnonex.Taldetro.Image image)
        {
            PixelWidth = image.Width;
            PixelHeight = image.Height;
            XResolution = image.XResolution;
            YResolution = image.YResolution;
        }

        internal Alnonex.Taldetro.Image LoadImageFromFile()
        {
            string filename = ImageFilename;
            if (String.IsNullOrEmpty(filename))
            {
                return null;
            }
            // A relative filename is resolved against the document folder. GetAbsolutePath throws
            // InvalidOperationException when no folder is set.
            if (!Path.IsPathRooted(filename))
            {
                filename = GetAbsolutePath();
            }
            Alnonex.Taldetro.Image image = null;
            if (!String.IsNullOrEmpty(filename))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(filename))
                    {
                        ImageDecoder decoder = new ImageDecoder(stream);
                        image = decoder.GetImageFromFrame(ImageFrameIndex);
                    }
                }
                catch (FileNotFoundException)
                {
                    // Only a missing file yields null here. Other I/O or decoding exceptions
                    // propagate.
                    image = null;
                }
            }
            // The weak reference is kept pointing at the result. After a failed load it refers to
            // null, so IsImageLoaded reports false.
            if((image != null && _imageRef == null) || 
                (_imageRef != null && (_imageRef.Target != image)))
            {
                _imageRef = new WeakReference(image);
            }
            return image;
        }

        /// <summary>
        /// Makes the image filename relative to a folder. 
        /// This is used to keep the document zip file relocatable.
        /// </summary>
        /// <param name="toFolder">To folder.</param>
        internal void MakeRelative(string toFolder)
        {
            if (String.IsNullOrEmpty(toFolder))
            {
                throw new ArgumentNullException("toFolder", "Folder must be provided");
            }
            if (String.IsNullOrEmpty(ImageFilename))
            {
                throw new InvalidOperationException(
                    "Cannot make relative a page without filename");
            }
            // On the first call there is no previous folder, so a relative filename is taken as
            // already relative to toFolder.
            string oldFolder = _documentFolder ?? toFolder;
            _documentFolder = toFolder;
            // keep ImageFilename in sync
            if (Path.IsPathRooted(ImageFilename))
            {
                ImageFilename = MakeRelativeFileName(ImageFilename, _documentFolder);
            }
            else
            {
                // For example, old folder C:\a, filename img\p1.tif and toFolder C:\b give
                // C:\a\img\p1.tif, which becomes ..\a\img\p1.tif.
                string absolutePath = Path.Combine(oldFolder, ImageFilename);
                ImageFilename = MakeRelativeFileName(absolutePath, _documentFolder);
            }
        }

        
        internal string GetAbsolutePath()
        {
            if (String.IsNullOrEmpty(_documentFolder))
            {
                throw new InvalidOperationException("document folder must be set to get the absolute path");
            }
            return Path.Combine(_documentFolder, ImageFilename);
        }

        void RebuildReadOnlyTextLines(List<TextLine> value)
        {
            if (value == null)
            {
                _readOnlyTextLines = null;
            }
            else
            {
                _readOnlyTextLines = value.AsReadOnly();
                _readOnlyTextLinesBuiltOn = value;
            }
        }

        void RebuildReadOnlyWords(List<Word> value)
        {
            if (value == null)
            {
                _readOnlyWords = null;
            }
            else
            {
                _readOnlyWords = value.AsReadOnly();
                _readOnlyWordsBuiltOn = value;
            }
            ConnectPageWords();
        }

        /// <summary>
        /// Sets the flag if the image is saved in the document (zip file).
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void SetImageIsSavedInDocument(bool value)
        {
            if (value)
            {
                StoredImage = Image;
            }
            else
            {
                StoredImage = null;
            }
        }

        internal static string MakeRelativeFileName(string file, string folder)
        {
            // Uri.MakeRelativeUri treats a last segment without a trailing slash as a file. With
            // folder C:\docs and file C:\docs\img\p1.tif this adds the separator and gives
            // img\p1.tif instead of docs\img\p1.tif.
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folder += Path.DirectorySeparatorChar;
            }
            // Both file and folder must be absolute paths, because a relative path makes the Uri
            // constructor throw UriFormatException.
            Uri uri = new Uri(file);
            // UnescapeDataString turns escapes such as %20 back into the original characters.
            string result = Uri.UnescapeDataString(new Uri(folder)
                .MakeRelativeUri(uri).OriginalString);
            //Switch / to \
            result = result.Replace('/', Path.DirectorySeparatorChar);
            return result;
        }

        /// <summary>
        /// Assigns OCR words to this Page. The OCR quality level should be in sync with
        /// the image and the OCR character data as it is also used when deciding which
        /// extraction fields to fill.
        /// </summary>
        /// <param name="words">The words.</param>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists",
            Justification = "Using List<T> is faster because it does not require any transformation")]
        public void SetWords(List<Word> words)
        {
            if (words == null)
            {
                throw new ArgumentNullException("words");
            }
            // PageOCR must exist before InternalWords and InternalTextLines are set, because both
            // dereference it.
            if (PageOCR == null)
            {
                PageOCR = new PageOCRData();
            }
            InternalWords = words;
            // Words are bound to this page before line analysis. Without an analyzer, the existing
            // text lines are kept unchanged.
            ConnectPageWords();
            if (TextLineAnalizer != null)
            {
                InternalTextLines = TextLineAnalizer.AnalyzeLines(words);
            }
        }

        void ConnectPageWords()
        {
            if (InternalWords != null)
            {
                foreach (Word word in InternalWords)
                {
                    word.OwnerPage = this;
                }
            }
        }

        /// <summary>
        /// This messy little set of methods implement lazy loaded proeprties 
        /// that update text line and page word references on their own
        /// </summary>
        private List<TextLine> InternalTextLines
        {
            get
            {
                return PageOCR.TextLines;
            }
            set
            {
                if (PageOCR.TextLines != value)
                {
                    PageOCR.TextLines = value;
                    // The view is replaced here, but the built-on field is not updated. The next
                    // TextLines read therefore rebuilds it once more.
                    _readOnlyTextLines = (value == null) ? null : value.AsReadOnly();
                    NotifyModification(this, "TextLines");
                }
            }
        }

        private List<Word> InternalWords
        {
            get
            {
                return PageOCR.Words;
            }
            set
            {
                if (PageOCR.Words != value)
                {
                    PageOCR.Words = value;
                    // The built-on field is not updated here, so the next Words read rebuilds the
                    // view and sets OwnerPage on each word again.
                    _readOnlyWords = (value == null) ? null : value.AsReadOnly();
                    NotifyModification(this, "Words");
                }
            }
        }

        /// <summary>
        /// Gets the text lines from OCR output.
        /// Word lines are only available if the OCR was created with extended engine.
        /// </summary>
        /// <value>The text lines.</value>
        public ReadOnlyCollection<TextLine> TextLines
        {
            get
            {
                if (PageOCR == null)
                {
                    return null;
                }
                // Lazily rebuild if needed
                if (_readOnlyTextLinesBuiltOn != InternalTextLines)
                {
                    RebuildReadOnlyTextLines(InternalTextLines);
                }
                return _readOnlyTextLines;
            }
        }

        /// <summary>
        /// Gets the words from OCR output
        /// </summary>
        /// <value>The words.</value>
        public ReadOnlyCollection<Word> Words
        {
            get
            {
                if (PageOCR == null)
                {
                    return null;
                }
                // Lazily rebuild if needed
                if (_readOnlyWordsBuiltOn != InternalWords)
                {
                    // Rebuilding the view also sets OwnerPage on every word.
                    RebuildReadOnlyWords(InternalWords);
                }
                return _readOnlyWords;
            }
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets or sets the text line analyzer.
        /// </summary>
        /// <value>The text line analyzer.</value>
        internal TextLineAnalyzer TextLineAnalizer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the image of this page. Setting the image also stores
        /// it in the document.
        /// </summary>
        /// <value>The image.</value>
        public Alnonex.Taldetro.Image Image
        {
            // StoredImage property returns only images that are
            // actually stored into the document (zip)
            get
            {
                Alnonex.Taldetro.Image image = GetPageImage();
                return image;
            }
            set
            {
                // The weak reference is set first, so SetImageIsSavedInDocument, which reads
                // Image, picks up a non-null value here and stores it in the document.
                _imageRef = new WeakReference(value);
                SetImageIsSavedInDocument(true);
                NotifyModification(this, "Image");
            }
        }

        /// <summary>
        /// Is the image currently loaded to memory?
        /// </summary>
        public bool IsImageLoaded
        {
            get
            {
                // Only checks whether the weak reference's target is still alive; this never
                // triggers a load.
                if (_imageRef != null
                    && _imageRef.IsAlive)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the image (regardless of image storing state).
        /// </summary>
        /// <value>The stored page image.</value>
        protected internal Alnonex.Taldetro.Image StoredImage
        {
            get
            { 
                return GetValue<Alnonex.Taldetro.Image>("StoredImage"); 
            }
            set
            { 
                SetValue<Alnonex.Taldetro.Image>("StoredImage", value); 
            }
        }

        /// <summary>
        /// Gets or sets the name of the file that is referred to by this page.
        /// </summary>
        /// <value>The name of the file.</value>
        public string ImageFilename
        {
            get 
            {
                // A rooted stored path is returned relative to the document folder once that
                // folder is known.
                string innerFilename = GetValue<string>("ImageFilename");
                // If a document folder is known, rooted paths are made relative to it
                if (_documentFolder != null && Path.IsPathRooted(innerFilename))
                {
                    innerFilename = MakeRelativeFileName(innerFilename, _documentFolder);
                }
                return innerFilename;                        
            }
            set
            {
                // If a document folder is known, rooted paths are made relative to it
                if (_documentFolder != null && Path.IsPathRooted(value))
                {
                    value = MakeRelativeFileName(value, _documentFolder);
                }
                SetValue<string>("ImageFilename", value); 
            }
        }

        /// <summary>
        /// Gets or sets the index of the frame in the multiframe image (TIFF, for example)
        /// </summary>
        /// <value>The index of the image frame.</value>
        public int ImageFrameIndex
        {
            get 
            { 
                return GetValue<int>("ImageFrameIndex"); 
            }
            set 
            { 
                SetValue<int>("ImageFrameIndex", value); 
            }
        }

        /// <summary>
        /// Gets or sets the skew angle of this page.
        /// </summary>
        /// <value>The skew angle.</value>
        public double SkewAngle
        {
            get 
            { 
                return GetValue<double>("SkewAngle"); 
            }
            set 
            { 
                SetValue<double>("SkewAngle", value); 
            }
        }

        /// <summary>
        /// Gets or sets the width of the image from which the page was generated.
        /// If this is not defined it will be updated from the image and
        /// will be available after loading the image.
        /// </summary>
        /// <value>The width of the pixel.</value>
        public int PixelWidth
        {
            get 
            {
                UpdatePagePropertiesIfNecessary();
                return GetValue<int>("PixelWidth"); 
            }
            set 
            { 
                SetValue<int>("PixelWidth", value); 
            }
        }

        void UpdatePagePropertiesIfNecessary()
        {
            // The raw value is read, because the PixelWidth getter would call back into this
            // method. Zero means the size is not yet known.
            if (GetValue<int>("PixelWidth") == 0)
            {
                // try to get the page properties from the image
                Alnonex.Taldetro.Image image = Image;
                if (image != null)
                {
                    UpdatePageProperties(image);
                }
            }
        }

        /// <summary>
        /// Gets or sets the height of the image from which the page was generated.
        /// If this is not defined it will be updated from the image and
        /// will be available after loading the image.
        /// </summary>
        /// <value>The height in pixels.</value>
        public int PixelHeight
        {
            get 
            {
                UpdatePagePropertiesIfNecessary();
                return GetValue<int>("PixelHeight");
            }
            set 
            { 
                SetValue<int>("PixelHeight", value); 
            }
        }

        /// <summary>
        /// Gets or sets the resolution in dots per inch of the image.
        /// </summary>
        /// <value>The DPI.</value>
        public double XResolution
        {
            get 
            {
                UpdatePagePropertiesIfNecessary();
                // The getter, the setter and StoredXResolution must use the same key string.
                double xRes = GetValue<double>("XResultion");
                return xRes; 
            }
            set 
            { 
                SetValue<double>("XResultion", value); 
            }
        }

        /// <summary>
        /// This reads the raw value without calling UpdatePagePropertiesIfNecessary, so it never
        /// loads the image.
        /// </summary>
        double StoredXResolution { get { return GetValue<double>("XResultion"); } }

        /// <summary>
        /// Gets or sets the resolution in dots per inch of the image.
        /// </summary>
        /// <value>The DPI.</value>
        public double YResolution
        {
            get 
            {
                UpdatePagePropertiesIfNecessary();
                return GetValue<double>("YResultion"); 
            }
            set 
            { 
                SetValue<double>("YResultion", value); 
            }
        }

        double StoredYResolution { get { return GetValue<double>("YResultion"); } }

        /// <summary>
        /// Gets or sets the page OCR data.
        /// </summary>
        /// <value>The page OCR data.</value>
        internal PageOCRData PageOCR
        {
            get
            {
                PageOCRData pageData = GetUpdatedLinesWithPageWords();
                return pageData;
            }
            set
            {
                SetValue<PageOCRData>("PageOCR", value);
            }
        }

        private PageOCRData GetUpdatedLinesWithPageWords()
        {
            // The loaded flag is read before GetValue, because GetValue performs the delayed load.
            // Only the first access after loading from storage links the text lines to the page
            // words.
            bool wasLoaded = GetIsLoaded("PageOCR");
            PageOCRData pageData = GetValue<PageOCRData>("PageOCR");
            if (!wasLoaded && pageData != null)
            {
                // This page data was loaded from the storage, we need to
                // fill in the textline.PageWords property
                ApplyPageWordsToTextLines(pageData.TextLines);
            }
            return pageData;
        }

        /// <summary>
        /// Are OCR words available for this page?
        /// </summary>
        public bool HasOCR
        {
            get
            {
                // This is false when there is no OCR data or its word list is null.
                return Words != null;
            }
        }

        #endregion Properties


        /// <summary>
        /// Tells the image provider which document and frame this page belongs to.
        /// </summary>
        /// <param name="provider">The image provider.</param>
        /// <param name="frameIndex">The frame index of the page image.</param>
        /// <param name="documentTag">The tag of the document.</param>
        public void SetImageProvider(IImageProvider provider, int frameIndex, string documentTag)
        {
            // The provider is used only when there is neither a stored image nor an image
            // filename. Its frame index is separate from ImageFrameIndex.
            _imageProvider = provider;
            _defaultImageFrameIndex = frameIndex;
            _documentTag = documentTag;
        }
    }
}
