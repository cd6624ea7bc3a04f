using System;
using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Class holding the information on pixel changes for a certain document
    /// </summary>
    public class LayoutFeatureHighlighting : IFeatureHighlighting
    {
        /// <summary>
        /// Features are kept in insertion order, which is the index GetFeature uses.
        /// </summary>
        private List<LayoutFeature> _layoutFeatures;

        /// <summary>
        /// Constructor
        /// </summary>
        public LayoutFeatureHighlighting()
        {
            _layoutFeatures = new List<LayoutFeature>();
        }

        /// <summary>
        /// Return the number of features added in this highlighting
        /// </summary>
        /// <returns>Number of features</returns>
        public int FeatureCount
        {
            get { return _layoutFeatures.Count; }
        }

        /// <summary>Return a specific feature in this highlighting</summary>
        /// <param name="featureIndex">Zero-Based Index of the feature</param>
        /// <returns>Returns the selected feature</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if the feature index is out of the range.</exception>
        public IClassifierFeature GetFeature(int featureIndex)
        {
            // The range is checked here so that the exception names featureIndex.
            if (featureIndex < 0 || featureIndex >= _layoutFeatures.Count)
            {
                throw new ArgumentOutOfRangeException("featureIndex");
            }
            else
            {
                return _layoutFeatures[featureIndex];
            }
        }

        /// <summary>Adds a new feature to the highlighting</summary>
        /// <param name="newFeature">New feature to be added</param> 
        public void AddFeature(LayoutFeature newFeature)
        {
            if (newFeature == null)
            {
                throw new ArgumentNullException("newFeature");
            }
            _layoutFeatures.Add(newFeature);
        }

        /// <summary>
        /// Converts the document type ids that are in the layout features into other values. 
        /// </summary>
        /// <param name="mapping">Mapping from the layout feature document type id to the replaced one</param>
        public void ConvertDocTypeIds(IDictionary<int, int> mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }

            // The result is built in a separate list and swapped in at the end, so if the mapping
            // throws partway through, the current features remain.
            List<LayoutFeature> layoutFeatures = new List<LayoutFeature>(_layoutFeatures.Count);
            foreach (LayoutFeature feature in _layoutFeatures)
            {
                // Features with no entry in the mapping are dropped.
                if (mapping.ContainsKey(feature.DocumentTypeID))
                {
                    int mappedDocType = mapping[feature.DocumentTypeID];

                    // A mapped value of 0 or less also drops the feature. For example, with {1→4,
                    // 2→0}, type 1 becomes 4 and type 2 is removed.
                    if (mappedDocType > 0)
                    {
                        // The feature cannot be changed, so a copy is made with only the type ID
                        // replaced.
                        layoutFeatures.Add(new LayoutFeature(   feature.X,
                                                                feature.Y,
                                                                feature.Width,
                                                                feature.Height,
                                                                feature.TotalWidth,
                                                                feature.TotalHeight,
                                                                mappedDocType,
                                                                feature.Score));
                    }
                }
            }
            this._layoutFeatures = layoutFeatures;
        }
    }
}
