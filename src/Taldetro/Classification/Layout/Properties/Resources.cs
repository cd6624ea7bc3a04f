/*
 * Holds the layout classifier's fixed English message texts as compile-time constants. They cover
 * invalid cluster tree or registration zone data, data saved by a newer version, a registration
 * image that is not bitonal, a missing license and zone validation, along with a training progress
 * text and a display name. Because each value is a const, it is copied into the code that uses it
 * when that code is compiled.
 */
namespace Taldetro.Classification.Layout.Properties
{
    /// <summary>
    /// The message strings of the layout classifier.
    /// </summary>
    internal static class Resources
    {
        internal const string ClusterTreeNode_Load_Error_Data = "The layout cluster tree data is invalid.";
        internal const string ClusterTreeNode_Load_Error_Version = "The layout cluster tree was saved by a newer version.";
        internal const string LayoutClassifier_BatchTraining_Message = "Training the layout classifier...";
        internal const string LayoutClassifier_ClassifierDisplayName = "Layout Classifier";
        internal const string LicenseHelper_VerifyLicense_Error = "The layout classifier has no valid license.";
        internal const string RegistrationZones_ImageNotBitonal_Error = "The forms registration image must be bitonal.";
        internal const string RegistrationZones_Load_Error_Data = "The forms registration zone data is invalid.";
        internal const string RegistrationZones_Load_Error_Version = "The forms registration zones were saved by a newer version.";
        internal const string ZoneValidationError = "The zone cannot be found again on the page: it holds too little distinctive content.";
        /// <summary>
        /// Only these texts state the size limits of a zone; nothing in this class checks a zone
        /// against them.
        /// </summary>
        internal const string ZoneValidationError_ZoneHeightSmall = "The zone must be at least one inch high.";
        internal const string ZoneValidationError_ZoneTooSmall = "The zone must cover at least four square inches.";
        internal const string ZoneValidationError_ZoneWidthSmall = "The zone must be at least one inch wide.";
    }
}
