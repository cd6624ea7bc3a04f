/*
 * The stage reported to a TrainingProgressCallback along with each progress message.
 */
namespace Alnonex.Gavia
{
    public enum TrainingProgressStatus
    {
        PrepareDocuments,
        RunFeatureOptimization
    }
}
