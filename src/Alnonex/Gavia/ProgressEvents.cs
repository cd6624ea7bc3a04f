using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Argurment class for passing and receiving progress information about training kb-methods
    /// </summary>
    public class MethodTrainingProgressEventArgs : EventArgs
    {
        #region Constructor

        /// <summary>
        /// Only the overall counters are set here. CurrentIndex and CurrentMaxValue start at zero
        /// until the raiser fills them. Cancel starts false; the raiser reads it after each handler
        /// call, and a handler sets it to true to stop the training run.
        /// </summary>
        public MethodTrainingProgressEventArgs( string docType,
                                              int totalIndex,
                                              int totalMaxValue )
        {
            Cancel = false;
            TotalIndex = totalIndex;
            TotalMaxValue = totalMaxValue;
            // Every event starts in the document preparation phase. The raiser changes Status once
            // the method itself reports training progress through its callback.
            Status = TrainingProgressStatus.PrepareDocuments;
            CurrentDocumentType = docType;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Status of the training
        /// </summary>
        public TrainingProgressStatus Status { get; set; }

        /// <summary>
        /// Name of the type of training document(s) that this event is refers to
        /// </summary>
        public string CurrentDocumentType { get; set; }

        /// <summary>
        /// Name of the method currently being trained. May not be set by all kb-methods
        /// </summary>
        public string CurrentMethodName { get; set; }

        /// <summary>
        /// Descriptive message to be used in GUI applications for example
        /// </summary>
        public string DisplayMessage { get; set; }

        /// <summary>
        /// Processed training documents in the current training run
        /// </summary>
        public int CurrentIndex { get; set; }

        /// <summary>
        /// Number of training documents in the current training run
        /// </summary>
        public int CurrentMaxValue { get; set; }

        /// <summary>
        /// Overall processed training documents in the current token
        /// </summary>
        public int TotalIndex { get; set; }

        /// <summary>
        /// Total count of training documents in the current training run
        /// </summary>
        public int TotalMaxValue { get; set; }

        /// <summary>
        /// whether the training shall be cancelled
        /// </summary>
        public bool Cancel { get; set; }
        #endregion
    }
}
