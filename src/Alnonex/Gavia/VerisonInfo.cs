namespace Alnonex.Gavia
{
    /// <summary>
    /// version information containing important information about the method and version (only involves table 
    /// [KBMethodVersionTable] as this is static information)
    /// document type information is used to determine what kind of documents we may be able to process.
    /// </summary>
    public class MethodVersionInfo // public - returned to client in list of method version infos
    {
        /// <summary>
        /// The values MethodType is meant to hold. Instances go back to clients, so renaming these
        /// strings changes what clients see.
        /// </summary>
        public const string MethodTypeContentLocator = "ContentLocator";
        public const string MethodTypeRoleSchema = "RoleSchema";

        public string Name { get; set; }
        public string MethodType { get; set; }
        public int VersionNumber { get; set; }
        public string DisplayVersion { get; set; }
    }
}
