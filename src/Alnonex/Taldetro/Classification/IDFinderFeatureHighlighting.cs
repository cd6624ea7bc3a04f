using System;
using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Class holding the information on pixel changes for a certain document
    /// </summary>
    public class IDCardFeatureHighlighting : IFeatureHighlighting
    {
        /// <summary>
        /// Features are kept in insertion order, which is the index GetFeature uses.
        /// </summary>
        private List<IDCardFeature> _idCardFeatures;

        /// <summary>
        /// Constructor
        /// </summary>
        public IDCardFeatureHighlighting()
        {
            _idCardFeatures = new List<IDCardFeature>();
        }

        /// <summary>
        /// Return the number of features added in this highlighting
        /// </summary>
        /// <returns>Number of features</returns>
        public int FeatureCount
        {
            get { return _idCardFeatures.Count; }
        }

        /// <summary>Return a specific feature in this highlighting</summary>
        /// <param name="featureIndex">Zero-Based Index of the feature</param>
        /// <returns>Returns the selected feature</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if the feature index is out of the range.</exception>
        public IClassifierFeature GetFeature(int featureIndex)
        {
            // The range is checked here so that the exception names featureIndex.
            if (featureIndex < 0 || featureIndex >= _idCardFeatures.Count)
            {
                throw new ArgumentOutOfRangeException("featureIndex");
            }
            else
            {
                return _idCardFeatures[featureIndex];
            }
        }


        /// <summary>Adds a new feature to the highlighting</summary>
        /// <param name="newFeature">New feature to be added</param> 
        public void AddFeature(IDCardFeature newFeature)
        {
            if (newFeature == null)
            {
                throw new ArgumentNullException("newFeature");
            }
            _idCardFeatures.Add(newFeature);
        }

        /// <summary>
        /// Converts the document type ids that are in the feature into other values. 
        /// </summary>
        /// <param name="mapping">Mapping from the feature document type id to the replaced one</param>
        public void ConvertDocTypeIds(IDictionary<int, int> mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }

            // The result is built in a separate list and swapped in at the end, so if the mapping
            // throws partway through, the current features remain.
            List<IDCardFeature> idCardFeatures = new List<IDCardFeature>(_idCardFeatures.Count);
            foreach (IDCardFeature feature in _idCardFeatures)
            {
                // Features with no entry in the mapping are dropped.
                if (mapping.ContainsKey(feature.DocumentTypeID))
                {
                    int mappedDocType = mapping[feature.DocumentTypeID];

                    // A mapped value of 0 or less also drops the feature. For example, with {2→5,
                    // 6→-1}, type 2 becomes 5 and type 6 is removed.
                    if (mappedDocType > 0)
                    {
                        // The feature cannot be changed, so a copy is made with only the type ID
                        // replaced.
                        idCardFeatures.Add(new IDCardFeature(   feature.X,
                                                                feature.Y,
                                                                feature.Width,
                                                                feature.Height,
                                                                feature.Angle,
                                                                feature.ScaleFactor,
                                                                mappedDocType,
                                                                feature.Score));
                    }
                }
            }
            this._idCardFeatures = idCardFeatures;
        }
    }
}
