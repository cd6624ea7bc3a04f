using System;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Class holding the zone information for a specific document
    /// </summary>
    public class FormsRegistrationFeature : IClassifierFeature
    {
        /// <summary>
        /// The original and corrected boxes describe the same zone before and after correction. No
        /// member changes them after construction.
        /// </summary>
        private int _left_original;
        private int _top_original;
        private int _width_original;
        private int _height_original;
        private int _left_corrected;
        private int _top_corrected;
        private int _width_corrected;
        private int _height_corrected;
        /// <summary>
        /// The description may be null. The constructor does not check it.
        /// </summary>
        private string _description;
        /// <summary>
        /// The type ID is fixed. ConvertDocTypeIds builds new instances rather than changing this
        /// one.
        /// </summary>
        private int _docTypeID;
        private RotationType _rotationType;
        private double _fineSkewAngle;

        /// <summary>
        /// The score is stored as given. No range is enforced here.
        /// </summary>
        private double _featureScore;

        /// <summary>Left of the feature relative to the original document</summary>
        /// <returns>Left</returns>
        public int OriginalLeft
        {
            get { return _left_original; }
        }

        /// <summary>Top of the feature relative to the original document</summary>
        /// <returns>Top</returns>
        public int OriginalTop
        {
            get { return _top_original; }
        }

        /// <summary>Width of the feature relative to the original document</summary>
        /// <returns>Width</returns>
        public int OriginalWidth
        {
            get { return _width_original; }
        }

        /// <summary>Height of the feature relative to the original document</summary>
        /// <returns>Height</returns>
        public int OriginalHeight
        {
            get { return _height_original; }
        }

        /// <summary>Left of the feature relative to the corrected document</summary>
        /// <returns>Left</returns>
        public int CorrectedLeft
        {
            get { return _left_corrected; }
        }

        /// <summary>Top of the feature relative to the corrected document</summary>
        /// <returns>Top</returns>
        public int CorrectedTop
        {
            get { return _top_corrected; }
        }

        /// <summary>Width of the feature relative to the corrected document</summary>
        /// <returns>Width</returns>
        public int CorrectedWidth
        {
            get { return _width_corrected; }
        }

        /// <summary>Height of the feature relative to the corrected document</summary>
        /// <returns>Height</returns>
        public int CorrectedHeight
        {
            get { return _height_corrected; }
        }

        /// <summary>Textual description of the feature</summary>
        /// <returns>Description</returns>
        public string Description
        {
            get { return _description; }
        }

        /// <summary>Document Type ID</summary>
        /// <returns>Document Type ID</returns>
        public int DocumentTypeID
        {
            get { return _docTypeID; }
        }

        /// <summary>Rotation type used for auto-orientation</summary>
        /// <returns>Rotation type</returns>
        public RotationType RotationType
        {
            get { return _rotationType; }
        }

        /// <summary>Fine skew angle</summary>
        /// <returns>Fine skew angle</returns>
        public double FineSkewAngle
        {
            get { return _fineSkewAngle; }
        }

        /// <summary>Feature similarity score</summary>
        /// <returns>Feature similarity score</returns>
        public double Score
        {
            get { return _featureScore; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left_original">Left of the feature as it would appear on the original document</param>
        /// <param name="top_original">Top of the feature as it would appear on the original document</param>
        /// <param name="width_original">Width of the feature as it would appear on the original document</param>
        /// <param name="height_original">Height of the feature as it would appear on the original document</param>
        /// <param name="left_corrected">Left of the feature as it appears on the corrected document</param>
        /// <param name="top_corrected">Top of the feature as it appears on the corrected document</param>
        /// <param name="width_corrected">Width of the feature as it appears on the corrected document</param>
        /// <param name="height_corrected">Height of the feature as it appears on the corrected document</param>
        /// <param name="description">Description of the feature</param>
        /// <param name="docTypeID">Document type id</param>
        /// <param name="rotationType">Rotation type for auto-orientation</param>
        /// <param name="fineSkewAngle">Fine skew angle</param>
        /// <param name="score">Feature similarity score</param>
        public FormsRegistrationFeature(int left_original,
            int top_original,
            int width_original,
            int height_original,
            int left_corrected,
            int top_corrected,
            int width_corrected,
            int height_corrected,
            string description,
            int docTypeID,
            RotationType rotationType,
            double fineSkewAngle, 
            double score)
        {
            // Every value is stored without validation. Widths or heights of zero or less, and
            // boxes outside the image, pass through unchanged.
            _left_original = left_original;
            _top_original = top_original;
            _width_original = width_original;
            _height_original = height_original;
            _left_corrected = left_corrected;
            _top_corrected = top_corrected;
            _width_corrected = width_corrected;
            _height_corrected = height_corrected;
            _description = description;
            _docTypeID = docTypeID;
            _rotationType = rotationType;
            _fineSkewAngle = fineSkewAngle;
            _featureScore = score;

        }
    }
}
