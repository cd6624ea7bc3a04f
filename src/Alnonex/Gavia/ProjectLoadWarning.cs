using System;
using Taldetro.TextMatching;
using Taldetro.Image;

namespace Alnonex.Gavia
{
    /// <summary>
    /// The warning of the load project
    /// </summary>
    public class ProjectLoadWarning
    {
        /// <summary>
        /// The constructor for the Project's load warning
        /// </summary>
        /// <param name="docType"> Doctupe of the warning</param>
        /// <param name="methodType"> Method Type of the warning</param>
        /// <param name="methodName"> Method Name of the warning</param>
        /// <param name="message"> Message of the warning</param>
        public ProjectLoadWarning( string docType, string methodType, string methodName, string message )
        {
            // RoleSchema passes the display name, then the detection method name as methodType and
            // the schema name as methodName. The values can be set only here.
            this.DocumentType = docType;
            MethodType = methodType;
            MethodName = methodName;
            Message = message;
        }

        /// <summary>
        /// Doctype of the warning 
        /// </summary>
        public string DocumentType { get; private set; }

        /// <summary>
        /// MethodType of the warning
        /// </summary>
        public string MethodType { get; private set; }

        /// <summary>
        /// MethodName of the warning
        /// </summary>
        public string MethodName { get; private set; }

        /// <summary>
        /// Message of the warning 
        /// </summary>
        public string Message { get; private set; }
    }
}
