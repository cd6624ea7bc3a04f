/*
 * Declares RoleFilter, an immutable pair of schema name and role name set by its constructor.
 */
namespace Alnonex.Gavia
{
    class RoleFilter
    {
        public RoleFilter( string schemaName, string roleName )
        {
            RoleName = roleName;
            RoleSchemaName = schemaName;
        }

        public string RoleName { get; private set; }
        public string RoleSchemaName { get; private set; }
    }
}
