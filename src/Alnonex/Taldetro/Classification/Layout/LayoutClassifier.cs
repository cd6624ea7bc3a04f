/*
 * Classifies document pages by comparing downscaled page thumbnails with trained cluster
 * thumbnails for each document type, and it also trains, saves and loads those clusters. Training
 * turns a page image into a ThumbnailSet, which holds three scales plus optional rotations and
 * one-pixel-shifted variants. The set is either merged into a matching cluster of the same type or
 * becomes a new leaf cluster, which is hung under a two-level tree of coarser root and middle
 * nodes. Classification builds the same kind of set and scores it in one of two ways: by walking
 * that tree from the coarsest level down, or by matching every leaf cluster. It can then raise
 * scores from zone-trained clusters or run forms registration. The tree in _clusterRootNodes is
 * what gets saved, and _clusterDictionary holds the same leaf nodes keyed by type and is rebuilt
 * from the tree on Load.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Xml.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;

using Alnonex.Taldetro;
using Taldetro.Classification.Layout.Properties;
using Alnonex.Taldetro.ImageProcessing;

namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary>
    /// Document classifier based on page layout features. This classifier is able to work in combination with OCR.
    /// </summary>
    public partial class LayoutClassifier : IClassifier
    {
        #region Classifier type name and feature highlighting key (private static fields)

        /// <summary>
        /// Type name that Register uses to add the factory to ClassifierFactory; ClassifierType
        /// reports the same string.
        /// </summary>
        private static string _classifierTypeName = "VisualClassifier";

        /// <summary>
        /// Key under which ClassifyPage stores the layout feature highlighting on a page when
        /// SaveFeatureHighlighting is on; FeatureHighlightingKey returns the same value.
        /// </summary>
        private static string _featureHighlightingKey = "VisualClassifier";

        /// <summary>
        /// Separate key for forms registration results, so that storing them on a page does not
        /// replace the layout feature highlighting stored under the other key.
        /// </summary>
        private static string _formsRegistrationHighlightingKey = "FormsRegistration";

        /// <summary>
        /// Lowest X or Y resolution accepted by resolution-dependent training and classification
        /// outside ID card mode; an image below it in either axis raises NotSupportedException.
        /// </summary>
        private static double _minImageResolution = 50.0;

        #endregion

        #region Constructor

        /// <summary>
        /// Sets the default thresholds and options and creates empty model collections. A new
        /// instance holds no clusters, so classification finds nothing to match until training or
        /// Load fills the tree and the dictionary.
        /// </summary>
        public LayoutClassifier ()
        {
            _clusterDictionary = new Dictionary<Int32, List<ClusterTreeNode>>();
            _clusterRootNodes = new List<ClusterTreeNode>();
            _zonedClusters = new List<ClusterThumbnail>();
            _registrationZones = new List<RegistrationZones>();
            // Sizes every ClassificationResult created during classification; training only ever
            // raises it, to the highest document type id seen.
            _maxDocTypeID = 0;
            // Training merges an image into an existing cluster of its type only when the match
            // score exceeds this value; otherwise it creates a new cluster for that type.
            _minDocTypeClusterThreshold = 0.9;
            _minMatchingAccuracy = 0.15;
            _bAdvancedShiftCorrection = true;
            _bHierarchicPatternMatching = true;
            // These two thresholds gate the descent through the cluster tree during hierarchical
            // classification: 1DPI for root nodes, 3DPI for middle nodes.
            _min1DPIThreshold = 0.7;
            _min3DPIThreshold = 0.65;
            _layoutMode = DocumentLayout.Invoice;
            _licHelper = new LicenseHelper();
            _saveFeatureHighlighting = false;
            _detectOrientation = true;
            _enableFormsRegistration = false;
            _formsRegistrationInputThreshold = 0.7;
            _isResolutionIndependent = false;
            // Null means that the resolution mode of the model is not known yet; training and Load
            // set it.
            _isTrainedResolutionIndependent = null;
        }

        #endregion

        #region Create LayoutClassifierData from encapsulated parameters

        /// <summary>
        /// Copies the current settings into the serializable data object for Save. The version
        /// fields describe how the binary stream is laid out, and Load reads them to decide which
        /// sections to read back. InvoiceMode is not assigned here, so the layout travels in
        /// LayoutMode.
        /// </summary>
        private _LayoutClassifierData GetLayoutClassifierData()
        {
            _LayoutClassifierData data = new _LayoutClassifierData();

            data.InstanceName = this._instanceName;
            data.MaxDocTypeID = this._maxDocTypeID;
            data.MinDocTypeClusterThreshold = this._minDocTypeClusterThreshold;
            data.Min1DPIThreshold = this._min1DPIThreshold;
            data.Min3DPIThreshold = this._min3DPIThreshold;
            data.MinMatchingAccuracy = this._minMatchingAccuracy;
            data.AdvancedShiftCorrection = this._bAdvancedShiftCorrection;
            data.HierarchicPatternMatching = this._bHierarchicPatternMatching;
            data.ClusterThumbnailVersion = ClusterThumbnail.CurrentStorageVersion;
            data.ClusterTreeNodeVersion = 1;
            data.RegistrationZonesVersion = 1;
            data.DetectOrientation = this._detectOrientation;
            data.EnableFormsRegistration = this._enableFormsRegistration;
            data.FormsRegistrationInputThreshold = this._formsRegistrationInputThreshold;
            data.LayoutMode = this._layoutMode;
            data.IsResolutionIndependent = this._isResolutionIndependent;
            data.IsTrainedResolutionIndependent = this._isTrainedResolutionIndependent;

            return data;
        }

        #endregion

        #region Apply LayoutClassifierData to encapsulated parameters

        /// <summary>
        /// Restores settings from deserialized data. A non-null InvoiceMode takes precedence over
        /// LayoutMode: true becomes Invoice and false becomes Form. IDCard can therefore only come
        /// from LayoutMode.
        /// </summary>
        private void ApplyLayoutClassifierData(_LayoutClassifierData clsData)
        {
            this._instanceName = clsData.InstanceName;
            this._maxDocTypeID = clsData.MaxDocTypeID;
            this._minDocTypeClusterThreshold = clsData.MinDocTypeClusterThreshold;
            this._min1DPIThreshold = clsData.Min1DPIThreshold;
            this._min3DPIThreshold = clsData.Min3DPIThreshold;
            this._minMatchingAccuracy = clsData.MinMatchingAccuracy;
            this._bAdvancedShiftCorrection = clsData.AdvancedShiftCorrection;
            this._bHierarchicPatternMatching = clsData.HierarchicPatternMatching;
            this._detectOrientation = clsData.DetectOrientation;
            this._enableFormsRegistration = clsData.EnableFormsRegistration;
            this._formsRegistrationInputThreshold = clsData.FormsRegistrationInputThreshold;
            this._isResolutionIndependent = clsData.IsResolutionIndependent;
            this._isTrainedResolutionIndependent = clsData.IsTrainedResolutionIndependent;
            
            if (clsData.InvoiceMode == null)
            {
                this._layoutMode = clsData.LayoutMode;
            }
            else
            {
#pragma warning disable 612
                this._layoutMode = ((clsData.InvoiceMode == true) ? DocumentLayout.Invoice : DocumentLayout.Form);
#pragma warning restore 612
            }
        }

        #endregion

        #region Classifier parameters

        /// <summary>
        /// When true, ClassifyPage walks the cluster tree and scores only those leaf clusters whose
        /// root and middle nodes matched. When false, it scores every leaf cluster of every type in
        /// PerformLinearClassification.
        /// </summary>
        public bool HierarchicPatternMatching
        {
            get 
            {
                return this._bHierarchicPatternMatching;
            }

            set 
            {
                this._bHierarchicPatternMatching = value;
            }
        }

        /// <summary>
        /// Lets ClassifyPage test all four rotations of the input page. This is skipped when the
        /// page already reports a known RotationType. Training always builds unrotated thumbnails
        /// only.
        /// </summary>
        public bool DetectOrientation
        {
            get 
            { 
                return this._detectOrientation;
            }

            set 
            { 
                this._detectOrientation = value;
            }
        }

        /// <summary>
        /// Adds three one-pixel-shifted variants to each ThumbnailSet and scores them as well. The
        /// shifted lists exist only if this was on when the set was built, and every use of them is
        /// guarded by the same flag.
        /// </summary>
        public bool AdvancedShiftCorrection
        {
            get
            {
                return this._bAdvancedShiftCorrection; 
            }

            set
            {
               this._bAdvancedShiftCorrection=  value;
            }
        }
        
        /// <summary>
        /// Boolean view of LayoutMode. Reading returns true only for Invoice, so both Form and
        /// IDCard read as false. Writing false always selects Form.
        /// </summary>
        [Obsolete]
        public bool InvoiceMode
        {
            get {
                return (this._layoutMode == DocumentLayout.Invoice); 
            }
            
            set {
                if (value)
                {
                    this._layoutMode = DocumentLayout.Invoice;
                }
                else
                {
                    this._layoutMode = DocumentLayout.Form;
                }
            }
        }

        /// <summary>
        /// Passed to cluster matching through convert. IDCard also changes preprocessing: no
        /// deskew, no resolution or width checks, and different thumbnail scaling and intensity
        /// handling in CreateThumbnailSet.
        /// </summary>
        public DocumentLayout LayoutMode
        {
            get {
                return this._layoutMode;
            }

            set {
                this._layoutMode = value;
            }
        }

        /// <summary>
        /// Accuracy value handed to MatchFullPage and MatchWithZones for leaf clusters, zoned
        /// clusters and training searches. Root and middle tree levels use 0.0 during
        /// classification instead.
        /// </summary>
        public double MinimumMatchingAccuracy
        {
            get
            { 
                return _minMatchingAccuracy; 
            }

            set
            { 
                _minMatchingAccuracy = value; 
            }
        }

        /// <summary>
        /// Merge threshold for training. A lower value lets more images share one cluster per type;
        /// a higher one creates more clusters per type and more leaves in the tree.
        /// </summary>
        public double MinDocTypeClusterThreshold
        {
            get
            { 
                return _minDocTypeClusterThreshold; 
            }

            set
            { 
                _minDocTypeClusterThreshold = value; 
            }
        }

		/// <summary>
		/// When on, tagged training stores the page-0 image zones as registration zones.
		/// ClassifyPage then runs FormsRegistration and skips the zone-cluster pass.
		/// </summary>
		public bool EnableFormsRegistration
		{
			get
			{
				return this._enableFormsRegistration;
			}

			set
			{
				this._enableFormsRegistration = value;
			}
		}

        /// <summary>
        /// Requested mode for the next training. Thumbnails are then scaled from pixel width to a
        /// fixed target width instead of from the image resolution. Classification follows
        /// IsTrainedResolutionIndependent rather than this property.
        /// </summary>
        public bool IsResolutionIndependent
        {
            get {
                return this._isResolutionIndependent;
            }

            set {
                this._isResolutionIndependent = value;
            }
        }

        /// <summary>
        /// Mode that the current model was actually trained or loaded with. It is read-only, is set
        /// by training and Load, and is null for an instance that has never been trained or loaded.
        /// </summary>
        public bool? IsTrainedResolutionIndependent
        {
            get {
                return this._isTrainedResolutionIndependent;
            }
        }

        /// <summary>
        /// Threshold handed to FormsRegistration.PerformFormsRegistration during classification; it
        /// is not used in training.
        /// </summary>
        public double FormsRegistrationInputThreshold
        {
            get
            {
                return this._formsRegistrationInputThreshold;
            }

            set
            {
                this._formsRegistrationInputThreshold = value;
            }
        }

        #endregion

        #region IClassifier properties

        /// <summary>
        /// Type of the classifier, should uniquely identify a certain classifier.
        /// </summary>
        public string ClassifierType 
        {
            get 
            { 
                return _classifierTypeName; 
            }
        }

        /// <summary>
        /// Returns the general classifier type this classifier instance belongs to.
        /// As far as Taldetro Document Classifier is concerned such general classifier types are e.g.
        /// - Text classifier
        /// - Layout classifier 
        /// - Image classifier 
        /// - Graph classifier
        /// </summary>
        public GeneralClassifierType GeneralClassifierType
        {
            get { return GeneralClassifierType.Layout; }
        }

        /// <summary>
        /// The name of the classifier to be displayed to end users. 
        /// This should be a short name and no technical description.
        /// </summary>
        public string ClassifierDisplayName 
        { 
            get 
            { 
                // Display name comes from the assembly resources, so it follows the resource
                // culture in use.
                return global::Taldetro.Classification.Layout.Properties.Resources.LayoutClassifier_ClassifierDisplayName; 
            } 
        }

        string _instanceName;
        
        /// <summary>
        /// User definable name of this instance of the classifier, e.g. to distinguish between different
        /// instances of the same classifier type. E.g. usually to be assigned to the name of the
        /// file resource this classifier instance is loaded from.
        /// </summary>
        public string InstanceName 
        { 
            get { return _instanceName; } 
            set { _instanceName = value; } 
        }

        /// <summary>
        /// If this classifier supports feature highlighting, this property returns the key under
        /// which the feature highlighting object is stored in a document page's feature highlighting
        /// collection. If this classifier does not support feature highlighting, the property
        /// return null.
        /// </summary>
        public string FeatureHighlightingKey
        {
            get { return _featureHighlightingKey; }
        }

        /// <summary>
        /// Returns if this layout classifier requires a textual representation, which it normally
        /// accesses via Page.GetText().  
        /// </summary>
        /// <returns></returns>
        public bool RequiresTextRepresentation()
        {
            return false;
        }

        /// <summary>
        /// Returns if this layout classifier requires an image representation, which it normally
        /// accesses via Page.GetImage().
        /// </summary>
        /// <returns></returns>
        public bool RequiresImageRepresentation()
        {
            return true;
        }

        /// <summary>
        /// Word coordinates are not needed because matching works only on page images.
        /// </summary>
        public bool RequiresWordCoordinates()
        {
            return false;
        }

        /// <summary>
        /// Returns if this classifier supports batch training mode.
        /// </summary>
        /// <returns></returns>
        public bool SupportsBatchTraining()
        {
            return true;
        }

        /// <summary>
        /// Returns if this classifier supports incremental training mode; i.e. to add documents
        /// to the trained dataset at runtime without the need to retrain the entire dataset.
        /// </summary>
        /// <returns></returns>
        public bool SupportsIncrementalTraining()
        {
            return true;
        }

        /// <summary>
        /// Returns if this classifier supports decremental training mode; i.e. to remove documents
        /// from the trained dataset at runtime without the need to retrain the entire dataset.
        /// </summary>
        /// <returns></returns>
        public bool SupportsDecrementalTraining()
        {
            return true;
        }

        /// <summary>
        /// This classifier *must* have a valid license in place, on order to be able to operate.
        /// </summary>
        /// <returns></returns>
        public bool RequiresLicenseActivation()
        {
            return true;
        }

        /// <summary>
        /// Each classifier has its own license ID.
        /// </summary>
        /// <returns></returns>
        public int GetLicenseID()
        {
            return 1;
        }

        /// <summary>
        /// Use this method to verify wether the activated license is valid or not. This method is
        /// typically used by UI components in order to find out whether to allow or disallow
        /// certain operations.
        /// </summary>
        /// <returns></returns>
        public bool VerifyLicenseActivation()
        {
            // Reports the state held by the LicenseHelper; a successful ActivateClassifierLicense
            // call is what changes it.
            return _licHelper.HasValidLicense;
        }

        /// <summary>
        /// Use this method to activate a license for this classifier with its user name, company
        /// name, expiration date and two checksums.
        ///
        /// This method is useful to write in-house or stand-alone license activation dialogs, and
        /// separates unlocking the license from unlocking the software, which then can run in
        /// trial mode by default.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="company"></param>
        /// <param name="expirationDate"></param>
        /// <param name="checksum1"></param>
        /// <param name="checksum2"></param>
        /// <returns></returns>
        public bool ActivateClassifierLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            return _licHelper.ActivateLicense(username, company, expirationDate, checksum1, checksum2);
        }

        /// <summary>
        /// This method is to assist in creating complex cascading or voting classifiers that are
        /// - comparable with other visual classifiers and thus can be added as sub classifiers
        /// - can be completely separately trained for subsets of document types than the main collection
        /// 
        /// This doesn't clone but rather creates a new classifier and copies the setting.
        /// </summary>
        /// <returns></returns>
        public IClassifier Clone()
        {
            // Only settings are copied. The new instance has no clusters, zones, registration
            // zones or InstanceName, and its IsTrainedResolutionIndependent stays null until it is
            // trained or loaded.
            return new LayoutClassifier() { 
                AdvancedShiftCorrection = this.AdvancedShiftCorrection,
                HierarchicPatternMatching = this.HierarchicPatternMatching,
                LayoutMode = this.LayoutMode,
                MinDocTypeClusterThreshold = this.MinDocTypeClusterThreshold,
                MinimumMatchingAccuracy = this.MinimumMatchingAccuracy,
                SaveFeatureHighlighting = this.SaveFeatureHighlighting,
                DetectOrientation = this.DetectOrientation,
                EnableFormsRegistration = this.EnableFormsRegistration,
                IsResolutionIndependent = this.IsResolutionIndependent,
                FormsRegistrationInputThreshold = this.FormsRegistrationInputThreshold
            };
        }
        #endregion

        #region Layout specific classifier properties

        /// <summary>
        /// If this property is set to true, the feature highlighting for the winning layout classes
        /// is stored within each document page after classification. This way further analysis of a
        /// page's content can focus on the detected layout features, e.g. to extract the text from features.
        /// </summary>
        public bool SaveFeatureHighlighting
        {
            get
            {
                return _saveFeatureHighlighting;
            }
            set
            {
                _saveFeatureHighlighting = value;
            }
        }

        #endregion

        #region Non-training classification

        /// <summary>
        /// Classifies the given document page using visual layout features to determine the class of the document.
        /// </summary>
        /// <param name="doc">The document to classify.</param>
        /// <param name="pageIndex">The page to classify.</param>
        /// <returns>Returns a ClassificationResult instance that comprises the confidence values of the assignments of classes to the given document page.</returns>
        public ClassificationResult ClassifyPage(Document doc, int pageIndex)
        {
            // Only a null document and a negative index are rejected here; an index past the last
            // page is left to the Pages collection.
            if (doc == null || pageIndex < 0)
            {
                throw new ArgumentException();
            }

            // Returns null without checking the license when no cluster dictionary exists.
            if (_clusterDictionary == null)
            {
                return null;
            }

            // The license is verified before any image work is done.
            _licHelper.VerifyLicense();

            // The struct starts with a null ClassificationResult, so a page that has neither a
            // bitonal nor a plain image returns null.
            _LayoutClassifierResult result = new _LayoutClassifierResult();
            bool bUnloadDoc = false;

            // The document is loaded on demand and unloaded at the end only if this call loaded
            // it.
            if (!doc.IsLoaded)
            {
                doc.Load();
                bUnloadDoc = true;
            }

            Taldetro.Image pageImage = null;

            // A bitonal image is preferred whenever the page has one; the plain page image is the
            // fallback.
            if (doc.Pages[pageIndex].HasBitonalPageImage())
            {
                pageImage = doc.Pages[pageIndex].GetBitonalPageImage();
            }
            else if (doc.Pages[pageIndex].HasPageImage())
            {
                pageImage = doc.Pages[pageIndex].GetPageImage();
            }

            if (pageImage != null)
            {
                ImageThumbnail largeImageThumbnail; // 6 dpi

                bool isIDCardMode = this.LayoutMode == DocumentLayout.IDCard;

                // The branch follows how the model was trained, not the current
                // IsResolutionIndependent setting, so that input thumbnails are built the same way
                // as the stored clusters.
                if (IsTrainedResolutionIndependent == true)
                {
                    // Image size is used as the page resolution dependent tiling in this case
                    int targetWidth;

                    // ID card mode keeps the full pixel width as target, and no width check or
                    // binarization happens in this path.
                    if (isIDCardMode)
                    {
                        targetWidth = pageImage.Width;
                    }
                    else
                    {
                        // Pages narrower than _minImageWidth pixels are rejected before any
                        // scaling.
                        targetWidth = _normalPageWidth;

                        if (pageImage.Width < _minImageWidth)
                        {
                            throw new NotSupportedException(String.Format("Unsupported input image size: {0} pixels", pageImage.Width));
                        }

						// Greyscale or colour images at least 416 pixels wide are binarized first;
						// narrower ones are thumbnailed as they are.
						if (pageImage.PixelFormat.BitsPerPixel > 1)
						{
							if (pageImage.Width >= 416)
							{
								// This image width threshold is a trade-off between speed and accuracy in the binarization step
								pageImage = Alnonex.Taldetro.ImageProcessing.ColorConversion.ConvertToBitonal(pageImage);
							}
						}

                        // Landscape pages widen the target by the aspect ratio. For example, a
                        // 3300 by 2550 pixel image gives 104 * 3300 / 2550 ≈ 134.6, rounded to
                        // 135; portrait pages keep 104.
                        if (pageImage.Width > pageImage.Height)
                        {
                            targetWidth = (int)Math.Round(targetWidth * ((double)pageImage.Width / pageImage.Height));
                        }
                    }

                    // The explicit target width overload is the one resolution-independent
                    // training uses, so trained and input thumbnails match in size.
                    largeImageThumbnail = ImageScaling.CreateLargeThumbnailFromImage(pageImage, targetWidth);
                }
                else
                {
                    // Resolution-dependent path. Outside ID card mode, both resolutions must reach
                    // _minImageResolution, and greyscale or colour input is binarized.
                    if (!isIDCardMode)
                    {
                        // Resolution of trained documents has the reference here
                        if (pageImage.XResolution < _minImageResolution)
                        {
                            throw new NotSupportedException(String.Format("Unsupported X resolution in input image detected: {0} DPI", pageImage.XResolution));
                        }

                        if (pageImage.YResolution < _minImageResolution)
                        {
                            throw new NotSupportedException(String.Format("Unsupported Y resolution in input image detected: {0} DPI", pageImage.YResolution));
                        }

                        if (pageImage.PixelFormat.BitsPerPixel > 1)
                        {
                            if (Math.Min(pageImage.XResolution, pageImage.YResolution) > 49.0)
                            {
                                // If the input image's nominal resolution is too low,
                                // we assume that no reliable thresholding can be performed.
                                pageImage = Alnonex.Taldetro.ImageProcessing.ColorConversion.ConvertToBitonal(pageImage);
                            }
                        }
                    }

                    // The overload without a target width is the one resolution-dependent training
                    // uses.
                    largeImageThumbnail = ImageScaling.CreateLargeThumbnailFromImage(pageImage);
                }

                // Deskew is skipped in ID card mode, as in TrainSingleImage.
                if (!isIDCardMode)
                {
                    largeImageThumbnail.Deskew();
                }

                // Run the page orientation detection using predefined locations only in case we
                // were unable to determine the page orientation using the Image Metadata
                bool effectiveDetectPageOrientation = DetectOrientation;

                // A page whose RotationType is already known is scored only in its given
                // orientation. Detection of all four rotations runs only when it is enabled and
                // the rotation is Unknown.
                if (DetectOrientation &&
					doc.Pages[pageIndex].RotationType != Alnonex.Taldetro.RotationType.Unknown)
                {
                    effectiveDetectPageOrientation = false;
                }

                // The set's lists hold four entries when orientation is detected and one
                // otherwise, and the matching loops take their counts from them.
                ThumbnailSet thumbnailSet = CreateThumbnailSet(largeImageThumbnail, effectiveDetectPageOrientation);

                // The tree search only visits leaves below matching coarse nodes, whereas the
                // linear search scores every leaf.
                if (_bHierarchicPatternMatching)
                {
                    // Use pre-clustering to eliminate all document types that are not applicable for this input image
                    result = PerformTreeClassification(thumbnailSet);
                }
                else
                {
                    result = PerformLinearClassification(thumbnailSet);
                }

                // Zone clusters can only raise confidences that the main pass already computed.
                // They are not used when forms registration is enabled.
                if (_zonedClusters != null && _zonedClusters.Count > 0 && !_enableFormsRegistration)
                {
                    // Perform same matching operation for clusters that have been trained from zones, in order to
                    // to emphases certain files in the final classification results for the best matching zones

                    result = PerformClassificationWithZones(thumbnailSet, result);
                }

                // Features are present only for types whose best match was recorded while
                // _saveFeatureHighlighting was set. An empty dictionary gives an empty
                // highlighting object.
                if (_saveFeatureHighlighting)
                {
                    // Turn the matched layout features into a feature highlighting instance
                    doc.Pages[pageIndex].AddFeatureHighlighting(_featureHighlightingKey, this.convertFeatures(result.LayoutFeatures));
                }

                // Optional step: If we have been supplied zones and the option to perform zone-based comparisons instead of the
                // usual visual layout classification is enabled (_enableFormsRegistration), we perform the per-page comparison
                if (_enableFormsRegistration && _registrationZones != null && _registrationZones.Count > 0)
                {
                    // FormsRegistration receives the final classification result and the page
                    // image after any binarization above, together with every stored set of
                    // registration zones.
                    FormsRegistrationFeatureHighlighting zoneFeatures = FormsRegistration.PerformFormsRegistration(result.ClassificationResult, pageImage, _formsRegistrationInputThreshold, _registrationZones);
                    doc.Pages[pageIndex].AddFeatureHighlighting(_formsRegistrationHighlightingKey, zoneFeatures);
                }
            }

            // Unloading happens only after every use of the page images above.
            if (bUnloadDoc)
            {
                doc.Unload();
            }

            return result.ClassificationResult;
        }

        /// <summary>
        /// Each root node is matched on its own worker thread through Parallel.ForEach. The shared
        /// result and layoutFeatures are written only inside MatchTreeItem3DPI's lock. Types whose
        /// leaves are never reached keep the values the new ClassificationResult started with.
        /// </summary>
        private _LayoutClassifierResult PerformTreeClassification(ThumbnailSet thumbnailSet)
        {
            ClassificationResult result = new ClassificationResult(_maxDocTypeID);
            Dictionary<int, List<ImageProcessing.LayoutFeature>> layoutFeatures = new Dictionary<int, List<ImageProcessing.LayoutFeature>>();

            // Process "root items" that are the "top-level" clusters used for pre-clustering
            Parallel.ForEach(_clusterRootNodes, rootItem =>
            {
                MatchRootItem(rootItem, thumbnailSet, layoutFeatures, result);
            });

            return new _LayoutClassifierResult() { ClassificationResult = result, LayoutFeatures = layoutFeatures };
        }

        /// <summary>
        /// Scores each zone-trained cluster against the input with MatchWithZones and modifies the
        /// items of previousResult in place. A zone cluster replaces its type's confidence and
        /// rotation flags only if its best score is strictly higher than the one the main pass
        /// found.
        /// </summary>
        private _LayoutClassifierResult PerformClassificationWithZones(ThumbnailSet thumbnailSet, _LayoutClassifierResult previousResult)
        {
            _LayoutClassifierResult result = previousResult;
            List<ClassificationResultItem> previousScores = result.ClassificationResult.GetIndexedResults();

            foreach (ClusterThumbnail zonedCluster in _zonedClusters)
            {
                // bestScore holds the latest call's score and prevBestScore the best so far; every
                // new candidate is compared against prevBestScore.
                double bestScore = 0.0;
                double prevBestScore = 0.0;
                int bestScoreRotIndex = 0;
                int bestShiftX = 0;
                int bestShiftY = 0;
                List<ImageProcessing.LayoutFeature> bestFeature = null, newFeatures = null;

                // BEGIN: search for best score for a simple matching without pattern shifting
                for (int rotIdx = 0; rotIdx < thumbnailSet.Thumbnail6DPI_00.Count; rotIdx++)
                {
                    // Every rotation is scored, and the highest one fixes which rotation of the
                    // shifted variants is tried below. Ties keep the earlier rotation because the
                    // comparison is strict.
                    newFeatures = new List<ImageProcessing.LayoutFeature>();
                    bestScore = zonedCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_00[rotIdx], _minMatchingAccuracy, ref bestShiftX, ref bestShiftY, newFeatures);

                    if (bestScore > prevBestScore)
                    {
                        prevBestScore = bestScore;
                        bestScoreRotIndex = rotIdx;
                        bestFeature = newFeatures;
                    }
                }
                // END: search for best score for a simple matching without pattern shifting

                if (_bAdvancedShiftCorrection)
                {
                    // Most of the time this is not required. Only in the scenario with very tolerant input data
                    // it helps with accuracy. If space is of issue - this pass can be excluded completely for significant
                    // savings.

                    // BEGIN: search for best score for matching WITH pattern shifting
                    // Find thumbnails that have been shifted for one pixel, after having been correctly aligned using the pattern
  
                    newFeatures = new List<ImageProcessing.LayoutFeature>();
                    // Shifted variants are tried only at the best rotation found above, which
                    // saves three scores for each of the other rotations.
                    bestScore = zonedCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_01[bestScoreRotIndex], _minMatchingAccuracy, ref bestShiftX, ref bestShiftY, newFeatures);

                    if (bestScore > prevBestScore)
                    {
                        prevBestScore = bestScore;
                        bestFeature = newFeatures;
                    }

                    newFeatures = new List<ImageProcessing.LayoutFeature>();
                    bestScore = zonedCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_10[bestScoreRotIndex], _minMatchingAccuracy, ref bestShiftX, ref bestShiftY, newFeatures);

                    if (bestScore > prevBestScore)
                    {
                        prevBestScore = bestScore;
                        bestFeature = newFeatures;
                    }

                    newFeatures = new List<ImageProcessing.LayoutFeature>();
                    bestScore = zonedCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_11[bestScoreRotIndex], _minMatchingAccuracy, ref bestShiftX, ref bestShiftY, newFeatures);

                    if (bestScore > prevBestScore)
                    {
                        prevBestScore = bestScore;
                        bestFeature = newFeatures;
                    }
                    // END: search for best score for matching WITH pattern shifting
                }

                // DocTypeID of the zoned cluster indexes the result list, so it must lie within
                // the range that the ClassificationResult was created for.
                int currentDocType = zonedCluster.DocTypeID;
                ClassificationResultItem previousResultItem = previousScores[currentDocType];

                if (prevBestScore > previousResultItem.Confidence)
                {
                    // All rotation flags are cleared before the new one is set, so the item's
                    // rotation describes this zone match rather than the earlier pass.
                    previousResultItem.ClassificationStatus &= ~(ClassificationStatus.NoRotation | ClassificationStatus.Rotation90CW | ClassificationStatus.Rotation90CCW | ClassificationStatus.RotationUpsideDown);
                    previousResultItem.Confidence = prevBestScore;
                    previousResultItem.ClassificationStatus |= ClassificationStatus.FromLayoutClassifier;

                    // The thumbnail index is cast to RotationType. The mapping therefore depends
                    // on that enum's numeric values following CreateThumbnailSet's order:
                    // unrotated, 90 CW, 90 CCW, upside down.
                    switch ((Alnonex.Taldetro.RotationType)bestScoreRotIndex)
                    {
                        case Alnonex.Taldetro.RotationType.Counterclockwise:
                            previousResultItem.ClassificationStatus |= ClassificationStatus.Rotation90CCW;
                            break;
                        case Alnonex.Taldetro.RotationType.Upsidedown:
                            previousResultItem.ClassificationStatus |= ClassificationStatus.RotationUpsideDown;
                            break;
                        case Alnonex.Taldetro.RotationType.Clockwise:
                            previousResultItem.ClassificationStatus |= ClassificationStatus.Rotation90CW;
                            break;
                        case Alnonex.Taldetro.RotationType.NoRotation:
                            previousResultItem.ClassificationStatus |= ClassificationStatus.NoRotation;
                            break;
                    }

                    if (_saveFeatureHighlighting)
                    {
                        // Replaces any feature list the main pass stored for this type, so
                        // highlighting follows the zone match that won.
                        result.LayoutFeatures[currentDocType] = bestFeature;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps this library's DocumentLayout to the ImageProcessing enum taken by MatchFullPage.
        /// Invoice and Form map by name, and every other value, including IDCard, becomes IDCard.
        /// </summary>
        private Alnonex.Taldetro.ImageProcessing.DocumentLayout convert(DocumentLayout layoutMode)
        {
            if (layoutMode == DocumentLayout.Invoice)
            {
                return Alnonex.Taldetro.ImageProcessing.DocumentLayout.Invoice;
            }
            else if (layoutMode == DocumentLayout.Form)
            {
                return Alnonex.Taldetro.ImageProcessing.DocumentLayout.Form;
            }

            return Alnonex.Taldetro.ImageProcessing.DocumentLayout.IDCard;
        }

        /// <summary>
        /// First tree level: the root node is compared with each rotation of the 1DPI thumbnail,
        /// with accuracy 0.0 and no features collected. Each rotation reaching _min1DPIThreshold
        /// descends into the root's children with that rotation index, so one root can contribute
        /// matches for several rotations.
        /// </summary>
        private void MatchRootItem(ClusterTreeNode rootItem, ThumbnailSet thumbnailSet, Dictionary<int, List<ImageProcessing.LayoutFeature>> layoutFeatures, ClassificationResult result)
        {
            int shiftX = 0, shiftY = 0;

            // Loop through all 1DPI variants of the input images to determine the rotation
            for (int thumbIdx = 0; thumbIdx < thumbnailSet.Thumbnail1DPI.Count; thumbIdx++)
            {
                if (rootItem.NodeThumbnail.MatchFullPage(thumbnailSet.Thumbnail1DPI[thumbIdx], convert(_layoutMode), 0.0, ref shiftX, ref shiftY, null) >= _min1DPIThreshold)
                {
                    // Matches are computed relative to the matching rotation on the lower scale, before
                    // testing for the next higher resolution cluster thumbnails.

                    // Traverse the pre-clusters and search for the best matching cluster node thumbnail
                    foreach (ClusterTreeNode ct3 in rootItem.Children)
                    {
                        MatchTreeItem3DPI(ct3, thumbnailSet, layoutFeatures, result, thumbIdx);
                    }
                }
            }
        }

        /// <summary>
        /// Second and third tree levels. The middle node is matched at 3DPI in the given rotation,
        /// and only if it reaches _min3DPIThreshold are its leaf clusters scored on the finest
        /// thumbnails, including shifted variants when enabled. Each leaf can only raise, never
        /// lower, its type's confidence in the shared result.
        /// </summary>
        private void MatchTreeItem3DPI(ClusterTreeNode treeItem, ThumbnailSet thumbnailSet, Dictionary<int, List<ImageProcessing.LayoutFeature>> layoutFeatures, ClassificationResult result, int rotationIndex)
        {
            double bestScore = 0.0;
            int shiftX = 0, shiftY = 0;


            bestScore = treeItem.NodeThumbnail.MatchFullPage(thumbnailSet.Thumbnail3DPI[rotationIndex], convert(_layoutMode), 0.0, ref shiftX, ref shiftY, null);

            if (bestScore >= _min3DPIThreshold)
            {
                // BEGIN: search for best score for a simple matching without pattern shifting
                {
                    double newScore = 0.0;
                    foreach (ClusterTreeNode ct6 in treeItem.Children)
                    {
                        // rotationIndex2 holds the leaf's DocTypeID and is used as the index into
                        // the results and features, not as a rotation.
                        int rotationIndex2 = ct6.NodeThumbnail.DocTypeID;
                        ClusterThumbnail cluster6 = ct6.NodeThumbnail;

                        List<ImageProcessing.LayoutFeature> layoutFeature = new List<ImageProcessing.LayoutFeature>();
                        // The unshifted score is the starting best; a shifted variant replaces it
                        // only when its score is strictly higher.
                        bestScore = cluster6.MatchFullPage(thumbnailSet.Thumbnail6DPI_00[rotationIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, layoutFeature);
                        newScore = bestScore;
                        List<ImageProcessing.LayoutFeature> bestFeature = layoutFeature;

                        if (_bAdvancedShiftCorrection)
                        {
                        
                            // Most of the time this is not required. Only in the scenario with very tolerant input data
                            // it helps with accuraccy. If space is of issue - this pass can be excluded completely for significant
                            // savings.

                        // BEGIN: search for best score for matching WITH pattern shifting
                        // Find thumbnails that have been shifted for one pixel, after having been correctly aligned using the pattern

                            layoutFeature = new List<ImageProcessing.LayoutFeature>();
                            bestScore = cluster6.MatchFullPage(thumbnailSet.Thumbnail6DPI_01[rotationIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, layoutFeature);

                            if (bestScore > newScore)
                            {
                                newScore = bestScore;
                                bestFeature = layoutFeature;
                            }

                            layoutFeature = new List<ImageProcessing.LayoutFeature>();
                            bestScore = cluster6.MatchFullPage(thumbnailSet.Thumbnail6DPI_10[rotationIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, layoutFeature);

                            if (bestScore > newScore)
                            {
                                newScore = bestScore;
                                bestFeature = layoutFeature;
                            }

                            layoutFeature = new List<ImageProcessing.LayoutFeature>();
                            bestScore = cluster6.MatchFullPage(thumbnailSet.Thumbnail6DPI_11[rotationIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, layoutFeature);

                            if (bestScore > newScore)
                            {
                                newScore = bestScore;
                                bestFeature = layoutFeature;
                            }
                        }

                        // END: search for best score for matching WITH pattern shifting
                        lock (result)
                        {
                            // The lock serializes access to the shared result and layoutFeatures
                            // across parallel root nodes. Because the current confidence is read
                            // and compared inside it, a lower score cannot overwrite a higher one
                            // written by another thread.
                            List<ClassificationResultItem> previousScores = result.GetIndexedResults();

                            if (newScore > previousScores[rotationIndex2].Confidence)
                            {
                                ClassificationResultItem item = previousScores[rotationIndex2];

                                if (newScore > item.Confidence)
                                {
                                    item.ClassificationStatus &= ~(ClassificationStatus.NoRotation | ClassificationStatus.Rotation90CW | ClassificationStatus.Rotation90CCW | ClassificationStatus.RotationUpsideDown);
                                    item.Confidence = newScore;
                                    item.ClassificationStatus |= ClassificationStatus.FromLayoutClassifier;

                                    // Index 0, the unrotated page, adds no rotation flag after the
                                    // clear above; the zone pass instead sets NoRotation.
                                    if (rotationIndex != 0)
                                    {
                                        switch ((Alnonex.Taldetro.RotationType)rotationIndex)
                                        {
                                            case Alnonex.Taldetro.RotationType.Counterclockwise:
                                                item.ClassificationStatus |= ClassificationStatus.Rotation90CCW;
                                                break;
                                            case Alnonex.Taldetro.RotationType.Upsidedown:
                                                item.ClassificationStatus |= ClassificationStatus.RotationUpsideDown;
                                                break;
                                            case Alnonex.Taldetro.RotationType.Clockwise:
                                                item.ClassificationStatus |= ClassificationStatus.Rotation90CW;
                                                break;
                                        }
                                    }

                                    if (_saveFeatureHighlighting)
                                    {
                                        layoutFeatures[rotationIndex2] = bestFeature;
                                    }
                                }
                            }
                        }

                        // END: search for best score for a simple matching without pattern shifting
                    }

                }
            }
        }

        /// <summary>
        /// Flat search over every document type in parallel. Every leaf cluster of a type is scored
        /// against all rotations and, when enabled, against the shifted variants at that cluster's
        /// best rotation. The type's best score is then written once under a lock with
        /// SetIndexedResult, which also sets HasConfidence.
        /// </summary>
        private _LayoutClassifierResult PerformLinearClassification(ThumbnailSet thumbnailSet)
        {
            ClassificationResult result = new ClassificationResult(_maxDocTypeID);
            Dictionary<int, List<ImageProcessing.LayoutFeature>> layoutFeatures = new Dictionary<int, List<ImageProcessing.LayoutFeature> >();

            Parallel.ForEach(_clusterDictionary, dictItem =>
            {
                double prevBestScore = 0.0;
                int bestScoreRotIndex = 0;
                int documentType = dictItem.Key;
                List<ImageProcessing.LayoutFeature> bestFeature = null, newFeatures = null;
                // Each dictionary entry lists all leaf clusters trained for one document type.
                List<ClusterTreeNode> cutsList = dictItem.Value;

                foreach (ClusterTreeNode cut in cutsList)
                {
                    ClusterThumbnail ctut = cut.NodeThumbnail;
                    int shiftX = 0, shiftY = 0;
                    double newScore = 0.0;

                    // BEGIN: search for best score for a simple matching without pattern shifting
                    List<ImageProcessing.LayoutFeature> rotBestFeatures = null;
                    // newScore restarts at 0 for every cluster, and bestScoreRotIndex moves only
                    // when a rotation scores above it. It therefore ends on the cluster's best
                    // rotation when any rotation scored above 0.
                    for (int rotIdx = 0; rotIdx < thumbnailSet.Thumbnail6DPI_00.Count; rotIdx++)
                    {
                        newFeatures = new List<ImageProcessing.LayoutFeature>();
                        double rotScore = ctut.MatchFullPage(thumbnailSet.Thumbnail6DPI_00[rotIdx], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, newFeatures);

                        if (rotScore > newScore)
                        {
                            newScore = rotScore;
                            bestScoreRotIndex = rotIdx;
                            rotBestFeatures = newFeatures;
                        }
                    }

                    // prevBestScore carries the best score over all clusters of the type, so a
                    // weaker later cluster does not lower it.
                    if (newScore > prevBestScore)
                    {
                        prevBestScore = newScore;
                        bestFeature = rotBestFeatures;
                    }

                    if (_bAdvancedShiftCorrection)
                    {
                        // Most of the time this is not required. Only in the scenario with very tolerant input data
                        // it helps with accuracy. If space is of issue - this pass can be excluded completely for significant
                        // savings.

                        // BEGIN: search for best score for matching WITH pattern shifting
                        // Find thumbnails that have been shifted for one pixel, after having been correctly aligned using the pattern
                        // RIGHT
                        
                        newFeatures = new List<ImageProcessing.LayoutFeature>();

                        // Each shifted score is compared against the best over all clusters of the
                        // type, not only against this cluster's unshifted score.
                        newScore = ctut.MatchFullPage(thumbnailSet.Thumbnail6DPI_01[bestScoreRotIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, newFeatures);

                        if (newScore > prevBestScore)
                        {
                            prevBestScore = newScore;
                            bestFeature = newFeatures;
                        }

                        // LEFT
                        newFeatures = new List<ImageProcessing.LayoutFeature>();
                        newScore = ctut.MatchFullPage(thumbnailSet.Thumbnail6DPI_10[bestScoreRotIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, newFeatures);

                        if (newScore > prevBestScore)
                        {
                            prevBestScore = newScore;
                            bestFeature = newFeatures;
                        }

                        // BOTTOM
                        newFeatures = new List<ImageProcessing.LayoutFeature>();
                        newScore = ctut.MatchFullPage(thumbnailSet.Thumbnail6DPI_11[bestScoreRotIndex], convert(_layoutMode), _minMatchingAccuracy, ref shiftX, ref shiftY, newFeatures);

                        if (newScore > prevBestScore)
                        {
                            prevBestScore = newScore;
                            bestFeature = newFeatures;
                        }
                        // END: search for best score for matching WITH pattern shifting
                    }
                }

                // END: search for best score for a simple matching without pattern shifting
                lock (result)
                {
                    // Maps the index to a status: 0 adds no rotation flag, 1 Rotation90CW, 2
                    // Rotation90CCW and 3 RotationUpsideDown, in the order CreateThumbnailSet adds
                    // rotations. For example, a page scanned upside down scores best at index 3
                    // and is reported with RotationUpsideDown.
                    if (bestScoreRotIndex == 0)
                    {
                        result.SetIndexedResult(documentType, prevBestScore, ClassificationStatus.HasConfidence | ClassificationStatus.FromLayoutClassifier);
                    }
                    else if (bestScoreRotIndex == 1)
                    {
                        result.SetIndexedResult(documentType, prevBestScore, ClassificationStatus.HasConfidence | ClassificationStatus.FromLayoutClassifier | ClassificationStatus.Rotation90CW);
                    }
                    else if (bestScoreRotIndex == 2)
                    {
                        result.SetIndexedResult(documentType, prevBestScore, ClassificationStatus.HasConfidence | ClassificationStatus.FromLayoutClassifier | ClassificationStatus.Rotation90CCW);
                    }
                    else if (bestScoreRotIndex == 3)
                    {
                        result.SetIndexedResult(documentType, prevBestScore, ClassificationStatus.HasConfidence | ClassificationStatus.FromLayoutClassifier | ClassificationStatus.RotationUpsideDown);
                    }

                    // bestFeature stays null when no cluster of the type scored above 0, and then
                    // no entry is stored.
                    if (bestFeature != null && _saveFeatureHighlighting)
                    {
                        layoutFeatures[documentType] = bestFeature;
                    }
                }
            });

            return new _LayoutClassifierResult() { ClassificationResult = result, LayoutFeatures = layoutFeatures };
        }

        #endregion

        #region Training

        /// <summary>
        /// Trains the classifier from the first page of every document in the given document set.
        /// </summary>
        /// <param name="trainingSet"></param>
        public void BatchTraining(DocumentSet trainingSet)
        {
            // Trains only page 0 of each document and reports progress once per document through
            // DocumentTrained. A handler that sets Cancel stops training after the current
            // document, and the clusters trained so far stay in place.
            bool cancel = false;

            _licHelper.VerifyLicense();
            
            // Batch training always starts from an empty model: clusters, zoned clusters and
            // registration zones are discarded, while settings remain.
            Clear();
            
            // CurrentIndex starts at 0 and is incremented before each event, so the first event
            // reports 1.
            ClassifierTrainedEventArgs trainedEventArgs = new ClassifierTrainedEventArgs(global::Taldetro.Classification.Layout.Properties.Resources.LayoutClassifier_BatchTraining_Message, 0, trainingSet.TotalDocumentCount);

            List<int> alldocTypeIds = trainingSet.GetAllDocumentTypeIDs();

            for (int i = 0; i < alldocTypeIds.Count; i++)
            {
                int docTypeID = alldocTypeIds[i];

                // Document type ids of zero or below are never trained.
                if (docTypeID<= 0)
                {
                    continue;
                }

                List<Document> docs = trainingSet.GetDocumentsByDocumentTypeID(docTypeID);

                for (int j = 0; j < docs.Count; j++)
                {
                    Document doc = docs[j];
                    bool bUnloadDoc = false;

                    if (!doc.IsLoaded)
                    {
                        doc.Load();
                        bUnloadDoc = true;
                    }

                    // Only the first page is required
                    for (int page = 0; page < 1; page++)
                    {
                        Alnonex.Taldetro.Image pageImage = null;

                        if (doc.Pages[page].HasBitonalPageImage())
                        {
                            pageImage = doc.Pages[page].GetBitonalPageImage();
                        }
                        else if (doc.Pages[page].HasPageImage())
                        {
                            pageImage = doc.Pages[page].GetPageImage();
                        }

                        if (pageImage != null)
                        {
                            TrainSingleImage(docTypeID, pageImage);
                        }
                    }

                    // The event is raised, and Cancel read, only when a handler is attached.
                    if (this.DocumentTrained != null)
                    {
                        trainedEventArgs.CurrentIndex++;
                        this.DocumentTrained(this, trainedEventArgs);
                        cancel = trainedEventArgs.Cancel;
                    }

                    if (bUnloadDoc)
                    {
                        doc.Unload();
                    }

                    // Cancel is checked after unloading, so the current document is released
                    // before the method returns.
                    if (cancel)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// This method is used to do batch training when the document set uses the Taldetro XML tagging system and if support for word 
        /// coordinate detection, visual page layout detection or zone-based training (using Taldetro.Classification.Layout.LayoutClassifier)
        /// is desired.
        /// See Taldetro.Classification.Document.TaggedTrainingSet for more information and Taldetro.Classification.Document.XmlDocumentTag
        /// for information on tagging.
        /// </summary>
        /// <param name="trainingSet">This is the tagged training set to use for training.</param>
        /// <param name="trainingSettings">Settings that control which pages and document types are trained.</param>
        /// <param name="contentFilter">Not evaluated by this classifier.</param>
        public void BatchTraining(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            // For each type that is not ignored, each tagged document with a default or image tag
            // is trained either from zones or from whole pages. The pages come from StartPages and
            // EndPages. After a complete run, the model's resolution mode is recorded; a cancel
            // returns before that.
            bool cancel = false;

            _licHelper.VerifyLicense();

            Clear();

            ClassifierTrainedEventArgs trainedEventArgs = new ClassifierTrainedEventArgs(global::Taldetro.Classification.Layout.Properties.Resources.LayoutClassifier_BatchTraining_Message, 0, trainingSet.TotalDocumentCount);

            IList<int> alldocTypeIds = trainingSet.AllDocumentTypeIDs;

            for (int i = 0; i < alldocTypeIds.Count; i++)
            {
                int docTypeID = alldocTypeIds[i];

                // Types listed in IgnoredDocumentTypes are skipped just like non-positive ids.
                if (docTypeID <= 0 || ((trainingSettings.IgnoredDocumentTypes != null) && trainingSettings.IgnoredDocumentTypes.Contains(docTypeID)))
                {
                    continue;
                }

                foreach (TaggedTrainingDocument taggedDoc in trainingSet.GetTrainingDocuments(docTypeID))
                {
                    if (UseDocumentForLayoutTraining(taggedDoc))
                    {
                        // A NotSupportedException raised in this block drops the rest of the
                        // document without its progress event, and training continues with the
                        // next one. Examples are the resolution checks in TrainSingleImage or the
                        // resolution-independent check in TrainSinglePageWithZones.
                        try
                        {
                            Document doc = taggedDoc.OriginalDocument;
                            List<XmlDocumentTag> zoneTags = new List<XmlDocumentTag>();

                            foreach (ITrainingTag tag in taggedDoc.Tags)
                            {
                                // Every tag is cast to XmlDocumentTag. Another ITrainingTag type
                                // raises InvalidCastException, which the NotSupportedException
                                // handler below does not catch.
                                XmlDocumentTag xmlTag = (XmlDocumentTag)tag;
                                
                                if (xmlTag.TagType == XmlDocumentTagType.Image)
                                {
                                    // Image tags whose rectangle is all zeros are not treated as
                                    // zones.
                                    if (xmlTag.Top != 0 || xmlTag.Left != 0 || xmlTag.Width != 0 || xmlTag.Height != 0)
                                    {
                                        zoneTags.Add(xmlTag);
                                    }
                                }
                            }

                            bool bUnloadDoc = false;

                            if (!doc.IsLoaded)
                            {
                                doc.Load();
                                bUnloadDoc = true;
                            }

                            // Only the first page is required
                            int pagesToTrain = 1;

                            // StartPages -1 selects every page; otherwise the count is capped by
                            // the page count. For example, 10 pages with StartPages 2 train pages
                            // 0 and 1.
                            if (trainingSettings.StartPages == -1)
                            {
                                pagesToTrain = doc.Pages.Count;
                            }
                            else
                            {
                                pagesToTrain = Math.Min(doc.Pages.Count, trainingSettings.StartPages);
                            }

                            // A document counts as zoned if any of its image tags has a rectangle,
                            // on any page.
                            bool haveReasonableZones = zoneTags.Count > 0;

                            // Registration zones come only from page 0's tags. This branch does no
                            // layout training, so the else branch below still trains the same
                            // document normally.
                            if (haveReasonableZones && _enableFormsRegistration && doc.Pages.Count > 0)
                            {
                                // Only zones on first page supported, but supply them all to the forms registration homography
                                TrainFormsRegistration(doc.Pages[0], docTypeID, zoneTags.Where(x => x.PageIndex.Equals(0)));
                            }

                            // With zones and forms registration off, zone training replaces
                            // regular training for the whole document. Selected pages that carry
                            // no zones are not trained at all.
                            if (haveReasonableZones && !_enableFormsRegistration)
                            {
                                for (int page = 0; page < pagesToTrain; page++)
                                {
                                    // Zones are grouped per page through the tag's PageIndex, so a
                                    // tag is only used for the page it names.
                                    List<XmlDocumentTag> pageZones = zoneTags.Where(x => x.PageIndex.Equals(page)).ToList();

                                    if (pageZones.Count > 0)
                                    {
                                        List<Rectangle> zones = new List<Rectangle>();

                                        foreach (XmlDocumentTag zoneTag in pageZones)
                                        {
                                            zones.Add(new Rectangle(zoneTag.Left, zoneTag.Top, zoneTag.Width, zoneTag.Height));
                                        }

                                        TrainSinglePageWithZones(doc.Pages[page], docTypeID, zones);
                                    }
                                }

                                // End pages continue after the start range without overlap. For 10
                                // pages, StartPages 2 and EndPages 3, startPages is max(2, 7) = 7,
                                // so pages 7 to 9 are trained; for 4 pages it is max(2, 1) = 2,
                                // giving pages 2 and 3.
                                if (pagesToTrain < doc.Pages.Count && trainingSettings.EndPages > 0)
                                {
                                    int startPages = Math.Max(pagesToTrain, doc.Pages.Count - trainingSettings.EndPages);

                                    for (int page = startPages; page < doc.Pages.Count; page++)
                                    {
                                        List<XmlDocumentTag> pageZones = zoneTags.Where(x => x.PageIndex.Equals(page)).ToList();

                                        if (pageZones.Count > 0)
                                        {
                                            List<Rectangle> zones = new List<Rectangle>();

                                            foreach (XmlDocumentTag zoneTag in pageZones)
                                            {
                                                zones.Add(new Rectangle(zoneTag.Left, zoneTag.Top, zoneTag.Width, zoneTag.Height));
                                            }

                                            TrainSinglePageWithZones(doc.Pages[page], docTypeID, zones);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Perform regular training
                                for (int page = 0; page < pagesToTrain; page++)
                                {
                                    TrainSinglePage(doc.Pages[page], docTypeID);
                                }

                                // The same start and end page rule applies to regular training,
                                // including the Math.Max guard against training a page twice.
                                if (pagesToTrain < doc.Pages.Count && trainingSettings.EndPages > 0)
                                {
                                    int startPages = Math.Max(pagesToTrain, doc.Pages.Count - trainingSettings.EndPages);

                                    for (int page = startPages; page < doc.Pages.Count; page++)
                                    {
                                        TrainSinglePage(doc.Pages[page], docTypeID);
                                    }
                                }
                            }

                            if (this.DocumentTrained != null)
                            {
                                trainedEventArgs.CurrentIndex++;
                                this.DocumentTrained(this, trainedEventArgs);
                                cancel = trainedEventArgs.Cancel;
                            }

                            if (bUnloadDoc)
                            {
                                doc.Unload();
                            }

                            if (cancel)
                            {
                                return;
                            }
                        }
                        catch (NotSupportedException ) // Skip unsupported documents but don't stop the training
                        {
                        }
                    }
                }
            }

            // Recorded only when the loop finishes without cancel; the regular training path also
            // sets it inside TrainSingleImage.
            _isTrainedResolutionIndependent = this._isResolutionIndependent;
        }

        /// <summary>
        /// A document takes part in layout training only if it carries a default tag or an image
        /// tag; other documents of the type are ignored.
        /// </summary>
        private bool UseDocumentForLayoutTraining(TaggedTrainingDocument taggedDoc)
        {
            return taggedDoc.HasDefaultTag || taggedDoc.HasImageTag;
        }

        private void TrainSinglePageWithZones(Page page, int docTypeID, List<Rectangle> zones)
        {
            // Zone rectangles are converted to thumbnail units with the image resolution in
            // TrainSingleImageWithZones, and resolution-independent mode is refused with
            // NotSupportedException, which tagged batch training catches per document.
            if (this.IsResolutionIndependent)
            {
                throw new NotSupportedException("Zones are not supported with the option 'Support smart phone images'");
            }

            Taldetro.Image pageImage = null;

            if (page.HasBitonalPageImage())
            {
                pageImage = page.GetBitonalPageImage();
            }
            else if (page.HasPageImage())
            {
                pageImage = page.GetPageImage();
            }

            // A page with no image of either kind is skipped without error.
            if (pageImage == null)
            {
                return;
            }

            TrainSingleImageWithZones(docTypeID, pageImage, zones);
        }

        /// <summary>
        /// Adds one zoned page image either to a new zoned cluster with its zones, or to an
        /// existing zoned cluster of the same type. Merging happens only when the new image and
        /// that cluster still match each other within the cluster's existing zones.
        /// </summary>
        private void TrainSingleImageWithZones(int docTypeID, Taldetro.Image pageImage, List<Rectangle> zones)
        {
            ImageThumbnail largeImageThumbnail = ImageScaling.CreateLargeThumbnailFromImage(pageImage);
            ThumbnailSet thumbnailSet;

            // Zone rectangles arrive in image pixels and are divided by these factors. At 300 DPI
            // both factors are 300 / 6.25 = 48, so a zone at Left 480 with Width 960 becomes Left
            // 10, Width 20; the integer casts truncate.
            double factorX = pageImage.XResolution / DefaultTileResolution;
            double factorY = pageImage.YResolution / DefaultTileResolution;

            // Zoned training always deskews and never detects orientation, so only the unrotated
            // thumbnail is stored.
            largeImageThumbnail.Deskew();

            thumbnailSet = CreateThumbnailSet(largeImageThumbnail, false);

            int shiftX;
            int shiftY;

            // Only zoned clusters of the same type are searched. When a match is found,
            // thumbnailSet.BestThumbnail is also set to the best-matching variant.
            ClusterThumbnail zonedCluster = FindMatchingZoneClusterThumbnail(thumbnailSet, docTypeID, _minDocTypeClusterThreshold, out shiftX, out shiftY);

            // We did not find a matching cluster, so we create a new one to be trained
            if (zonedCluster == null)
            {
                ClusterThumbnail ct = null;

                ct = new ClusterThumbnail();
                // A new cluster starts from the unrotated, unshifted thumbnail, and its zones come
                // from this image.
                ct.AddImageThumbnail(thumbnailSet.Thumbnail6DPI_00[0], 0, 0);  // THIS IMAGE SHOULD ALREADY BE DESKEWED
                ct.DocTypeID = docTypeID;

                foreach (Rectangle currentZone in zones)
                {
                    Rectangle newZone = new Rectangle((int)(currentZone.Left / factorX),
                        (int)(currentZone.Top / factorY),
                        (int)(currentZone.Width / factorX),
                        (int)(currentZone.Height / factorY));
                    ct.AddRectangle(newZone);
                }
                this._zonedClusters.Add(ct);
            }
            else
            {
                // First we test wether the matching rate with all existing zones gets down using the new zones
                ImageThumbnail trainingThumbnailHiDPI = new ImageThumbnail(zonedCluster);
                // Tests the existing zones on the new image: a thumbnail built from the existing
                // cluster is matched against a temporary cluster made of the new image and the old
                // rectangles.
                ClusterThumbnail ct = new ClusterThumbnail();
                ct.AddImageThumbnail(thumbnailSet.Thumbnail6DPI_00[0], 0, 0); // THIS IMAGE SHOULD ALREADY BE DESKEWED

                foreach (Rectangle currentZone in zonedCluster.Rectangles)
                {
                    ct.AddRectangle(currentZone);
                }

                double combinedScore = ct.MatchWithZones(trainingThumbnailHiDPI, _minMatchingAccuracy, ref shiftX, ref shiftY, null);

                // The lower of the two directions decides, so the old cluster must match the new
                // image and the new image must match the old one. shiftX and shiftY are passed by
                // ref to both calls, so the merge below uses the values the last call left.
                double finalScore = Math.Min(zonedCluster.MatchWithZones(thumbnailSet.BestThumbnail, _minMatchingAccuracy, ref shiftX, ref shiftY, null), combinedScore);

                // Below the threshold the image starts its own cluster with its own zones instead
                // of weakening the existing one.
                if(finalScore < _minDocTypeClusterThreshold)
                {
                    ClusterThumbnail newCt = null;

                    newCt = new ClusterThumbnail();
                    newCt.AddImageThumbnail(thumbnailSet.Thumbnail6DPI_00[0], 0, 0);  // THIS IMAGE SHOULD ALREADY BE DESKEWED
                    newCt.DocTypeID = docTypeID;

                    foreach (Rectangle currentZone in zones)
                    {
                        Rectangle newZone = new Rectangle((int)(currentZone.Left / factorX),
                            (int)(currentZone.Top / factorY),
                            (int)(currentZone.Width / factorX),
                            (int)(currentZone.Height / factorY));
                        newCt.AddRectangle(newZone);
                    }
                    this._zonedClusters.Add(newCt);
                }
                else
                {
                    // Merge the image tumbnail into the existing cluster - but do not merge any rectangles
                    zonedCluster.AddImageThumbnail(thumbnailSet.BestThumbnail, shiftX, shiftY); 
                }
            }

            // Keeps _maxDocTypeID large enough that later ClassificationResults have a slot for
            // this type.
            _maxDocTypeID = Math.Max(_maxDocTypeID, docTypeID);
        }

        /// <summary>
        /// Returns the same-type zoned cluster with the highest score over all rotation and shift
        /// variants, plus its shift. It returns null when no score strictly exceeds
        /// matchingThreshold. BestThumbnail is updated whenever a better score is seen, even if the
        /// final answer is null.
        /// </summary>
        private ClusterThumbnail FindMatchingZoneClusterThumbnail(ThumbnailSet thumbnailSet, int docTypeID, double matchingThreshold, out int finalShiftX, out int finalShiftY)
        {
            ClusterThumbnail matchingCluster = null;
            int finalShiftXC, finalShiftYC;
            double finalMatchingScore = 0;

            finalShiftXC = 0;
            finalShiftYC = 0;

            finalShiftX = 0;
            finalShiftY = 0;

            double currentFinalMatchingScore = 0.0;
            int currentShiftX = 0;
            int currentShiftY = 0;
            int currentBestThumbnail = 0;

            foreach (ClusterThumbnail currentCluster in _zonedClusters)
            {
                // Clusters of other document types are never considered here.
                if (currentCluster.DocTypeID == docTypeID)
                {
                    // BEGIN: search for best score for a simple matching without pattern shifting
                    for (int i = 0; i < thumbnailSet.Thumbnail6DPI_00.Count; i++)
                    {
                        double score = currentCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_00[i],
                            _minMatchingAccuracy,
                            ref currentShiftX,
                            ref currentShiftY,
                            null);

                        if (score > currentFinalMatchingScore)
                        {
                            currentFinalMatchingScore = score;
                            currentBestThumbnail = i;
                        }
                    }

                    if (currentFinalMatchingScore > finalMatchingScore)
                    {
                        thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_00[currentBestThumbnail];

                        finalMatchingScore = currentFinalMatchingScore;
                        finalShiftXC = currentShiftX;
                        finalShiftYC = currentShiftY;
                        matchingCluster = currentCluster;
                    }
                    // END: search for best score for a simple matching without pattern shifting

                    if (_bAdvancedShiftCorrection)
                    {
                        // Most of the time this is not required. Only in the scenario with very tolerant input data
                        // it helps with accuraccy. If space is of issue - this pass can be excluded completely for significant
                        // savings.

                        // BEGIN: search for best score for matching WITH pattern shifting
                        // Find thumbnails that have been shifted for one pixel, after having been correctly aligned using the pattern

                        currentShiftX = 0;
                        currentShiftY = 0;
                        currentFinalMatchingScore = 0.0;
                        currentBestThumbnail = 0;

                        for (int i = 0; i < thumbnailSet.Thumbnail6DPI_01.Count; i++)
                        {
                            double score = currentCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_01[i],
                                _minMatchingAccuracy,
                                ref currentShiftX,
                                ref currentShiftY,
                                null);

                            if (score > currentFinalMatchingScore)
                            {
                                currentFinalMatchingScore = score;
                                currentBestThumbnail = i;
                            }
                        }

                        if (currentFinalMatchingScore > finalMatchingScore)
                        {
                            thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_01[currentBestThumbnail];

                            finalMatchingScore = currentFinalMatchingScore;
                            finalShiftXC = currentShiftX;
                            finalShiftYC = currentShiftY;
                            matchingCluster = currentCluster;
                        }

                        // LEFT BOTTOM
                        currentShiftX = 0;
                        currentShiftY = 0;
                        currentFinalMatchingScore = 0.0;
                        currentBestThumbnail = 0;

                        for (int i = 0; i < thumbnailSet.Thumbnail6DPI_10.Count; i++)
                        {
                            double score = currentCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_10[i],
                                _minMatchingAccuracy,
                                ref currentShiftX,
                                ref currentShiftY,
                                null);

                            if (score > currentFinalMatchingScore)
                            {
                                currentFinalMatchingScore = score;
                                currentBestThumbnail = i;
                            }
                        }

                        if (currentFinalMatchingScore > finalMatchingScore)
                        {
                            thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_10[currentBestThumbnail];

                            finalMatchingScore = currentFinalMatchingScore;
                            finalShiftXC = currentShiftX;
                            finalShiftYC = currentShiftY;
                            matchingCluster = currentCluster;
                        }

                        // RIGHT BOTTOM
                        currentShiftX = 0;
                        currentShiftY = 0;
                        currentFinalMatchingScore = 0.0;
                        currentBestThumbnail = 0;

                        for (int i = 0; i < thumbnailSet.Thumbnail6DPI_11.Count; i++)
                        {
                            double score = currentCluster.MatchWithZones(thumbnailSet.Thumbnail6DPI_11[i],
                                _minMatchingAccuracy,
                                ref currentShiftX,
                                ref currentShiftY,
                                null);

                            if (score > currentFinalMatchingScore)
                            {
                                currentFinalMatchingScore = score;
                                currentBestThumbnail = i;
                            }
                        }

                        if (currentFinalMatchingScore > finalMatchingScore)
                        {
                            thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_11[currentBestThumbnail];

                            finalMatchingScore = currentFinalMatchingScore;
                            finalShiftXC = currentShiftX;
                            finalShiftYC = currentShiftY;
                            matchingCluster = currentCluster;
                        }

                        // END: search for the best score for the three image thumbnails that have been shifted for one pixel
                    }
                }
            }

            // The comparison is strict, so a score exactly equal to the threshold counts as no
            // match; on no match, both shifts stay 0.
            if (finalMatchingScore > matchingThreshold)
            {
                finalShiftX = finalShiftXC;
                finalShiftY = finalShiftYC;
            }
            else
            {
                matchingCluster = null;
            }

            return matchingCluster;
        }

        /// <summary>
        /// Takes the bitonal image if present and otherwise the plain one; pages with no image are
        /// skipped silently.
        /// </summary>
        private void TrainSinglePage(Page page, int docTypeID)
        {
            Taldetro.Image pageImage = null;

            if (page.HasBitonalPageImage())
            {
                pageImage = page.GetBitonalPageImage();
            }
            else if (page.HasPageImage())
            {
                pageImage = page.GetPageImage();
            }

            if (pageImage == null)
            {
                return;
            }

            TrainSingleImage(docTypeID, pageImage);
        }

        /// <summary>
        /// Adds one page image to the model. It builds the unrotated thumbnail set, then merges the
        /// image into a matching cluster of its type whose tree ancestors also match, or else
        /// creates a new leaf cluster. A new leaf is placed under a root and a middle node that are
        /// found or created at 1DPI and 3DPI.
        /// </summary>
        private void TrainSingleImage(int docTypeID, Taldetro.Image pageImage)
        {
            // Resolution checks apply only to resolution-dependent training outside ID card mode.
            if (this.LayoutMode != DocumentLayout.IDCard && !this._isResolutionIndependent)
            {
                // Resolution of trained documents is the reference
                if (pageImage.XResolution < _minImageResolution)
                {
                    throw new NotSupportedException(String.Format("Unsupported X resolution in input image detected: {0} DPI", pageImage.XResolution));
                }

                if (pageImage.YResolution < _minImageResolution)
                {
                    throw new NotSupportedException(String.Format("Unsupported Y resolution in input image detected: {0} DPI", pageImage.YResolution));
                }
            }

            ImageThumbnail largeImageThumbnail; // 6 dpi

            // The requested mode, IsResolutionIndependent, is used here because this image helps
            // define the model that classification will later follow.
            if (IsResolutionIndependent)
            {
                // Image size is used as the page resolution dependent tiling in this case
                int targetWidth;

                if (this.LayoutMode == DocumentLayout.IDCard)
                {
                    targetWidth = pageImage.Width;
                }
                else
                {
                    targetWidth = _normalPageWidth;

                    // Same landscape widening as in ClassifyPage; unlike ClassifyPage, this path
                    // neither rejects narrow images nor binarizes.
                    if (pageImage.Width > pageImage.Height)
                    {
                        targetWidth = (int)Math.Round(targetWidth * ((double)pageImage.Width / pageImage.Height));
                    }
                }

                largeImageThumbnail = ImageScaling.CreateLargeThumbnailFromImage(pageImage, targetWidth);
            }
            else
            {
                largeImageThumbnail = ImageScaling.CreateLargeThumbnailFromImage(pageImage);
            }

            if (this.LayoutMode != DocumentLayout.IDCard)
            {
                largeImageThumbnail.Deskew();
            }

            // Set before CreateThumbnailSet because ID card scaling there reads
            // _isTrainedResolutionIndependent.
            this._isTrainedResolutionIndependent = this._isResolutionIndependent;

            ThumbnailSet thumbnailSet = CreateThumbnailSet(largeImageThumbnail, false);

            ClusterThumbnail cluster = null;
            bool clusterIsNew = false;

            int shiftX = 0;
            int shiftY = 0;

            List<ClusterTreeNode> clusterList;
            ClusterTreeNode ct1 = null, optimumCluster = null, ct_dummy = null;

            // The first image of a type always creates a new cluster, and the dictionary entry is
            // made for it here.
            if (!_clusterDictionary.TryGetValue(docTypeID, out clusterList))
            {
                // There is no cluster assigned to this document type yet - so new new cluster is to be created
                clusterList = new List<ClusterTreeNode>();
                _clusterDictionary.Add(docTypeID, clusterList);
            }
            else
            {
                // Only clusters of the same type are searched. The out shifts are 0 unless the
                // best score exceeded the threshold.
                ct1 = FindMatchingTrainingCluster(thumbnailSet, clusterList, _minDocTypeClusterThreshold, out shiftX, out shiftY);

                // Sanity check: make sure intersecting docType HighLevel patterns are ignored as well
                // by checking more global levels
                if (ct1 != null && VerifyMatchingParentNodes(thumbnailSet, ct1))
                {
                    cluster = ct1.NodeThumbnail;
                }
            }

            // We did not find a matching cluster, so we create a new one to be trained
            if (cluster == null)
            {
                cluster = new ClusterThumbnail();
                cluster.DocTypeID = docTypeID;
                clusterIsNew = true;
                ct1 = new ClusterTreeNode();
                ct1.NodeThumbnail = cluster;
                clusterList.Add(ct1);
            }

            // Copy best one of the possible thumbnails to the training cluster.

            if (thumbnailSet.BestThumbnail == null)
            {
                // BestThumbnail stays null when no search ran or no cluster scored above 0; the
                // unrotated base thumbnail is used then.
                thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_00[0];
            }

            // The match shift is applied negated. For the first image of a type no search ran, so
            // it is 0.
            cluster.AddImageThumbnail(thumbnailSet.BestThumbnail, -shiftX, -shiftY);

            // New feature: Predictive pattern cluster trees for performance optimization
            // We need to take care that pre-clustering must not disrupt an existing layout cluster, which means
            // we have to use an extremely high threshold especially for the 3DPI
            //
            if (clusterIsNew)
            {
                // Only a newly created leaf is placed into the tree; a merged image leaves the
                // tree structure unchanged.
                bool isNewClusterNode = false;

                // Root nodes are compared at 1DPI with the unrotated thumbnail and a threshold of
                // 0.9.
                ct_dummy = FindMatchingTrainingCluster(thumbnailSet.Thumbnail1DPI[0], this._clusterRootNodes, 0.9 /* extremely high threshold */, out shiftX, out shiftY);
                if (ct_dummy == null)
                {
                    ct_dummy = new ClusterTreeNode();
                    ct_dummy.NodeThumbnail = new ClusterThumbnail();
                    this._clusterRootNodes.Add(ct_dummy);
                    isNewClusterNode = true;
                }

                // Existing root and middle nodes keep their first thumbnail; later images are
                // added only to nodes created here.
                if (isNewClusterNode)
                {
                    ct_dummy.NodeThumbnail.AddImageThumbnail(thumbnailSet.Thumbnail1DPI[0], shiftX, shiftY);
                }

                isNewClusterNode = false;
                // Middle nodes under the chosen root are compared at 3DPI with a threshold of
                // 0.95.
                optimumCluster = FindMatchingTrainingCluster(thumbnailSet.Thumbnail3DPI[0], ct_dummy.Children, 0.95/* extremely high threshold */, out shiftX, out shiftY);

                if (optimumCluster == null)
                {
                    optimumCluster = new ClusterTreeNode();
                    optimumCluster.NodeThumbnail = new ClusterThumbnail();
                    ct_dummy.AddChildNode(optimumCluster);
                    isNewClusterNode = true;
                }

                if (isNewClusterNode)
                {
                    optimumCluster.NodeThumbnail.AddImageThumbnail(thumbnailSet.Thumbnail3DPI[0], shiftX, shiftY);
                }

                // The leaf goes below the middle node, so every leaf sits exactly two levels under
                // a root. VerifyMatchingParentNodes and CreateClusterDictionaryFromClusterTree
                // depend on that depth.
                optimumCluster.AddChildNode(ct1);
            }

            _maxDocTypeID = Math.Max(_maxDocTypeID, docTypeID);

            this._isTrainedResolutionIndependent = this._isResolutionIndependent;
        }

        /// <summary>
        /// Requires matchedCluster to have a parent and a grandparent. The match is accepted only
        /// if the unrotated 3DPI thumbnail scores at least 0.8 against the parent and the 1DPI one
        /// at least 0.8 against the grandparent. Otherwise TrainSingleImage creates a separate
        /// leaf, which may land under another branch.
        /// </summary>
        private bool VerifyMatchingParentNodes(ThumbnailSet trainedThumbnail, ClusterTreeNode matchedCluster)
        {
            ClusterTreeNode parent = null;
            int currentShiftX = 0;
            int currentShiftY = 0;

            parent = matchedCluster.Parent;

            // Test3Dpi
            if (parent.NodeThumbnail.MatchFullPage(trainedThumbnail.Thumbnail3DPI[0], convert(_layoutMode), 0.0, ref currentShiftX, ref currentShiftY, null) < 0.8)
            {
                return false;
            }

            // Test1Dpi
            if (parent.Parent.NodeThumbnail.MatchFullPage(trainedThumbnail.Thumbnail1DPI[0], convert(_layoutMode), 0.0, ref currentShiftX, ref currentShiftY, null) < 0.8)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the matching input from one large thumbnail. The base list is produced by one
        /// downscale by two, or by none in some ID card cases, together with its rotations and
        /// optional one-pixel-shifted variants. The 3DPI and 1DPI lists are derived from the base
        /// list only, so index i means the same rotation at every scale.
        /// </summary>
        private ThumbnailSet CreateThumbnailSet(ImageThumbnail largeThumbnail, bool detectPageOrientation)
        {
            ThumbnailSet thumbnailSet = new ThumbnailSet();

            ImageThumbnail thumbnail3DPI;

            bool isIDCardMode = (this.LayoutMode == DocumentLayout.IDCard);
            if (isIDCardMode)
            {
                // In ID card mode the large thumbnail itself is the base, with no downscale by
                // default.
                thumbnail3DPI = largeThumbnail;

                // Since no thresholding and pre-clustering is performed in IDCard mode,
                // we have to proceed with the largest possible resolution.
                if (this._isTrainedResolutionIndependent == false && (largeThumbnail.Width * largeThumbnail.Height) >= 4000)
                {
                    thumbnail3DPI = ImageScaling.DownScaleThumbnailByFactor2(largeThumbnail, 0, 0);
                }
                // ID card thumbnails use RescaleIntensity(true) plus CalculateAvgIntensity; other
                // modes use RescaleIntensity(false) only. Each shifted variant below follows the
                // same rule.
                thumbnail3DPI.RescaleIntensity(true);
                thumbnail3DPI.CalculateAvgIntensity();
            }
            else
            {
                thumbnail3DPI = ImageScaling.DownScaleThumbnailByFactor2(largeThumbnail, 0, 0);
                thumbnail3DPI.RescaleIntensity(false);
            }

            // 4 Rotations
            if (detectPageOrientation)
            {
                // Capacity four: one entry per rotation, in the order they are added below.
                thumbnailSet.Thumbnail6DPI_00 = new List<ImageThumbnail>(4);
                thumbnailSet.Thumbnail3DPI    = new List<ImageThumbnail>(4);
                thumbnailSet.Thumbnail1DPI    = new List<ImageThumbnail>(4);

                if (_bAdvancedShiftCorrection)
                {
                    // Only required in special cases (quite expansive in space)
                    thumbnailSet.Thumbnail6DPI_01 = new List<ImageThumbnail>(4);
                    thumbnailSet.Thumbnail6DPI_10 = new List<ImageThumbnail>(4);
                    thumbnailSet.Thumbnail6DPI_11 = new List<ImageThumbnail>(4);
                }
            }
            else
            {
                // As the orientation is given in the Metadata
                // we do not have to method trough the rotation loop
                thumbnailSet.Thumbnail6DPI_00 = new List<ImageThumbnail>(1);
                thumbnailSet.Thumbnail3DPI = new List<ImageThumbnail>(1);
                thumbnailSet.Thumbnail1DPI = new List<ImageThumbnail>(1);

                if (_bAdvancedShiftCorrection)
                {
                    // Only required in special cases (quite expansive in space)
                    thumbnailSet.Thumbnail6DPI_01 = new List<ImageThumbnail>(1);
                    thumbnailSet.Thumbnail6DPI_10 = new List<ImageThumbnail>(1);
                    thumbnailSet.Thumbnail6DPI_11 = new List<ImageThumbnail>(1);
                }
            }

            // Index 0 is always the unrotated thumbnail; training and several lookups read only
            // this entry.
            thumbnailSet.Thumbnail6DPI_00.Add(thumbnail3DPI);

            if (detectPageOrientation)
            {
                // Rotations are added in a fixed order (90 CW, 90 CCW, upside down) that the
                // index-to-status mapping in classification relies on.
                thumbnailSet.Thumbnail6DPI_00.Add(thumbnail3DPI.Rotate90CW());
                thumbnailSet.Thumbnail6DPI_00.Add(thumbnail3DPI.Rotate90CCW());
                thumbnailSet.Thumbnail6DPI_00.Add(thumbnail3DPI.RotateUpsideDown());
            }

            // Each shifted variant is downscaled from the large thumbnail with offsets (0,1),
            // (1,0) and (1,1), and rotated in the same order as the base list.
            if (_bAdvancedShiftCorrection)
            {
                // Thumbnails that are one px shifted
                ImageThumbnail thumbnail3DPI_01 = ImageScaling.DownScaleThumbnailByFactor2(largeThumbnail, 0, 1);
                
                if (isIDCardMode)
                {
                    thumbnail3DPI_01.RescaleIntensity(true);
                    thumbnail3DPI_01.CalculateAvgIntensity();
                }
                else
                {
                    thumbnail3DPI_01.RescaleIntensity(false);
                }

                thumbnailSet.Thumbnail6DPI_01.Add(thumbnail3DPI_01);

                if (detectPageOrientation)
                {
                    thumbnailSet.Thumbnail6DPI_01.Add(thumbnail3DPI_01.Rotate90CW());
                    thumbnailSet.Thumbnail6DPI_01.Add(thumbnail3DPI_01.Rotate90CCW());
                    thumbnailSet.Thumbnail6DPI_01.Add(thumbnail3DPI_01.RotateUpsideDown());
                }

                ImageThumbnail thumbnail3DPI_10 = ImageScaling.DownScaleThumbnailByFactor2(largeThumbnail, 1, 0);
                if (isIDCardMode)
                {
                    thumbnail3DPI_10.RescaleIntensity(true);
                    thumbnail3DPI_10.CalculateAvgIntensity();
                }
                else
                {
                    thumbnail3DPI_10.RescaleIntensity(false);
                }
                thumbnailSet.Thumbnail6DPI_10.Add(thumbnail3DPI_10);

                if (detectPageOrientation)
                {
                    thumbnailSet.Thumbnail6DPI_10.Add(thumbnail3DPI_10.Rotate90CW());
                    thumbnailSet.Thumbnail6DPI_10.Add(thumbnail3DPI_10.Rotate90CCW());
                    thumbnailSet.Thumbnail6DPI_10.Add(thumbnail3DPI_10.RotateUpsideDown());
                }

                ImageThumbnail thumbnail3DPI_11 = ImageScaling.DownScaleThumbnailByFactor2(largeThumbnail, 1, 1);
                if (isIDCardMode)
                {
                    thumbnail3DPI_11.RescaleIntensity(true);
                    thumbnail3DPI_11.CalculateAvgIntensity();
                }
                else
                {
                    thumbnail3DPI_11.RescaleIntensity(false);
                }
                thumbnailSet.Thumbnail6DPI_11.Add(thumbnail3DPI_11);

                if (detectPageOrientation)
                {
                    thumbnailSet.Thumbnail6DPI_11.Add(thumbnail3DPI_11.Rotate90CW());
                    thumbnailSet.Thumbnail6DPI_11.Add(thumbnail3DPI_11.Rotate90CCW());
                    thumbnailSet.Thumbnail6DPI_11.Add(thumbnail3DPI_11.RotateUpsideDown());
                }
            }

            // Each base entry is halved again for 3DPI, and each of those is halved for 1DPI.
            // Shifted variants get no coarser scales.
            foreach (ImageThumbnail thumbnail6DPI in thumbnailSet.Thumbnail6DPI_00)
            {
                thumbnailSet.Thumbnail3DPI.Add(ImageScaling.DownScaleThumbnailByFactor2(thumbnail6DPI, 0, 0));
            }

            foreach (ImageThumbnail smallThumbnail3DPI in thumbnailSet.Thumbnail3DPI)
            {
                thumbnailSet.Thumbnail1DPI.Add(ImageScaling.DownScaleThumbnailByFactor2(smallThumbnail3DPI, 0, 0));
            }

            return thumbnailSet;
        }

        /// <summary>
        /// Used during training for root and middle nodes with a single thumbnail. Each node is
        /// scored once, the highest score is kept, and the node is returned only if that score
        /// strictly exceeds matchingThreshold; otherwise null and zero shifts are returned.
        /// </summary>
        private ClusterTreeNode FindMatchingTrainingCluster(ImageThumbnail smallThumbnail, List<ClusterTreeNode> clusterList, double matchingThreshold, out int finalShiftX, out int finalShiftY)
        {
            ClusterTreeNode matchingCluster = null;
            int finalShiftXC, finalShiftYC;
            double finalMatchingScore = 0;

            finalShiftXC = 0;
            finalShiftYC = 0;

            finalShiftX = 0;
            finalShiftY = 0;

            for (int i = 0; i < clusterList.Count; i++)
            {
                ClusterThumbnail currentCluster = clusterList[i].NodeThumbnail;

                double score;
                int currentShiftX = 0;
                int currentShiftY = 0;

                score = currentCluster.MatchFullPage(smallThumbnail, convert(_layoutMode), _minMatchingAccuracy, ref currentShiftX, ref currentShiftY, null);

                if (score > finalMatchingScore)
                {
                    finalMatchingScore = score;
                    finalShiftXC = currentShiftX;
                    finalShiftYC = currentShiftY;

                    matchingCluster = clusterList[i];
                }
            }

            if (finalMatchingScore > matchingThreshold)
            {
                finalShiftX = finalShiftXC;
                finalShiftY = finalShiftYC;
            }
            else
            {
                matchingCluster = null;
            }

            return matchingCluster;
        }

        /// <summary>
        /// Full-page counterpart of FindMatchingZoneClusterThumbnail for leaf clusters. It scores
        /// every rotation and, when enabled, every shifted variant, and keeps the overall best. As
        /// a side effect it stores the winning variant in thumbnailSet.BestThumbnail.
        /// </summary>
        private ClusterTreeNode FindMatchingTrainingCluster(ThumbnailSet thumbnailSet, List<ClusterTreeNode> clusterList, double matchingThreshold, out int finalShiftX, out int finalShiftY)
        {
            ClusterTreeNode matchingCluster = null;
            int finalShiftXC, finalShiftYC;
            double finalMatchingScore = 0;

            finalShiftXC = 0;
            finalShiftYC = 0;

            finalShiftX = 0;
            finalShiftY = 0;

            for (int i = 0; i < clusterList.Count; i++)
            {
                ClusterThumbnail currentCluster = clusterList[i].NodeThumbnail;

                double bestScore, currentBestScore = 0.0;
                int currentShiftX = 0;
                int currentShiftY = 0;

                int currentBestThumbnail = 0;

                // BEGIN: search for best score for a simple matching without pattern shifting
                for (int j = 0; j < thumbnailSet.Thumbnail6DPI_00.Count; j++)
                {
                    bestScore = currentCluster.MatchFullPage(thumbnailSet.Thumbnail6DPI_00[j],
                        convert(_layoutMode),
                        _minMatchingAccuracy,
                        ref currentShiftX,
                        ref currentShiftY,
                        null);

                    if (bestScore > currentBestScore)
                    {
                        currentBestScore = bestScore;
                        currentBestThumbnail = j;
                    }
                }

                // A cluster replaces the current best only with a strictly higher score, so on
                // ties the earlier cluster in the list wins.
                if (currentBestScore > finalMatchingScore)
                {
                    thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_00[currentBestThumbnail];

                    finalMatchingScore = currentBestScore;
                    finalShiftXC = currentShiftX;
                    finalShiftYC = currentShiftY;

                    matchingCluster = clusterList[i];
                }
                // END: search for best score for a simple matching without pattern shifting

                if (_bAdvancedShiftCorrection)
                {
                    // Most of the time this is not required. Only in the scenario with very tolerant input data
                    // it helps with accuraccy. If space is of issue - this pass can be excluded completely for significant
                    // savings.

                    // BEGIN: search for best score for matching WITH pattern shifting
                    // Find thumbnails that have been shifted for one pixel, after having been correctly aligned using the pattern

                    // RIGHT
                    currentShiftX = 0;
                    currentShiftY = 0;
                    currentBestScore = 0.0;
                    currentBestThumbnail = 0;

                    for (int j = 0; j < thumbnailSet.Thumbnail6DPI_01.Count; j++)
                    {
                        bestScore = currentCluster.MatchFullPage(thumbnailSet.Thumbnail6DPI_01[j],
                            convert(_layoutMode),
                            _minMatchingAccuracy,
                            ref currentShiftX,
                            ref currentShiftY,
                            null);

                        if (bestScore > currentBestScore)
                        {
                            currentBestScore = bestScore;
                            currentBestThumbnail = j;
                        }
                    }

                    if (currentBestScore > finalMatchingScore)
                    {
                        thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_01[currentBestThumbnail];

                        finalMatchingScore = currentBestScore;
                        finalShiftXC = currentShiftX;
                        finalShiftYC = currentShiftY;

                        matchingCluster = clusterList[i];
                    }

                    // LEFT
                    currentShiftX = 0;
                    currentShiftY = 0;
                    currentBestScore = 0.0;
                    currentBestThumbnail = 0;

                    for (int j = 0; j < thumbnailSet.Thumbnail6DPI_10.Count; j++)
                    {
                        bestScore = currentCluster.MatchFullPage(thumbnailSet.Thumbnail6DPI_10[j],
                            convert(_layoutMode),
                            _minMatchingAccuracy,
                            ref currentShiftX,
                            ref currentShiftY,
                            null);

                        if (bestScore > currentBestScore)
                        {
                            currentBestScore = bestScore;
                            currentBestThumbnail = j;
                        }
                    }

                    if (currentBestScore > finalMatchingScore)
                    {
                        thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_10[currentBestThumbnail];

                        finalMatchingScore = currentBestScore;
                        finalShiftXC = currentShiftX;
                        finalShiftYC = currentShiftY;

                        matchingCluster = clusterList[i];
                    }

                    // BOTTOM
                    currentShiftX = 0;
                    currentShiftY = 0;
                    currentBestScore = 0.0;
                    currentBestThumbnail = 0;

                    for (int j = 0; j < thumbnailSet.Thumbnail6DPI_11.Count; j++)
                    {
                        bestScore = currentCluster.MatchFullPage(thumbnailSet.Thumbnail6DPI_11[j],
                            convert(_layoutMode),
                            _minMatchingAccuracy,
                            ref currentShiftX,
                            ref currentShiftY,
                            null);

                        if (bestScore > currentBestScore)
                        {
                            currentBestScore = bestScore;
                            currentBestThumbnail = j;
                        }
                    }

                    if (currentBestScore > finalMatchingScore)
                    {
                        thumbnailSet.BestThumbnail = thumbnailSet.Thumbnail6DPI_11[currentBestThumbnail];

                        finalMatchingScore = currentBestScore;
                        finalShiftXC = currentShiftX;
                        finalShiftYC = currentShiftY;

                        matchingCluster = clusterList[i];
                    }
                    // END: search for best score for matching WITH pattern shifting
                }
            }

            // The threshold is strict; when it is not exceeded, null is returned and both shifts
            // stay 0.
            if (finalMatchingScore > matchingThreshold)
            {
                finalShiftX = finalShiftXC;
                finalShiftY = finalShiftYC;
            }
            else
            {
                matchingCluster = null;
            }

            return matchingCluster;
        }


        #endregion

        #region Incremental training

        /// <summary>
        /// Adds the first page of the given document to the trained dataset.
        /// </summary>
        /// <param name="addDocument"></param>
        public void IncrementalTraining(Document addDocument)
        {
            // Adds page 0 of one document to the existing model through TrainSingleImage, without
            // Clear and without raising DocumentTrained.
            bool unload = false;

            _licHelper.VerifyLicense();

            if (!addDocument.IsLoaded)
            {
                addDocument.Load();
                unload = true;
            }

            int docTypeID = addDocument.AssignedDocumentTypeId;

            // Documents without a positive assigned type are ignored.
            if (docTypeID <= 0)
            {
                return;
            }

            for (int page = 0; page < 1; page++)
            {
                Alnonex.Taldetro.Image pageImage = null;

                if (addDocument.Pages[page].HasBitonalPageImage())
                {
                    pageImage = addDocument.Pages[page].GetBitonalPageImage();
                }
                else if (addDocument.Pages[page].HasPageImage())
                {
                    pageImage = addDocument.Pages[page].GetPageImage();
                }

                if (pageImage != null)
                {
                    TrainSingleImage(docTypeID, pageImage);
                }
            }

            if (unload)
            {
                addDocument.Unload();
            }
        }

        #endregion

        #region Other training related methods

        /// <summary>
        /// Resets the model data only. Settings and IsTrainedResolutionIndependent keep their
        /// values.
        /// </summary>
        public void Clear()
        {
            _maxDocTypeID = 0;
            _clusterDictionary = new Dictionary<int, List<ClusterTreeNode>>();
            _zonedClusters = new List<ClusterThumbnail>();
            _clusterRootNodes = new List<ClusterTreeNode>();
            _registrationZones = new List<RegistrationZones>();
        }

        /// <summary>
        /// Returns true whether or not the type was present.
        /// </summary>
        public bool RemoveDocumentType(int documentTypeID)
        {
            InternalDeleteDocumentType(documentTypeID);
            return true;
        }

        /// <summary>
        /// Removes the type from all four model stores: dictionary, tree, zoned clusters and
        /// registration zones.
        /// </summary>
        private void InternalDeleteDocumentType(int documentTypeID)
        {
            if (_clusterDictionary.ContainsKey(documentTypeID))
            {
                _clusterDictionary.Remove(documentTypeID);
            }
            DeleteDocTypeFromClusterTree(_clusterRootNodes, documentTypeID);
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _zonedClusters.Count - 1; i >= 0; i--)
            {
                if (_zonedClusters[i].DocTypeID == documentTypeID)
                {
                    _zonedClusters.RemoveAt(i);
                }
            }
            for (int j = _registrationZones.Count - 1; j >= 0; j--)
            {
                if (_registrationZones[j].DocTypeID == documentTypeID)
                {
                    _registrationZones.RemoveAt(j);
                }
            }
        }


        /// <summary>
        /// Recursive removal. A node whose thumbnail belongs to the type is removed together with
        /// its whole subtree; any other node is searched through its children. Backward iteration
        /// keeps RemoveAt from skipping siblings.
        /// </summary>
        private void DeleteDocTypeFromClusterTree(List<ClusterTreeNode> clusterTreeNodes, int documentTypeID)
        {
            for (int i = clusterTreeNodes.Count - 1; i >= 0; i--)
            {
                ClusterTreeNode ctNode = clusterTreeNodes[i];

                if (ctNode.NodeThumbnail != null && ctNode.NodeThumbnail.DocTypeID == documentTypeID)
                {
                    clusterTreeNodes.RemoveAt(i);
                }
                else
                {
                    DeleteDocTypeFromClusterTree(ctNode.Children, documentTypeID);
                }
            }
        }

        #endregion

        #region IClassifier Members


        /// <summary>
        /// Raised by both BatchTraining overloads once per trained document; a handler can set
        /// Cancel on the arguments to stop training.
        /// </summary>
        public event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;

        public bool SupportsUnload()
        {
            return false;
        }

        /// <summary>
        /// Does nothing, consistent with SupportsUnload returning false.
        /// </summary>
        public void Unload()

        {
            
        }

        /// <summary>
        /// Writes settings as XML into xmlPropertyStream as UTF-16 bytes, which Encoding.GetBytes
        /// emits without a byte order mark. The binary stream then receives root nodes, zoned
        /// clusters and registration zones, each preceded by a count. Disposing the BinaryWriter
        /// also closes binaryDataStream.
        /// </summary>
        public void Save(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            _LayoutClassifierData clsData = GetLayoutClassifierData();
            XmlSerializer xmlSerializer = GetClassifierDataSerializer();

            using (StringWriter sw = new StringWriter())
            {
                xmlSerializer.Serialize(sw, clsData);
                string xmlData = sw.ToString();

                UnicodeEncoding encoding = new System.Text.UnicodeEncoding();
                byte[] dataBytes = encoding.GetBytes(xmlData);
                xmlPropertyStream.Write(dataBytes, 0, dataBytes.Length);
                sw.Close();
            }

            // Just to keep everything in one stream, use binary serailization rather than
            // XML - for field of application, see ClusterThumbnail class...
            using (BinaryWriter bw = new BinaryWriter(binaryDataStream))
            {
                int count = 0;

                // Only the tree is written; Load rebuilds _clusterDictionary from it.
                count = _clusterRootNodes.Count;
                bw.Write(count);

                for (int k = 0; k < count; k++)
                {
                    _clusterRootNodes[k].Save(bw);
                }

                // Write the validation zones if there are any.
                if (_zonedClusters != null)
                {
                    // A null list is written as count 0, so the binary layout is the same in both
                    // cases.
                    bw.Write(_zonedClusters.Count);
                    for (int i = 0; i < _zonedClusters.Count; i++)
                    {
                        _zonedClusters[i].Save(bw);
                    }
                }
                else
                {
                    bw.Write(0);
                }
                
				if (_registrationZones != null)
				{
					bw.Write(_registrationZones.Count);
					for (int j = 0; j < _registrationZones.Count; j++)
					{
						_registrationZones[j].Save(bw);
					}
				}
				else
				{
					bw.Write(0);
				}
            }
        }

        /// <summary>
        /// Checks a user-drawn zone before training. The zone must be large enough in resolution
        /// units, and a cluster made from this image alone must match its own thumbnail within that
        /// zone at 0.95 or more with zero shift.
        /// </summary>
        public bool ValidateZone(Alnonex.Taldetro.Image currentImage, ZoneRectangle zoneRectangle, out string errorMessage)
        {
            if (currentImage == null)
            {
                throw new ArgumentNullException("currentImage");
            }

            if (zoneRectangle == null)
            {
                throw new ArgumentNullException("zone");
            }

            bool retValue = false;
            int documentType = 1;
            errorMessage = string.Empty;
            List<ClusterThumbnail> dummyList = new List<ClusterThumbnail>();

            double zoneWidth;
            double zoneHeight;
            const double minEdgeLength = 1;
            const double minZoneArea = 4;

            // Pixel sizes are divided by resolution. A 600 by 600 pixel zone at 300 DPI gives 2 by
            // 2 with area 4 and passes; 600 by 450 gives 2 by 1.5 with area 3 and fails the area
            // check.
            zoneWidth = zoneRectangle.Width / currentImage.XResolution;
            zoneHeight = zoneRectangle.Height / currentImage.YResolution;

            if (zoneWidth < minEdgeLength)
            {
                errorMessage = global::Taldetro.Classification.Layout.Properties.Resources.ZoneValidationError_ZoneWidthSmall;
                return false;
            }

            if (zoneHeight < minEdgeLength)
            {
                errorMessage = global::Taldetro.Classification.Layout.Properties.Resources.ZoneValidationError_ZoneHeightSmall;
                return false;
            }

            if (zoneWidth * zoneHeight < minZoneArea)
            {
                errorMessage = global::Taldetro.Classification.Layout.Properties.Resources.ZoneValidationError_ZoneTooSmall;
                return false;
            }

            ImageThumbnail largeImageThumbnail = ImageScaling.CreateLargeThumbnailFromImage(currentImage);
            ThumbnailSet thumbnailSet;

            double factorX = currentImage.XResolution / DefaultTileResolution;
            double factorY = currentImage.YResolution / DefaultTileResolution;

            largeImageThumbnail.Deskew();

            thumbnailSet = CreateThumbnailSet(largeImageThumbnail, false);
            ClusterThumbnail ct = new ClusterThumbnail();
            ct.AddImageThumbnail(thumbnailSet.Thumbnail6DPI_00[0], 0, 0);
            ct.DocTypeID = documentType;

            // Uses the same pixel-to-thumbnail conversion as TrainSingleImageWithZones, with the
            // factors computed above.
            Rectangle newZone = new Rectangle((int)(zoneRectangle.Left / factorX),
                (int)(zoneRectangle.Top / factorY),
                (int)(zoneRectangle.Width / factorX),
                (int)(zoneRectangle.Height / factorY));
            ct.AddRectangle(newZone);
            dummyList.Add(ct);
            int matchedX = 0;
            int matchedY = 0;
            List<ImageProcessing.LayoutFeature> dummyFeatures = new List<ImageProcessing.LayoutFeature>();
            
             const double minToleratedMatchingAccuracy = 0.15;
            const double minToleratedMatch = 0.95;

            // The zone is rejected if matching against its own source thumbnail scores below 0.95
            // or reports any shift.
            if (dummyList[0].MatchWithZones(thumbnailSet.Thumbnail6DPI_00[0], 
                minToleratedMatchingAccuracy, ref matchedX, ref matchedY, dummyFeatures) < minToleratedMatch
                || matchedX != 0 ||  matchedY !=0)
            {
                errorMessage = global::Taldetro.Classification.Layout.Properties.Resources.ZoneValidationError;
                return false;
            }
            else
            {
                retValue = true;
            }
            return retValue;
        }

        /// <summary>
        /// Reads settings from XML first and then the binary sections in Save's order. Load adds to
        /// the existing lists and dictionary and does not clear them first. Disposing the
        /// BinaryReader closes binaryDataStream.
        /// </summary>
        public void Load(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            string xmlData = ReadXmlFromStream(xmlPropertyStream);

            XmlSerializer xmlSerializer = GetClassifierDataSerializer();

            _LayoutClassifierData clsData;

            using (StringReader sr = new System.IO.StringReader(xmlData))
            {
                XmlTextReader xmlReader = new System.Xml.XmlTextReader(sr);
                // The reader refuses any XML that contains a DTD.
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;

                try
                {
                    clsData = (_LayoutClassifierData)xmlSerializer.Deserialize(xmlReader);
                }
                finally
                {
                    xmlReader.Close();
                    sr.Close();
                }
            }

            // Settings are applied first so that _isTrainedResolutionIndependent can be checked
            // after the tree is read.
            ApplyLayoutClassifierData(clsData);

            int clusterTreeNodeVersion = clsData.ClusterTreeNodeVersion;
            int clusterThumbnailVersion = clsData.ClusterThumbnailVersion;
            int validationZonesVersion = clsData.RegistrationZonesVersion;

            using (BinaryReader br = new BinaryReader(binaryDataStream))
            {
                // The sections must be read in the same order that Save writes them.
                int rootNodeCount = br.ReadInt32();
                for (int k = 0; k < rootNodeCount; k++)
                {
                    ClusterTreeNode ctn = new ClusterTreeNode(br, clusterTreeNodeVersion, clusterThumbnailVersion);
                    _clusterRootNodes.Add(ctn);
                }

                // Zoned clusters are stored starting with cluster thumbnail version 2
                if (clusterThumbnailVersion >= 2)
                {
                    int cutListCount = br.ReadInt32();
                    for (int i = 0; i < cutListCount; i++)
                    {
                        ClusterThumbnail cut = new ClusterThumbnail(br, clusterThumbnailVersion);
                        _zonedClusters.Add(cut);
                    }
                }

                // When RegistrationZonesVersion is below 1, the registration zone section is not
                // read.
                if (validationZonesVersion >= 1)
                {
                    int zonesListCount = br.ReadInt32();
                    for (int j = 0; j < zonesListCount; j++)
                    {
                        RegistrationZones validZone = new RegistrationZones(br, validationZonesVersion);
                        _registrationZones.Add(validZone);
                    }
                }

                // A model with clusters but no recorded mode is treated as resolution-dependent;
                // an empty model keeps null.
                if (rootNodeCount > 0 && this._isTrainedResolutionIndependent == null)
                {
                    this._isTrainedResolutionIndependent = false; // loaded models are trained with regular sized images
                }
            }

            // We need to create a cluster dictionary based upon the cluster tree.
            CreateClusterDictionaryFromClusterTree();
        }

        /// <summary>
        /// Rebuilds the per-type lookup from the third tree level, where TrainSingleImage places
        /// leaves. Several leaves of one type end up in the same list in tree order.
        /// </summary>
        private void CreateClusterDictionaryFromClusterTree()
        {
            foreach (ClusterTreeNode ct1 in _clusterRootNodes)
            {
                foreach (ClusterTreeNode ct2 in ct1.Children)
                {
                    foreach (ClusterTreeNode ct3 in ct2.Children)
                    {
                        int docType = ct3.NodeThumbnail.DocTypeID;

                        List<ClusterTreeNode> clusterList;

                        if (!_clusterDictionary.TryGetValue(docType, out clusterList))
                        {
                            clusterList = new List<ClusterTreeNode>();
                            _clusterDictionary.Add(docType, clusterList);
                        }

                        clusterList.Add(ct3);
                    }
                }
            }
        }

        #endregion

        #region Convert LayoutFeature Dictionary to LayoutFeatureHighlighting 

        /// <summary>
        /// Flattens the per-type feature lists into one highlighting object. Each feature is tagged
        /// with its document type id, which is the dictionary key.
        /// </summary>
        private LayoutFeatureHighlighting convertFeatures(Dictionary<int, List<ImageProcessing.LayoutFeature>> layoutFeatures)
        {
            LayoutFeatureHighlighting fh = new LayoutFeatureHighlighting();

            foreach (KeyValuePair<int, List<ImageProcessing.LayoutFeature>> pair in layoutFeatures)
            {
                foreach (ImageProcessing.LayoutFeature feature in pair.Value)
                {
                    fh.AddFeature(new LayoutFeature(feature.x, feature.y, feature.width, feature.height,
                                                    feature.totalWidth, feature.totalHeight, pair.Key, feature.confidence));
                }
            }

            return fh;
        }

        #endregion

        #region Other serialization stuff
        
        /// <summary>
        /// The serializer is created on first use and cached in a static field shared by all
        /// instances.
        /// </summary>
        private static XmlSerializer GetClassifierDataSerializer()
        {
            if (_classifierDataSerializer == null)
            {
                System.Xml.Serialization.XmlSerializer[] serializers = System.Xml.Serialization.XmlSerializer.FromTypes(new System.Type [] { typeof(_LayoutClassifierData) } );

                _classifierDataSerializer = serializers[0];
            }
            return _classifierDataSerializer;
        }

        /// <summary>
        /// Reads the whole XML payload and decodes it as UTF-16, matching Save. A seekable stream
        /// is read for Length bytes from its current position through a BinaryReader that is never
        /// disposed, so the stream stays open. A non-seekable stream is first copied into memory.
        /// </summary>
        private static string ReadXmlFromStream(Stream stream)
        {
            UnicodeEncoding encoding = new System.Text.UnicodeEncoding();

            if (stream.CanSeek)
            {
                byte[] dataBytes = new BinaryReader(stream).ReadBytes((int)stream.Length);

                return encoding.GetString(dataBytes);
            }
            else
            {
                // Not all streams (e.g. IsolatedStorage) is seekable; no remaining work around is
                // to copy the complete data first.
                MemoryStream completeStream = new MemoryStream();
                stream.CopyTo(completeStream);

                return encoding.GetString(completeStream.ToArray());
            }
        }

        #endregion

        #region Forms Registration training
        /// <summary>
        /// Stores one RegistrationZones entry with a bitonal page image and the tagged zones, each
        /// zone with its pixel rectangle and Description. Nothing is stored when there are no tags
        /// or no image.
        /// </summary>
        private void TrainFormsRegistration(Page page, int docTypeID, IEnumerable<XmlDocumentTag> zoneTags)
        {
            if (zoneTags.Count() == 0)
            {
                return;
            }

            Alnonex.Taldetro.Image pageImage = null;

            if (page.HasBitonalPageImage())
            {
                pageImage = page.GetBitonalPageImage();
            }
            else if (page.HasPageImage())
            {
                Taldetro.Image tmpImage = page.GetPageImage();

                if (tmpImage != null)
				{
					// Black-and-white images are used as they are; any other pixel format is
					// converted to bitonal first.
					if (tmpImage.PixelFormat == ImagePixelFormats.BlackWhite)
					{
						pageImage = tmpImage;
					}
					else
					{
						pageImage = Alnonex.Taldetro.ImageProcessing.ColorConversion.ConvertToBitonal(tmpImage);
					}
				}
            }

            if (pageImage == null)
            {
                return;
            }

            RegistrationZones registrationZones = new RegistrationZones();
            registrationZones.Image = pageImage;
            registrationZones.DocTypeID = docTypeID;
            foreach (XmlDocumentTag currentTag in zoneTags)
            {
                ZoneRectangle zrTemp = new ZoneRectangle(currentTag.Left, currentTag.Top,
                                                                currentTag.Width, currentTag.Height,
                                                                currentTag.Description);
                registrationZones.AddZone(zrTemp);
            }
            this._registrationZones.Add(registrationZones);
        }
        #endregion
        #region Registration

        /// <summary>
        /// Registration to automatically register this classifier to MEF type loading of
        /// the document classifier framework. Instead of calling this method, you also can
        /// specify the classifier your class implements as an available type by either
        /// deriving from ClassifierBase, or by using the Classifier attribute.
        /// </summary>
        public static void Register()
        {
            // Makes ClassificationModuleFactory available under _classifierTypeName.
            ClassifierFactory.RegisterClassifierFactory(_classifierTypeName, new CreateClassifierHandler(ClassificationModuleFactory));
        }

        #endregion

        #region Factory

        /// <summary>
        /// Returns a new instance with default settings and an empty model.
        /// </summary>
        public static IClassifier ClassificationModuleFactory()
        {
            return new LayoutClassifier();
        }

        #endregion

        #region Private members

        private int _maxDocTypeID;
        /// <summary>
        /// Per-type lists of leaf nodes; these are the same node objects as the tree leaves and are
        /// rebuilt from the tree on Load.
        /// </summary>
        private Dictionary<int, List<ClusterTreeNode>> _clusterDictionary;
        /// <summary>
        /// Roots of the three-level cluster tree; the tree is the only cluster structure that is
        /// saved.
        /// </summary>
        private List<ClusterTreeNode> _clusterRootNodes;
        private double _minDocTypeClusterThreshold;
        private double _min1DPIThreshold;
        private double _min3DPIThreshold;
        private double _minMatchingAccuracy;
        private bool _bAdvancedShiftCorrection;
        private bool _bHierarchicPatternMatching;
        private DocumentLayout _layoutMode;
        private LicenseHelper _licHelper;
        private bool _saveFeatureHighlighting;
        private bool _detectOrientation;
        private bool _enableFormsRegistration;
        private double _formsRegistrationInputThreshold;
        /// <summary>
        /// Clusters trained from tagged zones; they can only raise classification scores.
        /// </summary>
        private List<ClusterThumbnail> _zonedClusters;
        /// <summary>
        /// Per-document zone sets for forms registration, trained from page 0 only.
        /// </summary>
        private List<RegistrationZones> _registrationZones;
        private bool _isResolutionIndependent;
        private bool? _isTrainedResolutionIndependent;

        /// <summary>
        /// Minimum pixel width for non-ID-card classification of a model trained
        /// resolution-independent.
        /// </summary>
        private const int _minImageWidth = 400;
        /// <summary>
        /// Divisor that converts image resolution into the scale factor for zone rectangles.
        /// </summary>
        private const double DefaultTileResolution = 6.25;
        /// <summary>
        /// Target thumbnail width for portrait pages in resolution-independent mode; landscape
        /// pages scale it by their aspect ratio.
        /// </summary>
        private const int _normalPageWidth = 104;

        /// <summary>
        /// Pairs a classification result with per-type feature lists. A default instance has both
        /// fields null.
        /// </summary>
        internal struct _LayoutClassifierResult {
            public ClassificationResult ClassificationResult;
            public Dictionary<int, List<ImageProcessing.LayoutFeature>> LayoutFeatures;
        }

        /// <summary>
        /// Serializer cache filled by GetClassifierDataSerializer.
        /// </summary>
        private static XmlSerializer _classifierDataSerializer = null;
        #endregion
    }
}
