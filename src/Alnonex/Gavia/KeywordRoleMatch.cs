namespace Alnonex.Gavia
{
    /// <summary>
    /// Encapsulates the information of the the role and role schema of a keyword role match.
    /// </summary>
    public class KeywordRoleMatch
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Alnonex.Gavia.KeywordRoleMatch"/> class.
        /// </summary>
        public KeywordRoleMatch(string roleSchemaName, string roleName)
        {
            // Neither name is checked, so null or empty values are stored as given. Both
            // properties are set only here, so they stay fixed afterwards.
            this.RoleSchemaName = roleSchemaName;
            this.RoleName = roleName;
        }

        /// <summary>
        /// Gets the role schema name.
        /// </summary>
        public string RoleSchemaName { get; private set; }

        /// <summary>
        /// Gets the role name.
        /// </summary>
        public string RoleName { get; private set; }
    }
}
