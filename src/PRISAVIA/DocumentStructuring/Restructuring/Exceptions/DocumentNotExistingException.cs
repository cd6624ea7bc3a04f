/*
 * Exception thrown when a required document reference is null.
 */
using System;

namespace PRISAVIA.DocumentStructuring.Restructuring.Exceptions {
    public class DocumentNotExistingException : System.Exception {
        public DocumentNotExistingException(string message) : base(message) {}
    }
}
