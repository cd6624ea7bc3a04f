/*
 * Enumerations for the database provider, the result of a schema comparison, and how the database
 * is created or migrated.
 */
namespace Alnonex.Gavia.DB
{
    public enum DBProvider
    {
        LocalDB = 0,
        SQLServer = 1
    }
    public enum DBSchemaChangeStatus
    {
        Unknown = 0,
        Identical = 1,
        NeedsUpgrade = 2,
        NeedsDowngrade = 3
    };

    public enum DBMigrationMode
    {
        MigrateDatabaseToLatestVersion = 0,
        DropCreateDatabaseAlways = 1,
        NoAutomaticMigration = 2,
        NoTableCreation = 3
    }
}
