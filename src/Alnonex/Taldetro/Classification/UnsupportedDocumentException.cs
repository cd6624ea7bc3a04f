/*
 * Defines an exception for documents that cannot be handled, with the usual four constructors:
 * none, a message, a message with an inner exception, and serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Alnonex.Taldetro.Classification
{
    [Serializable]
    public class UnsupportedDocumentException : Exception
    {
        public UnsupportedDocumentException() { }
        public UnsupportedDocumentException(string msg) : base(msg) { }
        public UnsupportedDocumentException(string msg, Exception innerException) : base(msg, innerException) { }
        /// <summary>
        /// This constructor, together with the Serializable attribute, lets the exception be
        /// rebuilt from serialized data.
        /// </summary>
        protected UnsupportedDocumentException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
