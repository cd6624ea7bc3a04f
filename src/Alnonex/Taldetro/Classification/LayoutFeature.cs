using System;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Class holding the blank zone information for a specific document
    /// </summary>
    public class LayoutFeature : IClassifierFeature
    {
        /// <summary>
        /// The zone coordinates only have meaning together with TotalWidth and TotalHeight. An X of
        /// 100 against a TotalWidth of 1000 is a tenth of the way across.
        /// </summary>
        private int _x;
        private int _y;
        private int _width;
        private int _height;
        /// <summary>
        /// This is the size of the image the zone was measured on. A different image size needs the
        /// zone scaled before use.
        /// </summary>
        private int _totalWidth;
        private int _totalHeight;
        /// <summary>
        /// The type ID is fixed. ConvertDocTypeIds creates new instances to change it.
        /// </summary>
        private int _docTypeID;

        private double _featureScore;

        /// <summary>X-Offset of the left top corner of the zone</summary>
        /// <returns>X-Offset</returns>
        public int X
        {
            get { return _x; }
        }

        /// <summary>Y-Offset of the left top corner of the zone</summary>
        /// <returns>Y-Offset</returns>
        public int Y
        {
            get { return _y; }
        }

        /// <summary>Width of the zone</summary>
        /// <returns>Width</returns>
        public int Width
        {
            get { return _width; }
        }

        /// <summary>Height of the zone</summary>
        /// <returns>Height</returns>
        public int Height
        {
            get { return _height; }
        }

        /// <summary>Width of the image for which the results are valid</summary>
        /// <returns>Total Width</returns>
        public int TotalWidth
        {
            get { return _totalWidth; }
        }

        /// <summary>Height of the image for which the results are valid</summary>
        /// <returns>Total Height</returns>
        public int TotalHeight
        {
            get { return _totalHeight; }
        }

        /// <summary>Document Type ID</summary>
        /// <returns>Document Type ID</returns>
        public int DocumentTypeID
        {
            get { return _docTypeID; }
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
        /// <param name="x">X-Offset</param>
        /// <param name="y">Y-Offset</param>
        /// <param name="width">Width</param>
        /// <param name="height">Height</param>
        /// <param name="totalWidth">Total Width</param>
        /// <param name="totalHeight">Total Height</param>
        /// <param name="docTypeID">Document Type ID</param>
        /// <param name="score">Feature similarity score</param>
        public LayoutFeature(int x, int y, int width, int height, int totalWidth, int totalHeight, int docTypeID, double score)
        {
            // Nothing is validated. A zone larger than the total size, or with a negative size, is
            // kept as given.
            _x = x;
            _y = y;
            _width = width;
            _height = height;
            _totalWidth = totalWidth;
            _totalHeight = totalHeight;
            _docTypeID = docTypeID;
            _featureScore = score;

        }
    }
}
