/*
 * Exception thrown when a required page reference is null.
 */
using System;

namespace PRISAVIA.DocumentStructuring.Restructuring.Exceptions {
    public class PageNotExistingException : Exception {
        public PageNotExistingException(string message) : base(message) {}
    }
}
