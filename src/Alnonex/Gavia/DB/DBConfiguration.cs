/*
 * Migrations configuration for GaviaDBContext: Entity Framework applies schema changes
 * automatically, even ones that drop data, and uses the SQL Server SQL generator for the
 * System.Data.SqlClient provider.
 */
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Sql;
using System.Data.Entity.SqlServer;

namespace Alnonex.Gavia.DB
{
    internal sealed class DBConfiguration : DbMigrationsConfiguration<GaviaDBContext>
    {
        public DBConfiguration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
            SetSqlGenerator("System.Data.SqlClient", new SqlServerMigrationSqlGenerator());
        }

        protected override void Seed(GaviaDBContext context)
        {
        }
    }
}
