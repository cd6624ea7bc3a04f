/*
 * Exception that records a document GUID and a field name alongside its message. Both values are
 * stored exactly as given.
 */
using System;

namespace PRISAVIA.DocumentStructuring.Restructuring.Exceptions {
    public class FieldNotExistingException : Exception {
        public Guid DocumentGuid { get; private set; }

        public string FieldName { get; private set; }

        public FieldNotExistingException(Guid documentGuid, string fieldName, string message) : base(message) {
            DocumentGuid = documentGuid;
            FieldName = fieldName;
        }
    }
}
