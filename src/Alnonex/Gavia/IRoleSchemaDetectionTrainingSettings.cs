/*
 * Holds the schema name and two switches passed to IEntityRoleDetection.Train, which builds them
 * through CreateTrainingSettings.
 */
namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IRoleSchemaDetectionTrainingSettings.
    /// </summary>
    public interface IRoleSchemaDetectionTrainingSettings
    {
        string SchemaName { get; set; }
        bool CreateTrainingSnippets { get; set; }
        bool UpdateConflictFiles { get; set; }
    }
}
