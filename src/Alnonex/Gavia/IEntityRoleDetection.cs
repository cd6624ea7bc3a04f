/*
 * Defines a stored entity role detection method that keeps a list of roles, belongs to an
 * IRoleSchema, and labels entities in a Document under a role schema name. Training takes
 * documents plus settings built by CreateTrainingSettings.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IEntityRoleDetection.
    /// </summary>
    public interface IEntityRoleDetection : IMethodStorage
    {
        IRoleSchemaDetectionTrainingSettings CreateTrainingSettings();
        void Train(IList<Document> documents, IRoleSchemaDetectionTrainingSettings settings, TrainingProgressCallback progressCallback);
        IList<RoleData> EntityRoles { get; }
        string DefaultRoleName { get; set; }
        IRoleSchema OwnerRoleSchema { get; set; }
        void RunForwardSearch(Document document, string roleSchemaName, string defaultEntityType);
        void RunEntityRoleDetection(Document document, IList<string> entityTypeNames, string roleSchemaName);

        void AddEntityRole(RoleData roleData);
        /// <summary>
        /// Roles are deleted by numeric ID but renamed by name.
        /// </summary>
        void DeleteEntityRole(int roleID);
        void RenameEntityRole(string oldName, string newName);
        void ClearEntityRoles();
        bool SupportsTraining { get; }
        int StorageVersion { get; }
    }
}
