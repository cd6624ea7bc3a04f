/*
 * Exception thrown when a document must have a parent but has none; it records that document's
 * GUID.
 */
using System;

namespace PRISAVIA.DocumentStructuring.Restructuring.Exceptions {
    public class NoParentDocumentException : Exception {
        public Guid ChildDocumentGuid { get; private set;}

        public NoParentDocumentException(Guid childDocumentGuid, string message) : base(message) {
            ChildDocumentGuid = childDocumentGuid;
        }
    }
}
