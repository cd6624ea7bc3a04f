/*
 * Entity Framework context over the Gavia tables, built on a DbConnection that it owns and
 * disposes. Each constructor that takes a connection stores its connection string in a static
 * field, and the parameterless constructor reuses it to open an equivalent connection, so a
 * connection-taking constructor must run first. Constructors also register the database
 * initializer: migrate to the latest DBConfiguration schema unless one is passed in.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using Alnonex.Gavia.DB.DBEntities;

namespace Alnonex.Gavia.DB
{
    public class GaviaDBContext : DbContext
    {
        /// <summary>
        /// Static, so it is shared by all instances and threads and holds the last connection
        /// string given to any constructor.
        /// </summary>
        private static string _recentConnectionString;
        private string _provider;

        public const string DefaulSchemaName = "dbo";
        public const string DefaulSchemaNameQuoted = "[dbo]";

        /// <summary>
        /// Passing true makes the context own the connection, so disposing the context also
        /// disposes the connection.
        /// </summary>
        public GaviaDBContext(DbConnection connection, string provider) : base(connection, true)
        {
            _recentConnectionString = connection.ConnectionString;
            _provider = provider;

            // SetInitializer is global for the GaviaDBContext type, so each construction replaces
            // the initializer for every later context of this type.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<GaviaDBContext, DBConfiguration>());
        }

        public GaviaDBContext(DbConnection connection, string provider, IDatabaseInitializer<GaviaDBContext> initializer)
            : base(connection, true)
        {
            _recentConnectionString = connection.ConnectionString;
            _provider = provider;

            // A null initializer turns off database initialization for this context type;
            // GaviaDBRepository's three-argument constructor passes null.
            Database.SetInitializer(initializer);
        }

        /// <summary>
        /// _provider stays null on this path; the connection comes from CreateDefaultConnection and
        /// is owned by the context.
        /// </summary>
        public GaviaDBContext() : base(CreateDefaultConnection(), true)
        {
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<GaviaDBContext, DBConfiguration>());
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
        }

        /// <summary>
        /// Builds a connection for GaviaDBRepository.Provider (the LocalDBConnectionString config
        /// entry unless a repository has set it) using the last recorded connection string; returns
        /// null if none has been recorded.
        /// </summary>
        private static DbConnection CreateDefaultConnection()
        {
            if (!String.IsNullOrEmpty(_recentConnectionString))
            {
                DbConnection conn = DbProviderFactories.GetFactory(GaviaDBRepository.Provider).CreateConnection();
                conn.ConnectionString = _recentConnectionString;

                return conn;
            }

            return null;
        }

        /// <summary>
        /// Returns this context's own table names quoted and comma-separated, ready for a SQL IN
        /// (...) list; GetTableNames uses it to leave them out.
        /// </summary>
        internal string internalTableNames()
        {
            return
                " '__MigrationHistory', 'T_Revisions', 'T_Projects', 'T_Dictionaries', 'T_Models', 'T_GlobalProperties', 'T_OCRSettings', 'T_TrainingDocuments', 'T_TrainingPages', 'T_TrainingAttachments', 'T_KnowledgeBases', 'T_ExtractionMethods', 'T_TrainingSnippets', 'T_ZIPCityStreet', 'T_Versions' ";
        }

        public DbSet<DBRevision> Revisions { get; set; }
        public DbSet<DBProject> Projects { get; set; }
        public DbSet<DBDictionary> Dictionaries { get; set; }
        public DbSet<DBModel> Models { get; set; }
        public DbSet<DBGlobalProperty> GlobalProperties { get; set; }
        public DbSet<DBOCRSettings> OCRSettings { get; set; }
        public DbSet<DBTrainingDocument> TrainingDocuments { get; set; }
        public DbSet<DBTrainingPage> TrainingPages { get; set; }
        public DbSet<DBTrainingAttachment> TrainingAttachments { get; set; }
        public DbSet<DBKnowledgeBase> KnowledgeBases { get; set; }
        public DbSet<DBExtractionMethod> ExtractionMethods { get; set; }
        public DbSet<DBTrainingSnippet> TrainingSnippets { get; set; }
        public DbSet<DBZIPCityStreet> ZIPCityStreets { get; set; }
        public DbSet<DBVersion> Versions { get; set; }
    }
}
