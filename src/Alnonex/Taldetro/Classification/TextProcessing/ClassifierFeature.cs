namespace Alnonex.Taldetro.Classification.TextProcessing
{
    /// <summary>
    /// A trained text feature of the content classifier: a word n-gram, its hash and its weight for one document type.
    /// </summary>
    public class ClassifierFeature
    {
        /// <summary>
        /// Gets or sets the feature string (null if it was not kept).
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
