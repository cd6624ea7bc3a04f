using System;

namespace Alnonex.Taldetro.Classification
{
	///<summary>
	/// Contains information about the state of the currently running
	/// classifier training procedure. This event is raised after each completed
	/// page by a Batch Training procedure, to some extent by an Incremental Training procedure
	/// and can be used to e.g. update a user interface or to cancel the training procedure.
	///</summary>
	public class ClassifierTrainedEventArgs : EventArgs
	{
        /// <summary>
        /// String containing a status message for the current state
        /// of the training procedure.
        /// </summary>
        public string DisplayMessage { get; set; }

        /// <summary>
        /// This value lies in the range [0...MaxValue] and is counting the number
        /// of already processed pages during the current training procedure.
        /// </summary>
        public int CurrentIndex { get; set; }

        /// <summary>
        /// This value is the number of pages that need to be trained during the current training procedure.
        /// </summary>
        public int MaxValue { get; set; }

        /// <summary>
        /// This value can be set to true in the event handling code to cancel the training procedure.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Constructor;
        /// </summary>
        /// <param name="message">Training status message</param>
        /// <param name="currentIndex">Current finished number of pages in the training procedure</param>
        /// <param name="maxValue">Total number of pages in the training procedure</param>
		public ClassifierTrainedEventArgs(string message, int currentIndex, int maxValue)
        {
            // Cancel always starts false, so only a handler setting it can stop the training.
            // CurrentIndex counts finished pages out of MaxValue, for example 3 of 10.
            DisplayMessage = message;
            CurrentIndex = currentIndex;
            MaxValue = maxValue;
            Cancel = false;
        }
	}
}
