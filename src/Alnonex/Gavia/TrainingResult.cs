/*
 * Outcome returned by IContentLocatorMethod.Train, ranging from success to specific failures.
 */
namespace Alnonex.Gavia
{
    public enum TrainingResult
    {
        Ok,
        Cancelled,
        MethodNotDefined,
        NoEntity,
        NoField,
        NoTrainedWords,
        GeneralTrainingError
    }
}
