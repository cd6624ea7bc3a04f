using System;
using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Class holding the information on pixel changes for a certain document
    /// </summary>
    public class FormsRegistrationFeatureHighlighting : IFeatureHighlighting
    {
        /// <summary>
        /// Features are kept in the order AddFeature was called. That order is the index GetFeature
        /// uses.
        /// </summary>
        private List<FormsRegistrationFeature> _zoneFeatures;

        /// <summary>
        /// Constructor
        /// </summary>
        public FormsRegistrationFeatureHighlighting()
        {
            _zoneFeatures = new List<FormsRegistrationFeature>();
        }

        /// <summary>
        /// Return the number of features added in this highlighting
        /// </summary>
        /// <returns>Number of features</returns>
        public int FeatureCount
        {
            get { return _zoneFeatures.Count; }
        }
        /// <summary>Return a specific feature in this highlighting</summary>
        /// <param name="featureIndex">Zero-Based Index of the feature</param>
        /// <returns>Returns the selected feature</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if the feature index is out of the range.</exception>
        public IClassifierFeature GetFeature(int featureIndex)
        {
            // The range is checked here so that the exception names featureIndex rather than the
            // list's own parameter.
            if (featureIndex < 0 || featureIndex >= _zoneFeatures.Count)
            {
                throw new ArgumentOutOfRangeException("featureIndex");
            }
            else
            {
                return _zoneFeatures[featureIndex];
            }
        }

        /// <summary>Adds a new feature to the highlighting</summary>
        /// <param name="newFeature">New feature to be added</param> 
        public void AddFeature(FormsRegistrationFeature newFeature)
        {
            if (newFeature == null)
            {
                throw new ArgumentNullException("newFeature");
            }
            _zoneFeatures.Add(newFeature);
        }


        /// <summary>
        /// Converts the document type ids that are in the forms registration zone features into other values. 
        /// </summary>
        /// <param name="mapping">Mapping from the original zone feature document type id to the replaced one</param>
        public void ConvertDocTypeIds(IDictionary<int, int> mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }

            // The result is built in a separate list and swapped in only at the end. If the
            // mapping throws partway through, the current features are left unchanged. The old
            // count is an upper bound for the capacity.
            List<FormsRegistrationFeature> zoneFeatures = new List<FormsRegistrationFeature>(_zoneFeatures.Count);
            foreach (FormsRegistrationFeature feature in _zoneFeatures)
            {
                // Features whose type ID is not a key of the mapping are dropped.
                if (mapping.ContainsKey(feature.DocumentTypeID))
                {
                    int mappedDocType = mapping[feature.DocumentTypeID];

                    // A mapped value of 0 or less also drops the feature. For example, with {3→7,
                    // 4→0}, type 3 becomes 7, type 4 is removed, and type 5 is removed because it
                    // has no entry.
                    if (mappedDocType > 0)
                    {
                        // Features cannot be changed in place, so a copy is made with only the
                        // type ID replaced.
                        zoneFeatures.Add(new FormsRegistrationFeature(  feature.OriginalLeft,
                                                                        feature.OriginalTop,
                                                                        feature.OriginalWidth,
                                                                        feature.OriginalHeight,
                                                                        feature.CorrectedLeft,
                                                                        feature.CorrectedTop,
                                                                        feature.CorrectedWidth,
                                                                        feature.CorrectedHeight,
                                                                        feature.Description,
                                                                        mappedDocType,
                                                                        feature.RotationType,
                                                                        feature.FineSkewAngle,
                                                                        feature.Score));
                    }
                }                
            }
            this._zoneFeatures = zoneFeatures;
        }

    }
}
