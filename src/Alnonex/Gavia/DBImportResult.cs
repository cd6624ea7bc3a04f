/*
 * Reports an import's outcome: whether it succeeded, an error message, how many records were
 * imported, and how many text lines were invalid, with their indices.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    public class DBImportResult
    {
        public DBImportResult()
        {
            // The list exists from construction and its setter is private, so callers add indices
            // to this one instance.
            this.InvalidLineIndices = new List<int>();
        }

        public Boolean Success { get; set; }
        
        public string ErrorMessage { get; set; }
        
        public int ImportedRecords { get; set; }

        public int InvalidTextlines { get; set; }

        public List<int> InvalidLineIndices { get; private set; }

    }
}
