/*
 * Holds one page classification outcome: the class ID, its confidence and the forms-registration
 * result.
 */
namespace Alnonex.Gavia
{
    internal class LayoutPageClsResult
    {
        public int ClassificationID { get; set; }
        public double Confidence { get; set; }
        public Alnonex.Taldetro.Classification.FormsRegistrationFeatureHighlighting FormsRegistrationResult { get; set; }
    }
}
