using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// A page holds its images (as objects, file paths with frame indexes, or an image provider),
    /// OCR lines and text, classification results and separation state. It saves them as parts of a
    /// package under a per-page base path.
    /// </summary>
    public class Page
    {

        /// <summary>
        /// A flag that prevents page content (rather than metadata) to be classified. OCR text from the page will be separated out and for example only used in subsequent reading steps.
        /// </summary>
        public bool SkipContentClassification { get; set; }

        /// <summary>
        /// The frame index where the default image can be retrieved.
        /// </summary>
        public int DefaultImageFrameIndex
        {
            get 
            {
                return _defaultImageFrameIndex; 
            }
        }

        /// <summary>
        /// The path to the image associated with the page. 
        /// This image may be a bitonal image or a grayscale image.
        /// NULL if the page has no image associated with it.
        /// </summary>
        public string DefaultImagePath
        {
            get
            {
                if (_defaultImagePath != null)
                {
                    return MakeAbsoluteImagePath(_defaultImagePath);
                }
                return null;
            }
        }

        /// <summary>
        /// The frame index where the bitone image can be retrieved.
        /// </summary>
        public int BitonalImageFrameIndex
        {
            get 
            { 
                return _bitonalImageFrameIndex; 
            }
        }

        /// <summary>
        /// The path to the bitonal image of the page.
        /// NULL if the page has no bitonal image.
        /// </summary>
        public string BitonalImagePath
        {
            get
            {
                return MakeAbsoluteImagePath(_bitonalImagePath);
            }
        }


        private Image _bitonalImage;
        private Image _defaultImage;
        private WeakReference _weakRefImage;  // Used for keeping the default image from permanently occupying too much memory.
        private IImageProvider _imageProvider;
        private string _documentTag;
        private bool _hasBitonalImage;
        private bool _hasDefaultImage;
        private string _pageText;

        private string _documentBasePath;
        private string _bitonalImagePath;
        private string _defaultImagePath;
        private string _referenceID;

        private int _bitonalImageFrameIndex;
        private int _defaultImageFrameIndex;

        private double _xresolution;
        private double _yresolution;

        private List<TextLine> _textLines;
        private Dictionary<string, ClassificationResult> _classificationResults;

        private Dictionary<string, IFeatureHighlighting> _featureHighlightings;
        private Dictionary<string, IFeatureHighlighting> _separationFeatureHighlightings;

        private ClassificationResult _separationResults;
        private ClassificationResult _documentClassificationResult;
        private bool _isConfidentDocumentClassificationResult;
        private string _classifiedDocumentType;
        private int _classifiedDocumentTypeId;
        private int _assignedDocumentTypeId;

        private bool _splitBeforePage;

        private double _splitConfidence;

        private RotationType _rotationType = RotationType.Unknown;

        /// <summary>
        /// Constructor
        /// </summary>
        public Page()
        {
            _textLines = null;
            _classificationResults = new Dictionary<string, ClassificationResult>();
            _featureHighlightings = new Dictionary<string, IFeatureHighlighting>();
            _separationFeatureHighlightings = new Dictionary<string, IFeatureHighlighting>();
            _separationResults = null;
            _splitBeforePage = false;
            _splitConfidence = 0;
        }


        #region Page Image Stuff


        private const string PageEntryURL = "PageMain.xml";
        private const string PageTextURL = "PageText.xml";
        private const string OCRDataURL = "OCRData.xml";
        private const string ClsResultsURL = "ClsResults.xml";

        private const string xmlPage = "Page";
        private const string xmlHasBitonalImage = "HasBitonalImage";
        private const string xmlHasDefaultImage = "HasDefaultImage";
        private const string xmlHasClsResult = "HasClsResult";
        private const string xmlHasPageText = "HasPageText";
        private const string xmlHasOCRData = "HasOCRData";
        private const string xmlBitonalImagePath = "BitonalPath";
        private const string xmlBitonalFrameIndex = "BitonalFrameIndex";
        private const string xmlDefaultImagePath = "DefaultPath";
        private const string xmlDefaultFrameIndex = "DefaultFrameIndex";
        private const string xmlXRes = "XRes";
        private const string xmlYRes = "YRes";
        private const string xmlOCRData = "OCRData";
        private const string xmlClsResults = "ClsResults";
        private const string xmlPageResult = "PageResult";
        private const string xmlName = "Name";
        private const string xmlReferenceID = "RefID";
        private const string xmlRotationType = "RotationType";

        private const string xmlSplitPage = "SplitPage";
        private const string xmlSeparationResult = "SeparationResult";
        private const string xmlSplitConf = "SplitConf";

        /// <summary>
        /// Check if the page contains a bitonal image.
        /// </summary>
        /// <returns>
        /// True if the page contains a bitonal-image.
        /// </returns>
        public bool HasBitonalPageImage()
        {
            return _hasBitonalImage;
        }

        /// <summary>
        /// Check if the page contains a default image.
        /// </summary>
        /// <returns>
        /// True if the page contains a default image.
        /// </returns>
        public bool HasPageImage()
        {
            return _hasDefaultImage;
        }

        /// <summary>
        /// Get the bitonal image corresponding to the page.
        /// </summary>
        /// <returns>
        /// A Image object.
        /// Null if not bitonal image is present.
        /// </returns>
        public Image GetBitonalPageImage()
        {
            // The bitonal image is loaded once from the stored path and then held strongly.
            if (_bitonalImage == null && _hasBitonalImage)
            {
                _bitonalImage = InternalLoadImage(_bitonalImagePath, _bitonalImageFrameIndex);
            }

            return _bitonalImage;

        }

        /// <summary>
        /// Get the default image corresponding to the page.
        /// Null is returned if no default image has been set.
        /// </summary>
        /// <returns>
        /// An Image object.
        /// Null if no default image is present.
        /// </returns>
        public Image GetPageImage()
        {
            Image retImage = null;

            // Sources are tried in this order: image set directly, weakly cached load, file path,
            // image provider.
            if (_defaultImage != null)
            {
                return _defaultImage;
            }

            if(_weakRefImage != null)
            {
                retImage = _weakRefImage.Target as Image;
                if(retImage != null)
                {
                    return retImage;
                }
            }

            // When a default path is set the provider is never asked, even if loading from the
            // path returns null.
            if (_hasDefaultImage && !string.IsNullOrEmpty(_defaultImagePath))
            {
                retImage = InternalLoadImage(_defaultImagePath, _defaultImageFrameIndex);

                if(retImage != null)
                {
                    // Images loaded from a file come unrotated, so the accumulated RotationType is
                    // applied on every reload. This keeps a reload after garbage collection in
                    // line with the copy that Rotate turned in memory.
                    retImage = retImage.Rotate(RotationType); //rotate if necessary
                    _weakRefImage = new WeakReference(retImage);
                }

                return retImage;
            }
            if (_imageProvider != null)
            {
                retImage = _imageProvider.LoadPageImage(_defaultImageFrameIndex, _documentTag);
                if (retImage != null)
                {
                    retImage = retImage.Rotate(RotationType); //rotate if neccessary
                    _weakRefImage = new WeakReference(retImage);
                }
            }
            return retImage;
        }

        private Image InternalLoadImage(string imagePath, int imageFrameIndex)
        {
            string filepath = MakeAbsoluteImagePath(imagePath);

            // The path is resolved against the document base path first, and the decoder is
            // disposed once the frame has been extracted.
            using (ImageDecoder idec = new ImageDecoder(filepath))
            {
                return idec.GetImageFromFrame(imageFrameIndex);
            }
        }

        /// <summary>
        /// Rotates the image files. This is used to handle multi-angular documents.
        /// After this operation, RotationType has to be applied to the page, and everytime the image is chage (bitonalImage, defaultfile...).
        /// </summary>
        /// <param name="rotationType">
        /// Rotation type.
        /// </param>
        public void Rotate(RotationType rotationType)
        {
            Image tmpImage = null;
            //Rotate existing default image
            if(_defaultImage != null)
            {
                // An image set directly is not rotated when it is fetched, so it is turned here.
                // Only in-memory copies are rotated, never the file.
                _defaultImage = _defaultImage.Rotate(rotationType);
            }

            //Rotate WeakRef. It will often be null.
            if(_weakRefImage != null)
            {
                tmpImage = _weakRefImage.Target as Image;
                if(tmpImage != null)
                {
                    _weakRefImage = new WeakReference(tmpImage.Rotate(rotationType));
                }
            }
            AddToSumOfRotations(rotationType);
        }

        private void AddToSumOfRotations(RotationType rotationType)
        {
            // The switch reads the current accumulated value. NoRotation and Unknown simply take
            // the new rotation. For example, Clockwise then Clockwise becomes Upsidedown, and
            // Upsidedown then Counterclockwise becomes Clockwise.
            switch (RotationType)
            {
                case RotationType.NoRotation:
                    _rotationType = rotationType;
                    break;
                case RotationType.Unknown:
                    _rotationType = rotationType;
                    break;
                case RotationType.Clockwise:
                    if (rotationType == RotationType.Clockwise)
                    {
                        _rotationType = RotationType.Upsidedown;
                    }
                    else if(rotationType == RotationType.Counterclockwise)
                    {
                        _rotationType = RotationType.NoRotation;
                    }
                    break;
                case RotationType.Counterclockwise:
                    if (rotationType == RotationType.Clockwise)
                    {
                        _rotationType = RotationType.NoRotation;
                    }
                    else if (rotationType == RotationType.Counterclockwise)
                    {
                        _rotationType = RotationType.Upsidedown;
                    }
                    break;
                case RotationType.Upsidedown:
                    if (rotationType == RotationType.Clockwise)
                    {
                        _rotationType = RotationType.Counterclockwise;
                    }
                    else if (rotationType == RotationType.Counterclockwise)
                    {
                        _rotationType = RotationType.Clockwise;
                    }
                    break;
            }
        }

        /// <summary>
        /// Restores the page rotation to the state where no rotation has been done.
        /// </summary>
        public void ResetPageRotation()
        {
            RotationType reverseRotation = RotationType;
            // This is the inverse of the accumulated rotation: Clockwise and Counterclockwise
            // swap, and Upsidedown is its own inverse. NoRotation and Unknown are passed on
            // unchanged.
            switch (RotationType)
            {
                case RotationType.Clockwise:
                    reverseRotation = RotationType.Counterclockwise;
                    break;
                case RotationType.Upsidedown:
                    reverseRotation = RotationType.Upsidedown;
                    break;
                case RotationType.Counterclockwise:
                    reverseRotation = RotationType.Clockwise;
                    break;
            }
            Image tmpImage = null;
            //Rotate existing default image
            if (_defaultImage != null)
            {
                _defaultImage = _defaultImage.Rotate(reverseRotation);
            }

            //Rotate WeakRef. It will often be null.
            if (_weakRefImage != null)
            {
                tmpImage = _weakRefImage.Target as Image;
                if (tmpImage != null)
                {
                    _weakRefImage = new WeakReference(tmpImage.Rotate(reverseRotation));
                }
            }

            // The recorded rotation is cleared only when the page has no OCR lines. With lines
            // present, RotationType keeps its value.
            if(Textlines == null || Textlines.Count == 0)
            {
                _rotationType = RotationType.NoRotation;
            }
        }

        /// <summary>
        /// Removes any OCR text from the page.
        /// </summary>
        public void ResetPageText()
        {
            SetPageText(null);
            SetWords(new List<Word>(), XResolution, YResolution);
            // SetWords leaves a non-null line list, which HasPageText would count as text. Setting
            // it to null afterwards makes the page report no text. Resolutions are kept.
            _textLines = null;
        }

        /// <summary>
        /// Set the bitonal image corresponding to the page.
        /// </summary>
        /// <param name="bitonalImage">The bitonal image.</param>
        public void SetBitonalImage(Image bitonalImage)
        {
            _hasBitonalImage = true;
            _bitonalImage = bitonalImage;
        }

        /// <summary>
        /// Set the bitonal image file corresponding to the page.
        /// </summary>
        /// <param name="imageFilename">Image file name.</param>
        /// <param name="imageFrameIndex">Frame index within the image.</param>
        public void SetBitonalImage(string imageFilename, int imageFrameIndex)
        {
            _hasBitonalImage = true;
            _bitonalImagePath = imageFilename;
            _bitonalImageFrameIndex = imageFrameIndex;
        }

        /// <summary>
        /// Sets the image corresponding to the page. This image may be a grayscale or a bitonal image.
        /// </summary>
        /// <param name="pageImage">The default image for this page.</param>
        public void SetPageImage(Image pageImage)
        {
            _hasDefaultImage = true;
            _defaultImage = pageImage;
        }

        /// <summary>
        /// Sets the image corresponding to the page. This image may be a grayscale or a bitonal image.
        /// </summary>
        /// <param name="imageFilename">Image file name.</param>
        /// <param name="imageFrameIndex">Frame index within the image.</param>
        public void SetPageImage(string imageFilename, int imageFrameIndex)
        {
            _hasDefaultImage = true;
            _defaultImagePath = imageFilename;
            _defaultImageFrameIndex = imageFrameIndex;

            // A new file has not been rotated yet, so cached images are dropped and the rotation
            // becomes Unknown.
            _defaultImage = null;
            _weakRefImage = null;

            _rotationType = RotationType.Unknown;
        }

        internal void SetDocumentBasePath(string docPath)
        {
            _documentBasePath = docPath;
        }

        /// <summary>
        /// Indicates if the page has OCR text.
        /// </summary>
        public bool HasPageText
        {
            get 
            {
                if(!string.IsNullOrEmpty(_pageText))
                {
                    return true;
                }
                // Any line list counts, even an empty one, such as after loading an OCR part
                // without TextLine elements.
                if(_textLines != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Retrieves the OCR text of this page. 
        /// </summary>
        /// <returns>A string containing the page OCR. String.Empty is returned if no OCR text identified.</returns>
        public string GetPageText()
        {
            // Stored text wins. Otherwise the text is rebuilt from the lines on every call, and
            // String.Empty is returned when neither exists.
            string pageText = string.Empty;
            if(!string.IsNullOrEmpty(_pageText))
            {
                pageText = _pageText;
            }
            else
            {
                pageText = CreatePageTextFromWords();
            }

            return pageText;

        }

        /// <summary>
        /// Updates a stored page text. Will over write existing page text.
        /// This method will not update the OCR words.
        /// </summary>
        /// <param name="pageText">New OCR text of the page.</param>
        public void SetPageText(string pageText)
        {
            _pageText = pageText;
        }

        /// <summary>
        /// Adds a classification result to the page. Any previously added result will be overwritten.
        /// </summary>
        /// <param name="classifierName">Name of the classification sequence.</param>
        /// <param name="result">Classification results related to the classifier.</param>
        public void AddClassificationResult(string classifierName, ClassificationResult result)
        {
            _classificationResults[classifierName] = result;
        }

        /// <summary>
        /// Retrieves a classifaction result from the page.
        /// </summary>
        /// <param name="classifierName">Name of the classification sequence</param>
        /// <returns>Classification results of the sequence.</returns>
        public ClassificationResult GetClassificationResult(string classifierName)
        {
            if(_classificationResults.ContainsKey(classifierName))
            {
                return _classificationResults[classifierName];
            }
            return null;

        }

        /// <summary>
        /// Get the names of the classification results.
        /// </summary>
        public ICollection<string> GetClassificationResultNames()
        {
            // The returned Keys collection is live. It reflects later additions, and enumerating
            // it while results are added throws.
            return _classificationResults.Keys;
        }

        /// <summary>
        /// Removes all content classification results from the page.
        /// </summary>
        public void ClearClassificationResults()
        {
            // Document type ids, the assigned id and the confidence flag are left as they are.
            _classificationResults.Clear();
            _featureHighlightings.Clear();
            _separationFeatureHighlightings.Clear();
            _separationResults = null;
            _documentClassificationResult = null;
            _splitBeforePage = false;
            _splitConfidence = 0;
        }

        /// <summary>
        /// Retrieves all classification results from the page.
        /// </summary>
        /// <returns>
        /// Set of classification results divided per classifier.
        /// </returns>
        public ICollection<ClassificationResult> GetAllClassificationResults()
        {
            return _classificationResults.Values;
        }
        
        /// <summary>
        /// The separation classification results.
        /// </summary>
        public ClassificationResult SeparationResults
        {
            get{ return _separationResults; }
            set { _separationResults = value; }
        }
        /// <summary>
        /// The document classification result of the page.
        /// </summary>
        public ClassificationResult DocumentClassificationResult
        {
            get { return _documentClassificationResult; }
            set { _documentClassificationResult = value; }
        }

        /// <summary>
        /// Get/set the classified document type id of the document.
        /// </summary>
        public int ClassifiedDocumentTypeId
        {
            get { return _classifiedDocumentTypeId; }
            set { _classifiedDocumentTypeId = value; }
        }

        /// <summary>
        /// Get/set the classified document type of the document.
        /// </summary>
        public string ClassifiedDocumentType
        {
             get { return _classifiedDocumentType; }
             set { _classifiedDocumentType = value; }
        }

        /// <summary>
        /// Flag indicating if the page document type is confident or not.
        /// </summary>
        public bool IsConfidentDocumentClassificationResult
        {
            get { return _isConfidentDocumentClassificationResult; }
            set { _isConfidentDocumentClassificationResult = value; }
        }

        /// <summary>
        /// The id of the assigned document type.
        /// </summary>
        public int AssignedDocumentTypeId
        {
            get { return _assignedDocumentTypeId; }
            set { _assignedDocumentTypeId = value; }
        }

        /// <summary>
        /// Indicates a boundry between documents.
        /// </summary>
        public bool SplitBeforePage
        {
            get { return _splitBeforePage; }
            set { _splitBeforePage = value; }
        }

        /// <summary>
        /// The confidence of the split before classification.
        /// </summary>
        public double SplitConfidence
        {
            get { return _splitConfidence; }
            set { _splitConfidence = value; }
        }

        #endregion Content Classification



        #region Feature Highlighting Information



        /// <summary>
        /// Adds a feature highlighting information to the page.
        /// Only one highlighting is saved for each classifier name (overwriting old information).
        /// </summary>
        /// <param name="classifierName">Classifier name.</param>
        /// <param name="featureHighlighting">IFeatureHighlighting instance.</param>
        public void AddFeatureHighlighting(string classifierName, IFeatureHighlighting featureHighlighting)
        {
            _featureHighlightings[classifierName] = featureHighlighting;
        }

        /// <summary>
        /// Gets the feature highlighting information about a specific classifier.
        /// </summary>
        /// <param name="classifierName">Name of the classifier of which to get the information about.</param>
        /// <returns>An IFeatureHighlighting instance. Null if no information is available.</returns>
        public IFeatureHighlighting GetFeatureHighlighting(string classifierName)
        {
            if (_featureHighlightings.ContainsKey(classifierName))
            {
                return _featureHighlightings[classifierName];
            }
            return null;
        }

        /// <summary>
        /// Gets all the page's feature highlighting information instances.
        /// </summary>
        public ICollection<IFeatureHighlighting> AllFeatureHighlightings
        {
            get { return _featureHighlightings.Values; }
        }

        /// <summary>
        /// Adds a feature highlighting information for separation cuts to the page.
        /// Only one highlighting is saved for each classifier name (overwriting old information).
        /// </summary>
        /// <param name="classifierName">Classifier name.</param>
        /// <param name="featureHighlighting">IFeatureHighlighting instance.</param>
        public void AddSeparationFeatureHighlighting(string classifierName, IFeatureHighlighting featureHighlighting)
        {
            _separationFeatureHighlightings[classifierName] = featureHighlighting;
        }

        /// <summary>
        /// Gets the separation cut feature highlighting information about a specific classifier.
        /// </summary>
        /// <param name="classifierName">Name of the classifier of which to get the information about.</param>
        /// <returns>An IFeatureHighlighting instance. Null if no information is available.</returns>
        public IFeatureHighlighting GetSeparationFeatureHighlighting(string classifierName)
        {
            if (_separationFeatureHighlightings.ContainsKey(classifierName))
            {
                return _separationFeatureHighlightings[classifierName];
            }
            return null;
        }

        /// <summary>
        /// Gets all the page's separation cut feature highlighting information instances.
        /// </summary>
        public ICollection<IFeatureHighlighting> AllSeparationFeatureHighlightings
        {
            get { return _separationFeatureHighlightings.Values; }
        }

        /// <summary>
        /// Swaps the document tree feature highlightings to the separation feature highlightings slot.
        /// This is mainly used when running merged feature extraction sequences.
        /// </summary>
        public void SwapFeatureHighlightings()
        {
            // The current highlightings become the separation set, and the previous separation set
            // is dropped.
            _separationFeatureHighlightings = _featureHighlightings;
            _featureHighlightings = new Dictionary<string, IFeatureHighlighting>();
        }

        #endregion



        #region OCR Text/Word Information



        /// <summary>
        /// Retrieves a read-only version of the text lines on this page.
        /// </summary>
        public ReadOnlyCollection<TextLine> Textlines
        {
            get
            {
                if (_textLines == null)
                {
                    return null;
                }
                // The wrapper is read-only but shows later changes to the underlying list. It is
                // null when no OCR data exist.
                return _textLines.AsReadOnly();
            }
        }

        /// <summary>
        /// Sets the content of the page as recognized by the OCR engine and stores these on the page. The OCR results are used for content classification of the page.
        /// </summary>
        /// <param name="words">List of recognized words.</param>
        /// <param name="xresolution">The x-direction resolution in pixels per inch.</param>
        /// <param name="yresolution">The y-direction resolution in pixels per inch.</param>
        /// <remarks>
        /// The method uses the position information of the words to identify lines and paragraphs in the text and build a stored page text to be used in statistical computations.
        /// </remarks>
        public void SetWords(IList<Word> words, double xresolution, double yresolution)
        {
            // An empty list is allowed, and it is how ResetPageText clears the words.
            if (words == null)
            {
                throw new ArgumentNullException("words");
            }

            _xresolution = xresolution;
            _yresolution = yresolution;

            _textLines = TextLineAnalyzer.AnalyzeLines(words);

            // The generated text replaces anything set earlier through SetPageText.
            _pageText = CreatePageTextFromWords();
        }

        /// <summary>
        /// Gets the x-direction resolution in pixels per inch.
        /// </summary>
        public double XResolution
        {
            get { return _xresolution; }
        }

        /// <summary>
        /// Gets the y-direction resolution in pixels per inch.
        /// </summary>
        public double YResolution
        {
            get { return _yresolution; }
        }

        private string CreatePageTextFromWords()
        {
            if (_textLines == null)
                return String.Empty;

            StringBuilder textBuilder = new StringBuilder();
            int minParagDist = CalculateMinParagraphBreakDistance(_textLines);
            TextLine prevLine = null;
            foreach (TextLine t in _textLines)
            {
                // A blank line marks a paragraph when the gap from the previous line's bottom to
                // this line's top exceeds the average gap. For example, a previous line at Top 100
                // with Height 20 and this one at Top 160 gives a gap of 40, which breaks when the
                // average is 30.
                if (prevLine != null && t.Top - (prevLine.Top + prevLine.Height) > minParagDist)
                {
                    textBuilder.AppendLine();
                }
                textBuilder.AppendLine(t.Text);
                prevLine = t;
            }
            return textBuilder.ToString();
        }

        private static int CalculateMinParagraphBreakDistance(List<TextLine> textLines)
        {
            // With zero or one line there is no gap, so 0 is returned and Average is never called
            // on an empty list.
            if (textLines.Count <= 1)
            {
                return 0;
            }

            TextLine prevLine = textLines.FirstOrDefault();

            List<int> textLineHeight = new List<int>(textLines.Count);
            List<int> textLineTopDistance = new List<int>(textLines.Count - 1);

            textLineHeight.Add(prevLine.Height);

            for (int i = 1; i < textLines.Count; ++i)
            {
                TextLine t = textLines[i];
                textLineHeight.Add(t.Height);
                textLineTopDistance.Add(t.Top - (prevLine.Top + prevLine.Height));
                prevLine = t;
            }

            textLineHeight.Sort();
            textLineTopDistance.Sort();

            //Limit the list if to reasonable size by removing small or large values generated probably by noise in scan.
            if (textLineHeight.Count > 4)
            {
                // For more than 4 values, about a tenth is dropped from each end, at least one.
                // For example, 11 gaps drop the smallest and the largest and average the other 9.
                // At most 2 × Count/10 values are removed, so the list never becomes empty.
                int antRemove = Math.Max(textLineHeight.Count / 10, 1);
                for (int i = 0; i < antRemove; ++i)
                {
                    textLineHeight.RemoveAt(0);
                    textLineHeight.RemoveAt(textLineHeight.Count - 1);
                }
            }
            if (textLineTopDistance.Count > 4)
            {
                int antRemove = Math.Max(textLineTopDistance.Count / 10, 1);
                for (int i = 0; i < antRemove; ++i)
                {
                    textLineTopDistance.RemoveAt(0);
                    textLineTopDistance.RemoveAt(textLineTopDistance.Count - 1);
                }
            }
            // The cast truncates toward zero. Gaps are measured in list order and can be negative
            // where lines overlap.
            int avgDist = (int)textLineTopDistance.Average();

            return avgDist;
        }

        /// <summary>
        /// Saves the page content to a stream on top of the provided Package instance.
        /// This method is meant to be called internally. Use methods of Document for working with pages.
        /// </summary>
        /// <param name="package">The package to save to.</param>
        /// <param name="pageBasePath">Base path in the package under which the page items are stored.</param>
        internal void Save(Package package, string pageBasePath)
        {
            // 1. Main page entry
            string partUriPageEntry = pageBasePath + PageEntryURL;
            // The page entry is always written. Text, OCR and result parts are written only when
            // there is data, and the entry's flags record which of them exist.
            Uri partUrlPageEntry = new Uri(partUriPageEntry, UriKind.Relative);
            // Package.CreatePart throws if the part already exists, so a page can be saved only
            // once per package and base path.
            PackagePart packagePartPageEntry = package.CreatePart(partUrlPageEntry, "text/xml", CompressionOption.Normal);

            InternalSavePageEntry(packagePartPageEntry);

            // 2. Page Text
            InternalSavePageText(package, pageBasePath);

            // 3. OCR
            InternalSaveOCRData(package, pageBasePath);




            // 4. Classification results
            InternalSaveClassificationResults(package, pageBasePath);


        }
        private void InternalSavePageText(Package package, string pageBasePath)
        {
            string pageText = GetPageText();
            if(!string.IsNullOrEmpty(pageText))
            {
                string partUriPageText = pageBasePath + PageTextURL;
                Uri partUrlPageText = new Uri(partUriPageText, UriKind.Relative);
                PackagePart packagePartPageText = package.CreatePart(partUrlPageText, "text/plain", CompressionOption.Normal);
                using (Stream s = packagePartPageText.GetStream(FileMode.Create, FileAccess.Write))
                {
                    // The writer is flushed but not disposed, so Flush is what pushes the text
                    // into the part stream before it closes. The UTF-16 encoding must match the
                    // one used in InternalLoadPageText.
                    StreamWriter writer = new StreamWriter(s, Encoding.Unicode);
                    writer.Write(pageText);
                    writer.Flush();
                }
            }
        }

        private void InternalLoadPageText(Package package, string pageBasePath)
        {
            string partUriPageText = pageBasePath + PageTextURL;
            Uri partUrlPageText = new Uri(partUriPageText, UriKind.Relative);
            PackagePart packagePartPageText = package.GetPart(partUrlPageText);
            using(Stream s = packagePartPageText.GetStream(FileMode.Open, FileAccess.Read))
            {
                StreamReader reader = new StreamReader(s, Encoding.Unicode);
                string textContent = reader.ReadToEnd();
                SetPageText(textContent);
            }
        }


        private void InternalSavePageEntry(PackagePart packagePartPageEntry)
        {
            using (Stream s = packagePartPageEntry.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(s, Encoding.Unicode);

                xmlWriter.Formatting = Formatting.None;
                xmlWriter.WriteStartDocument();

                StorePageXmlProperties(xmlWriter);

                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
            }
        }

        private void InternalSaveOCRData(Package package, string pageBasePath)
        {
            if (_textLines != null)
            {
                string partUriOCRData = pageBasePath + OCRDataURL;
                Uri partUrlOCRData = new Uri(partUriOCRData, UriKind.Relative);
                PackagePart packagePartOCRData = package.CreatePart(partUrlOCRData, "text/plain", CompressionOption.Normal);
                using (Stream s = packagePartOCRData.GetStream(FileMode.Create, FileAccess.Write))
                {
                    XmlTextWriter xmlWriter = new XmlTextWriter(s, Encoding.Unicode);

                    xmlWriter.Formatting = Formatting.None;
                    xmlWriter.WriteStartDocument();

                    StoreOCRData(xmlWriter);

                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                }
            }
        }

        private void StoreOCRData(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(xmlOCRData);
            foreach(TextLine t in _textLines)
            {
                t.Save(xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        private void InternalSaveClassificationResults(Package package, string pageBasePath)
        {
            if (_classificationResults != null && _classificationResults.Count > 0)
            {
                string partUriClsResults = pageBasePath + ClsResultsURL;
                Uri partUrlClsResults = new Uri(partUriClsResults, UriKind.Relative);
                PackagePart packagePartClsResults = package.CreatePart(partUrlClsResults, "text/plain", CompressionOption.Normal);
                using (Stream s = packagePartClsResults.GetStream(FileMode.Create, FileAccess.Write))
                {
                    XmlTextWriter xmlWriter = new XmlTextWriter(s, Encoding.Unicode);

                    xmlWriter.Formatting = Formatting.None;
                    xmlWriter.WriteStartDocument();

                    xmlWriter.WriteStartElement(xmlClsResults);
                    foreach (var resultsEntry in _classificationResults)
                    {
                        xmlWriter.WriteStartElement(xmlPageResult);
                        xmlWriter.WriteAttributeString(xmlName, resultsEntry.Key);
                        resultsEntry.Value.Save(xmlWriter);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                }
            }
        }

        private void StorePageXmlProperties(XmlTextWriter xmlWriter)
        {
            // All attributes are written before the first child element, because XmlWriter cannot
            // add attributes once element content has been written.
            xmlWriter.WriteStartElement(xmlPage);

            xmlWriter.WriteAttributeString(xmlHasBitonalImage, _hasBitonalImage ? "1" : "0");
            xmlWriter.WriteAttributeString(xmlHasDefaultImage, _hasDefaultImage ? "1" : "0");
            if (_classificationResults != null && _classificationResults.Count > 0)
            {
                xmlWriter.WriteAttributeString(xmlHasClsResult, "1");
            }
            else
            {
                xmlWriter.WriteAttributeString(xmlHasClsResult, "0");
            }

            if (_splitBeforePage)
            {
                // Only true is written, and the loader keeps false when the attribute is absent.
                xmlWriter.WriteAttributeString(xmlSplitPage, _splitBeforePage ? "1" : "0");
            }

            if (_splitConfidence > 0)
            {
                // The value has four fixed decimals in invariant culture on any system locale, for
                // example 0.8 becomes "0.8000". It is parsed back with the same culture.
                xmlWriter.WriteAttributeString(xmlSplitConf, _splitConfidence.ToString("F4", CultureInfo.InvariantCulture));
            }

            // The flag uses the same GetPageText call as InternalSavePageText, so it is set
            // exactly when the PageText part is written.
            string pageText = GetPageText();
            if (string.IsNullOrEmpty(pageText))
            {
                xmlWriter.WriteAttributeString(xmlHasPageText, "0");
            }
            else
            {
                xmlWriter.WriteAttributeString(xmlHasPageText, "1");
            }

            // The flag follows _textLines just as InternalSaveOCRData does, so an empty but
            // non-null list still produces an OCR part.
            if (_textLines != null)
            {
                xmlWriter.WriteAttributeString(xmlHasOCRData, "1");
            }
            else
            {
                xmlWriter.WriteAttributeString(xmlHasOCRData, "0");
            }

            // Both resolutions are written when either is positive, so XRes and YRes always appear
            // together.
            if (_xresolution > 0 || _yresolution > 0)
            {
                xmlWriter.WriteElementString(xmlXRes, _xresolution.ToString("F4", CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString(xmlYRes, _yresolution.ToString("F4", CultureInfo.InvariantCulture));
            }

            if (_hasBitonalImage && !string.IsNullOrEmpty(_bitonalImagePath))
            {
                string relBitonalPath = _bitonalImagePath;
                // Rooted paths are stored relative to the document base path, or as the file name
                // only if no base path is set. Paths that are already relative are stored
                // unchanged.
                if (System.IO.Path.IsPathRooted(relBitonalPath))
                {
                    relBitonalPath = GetRelativeImagePath(_bitonalImagePath);
                }
                xmlWriter.WriteElementString(xmlBitonalImagePath, relBitonalPath);
                xmlWriter.WriteElementString(xmlBitonalFrameIndex, _bitonalImageFrameIndex.ToString());
            }
            if (_hasDefaultImage && !string.IsNullOrEmpty(_defaultImagePath))
            {
                string relDefaultpath = _defaultImagePath;
                if (System.IO.Path.IsPathRooted(relDefaultpath))
                {
                    relDefaultpath = GetRelativeImagePath(_defaultImagePath);
                }
                xmlWriter.WriteElementString(xmlDefaultImagePath, relDefaultpath);
                xmlWriter.WriteElementString(xmlDefaultFrameIndex, _defaultImageFrameIndex.ToString());
            }

            if (!string.IsNullOrEmpty(_referenceID))
            {
                xmlWriter.WriteElementString(xmlReferenceID, _referenceID);
            }

            // Any rotation other than NoRotation, Unknown included, is stored as its integer
            // value, and Load casts it back.
            if(_rotationType != RotationType.NoRotation)
            {
                xmlWriter.WriteElementString(xmlRotationType, ((int)_rotationType).ToString());
            }

            if (_separationResults != null && _separationResults.GetSortedResults().Count > 0)
            {
                xmlWriter.WriteStartElement(xmlSeparationResult);
                _separationResults.Save(xmlWriter);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private string GetRelativeImagePath(string absImagePath)
        {
            if (string.IsNullOrEmpty(_documentBasePath))
            {
                // Without a base path the directory part is dropped and only the file name is
                // kept.
                return System.IO.Path.GetFileName(absImagePath);
            }
            return MakeRelativeFileName(absImagePath, _documentBasePath);
        }

        internal static string MakeRelativeFileName(string file, string folder)
        {
            if (folder != null)
            {
                // Without the trailing separator, Uri treats the last folder segment as a file
                // name and makes the result relative to its parent. For example, folder
                // C:\docs\set1 and file C:\docs\set1\img\a.tif give img\a.tif.
                if (!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    folder += System.IO.Path.DirectorySeparatorChar;
                }
                Uri p = new Uri(file);
                // MakeRelativeUri escapes characters such as spaces as %20. Unescaping restores
                // them, and '/' is turned into the platform separator below.
                string relFile = Uri.UnescapeDataString(new Uri(folder).MakeRelativeUri(p).OriginalString);
                relFile = relFile.Replace('/', System.IO.Path.DirectorySeparatorChar);
                return relFile;
            }
            return System.IO.Path.GetFileName(file);
        }

        private string MakeAbsoluteImagePath(string relImagePath)
        {
            return MakeAbsolutePath(relImagePath, _documentBasePath);
        }

        internal static string MakeAbsolutePath(string relPath, string baseFolder)
        {
            // Rooted paths are returned unchanged, and so is any path when no base folder is set.
            if (!System.IO.Path.IsPathRooted(relPath) && !string.IsNullOrEmpty(baseFolder))
            {
                return System.IO.Path.Combine(baseFolder, relPath);
            }
            return relPath;
        }

        /// <summary>
        /// Loads the content of the page.
        /// </summary>
        /// <param name="package">The Package instance to load from.</param>
        /// <param name="pageBasePath">The base path within the package containig the page contents.</param>
        /// <param name="loadOptions">Bitwise combination of DocumentLoadOptions indicating what parts to load.</param>
        internal void Load(Package package, string pageBasePath, DocumentLoadOptions loadOptions)
        {
            // 1. First load main page entry.
            string partUriPageEntry = pageBasePath + PageEntryURL;
            Uri partUrlPageEntry = new Uri(partUriPageEntry, UriKind.Relative);
            PackagePart packagePartPageEntry = package.GetPart(partUrlPageEntry);
            // Only this part is required. The others are read only when both the load option and
            // the entry flag are set, since Save omits them when empty and GetPart throws for a
            // missing part.
            _PageEntryData peData = InternalLoadPageEntry(packagePartPageEntry);

            // 2. Load text
            if ((loadOptions & DocumentLoadOptions.LoadOptionPageText) == DocumentLoadOptions.LoadOptionPageText
                && peData.HasPageText)
            {
                InternalLoadPageText(package, pageBasePath);
            }

            // 3. Load OCR
            if ((loadOptions & DocumentLoadOptions.LoadOptionOCRData) == DocumentLoadOptions.LoadOptionOCRData
                && peData.HasOCRData)
            {
                InternalLoadOCRData(package, pageBasePath);
            }

            // 4. Load Content Classification Results
            if ((loadOptions & DocumentLoadOptions.LoadOptionClsResults) == DocumentLoadOptions.LoadOptionClsResults
                && peData.HasClsResult)
            {
                InternalLoadClsResults(package, pageBasePath);
            }
        }

        private _PageEntryData InternalLoadPageEntry(PackagePart packagePartPageEntry)
        {
            using (Stream s = packagePartPageEntry.GetStream(FileMode.Open, FileAccess.Read))
            {
                using (XmlTextReader reader = new XmlTextReader(s))
                {
                    // No external entities or DTDs are fetched while the part is read.
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case xmlPage:
                                    return ReadPageEntryFromXml(reader);
                            }
                        }
                    }
                }
            }
            // A part without a Page element yields all flags false, so no further parts are
            // loaded.
            return new _PageEntryData();
        }

        private _PageEntryData ReadPageEntryFromXml(XmlTextReader reader)
        {
            _PageEntryData retValue = new _PageEntryData();
            bool hasMoreReadAvailable = false;
            for (bool hasMoreAttributes = reader.MoveToFirstAttribute(); hasMoreAttributes; hasMoreAttributes = reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case xmlHasBitonalImage:
                        _hasBitonalImage = Document.IsXmlTrue(reader.Value);
                        break;
                    case xmlHasDefaultImage:
                        _hasDefaultImage = Document.IsXmlTrue(reader.Value);
                        break;
                    case xmlHasClsResult:
                        retValue.HasClsResult = Document.IsXmlTrue(reader.Value);
                        break;
                    case xmlHasPageText:
                        retValue.HasPageText = Document.IsXmlTrue(reader.Value);
                        break;
                    case xmlHasOCRData:
                        retValue.HasOCRData = Document.IsXmlTrue(reader.Value);
                        break;
                    case xmlSplitPage:
                        _splitBeforePage = Document.IsXmlTrue(reader.Value);
                        break;
                    case xmlSplitConf:
                        double tempSplitConf;
                        // An unparsable value keeps the previous confidence.
                        if (Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out tempSplitConf))
                        {
                            _splitConfidence = tempSplitConf;
                        }
                        break;
                }
            }
            reader.MoveToElement();
            // An empty Page element has no child nodes and no end element, so reading stops after
            // the attributes.
            if (reader.IsEmptyElement)
            {
                return retValue;
            }
            // ReadElementContentAs* and ReadEndElement already leave the reader on the following
            // node. The flag makes the next pass handle that node instead of calling Read, which
            // would skip it, for example YRes directly after XRes.
            while (hasMoreReadAvailable || reader.Read())
            {
                hasMoreReadAvailable = false;
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case xmlXRes:
                                _xresolution = reader.ReadElementContentAsDouble();
                                hasMoreReadAvailable = true;
                                break;
                            case xmlYRes:
                                _yresolution = reader.ReadElementContentAsDouble();
                                hasMoreReadAvailable = true;
                                break;
                            case xmlBitonalImagePath:
                                string relBitonalPath = reader.ReadElementContentAsString();
                                // Paths are resolved against the base path known at load time.
                                // SetDocumentBasePath therefore has to be called before Load,
                                // otherwise the stored relative path is kept as it is.
                                _bitonalImagePath = MakeAbsoluteImagePath(relBitonalPath);
                                hasMoreReadAvailable = true;
                                break;
                            case xmlBitonalFrameIndex:
                                int bitonalFrameIndex = reader.ReadElementContentAsInt();
                                _bitonalImageFrameIndex = bitonalFrameIndex;
                                hasMoreReadAvailable = true;
                                break;
                            case xmlDefaultImagePath:
                                string relDefaultPath = reader.ReadElementContentAsString();
                                _defaultImagePath = MakeAbsoluteImagePath(relDefaultPath);
                                hasMoreReadAvailable = true;
                                break;
                            case xmlDefaultFrameIndex:
                                int defaultFrameIndex = reader.ReadElementContentAsInt();
                                _defaultImageFrameIndex = defaultFrameIndex;
                                hasMoreReadAvailable = true;
                                break;
                            case xmlReferenceID:
                                _referenceID = reader.ReadElementContentAsString();
                                hasMoreReadAvailable = true;
                                break;
                            case xmlRotationType:
                                int rotation = reader.ReadElementContentAsInt();
                                _rotationType = (RotationType)rotation;
                                hasMoreReadAvailable = true;
                                break;
                            case xmlSeparationResult:
                                // The loader consumes the result content, and ReadEndElement then
                                // moves past the closing SeparationResult tag.
                                reader.MoveToContent();
                                _separationResults = ClassificationResult.LoadClassificationResult(reader);
                                reader.ReadEndElement();
                                hasMoreReadAvailable = true;
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case xmlPage:
                                return retValue;
                        }
                        break;
                }
            }
            return retValue;
        }

        private void InternalLoadOCRData(Package package, string pageBasePath)
        {
            string partUriOCRData = pageBasePath + OCRDataURL;
            Uri partUrlOCRData = new Uri(partUriOCRData, UriKind.Relative);
            PackagePart packagePartOCRData = package.GetPart(partUrlOCRData);
            using (Stream s = packagePartOCRData.GetStream(FileMode.Open, FileAccess.Read))
            {
                // The list is replaced even when no TextLine element follows, which leaves an
                // empty non-null list.
                _textLines = new List<TextLine>();
                using (XmlTextReader reader = new XmlTextReader(s))
                {
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "TextLine":
                                    TextLine tl = TextLine.Load(reader);
                                    _textLines.Add(tl);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        private void InternalLoadClsResults(Package package, string pageBasePath)
        {
            string partUriClsResults = pageBasePath + ClsResultsURL;
            Uri partUrlClsResults = new Uri(partUriClsResults, UriKind.Relative);
            PackagePart packagePartClsResults = package.GetPart(partUrlClsResults);
            using (Stream s = packagePartClsResults.GetStream(FileMode.Open, FileAccess.Read))
            {
                // Results present before loading are discarded.
                _classificationResults.Clear();
                using (XmlTextReader reader = new XmlTextReader(s))
                {
                    string pageClassifier = string.Empty;
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    while (reader.Read())
                    {

                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case xmlPageResult:
                                    for (bool hasMoreAttributes = reader.MoveToFirstAttribute(); hasMoreAttributes; hasMoreAttributes = reader.MoveToNextAttribute())
                                    {
                                        switch (reader.Name)
                                        {
                                            case xmlName:
                                                // The name applies to the next ClsResult element
                                                // that is read.
                                                pageClassifier = reader.Value;
                                                break;
                                        }
                                    }
                                    reader.MoveToElement();
                                    break;
                                case "ClsResult":
                                    ClassificationResult cr = ClassificationResult.LoadClassificationResult(reader);
                                    // If the name is already present, the later result is ignored
                                    // and the first one is kept.
                                    if (!_classificationResults.ContainsKey(pageClassifier))
                                    {
                                        _classificationResults.Add(pageClassifier, cr);
                                        //Reset the pageClassifier so that the next result without a name is stored under the empty name
                                        pageClassifier = string.Empty;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        public void SetImageProvider(IImageProvider provider, int frameIndex, string documentTag)
        {
            _imageProvider = provider;
            _defaultImageFrameIndex = frameIndex;
            _documentTag = documentTag;
            // The provider shares the default frame index with a file path and is used only when
            // no default path is set.
            _hasDefaultImage = true;
        }

        public string ReferenceID
        {
            get { return _referenceID; }
            set { _referenceID = value; }
        }

        public RotationType RotationType
        {
            get { return _rotationType; }
        }

        #endregion Page Image Stuff
    }
}
