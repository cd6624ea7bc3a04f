namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Class holding the information on an ID card.
    /// It holds the position, size and rotation of an ID card in a specific document
    /// </summary>
    public class IDCardFeature : IClassifierFeature
    {
        /// <summary>
        /// The position and size are stored as given. No member changes them after construction.
        /// </summary>
        private int _x;
        private int _y;
        private int _width;
        private int _height;
        /// <summary>
        /// The angle is an integer. The scale factor is the only fractional geometry value.
        /// </summary>
        private int _angle;
        private double _scaleFactor;

        /// <summary>
        /// The type ID is fixed. ConvertDocTypeIds creates new instances to change it.
        /// </summary>
        private int _docTypeID;
        
        private double _featureScore;

        /// <summary>Relative X</summary>
        /// <returns>Relative X</returns>
        public int X
        {
            get { return _x; }
        }

        /// <summary>Relative Y</summary>
        /// <returns>Relative Y</returns>
        public int Y
        {
            get { return _y; }
        }

        /// <summary>Relative width</summary>
        /// <returns>Relative width</returns>
        public int Width
        {
            get { return _width; }
        }

        /// <summary>Relative height</summary>
        /// <returns>Relative height</returns>
        public int Height
        {
            get { return _height; }
        }

        /// <summary>Rotation angle</summary>
        /// <returns>Rotation angle</returns>
        public int Angle
        {
            get { return _angle; }
        }

        /// <summary>Scale factor</summary>
        /// <returns>Scale factor</returns>
        public double ScaleFactor
        {
            get { return _scaleFactor; }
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
        /// <param name="x">Relative X</param>
        /// <param name="y">Relative Y</param>
        /// <param name="width">Relative width</param>
        /// <param name="height">Relative height</param>
        /// <param name="angle">Rotation angle</param>
        /// <param name="scaleFactor">Scale factor</param>
        /// <param name="docTypeID">Document Type ID</param>
        /// <param name="score">Feature similarity score</param>
        public IDCardFeature(int x, int y, int width, int height, int angle, double scaleFactor, int docTypeID, double score)
        {

            // No argument is validated. Zero or negative sizes, angles of any value and a scale of
            // zero are all accepted.
            _x = x;
            _y = y;

            _width = width;
            _height = height;

            _angle = angle;
            _scaleFactor = scaleFactor;

            _docTypeID = docTypeID;
            _featureScore = score;

        }
    }
}
