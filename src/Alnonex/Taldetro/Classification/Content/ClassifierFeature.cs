namespace Alnonex.Taldetro.Classification.Content
{
    /// <summary>
    /// Represents a classifier feature.
    /// </summary>
    public class ClassifierFeature
    {
        /// <summary>
        /// Gets or sets the feature string.
        /// </summary>
        public string FeatureString { get; set; }

        /// <summary>
        /// Gets or sets the hash value.
        /// </summary>
        public int HashValue { get; set; }

        /// <summary>
        /// The feature weight.
        /// </summary>
        public double FeatureWeight { get; set; }
    }
}
