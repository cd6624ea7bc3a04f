using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents an exception message synthesized from a TrainingResult.Cancel
    /// return code.
    /// </summary>
    [Serializable]
    public class TrainingCanceledExcpetion : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public TrainingCanceledExcpetion() : base() {}
        /// <summary>
        /// Constructor.
        /// </summary>
        public TrainingCanceledExcpetion(String msg) : base(msg) {}
        /// <summary>
        /// Constructor.
        /// </summary>
        public TrainingCanceledExcpetion(String msg, Exception innerException) : base(msg, innerException) {}
        /// <summary>
        /// Constructor.
        /// </summary>
        protected TrainingCanceledExcpetion(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
