using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Triggered during Content Locator training.
    /// You can identify which Content Locator is running by checking the sender parameter.
    /// All other parameters are passed to your event handler through the event arguments.
    /// Note that the parameters may vary in content, so it helps to know
    /// your content locator to make best use of this event.
    /// </summary>
    /// <param name="sender">Your content locator instance.</param>
    /// <param name="e">The training iteration arguments.</param>
    public delegate void TrainingIteration(object sender, TrainingCallbackParam e);
    /// <summary>
    /// This has the same sender-plus-arguments shape as TrainingIteration but carries a
    /// TrainingPreparationCallbackParam. Delegate types are distinct in C#, so a handler of one
    /// cannot be assigned to an event of the other even with matching parameters.
    /// </summary>
    public delegate void TrainingPreparation(object sender, TrainingPreparationCallbackParam e);

    /// <summary>
    /// Delegate TrainingProgressCallback.
    /// </summary>
    /// <param name="progressMessage">The progress message.</param>
    /// <param name="status">Training progress status.</param>
    /// <param name="progressIndex">Index of the progress.</param>
    /// <param name="maxProgressCount">Maximum value of progressIndex.</param>
    /// <returns><c>TRUE</c> if training should continue, <c>FALSE</c> to cancel training.</returns>
    public delegate bool TrainingProgressCallback(string progressMessage, TrainingProgressStatus status, int progressIndex, int maxProgressCount);
}
