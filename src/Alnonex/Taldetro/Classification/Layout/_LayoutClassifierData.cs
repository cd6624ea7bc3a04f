/*
 * Holds the settings of one layout classifier as public properties, with no logic beyond one fixed
 * flag.
 */
namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary>
    /// Being a struct, it is copied on assignment and when passed by value, so setting a property
    /// on a copy leaves the original unchanged.
    /// </summary>
    public struct _LayoutClassifierData
    {
        public string InstanceName { get; set; }

        public int MaxDocTypeID { get; set; }

        public double MinDocTypeClusterThreshold { get; set; }

        public double Min1DPIThreshold { get; set; }

        public double Min3DPIThreshold { get; set; }

        public double MinMatchingAccuracy { get; set; }

        public bool AdvancedShiftCorrection { get; set; }

        public bool HierarchicPatternMatching { get; set; }

        public bool? InvoiceMode { get; set; }

        /// <summary>
        /// XmlSerializer pairs this with InvoiceMode by its Specified naming rule, and since it
        /// always returns false, InvoiceMode is left out when writing XML; the attribute keeps this
        /// flag itself out too.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool InvoiceModeSpecified {
            get {
        return false; }
        }

        public DocumentLayout LayoutMode { get; set; }

        public int ClusterTreeNodeVersion { get; set; }

        public int ClusterThumbnailVersion { get; set; }

        public bool DetectOrientation { get; set; }

        public bool EnableFormsRegistration { get; set; }

        public double FormsRegistrationInputThreshold { get; set; }

        public int RegistrationZonesVersion { get; set; }

        public bool IsResolutionIndependent { get; set; }

        public bool? IsTrainedResolutionIndependent { get; set; }
    }
}
