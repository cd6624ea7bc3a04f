/*
 * Settable record for a scripting DLL: its name, file version and modification date, the document,
 * page and structuring class names, and two flags.
 */
using System;

namespace Alnonex.Taldetro.Classification
{
    public class ScriptingInfo
    {
        public string DllName { get; set; }

        public DateTime ModificationDate { get; set; }

        public string DllFileVersion { get; set; }

        public string DocumentScriptingClass { get; set; }

        public string PageScriptingClass { get; set; }

        public string StructuringScriptingClass { get; set; }

        public bool IsActive { get; set; }

        public bool HasDebugInformation { get; set; }
    }
}
