/*
 * Holds one page's text layout (paragraphs, text lines, OCR words and zone matches) and obtains
 * the page image on demand. The image comes from a directly set image, an image provider or an
 * image file path. Loaded images are rotated by the page's accumulated RotationType and cached
 * through weak references. A bitonal copy is derived from the page image by conversion, cached the
 * same way and written into the owning document's package as a TIFF part. Page metadata and layout
 * go to a PageMain.xml part under a caller-given base path, and OCR words go to a separate
 * OCRWords.xml part that is loaded and saved on its own. Rotating or re-orienting the page clears
 * the bitonal cache and sets the layout version back to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Packaging;
using System.Collections.ObjectModel;
using Alnonex.Taldetro;
using Alnonex.Taldetro.ImageProcessing;
using Alnonex.Taldetro.LineAnalysis;
using System.Xml;
using Alnonex.Gavia.DB;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Taldetro.PDF;


namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents a Page in a Document object. It contains all the Text Items of the Page
    /// </summary>
    public class Page
    {
        #region XML Constants and Entries URL
        internal const string XML_ELEMENT_PAGE = "Page";
        private const string XML_ATTRIBUTE_PAGE_NUMBER = "number";
        /// <summary>
        /// Written as "1" or "0" and read back with ReadContentAsBoolean, which accepts both forms.
        /// </summary>
        private const string XML_ATTRIBUTE_LAYOUT_INFO = "layoutInfo";
        private const string XML_ATTRIBUTE_LAYOUT_VERSION = "layoutVersion";
        private const string XML_ATTRIBUTE_LAYOUT_PARAMS_HASH = "layoutParamsHash";
        private const string XML_ATTRIBUTE_IMAGEFILENAME = "filename";
        private const string XML_ATTRIBUTE_FRAMEINDEX = "frameIndex";
        private const string XML_ATTRIBUTE_ROTATION = "rot";
        private const string XML_ATTRIBUTE_XRESOLUTION = "xres";
        private const string XML_ATTRIBUTE_YRESOLUTION = "yres";
        private const string XML_ATTRIBUTE_WIDTH = "w";
        private const string XML_ATTRIBUTE_HEIGHT = "h";
        /// <summary>
        /// Although named as an element, this is written and read as an attribute of the Page
        /// element, and it is written only when the value is true.
        /// </summary>
        private const string XML_ELEMENT_HASBITONAL = "hasBitonal";
        private const string XML_ELEMENT_PARAGRAPHS = "Paragraphs";
        private const string XML_ELEMENT_OCRWORDS = "OCRWords";
        private const string XML_ELEMENT_TEXTLINES = "TextLines";


        /// <summary>
        /// PageMain.xml is placed under the pageBasePath that Save and Load receive. OCRWords.xml
        /// and Bitonal.tif are placed under "/Pages/Page{n}/", where n is the page number, so for
        /// page 3 the bitonal part is "/Pages/Page3/Bitonal.tif".
        /// </summary>
        internal const string PageEntryURL = "PageMain.xml";
        internal const string OCRWordsEntryURL = "OCRWords.xml";
        internal const string BitonalEntryURL = "Bitonal.tif";
        #endregion
        /// <summary>
        /// Written unchanged into the layoutParamsHash attribute, so a page with no hash set saves
        /// an empty attribute value.
        /// </summary>
        private string _layoutParamsHashCode = string.Empty;
        /// <summary>
        /// Set by ReplaceParagraphs and by XML loading. Rotate, ResetPageRotation,
        /// ResetOrientation, ClearPageLayout and ResetPageLayout set it back to 0.
        /// </summary>
        private int _currentLayoutAnalysisVersion;

        /// <summary>
        /// The Replace methods and SetOCRWords swap in a new collection and a new read-only
        /// wrapper. Any wrapper a caller obtained earlier keeps showing the old collection and
        /// receives no later change notifications.
        /// </summary>
        private ObservableCollection<Paragraph> _paragraphItems;
        private ReadOnlyObservableCollection<Paragraph> _readOnlyParagraphItems;
        private ObservableCollection<TextLine> _textLines;
        private ReadOnlyObservableCollection<TextLine> _readOnlyTextLines;
        private int _pageNumber;
        private bool _hasLayoutInformation;
        /// <summary>
        /// A null list means the OCR words have not been loaded, and ResetPageLayout then asks the
        /// owner document to load them. An empty list means they count as loaded but contain no
        /// words.
        /// </summary>
        private List<OCRWord> _ocrWords;
        /// <summary>
        /// True only after the bitonal TIFF was written to the package, or when the loaded XML says
        /// so. Any change to the image or its rotation sets it back to false.
        /// </summary>
        private bool _hasBitonalInPackage;
        private bool _skipPage;
        private List<ZoneMatch> _zoneMatches;
        private Document _ownerDocument;
        private IImageProvider _imageProvider;
        private string _documentTag;
        private string _documentBasePath;
        private Image _pageImage;
        /// <summary>
        /// Images loaded from a provider or file, and derived bitonal images, are held only weakly.
        /// After garbage collection they are rebuilt on the next request, including the rotation
        /// step.
        /// </summary>
        private WeakReference _weakRefPageImage;
        private WeakReference _weakRefBitonalPageImage;
        private bool _hasPageImage;
        private int _defaultImageFrameIndex;
        private string _defaultImagePath;
        private double _xresolution;
        private double _yresolution;
        private int _pageWidth;
        private int _pageHeight;
        /// <summary>
        /// Starts as Unknown. AddToSumOfRotations treats Unknown the same as NoRotation, so the
        /// first Rotate call simply stores its argument.
        /// </summary>
        private RotationType _rotationType = RotationType.Unknown;

        /// <summary>
        /// Gets the ReadOnlyObservableCollection collection of TextItems bellonging to this page.
        /// </summary>
        /// <value>
        /// The ReadOnlyObservableCollection collection of TextItems bellonging to this page.
        /// </value>
        public ReadOnlyObservableCollection<Paragraph> Paragraphs
        {
            get { return _readOnlyParagraphItems; }
        }

        public ReadOnlyObservableCollection<TextLine> TextLines
        {
            get { return _readOnlyTextLines; }
        }

        public List<ZoneMatch> ZoneMatches
        {
            get { return _zoneMatches; }
        }

        public int PageNumber
        {
            get { return _pageNumber; }
            internal set { _pageNumber = value; }
        }

        /// <summary>
        /// Reads and writes the same field as PageNumber, so both properties always return the same
        /// value.
        /// </summary>
        public int PageIndex
        {
            get { return _pageNumber; }
            internal set { _pageNumber = value; }
        }

        /// <summary>
        /// Builds a new list on every call by flattening paragraphs, then sentences, then words.
        /// Unlike GetPageWords, it does not add the component words of a Phrase.
        /// </summary>
        public List<Word> PageWords
        {
            get 
            {
                return
                    (from p in _paragraphItems from s in p.Sentences from w in s.Words select w).ToList();
            }
        }

        public bool HasLayoutInformation
        {
            get { return _hasLayoutInformation; }
            set { _hasLayoutInformation = value; }
        }

        public int LayoutAnalysisVersion
        {
            get { return _currentLayoutAnalysisVersion; }
        }

        public string LayoutParamsHashCode
        {
            get { return _layoutParamsHashCode; }
            internal set { _layoutParamsHashCode = value; }
        }

        internal Document OwnerDocument 
        {
            get { return _ownerDocument; }
            set { _ownerDocument = value; }
        }
               
        public double XResolution
        {
            get { return _xresolution; }
            set { _xresolution = value; }
        }

        public double YResolution
        {
            get { return _yresolution; }
            set { _yresolution = value; }
        }

        public int PageWidth
        {
            get { return _pageWidth; }
            set { _pageWidth = value; }
        }

        public int PageHeight
        {
            get { return _pageHeight; }
            set { _pageHeight = value; }
        }

        public RotationType RotationType { 
            get { return _rotationType; }
            internal set { _rotationType = value; } 
        }

        /// <summary>
        /// XML loading sets _defaultImagePath but not _hasPageImage. The path check lets a page
        /// loaded from XML that names an image file still report that it has one.
        /// </summary>
        public bool HasPageImage 
        { 
            get 
            {
                if (_hasPageImage)
                    return true;
                else if (_defaultImagePath != null)
                    return true;
                else
                    return false;
            } 
        }

        /// <summary>
        /// The stored path may be relative, as read from XML. It is resolved against the document
        /// base path each time it is read.
        /// </summary>
        public string DefaultImagePath 
        {
            get
            {
                if (_defaultImagePath == null)
                    return null;

                return MakeAbsoluteImagePath(_defaultImagePath);
            }
        }

        public int DefaultImageFrameIndex { get { return _defaultImageFrameIndex; } }

        public bool SkipPage { get { return _skipPage; } set { _skipPage = value; } }

        /// <summary>
        /// May be null when the words have not been loaded, so callers must check for null before
        /// enumerating.
        /// </summary>
        internal List<OCRWord> OCRWords { get { return _ocrWords; } }





        /// <summary>
        /// Initializes a new instance of the <see cref="Page"/> class that is a 
        /// collectino of TextItems(Sentences, Paragraphs).
        /// </summary>
        public Page()
        {
            _paragraphItems = new ObservableCollection<Paragraph>();
            _readOnlyParagraphItems = new ReadOnlyObservableCollection<Paragraph>(_paragraphItems);

            _textLines = new ObservableCollection<TextLine>();
            _readOnlyTextLines = new ReadOnlyObservableCollection<TextLine>(_textLines);

            // Null rather than an empty list, so a new page counts as having no OCR words loaded.
            _ocrWords = null;
            _zoneMatches = new System.Collections.Generic.List<ZoneMatch>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Page"/> class.
        /// </summary>
        /// <param name="paragraphs"></param>
        /// <param name="pageNumber">The page number.</param>
        public Page(IList<Paragraph> paragraphs, int pageNumber)
        {
            if (paragraphs == null)
                throw new ArgumentNullException("paragraphs");

            // Only negative numbers are rejected; zero passes.
            if (pageNumber < 0)
                throw new ArgumentException("Page number must be a positive number", "pageNumber");


            // Ownership is set on the caller's items before they are copied into the new
            // observable collection. The caller's list itself is not kept, and _ocrWords stays
            // null.
            foreach (Paragraph ti in paragraphs)
                ti.OwnerPage = this;

            _paragraphItems = new ObservableCollection<Paragraph>(paragraphs);
            _readOnlyParagraphItems = new ReadOnlyObservableCollection<Paragraph>(_paragraphItems);

            _textLines = new ObservableCollection<TextLine>();
            _readOnlyTextLines = new ReadOnlyObservableCollection<TextLine>(_textLines);

            _zoneMatches = new System.Collections.Generic.List<ZoneMatch>();


            _pageNumber = pageNumber;
        }

        /// <summary>
        /// Chains to the parameterless constructor so that internalLoadXml can append to empty
        /// collections. The reader must be positioned on the Page element, because its attributes
        /// and its name, which is used to find the end tag, are read from the current node.
        /// </summary>
        internal Page(XmlTextReader reader)
            :this()
        {
            internalLoadXml(reader);
        }

        #region Public Class Methods

        /// <summary>
        /// A strongly held image takes precedence over every other source in GetPageImage and is
        /// returned without applying RotationType. The rotation and the bitonal cache are left as
        /// they were.
        /// </summary>
        public void SetPageImage(Image pageImage)
        {
            _pageImage = pageImage;

            _hasPageImage = true;
        }

        /// <summary>
        /// Drops every cached image and the bitonal flag, and sets the rotation to Unknown so a new
        /// file is not treated as already rotated. A previously set image provider is not cleared
        /// and is still tried before this path in GetPageImage.
        /// </summary>
        public void SetPageImage(string imageFilename, int imageFrameIndex)
        {
            _hasPageImage = true;

            _defaultImagePath = imageFilename;
            _defaultImageFrameIndex = imageFrameIndex;

            _pageImage = null;
            _weakRefPageImage = null;
            _weakRefBitonalPageImage = null;
            _hasBitonalInPackage = false;

            _rotationType = RotationType.Unknown;
        }

        /// <summary>
        /// Leaves _pageImage and any live weak image reference in place, so an image already cached
        /// is still returned before the provider is asked.
        /// </summary>
        public void SetImageProvider(IImageProvider provider, int frameIndex, string documentTag)
        {
            _imageProvider = provider;
            _defaultImageFrameIndex = frameIndex;
            _documentTag = documentTag;

            _hasPageImage = true;
        }

        /// <summary>
        /// Sources are tried in order: the strong image, then a still-live weak reference, then the
        /// provider, then the file path. Only freshly loaded images are rotated by RotationType and
        /// cached weakly. The result is null when no source yields an image.
        /// </summary>
        public Image GetPageImage()
        {
            Image pageImage = null;

            if (_pageImage != null)
                return _pageImage;
            else if (_weakRefPageImage != null)
            {
                pageImage = _weakRefPageImage.Target as Image;

                if (pageImage != null)
                    return pageImage;
            }

            if (_imageProvider != null)
            {
                pageImage = _imageProvider.LoadPageImage(_defaultImageFrameIndex, _documentTag, _xresolution, _yresolution);
                if (pageImage != null)
                {
                    pageImage = pageImage.Rotate(RotationType);
                    _weakRefPageImage = new WeakReference(pageImage);
                }
                // A provider result is returned even when it is null, without falling back to the
                // file path.
                return pageImage;
            }
            else if (_defaultImagePath != null)
            {
                pageImage = InternalLoadImage(_defaultImagePath, _defaultImageFrameIndex);

                if (pageImage != null)
                {
                    pageImage = pageImage.Rotate(RotationType);
                    _weakRefPageImage = new WeakReference(pageImage);
                }
            }

            return pageImage;
        }

        /// <summary>
        /// Images already in memory are rotated by the new step only, while images loaded later are
        /// rotated by the accumulated RotationType in GetPageImage. OCR words become an empty list
        /// rather than null, and the layout version drops to zero. For example, a page at Clockwise
        /// that is rotated Clockwise ends at Upsidedown.
        /// </summary>
        public void Rotate(RotationType rotationType)
        {
            Image rotatedImage = null;

            if (_pageImage != null)
            {
                _pageImage = _pageImage.Rotate(rotationType);
            }

            if (_weakRefPageImage != null)
            {
                rotatedImage = _weakRefPageImage.Target as Image;
                if (rotatedImage != null)
                    _weakRefPageImage = new WeakReference(rotatedImage.Rotate(rotationType));
            }

            // Must run after the in-memory images are rotated and before anything else changes
            // _rotationType, because AddToSumOfRotations combines the step with the current value.
            AddToSumOfRotations(rotationType);
            _hasBitonalInPackage = false;

            _weakRefBitonalPageImage = null;

            // After this the OCR word list is empty but not null. A later ResetPageLayout
            // therefore does not reload the words from the document and returns false.
            ResetOCRWords();
            ResetPageLayoutVersionToZero();
        }

        public void ResetPageRotation()
        {
            RotationType rotationType = RotationType;
            // Quarter turns are swapped and Upsidedown is its own inverse. NoRotation and Unknown
            // fall through with the current value, which is then passed to Image.Rotate unchanged.
            switch (RotationType)
            {
                case RotationType.Clockwise:
                    rotationType = RotationType.Counterclockwise;
                    break;
                case RotationType.Counterclockwise:
                    rotationType = RotationType.Clockwise;
                    break;
                case RotationType.Upsidedown:
                    rotationType = RotationType.Upsidedown;
                    break;
            }

            Image rotatedImage = null;

            if (_pageImage != null)
            {
                _pageImage = _pageImage.Rotate(rotationType);
            }

            if (_weakRefPageImage != null)
            {
                rotatedImage = _weakRefPageImage.Target as Image;
                if (rotatedImage != null)
                    _weakRefPageImage = new WeakReference(rotatedImage.Rotate(rotationType));
            }

            // Unlike ResetOrientation, which sets Unknown, this marks the page as explicitly
            // unrotated.
            _rotationType = RotationType.NoRotation;
            _hasBitonalInPackage = false;

            _weakRefBitonalPageImage = null;

            ResetOCRWords();
            ResetPageLayoutVersionToZero();
        }

        /// <summary>
        /// Gets the bitonal (Monochrome/Black &amp; White) version of a page. If the page is already bitonal it will be
        /// the same image returned by GetPageImage, if it isn't, hence the page is color or grayscale, the method will
        /// check if a bitonal version - with the BitonalEntryUrl - is contained in the Document package.
        /// If the document package doesn't conain the entry for the bitonal image of the page, then, the method will
        /// create the bitonal image, add it to an internal cache of the page and store it in the document package
        /// when the document file exists.
        /// </summary>
        /// <returns>A Bitonal version for the page in use.</returns>
        /// <seealso cref="Alnonex.Taldetro.Image"/>
        public Image GetBitonalPageImage()
        {
            Image bitonalImage;

            // A bitonal image that is still alive in the weak cache is returned before any package
            // access or conversion.
            if (_weakRefBitonalPageImage != null)
            {
                bitonalImage = _weakRefBitonalPageImage.Target as Image;

                if (bitonalImage != null)
                    return bitonalImage;
            }

            // Any failure while reading the package is swallowed, and the method falls through to
            // converting the page image.
            if (_hasBitonalInPackage)
            {
                try
                {
                    bitonalImage = internalLoadBitonalImage();
                    if (bitonalImage != null)
                    {
                        _weakRefBitonalPageImage = new WeakReference(bitonalImage);
                        return bitonalImage;
                    }

                }
                catch (Exception) { }
            }


            Image pageImage = GetPageImage();

            if (pageImage == null)
                return null;

            // A page that is already black and white is cached and returned as the same instance.
            // Nothing is saved to the package in that case.
            if (pageImage.PixelFormat.PixelFormatType == PixelFormatEnum.BlackWhite)
            {
                _weakRefBitonalPageImage = new WeakReference(pageImage);
                return pageImage;
            }


            bitonalImage = ColorConversion.ConvertToBitonal(pageImage);

            // Saving is best-effort. On failure the converted image is still cached and returned,
            // and _hasBitonalInPackage stays false.
            try
            {
                internalSaveBitonalImage(bitonalImage);
            }
            catch (Exception) { }


            _weakRefBitonalPageImage = new WeakReference(bitonalImage);

            return bitonalImage;
        }



        /// <summary>
        /// Replaces the TextLines.
        /// </summary>
        /// <param name="textLines"></param>
        public void ReplaceTextLines(IList<TextLine> textLines)
        {
            // Copies the items into a new collection, so later changes to the caller's list have
            // no effect on the page. The text line version is not tracked the way the paragraph
            // layout version is.
            _textLines = new ObservableCollection<TextLine>(textLines);
            _readOnlyTextLines = new ReadOnlyObservableCollection<TextLine>(_textLines);

            foreach (TextLine tl in textLines)
                tl.OwnerPage = this;
        }
        /// <summary>
        /// Replaces the Paragraphs.
        /// </summary>
        /// <param name="paragraphs"></param>
        /// <param name="layoutVersion"></param>
        public void ReplaceParagraphs(IList<Paragraph> paragraphs, int layoutVersion)
        {
            // The version number is stored as given. ClearPageLayout and ResetPageLayout pass 0.
            _paragraphItems = new ObservableCollection<Paragraph>(paragraphs);
            _readOnlyParagraphItems = new ReadOnlyObservableCollection<Paragraph>(_paragraphItems);
            _currentLayoutAnalysisVersion = layoutVersion;

            foreach (Paragraph ti in paragraphs)
                ti.OwnerPage = this;
        }

        /// <summary>
        /// Keeps the caller's list object itself, so later changes to that list show up in
        /// OCRWords. Paragraphs are rebuilt from the words by SentenceParser, text lines are
        /// cleared, and the layout version is left unchanged.
        /// </summary>
        public void SetOCRWords(System.Collections.Generic.List<OCRWord> ocrWords)
        {
            if (ocrWords == null)
                throw new ArgumentNullException("ocrWords");

            _ocrWords = ocrWords;
            _hasLayoutInformation = true;

            List<Paragraph> textItems = SentenceParser.GetTextItemsFromOCRWords(ocrWords, this);
            _paragraphItems = new ObservableCollection<Paragraph>(textItems);
            _readOnlyParagraphItems = new ReadOnlyObservableCollection<Paragraph>(_paragraphItems);

            ReplaceTextLines(new System.Collections.Generic.List<TextLine>());
        }

        /// <summary>
        /// Leaves the words marked as loaded but empty, which blocks a reload through
        /// ResetPageLayout. InternalSaveOCRWords then deletes the saved OCR words part without
        /// writing a new one.
        /// </summary>
        public void ResetOCRWords()
        {
            _ocrWords = new System.Collections.Generic.List<OCRWord>();
            _hasLayoutInformation = false;
        }

        /// <summary>
        /// Removes the rotation applied to this page image and ensures that new page layout created for this page
        /// will be for the normal orientation
        /// </summary>
        public void ResetOrientation()
        {
            // In-memory images are rotated back only when the rotation is known and not
            // NoRotation. The rotation type, the bitonal state and the weak image reference are
            // cleared in every case. OCR words are kept, unlike in Rotate.
            if (_rotationType != RotationType.NoRotation && _rotationType != RotationType.Unknown)
            {
                Image rotatedImage = null;
                RotationType inverseRotation = GetInverseRotation(_rotationType);

                if (_pageImage != null)
                {
                    _pageImage = _pageImage.Rotate(inverseRotation);
                }

                if (_weakRefPageImage != null)
                {
                    rotatedImage = _weakRefPageImage.Target as Image;
                    if (rotatedImage != null)
                        _weakRefPageImage = new WeakReference(rotatedImage.Rotate(inverseRotation));
                }
            }

            _rotationType = RotationType.Unknown;
            _hasBitonalInPackage = false;
            _weakRefBitonalPageImage = null;
            // The weak image rotated a few lines above is dropped here, so the next GetPageImage
            // loads the image again from its source. Only a strongly held _pageImage keeps the
            // back-rotation.
            _weakRefPageImage = null;

            ResetPageLayoutVersionToZero();
        }

        /// <summary>
        /// Unknown and any unlisted value map to NoRotation, so callers never receive Unknown back.
        /// </summary>
        private RotationType GetInverseRotation(RotationType rotationType)
        {
            switch (rotationType)
            {
                case RotationType.NoRotation: return RotationType.NoRotation;
                case RotationType.Clockwise: return RotationType.Counterclockwise;
                case RotationType.Counterclockwise: return RotationType.Clockwise;
                case RotationType.Upsidedown: return RotationType.Upsidedown;
                case RotationType.Unknown: return RotationType.NoRotation;
                default: return RotationType.NoRotation;
            }

        }

        /// <summary>
        /// Empties paragraphs and text lines and sets the version to 0. OCR words, the layout
        /// information flag and zone matches are not touched.
        /// </summary>
        public void ClearPageLayout()
        {
            _currentLayoutAnalysisVersion = 0;
            this.ReplaceParagraphs(new System.Collections.Generic.List<Paragraph>(), 0);
            ReplaceTextLines(new System.Collections.Generic.List<TextLine>());
        }

        /// <summary>
        /// Re-Calculates the Layouts using the actual OCR Words
        /// </summary>
        /// <returns>Signal if the reset could be made</returns>
        public bool ResetPageLayout()
        {
            _currentLayoutAnalysisVersion = 0;
            
            // Only a null list triggers the owner-document load. Whether the words arrived is
            // decided by the check that follows.
            if (!areOcrWordsLoaded() && _ownerDocument != null)
                OwnerDocument.LoadOCRWords();

            // Returns true only when a non-empty word list is present. Paragraphs are then rebuilt
            // at version 0, but text lines are left as they were, unlike in SetOCRWords.
            if (areOcrWordsLoaded() && _ocrWords.Count > 0)
            {
                List<Paragraph> textItems = SentenceParser.GetTextItemsFromOCRWords(this._ocrWords, this);
                this.ReplaceParagraphs(textItems, 0);

                return true;
            }


            return false;
        }

        public void ResetPageLayoutVersionToZero()
        {
            _currentLayoutAnalysisVersion = 0;
        }

        /// <summary>
        /// Keys are word IDs and include the component words of each Phrase. Dictionary.Add throws
        /// on a duplicate key, so IDs must be unique across the whole page. For example, a phrase
        /// with ID 7 and components 8 and 9 yields three entries.
        /// </summary>
        internal Dictionary<int, Word> GetPageWords()
        {
            Dictionary<int, Word> words = new Dictionary<int, Word>();

            foreach (Paragraph paragraph in Paragraphs)
            {
                foreach (Sentence sentence in paragraph.Sentences)
                {
                    foreach (Word word in sentence.Words)
                    {
                        words.Add(word.ID, word);
                        if (word is Phrase)
                        {
                            foreach (Word phraseComponent in (word as Phrase).Words)
                                words.Add(phraseComponent.ID, phraseComponent);
                        }
                    }
                }
            }

            return words;
        }

        public void AddZoneMatch(ZoneMatch newZoneMatch)
        {
            _zoneMatches.Add(newZoneMatch);
        }

        public void ClearZoneMatches()
        {
            _zoneMatches.Clear();
        }

             

        #endregion

        #region Private Class Methods

        /// <summary>
        /// Relative paths are resolved against the document base path first. The decoder is
        /// disposed as soon as the requested frame has been extracted.
        /// </summary>
        private Image InternalLoadImage(string imagePath, int imageFrameIndex)
        {
            using(ImageDecoder decoder = new ImageDecoder(MakeAbsoluteImagePath(imagePath)))
                return decoder.GetImageFromFrame(imageFrameIndex);
        }

        /// <summary>
        /// Combines a rotation step with the current _rotationType. Two quarter turns in the same
        /// direction give Upsidedown, and opposite quarter turns give NoRotation. For example,
        /// Upsidedown followed by Clockwise gives Counterclockwise. When the current value is a
        /// quarter turn or Upsidedown, only Clockwise and Counterclockwise steps change it.
        /// </summary>
        private void AddToSumOfRotations(RotationType rotationType)
        {
            switch (RotationType)
            {
                default:
                    break;
                case RotationType.NoRotation: _rotationType = rotationType; break;
                case RotationType.Unknown: _rotationType = rotationType; break;
                case RotationType.Clockwise:
                    if (rotationType == RotationType.Clockwise)
                        _rotationType = RotationType.Upsidedown;
                    else if (rotationType == RotationType.Counterclockwise)
                        _rotationType = RotationType.NoRotation;
                    break;
                case RotationType.Counterclockwise:
                    if (rotationType == RotationType.Clockwise)
                        _rotationType = RotationType.NoRotation;
                    else if (rotationType == RotationType.Counterclockwise)
                        _rotationType = RotationType.Upsidedown;
                    break;
                case RotationType.Upsidedown:
                    if (rotationType == RotationType.Clockwise)
                        _rotationType = RotationType.Counterclockwise;
                    else if (rotationType == RotationType.Counterclockwise)
                        _rotationType = RotationType.Clockwise;
                    break;

            }
        }

        internal void SetDocumentBasePath(string docPath)
        {
            _documentBasePath = docPath;
        }

        /// <summary>
        /// Without a base path, only the file name of the absolute path is kept.
        /// </summary>
        private string GetRelativeImagePath(string absImagePath)
        {
            if (string.IsNullOrEmpty(_documentBasePath))
                return System.IO.Path.GetFileName(absImagePath);

            return MakeRelativeFileName(absImagePath, _documentBasePath);
        }

        /// <summary>
        /// A relative path is returned unchanged, and with no folder only the file name is kept. A
        /// separator is appended so that Uri.MakeRelativeUri treats the folder as a directory. For
        /// example, with folder C:\Docs, the file C:\Docs\img\p1.tif becomes "img\p1.tif", and
        /// files outside the folder get ".." segments.
        /// </summary>
        private static string MakeRelativeFileName(string file, string folder)
        {
            if (!System.IO.Path.IsPathRooted(file))
                return file;

            if (string.IsNullOrEmpty(folder))
                return System.IO.Path.GetFileName(file);

            if (!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                folder += System.IO.Path.DirectorySeparatorChar;

            Uri fileToMakeRelative = new Uri(file);

            return Uri.UnescapeDataString(new Uri(folder).MakeRelativeUri(fileToMakeRelative).OriginalString).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Combines the path only when it is relative and a base path is known. Otherwise the input
        /// is returned as given, even if it is relative.
        /// </summary>
        private string MakeAbsoluteImagePath(string relImagePath)
        {
            if (!System.IO.Path.IsPathRooted(relImagePath) && !string.IsNullOrEmpty(_documentBasePath))
                return System.IO.Path.Combine(_documentBasePath, relImagePath);
            else
                return relImagePath;
        }

        /// <summary>
        /// The currentTextItemID counter is passed by ref into every paragraph save, so IDs keep
        /// counting across all pages written with the same counter.
        /// </summary>
        internal void internalSaveXML(XmlTextWriter writer, ref int currentTextItemID)
        {
            writer.WriteStartElement(XML_ELEMENT_PAGE);

            writer.WriteAttributeString(XML_ATTRIBUTE_PAGE_NUMBER, _pageNumber.ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_LAYOUT_VERSION, _currentLayoutAnalysisVersion.ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_LAYOUT_INFO, _hasLayoutInformation ? "1" : "0");
            writer.WriteAttributeString(XML_ATTRIBUTE_LAYOUT_PARAMS_HASH, _layoutParamsHashCode);
            // Written as the enum's integer value, and internalLoadXml casts that integer back to
            // RotationType.
            writer.WriteAttributeString(XML_ATTRIBUTE_ROTATION, ((int)_rotationType).ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_WIDTH, _pageWidth.ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_HEIGHT, _pageHeight.ToString());

            // Invariant culture is used so that internalLoadXml, which parses the values with
            // InvariantCulture, reads back the same numbers whatever the machine's locale.
            writer.WriteAttributeString(XML_ATTRIBUTE_XRESOLUTION, _xresolution.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString(XML_ATTRIBUTE_YRESOLUTION, _yresolution.ToString(System.Globalization.CultureInfo.InvariantCulture));



            if (_hasBitonalInPackage)
                writer.WriteAttributeString(XML_ELEMENT_HASBITONAL, "1");

            // Stored relative to the document base path when possible, and resolved again by
            // MakeAbsoluteImagePath when the path is read.
            if (_defaultImagePath != null)
                writer.WriteAttributeString(XML_ATTRIBUTE_IMAGEFILENAME, MakeRelativeFileName(_defaultImagePath, _documentBasePath));
            // Frame 0 is omitted, which matches the field default of 0 when the attribute is
            // missing on load.
            if (_defaultImageFrameIndex != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_FRAMEINDEX, _defaultImageFrameIndex.ToString());

            // The Paragraphs and TextLines child elements are written only when non-empty. On
            // load, a missing element simply leaves the collection empty.
            if (_readOnlyParagraphItems != null && _readOnlyParagraphItems.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_PARAGRAPHS);


                foreach (Paragraph textItem in _readOnlyParagraphItems)
                {
                    textItem.internalSave(writer, ref currentTextItemID);
                }

                writer.WriteEndElement();
            }

            if (_readOnlyTextLines != null && _readOnlyTextLines.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_TEXTLINES);


                foreach (TextLine textLine in _readOnlyTextLines)
                {
                    textLine.internalSave(writer);
                }

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        internal void internalSaveOcrWordsXML(XmlTextWriter writer)
        {
            // The OCRWords element is always written. It is empty when the words are not loaded.
            writer.WriteStartElement(XML_ELEMENT_OCRWORDS);

            if (areOcrWordsLoaded())
            {
                foreach (OCRWord ocrWord in _ocrWords)
                    ocrWord.internalSave(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Any existing part is deleted first because Package.CreatePart rejects a URI that already
        /// exists.
        /// </summary>
        internal void Save(System.IO.Packaging.Package package, string pageBasePath, ref int currentTextItemID)
        {
            Uri uriPageEntry = new Uri(pageBasePath + PageEntryURL, UriKind.Relative);

            package.DeletePart(uriPageEntry);

            System.IO.Packaging.PackagePart packagePartPageEntry = package.CreatePart(uriPageEntry, "text/xml",
                                                                                        System.IO.Packaging.CompressionOption.Normal);
            
            InternalSavePageEntry(packagePartPageEntry, ref currentTextItemID);
        }

        private void InternalSavePageEntry(System.IO.Packaging.PackagePart packagePartPageEntry, ref int currentTextItemID)
        {
            using (Stream entry = packagePartPageEntry.GetStream(FileMode.Create, FileAccess.Write))
            {
                // UTF8Encoding.Unicode is the static Encoding.Unicode, so the part is written as
                // UTF-16, and the XML declaration states that encoding.
                XmlTextWriter writer = new XmlTextWriter(entry, UTF8Encoding.Unicode);
                writer.Formatting = Formatting.None;

                writer.WriteStartDocument();
                internalSaveXML(writer, ref currentTextItemID);
                writer.WriteEndDocument();

                // The writer is flushed but not closed, and its buffered output must reach the
                // part stream before the using block disposes that stream.
                writer.Flush();
            }
        }

        internal void Load(System.IO.Packaging.Package package, string pageBasePath)
        {
            Uri uriPageEntry = new Uri(pageBasePath + PageEntryURL, UriKind.Relative);

            System.IO.Packaging.PackagePart packagePartPageEntry = package.GetPart(uriPageEntry);
            InternalLoadPageEntry(packagePartPageEntry);
        }

        /// <summary>
        /// Scans to the first Page element, lets internalLoadXml consume it, and stops there. Any
        /// later Page elements in the part are ignored.
        /// </summary>
        private void InternalLoadPageEntry(System.IO.Packaging.PackagePart packagePartPageEntry)
        {
            Stream entry = null;


            try
            {
                entry = packagePartPageEntry.GetStream(FileMode.Open, FileAccess.Read);

                using (XmlTextReader reader = new XmlTextReader(entry))
                {
                    // Once the reader has been built, the local reference is cleared. The finally
                    // block then disposes the stream only if creating the reader failed.
                    entry = null;

                    // With no resolver set, external references in the XML are not fetched.
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:

                                switch (reader.Name)
                                {
                                    case XML_ELEMENT_PAGE:
                                        internalLoadXml(reader);
                                        return;


                                }

                                break;

                        }
                    }
                }

            }
            finally
            {
                if (entry != null)
                    entry.Dispose();
            }
        }

        /// <summary>
        /// Attributes are read from the current element. Unknown attributes are ignored, and
        /// missing ones leave the field's current value. Paragraph and text line items are appended
        /// to the existing collections rather than replacing them.
        /// </summary>
        private void internalLoadXml(XmlTextReader reader)
        {
            string currentNode = reader.Name;

            bool attrPresent = reader.MoveToFirstAttribute();
            while (attrPresent)
            {
                switch (reader.Name)
                {
                    case XML_ATTRIBUTE_PAGE_NUMBER:
                        // ReadContentAsInt throws when the attribute is not an integer, which
                        // aborts the whole page load.
                        _pageNumber = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_LAYOUT_VERSION:
                        _currentLayoutAnalysisVersion = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_LAYOUT_INFO:
                        _hasLayoutInformation = reader.ReadContentAsBoolean();
                        break;

                    case XML_ATTRIBUTE_LAYOUT_PARAMS_HASH:
                        _layoutParamsHashCode = reader.ReadContentAsString();
                        break;

                    case XML_ATTRIBUTE_IMAGEFILENAME:
                        _defaultImagePath = reader.ReadContentAsString();
                        break;
                    case XML_ATTRIBUTE_FRAMEINDEX:
                        _defaultImageFrameIndex = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_ROTATION:
                        _rotationType = (RotationType)reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_WIDTH:
                        _pageWidth = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_HEIGHT:
                        _pageHeight = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_XRESOLUTION:
                        // On a parse failure TryParse stores 0 in the field, so a malformed
                        // resolution loads as 0 rather than throwing.
                        double.TryParse(reader.ReadContentAsString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _xresolution);
                        break;
                    case XML_ATTRIBUTE_YRESOLUTION:
                        double.TryParse(reader.ReadContentAsString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _yresolution);
                        break;

                    case XML_ELEMENT_HASBITONAL:
                        _hasBitonalInPackage = reader.ReadContentAsBoolean();
                        break;
                }
               
                attrPresent = reader.MoveToNextAttribute();
            }
            // Moving back to the element is required for IsEmptyElement and the child-reading loop
            // below to work from the Page node instead of from its last attribute.
            reader.MoveToElement(); //Moves the reader back to the element node

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case XML_ELEMENT_PARAGRAPHS:
                                    // The reader is handed over while positioned on the Paragraphs
                                    // element. The loop continues from wherever the list loader
                                    // leaves it.
                                    Paragraph.internalLoadParagraphList(_paragraphItems, reader, this);
                                    break;
                                case XML_ELEMENT_TEXTLINES:
                                    TextLine.internalLoadTextLineList(_textLines, reader, this);
                                    break;
                            }
                            break;

                        case XmlNodeType.EndElement:
                            // The end tag is matched by name only, using the name captured before
                            // the attributes were read.
                            if (reader.Name == currentNode)
                                return;
                            break;
                    }
                }

                // Reached only when the input ends before the Page end tag.
                throw new XmlException(string.Format("Missing XML end node for node '{0}'", currentNode));
            }
        }
        /// <summary>
        /// Opens the owner's file read-only, with read sharing, and looks for the page's
        /// Bitonal.tif part. Returns null when the document has no file name or the part is absent.
        /// </summary>
        private Image internalLoadBitonalImage()
        {
            if (_ownerDocument != null && _ownerDocument.Filename != null)
            {
                using (Package package = Package.Open(_ownerDocument.Filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Uri uriPageEntry = new Uri(string.Format("/Pages/Page{0}/", _pageNumber) + BitonalEntryURL, UriKind.Relative);

                    if (package.PartExists(uriPageEntry))
                    {
                        using (Stream stream = package.GetPart(uriPageEntry).GetStream(FileMode.Open, FileAccess.Read))
                        {
                            return new Image(stream);
                        }
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Writes only into a document file that already exists. An earlier bitonal part is
        /// replaced, and the flag is set only after the TIFF has been fully written.
        /// </summary>
        private void internalSaveBitonalImage(Image bitonalImage)
        {
            if (_ownerDocument != null && !string.IsNullOrEmpty(_ownerDocument.Filename))
            {
                if (System.IO.File.Exists(_ownerDocument.Filename) == false)
                    return;

                using (Package package = Package.Open(_ownerDocument.Filename, FileMode.OpenOrCreate))
                {
                    Uri uriPageEntry = new Uri(string.Format("/Pages/Page{0}/", _pageNumber) + BitonalEntryURL, UriKind.Relative);

                    if (package.PartExists(uriPageEntry))
                        package.DeletePart(uriPageEntry);

                    // Package-level compression is turned off for the TIFF part. The encoder
                    // applies its own CompressionType setting.
                    using (Stream stream = package.CreatePart(uriPageEntry, "image/tiff", System.IO.Packaging.CompressionOption.NotCompressed).GetStream(FileMode.Create, FileAccess.Write))
                    {
                        using (ImageEncoder encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
                        {

                            System.Collections.Generic.Dictionary<ImageFilterProperty, int> encodingParams = new Dictionary<ImageFilterProperty, int>();

                            // The same CompressionType value is used for black-and-white pages in
                            // GetDBTrainingPageImage.
                            encodingParams.Add(ImageFilterProperty.CompressionType, 4);

                            encoder.AddFrame(bitonalImage, encodingParams);

                            encoder.Save(stream);
                        }
                    }
                    _hasBitonalInPackage = true;

                }
            }
        }

        /// <summary>
        /// The list is reset to empty before the lookup, so after this call the words count as
        /// loaded even when the part does not exist.
        /// </summary>
        internal void internalLoadOcrWords(System.IO.Packaging.Package package)
        {
            _ocrWords = new System.Collections.Generic.List<OCRWord>();
            Uri uriOCRWordsEntry = new Uri(string.Format("/Pages/Page{0}/", _pageNumber) + OCRWordsEntryURL, UriKind.Relative);

            if (package.PartExists(uriOCRWordsEntry))
            {
                using (Stream stream = package.GetPart(uriOCRWordsEntry).GetStream(System.IO.FileMode.Open, FileAccess.Read))
                {
                    internalLoadOcrWords(stream);
                }
            }

        }

        /// <summary>
        /// Resets the list, finds the first OCRWords element and reads its children. Any further
        /// OCRWords elements are ignored.
        /// </summary>
        internal void internalLoadOcrWords(System.IO.Stream stream)
        {
            _ocrWords = new System.Collections.Generic.List<OCRWord>();

            using (XmlTextReader reader = new XmlTextReader(stream))
            {
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case XML_ELEMENT_OCRWORDS:
                                    internalLoadOcrWordsList(reader);
                                    return;


                            }

                            break;

                    }
                }
            }
        }
        /// <summary>
        /// An empty OCRWords element yields no words. The loop reads OCRWord elements one after
        /// another and skips OCRWord end tags. Any other node, including the closing OCRWords tag,
        /// ends the loop.
        /// </summary>
        private void internalLoadOcrWordsList(XmlTextReader reader)
        {
            if (reader.IsEmptyElement)
                return;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "OCRWord")
                {
                    OCRWord ocrWord = new OCRWord(reader);

                    _ocrWords.Add(ocrWord);
                }
                else if (reader.NodeType != XmlNodeType.EndElement || reader.Name != "OCRWord")
                {
                    break;
                }



            }

        }
        /// <summary>
        /// Null is the only "not loaded" state. An empty list counts as loaded.
        /// </summary>
        private bool areOcrWordsLoaded()
        {
            return _ocrWords != null;
        }

        /// <summary>
        /// When the words are not loaded, the existing part is left as it is, so an unloaded page
        /// keeps its saved words. A loaded but empty list removes the part.
        /// </summary>
        internal void InternalSaveOCRWords(System.IO.Packaging.Package package)
        {
            if (areOcrWordsLoaded())
            {
                Uri uriOCRWordsEntry = new Uri(string.Format("/Pages/Page{0}/", _pageNumber) + OCRWordsEntryURL, UriKind.Relative);

                package.DeletePart(uriOCRWordsEntry);

                if (_ocrWords.Count > 0)
                {

                    using (Stream stream = package.CreatePart(uriOCRWordsEntry, "text/xml",
                                                                System.IO.Packaging.CompressionOption.Normal).GetStream(System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        InternalSaveOCRWords(stream);
                    }
                }
            }

        }

        /// <summary>
        /// Uses the same UTF-16 writer settings as the page entry. The writer is flushed but not
        /// closed, and the stream is left to the caller.
        /// </summary>
        internal void InternalSaveOCRWords(System.IO.Stream stream)
        {

            XmlTextWriter writer = new XmlTextWriter(stream, UTF8Encoding.Unicode);
            writer.Formatting = Formatting.None;

            writer.WriteStartDocument();
            internalSaveOcrWordsXML(writer);
            writer.WriteEndDocument();
            writer.Flush();

        }

        #endregion

        /// <summary>
        /// Builds a training record from the page image encoded as a single-frame TIFF.
        /// Non-black-and-white images are first passed through the callback, when one is given.
        /// </summary>
        internal Alnonex.Gavia.DB.DBEntities.DBTrainingPage GetDBTrainingPageImage(Func<Alnonex.Taldetro.Image, Alnonex.Taldetro.Image> binarizationImageCallback)
        {
            Alnonex.Gavia.DB.DBEntities.DBTrainingPage trainingPage = new DBTrainingPage();
            trainingPage.PageIndex = this._pageNumber;

            Alnonex.Taldetro.Image pageImage = GetPageImage();

            // Starts as true and becomes false only when the final image is black and white,
            // whether it was already or became so through the callback.
            bool isPageNotBw = true;
            if (pageImage.PixelFormat != ImagePixelFormats.BlackWhite)
            {
                if (binarizationImageCallback != null)
                {
                    pageImage = binarizationImageCallback(pageImage);
                }

            }
            if (pageImage.PixelFormat == ImagePixelFormats.BlackWhite)
            {
                isPageNotBw = false;

            }



            System.Collections.Generic.Dictionary<ImageFilterProperty, int> encodingParams = new Dictionary<ImageFilterProperty, int>();



            // The compression code is chosen from the final pixel format. The black-and-white code
            // is the same one internalSaveBitonalImage uses.
            if (isPageNotBw)
                encodingParams.Add(ImageFilterProperty.CompressionType, 5);
            else
                encodingParams.Add(ImageFilterProperty.CompressionType, 4);


            MemoryStream pageImageStream = new MemoryStream();
            using (ImageEncoder encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                encoder.AddFrame(pageImage, encodingParams);

                encoder.Save(pageImageStream);
            }

            // ToArray copies the encoded bytes, so the stream can be disposed right afterwards.
            trainingPage.Data = pageImageStream.ToArray();
            pageImageStream.Dispose();

            return trainingPage;
        }
    
    }
}
