using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Alnonex.Gavia.DB
{
    /// <summary>
    /// Wraps one GaviaDBContext and its DbConnection. Every data member goes through _context, so
    /// nothing may be called after Dispose. Reset swaps the context under any queryables or tracked
    /// entities obtained earlier.
    /// </summary>
    public class GaviaDBRepository : IDisposable
    {
        private const string CONNECTION_STRING_KEY = "LocalDBConnectionString";

        private GaviaDBContext _context;

        private string _connectionString;
        private static string _provider;
        private string _repositoryProvider;

        public DbConnection Connection
        { get { return _connection; } }
        /// <summary>
        /// Reads the config entry only while no provider has been stored; the
        /// LocalDBConnectionString entry must then exist.
        /// </summary>
        internal static string Provider
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_provider))
                {
                    _provider = ConfigurationManager.ConnectionStrings[CONNECTION_STRING_KEY].ProviderName;
                }
                return _provider;
            }
        }
        private IDatabaseInitializer<GaviaDBContext> _initializer;

        private DbConnection _connection;
        private int _commandTimeout;

        public GaviaDBRepository(string connectionString, string provider, bool checkDatabase)
            : this(connectionString, provider, checkDatabase, null)
        {
        }

        /// <summary>
        /// Order matters: connection string, provider and initializer are stored before
        /// createContext reads them. A null or empty connectionString falls back to the
        /// LocalDBConnectionString config entry. If that entry is absent too, ArgumentException is
        /// thrown.
        /// </summary>
        public GaviaDBRepository(string connectionString, string provider, bool createIfNotExists, IDatabaseInitializer<GaviaDBContext> initializer)
        {
            if (String.IsNullOrEmpty(connectionString))
            {
                if (ConfigurationManager.ConnectionStrings[CONNECTION_STRING_KEY] != null)
                    _connectionString = ConfigurationManager.ConnectionStrings[CONNECTION_STRING_KEY].ConnectionString;
                else
                    throw new ArgumentException("Connection String is not provided and is not present in app.config under the name LoclDBConnectionString!");
            }
            else
                _connectionString = connectionString;

            // Entity Framework reads CommandTimeout in seconds, so each command may run for up to
            // 500 seconds.
            _commandTimeout = 500;
            // Overwrites the shared static provider, so Provider and the one-argument
            // CheckDatabaseExists follow whichever repository was constructed last.
            _provider = provider;
            _repositoryProvider = provider;
            _initializer = initializer;

            _context = createContext();

            //Check if database exists
            if (createIfNotExists && !_context.Database.Exists())
                _context.Database.CreateIfNotExists();
        }

        /// <summary>
        /// Only the context is disposed; the null check makes a second call harmless.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            if (_context != null)
            {
                _context.Dispose();
                _context = null;
            }
        }

        /// <summary>
        /// Keeps the connection string and provider but skips the database check. The initializer
        /// is not carried over, so the clone's context gets a null initializer.
        /// </summary>
        public GaviaDBRepository Clone()
        {
            return new GaviaDBRepository(_connectionString, _repositoryProvider, false);
        }

        public static bool CheckDatabaseExists(string connectionString)
        {
            return CheckDatabaseExists(connectionString, Provider);
        }
        public static bool CheckDatabaseExists(string connectionString, string provider)
        {
            GaviaDBContext context;

            string _connectionString = connectionString;
            string _provider = provider;

            DbProviderFactory providerFactory = DbProviderFactories.GetFactory(_provider);
            DbConnection _connection = providerFactory.CreateConnection();
            _connection.ConnectionString = _connectionString;

            // The context is disposed on leaving. A NullReferenceException from Exists is reported
            // as a missing database rather than thrown.
            using (context = new GaviaDBContext(_connection, _provider))
                try
                {
                    return context.Database.Exists();
                }
                catch (NullReferenceException)
                {
                    return false;
                }
        }

        private GaviaDBContext createContext()
        {
            DbProviderFactory providerFactory = DbProviderFactories.GetFactory(_repositoryProvider);
            // Replaces _connection on every call, so Connection returns the new connection after
            // Reset.
            _connection = providerFactory.CreateConnection();
            _connection.ConnectionString = _connectionString;
            return new GaviaDBContext(_connection, _repositoryProvider, _initializer)
            {
                Database = { CommandTimeout = _commandTimeout },
            };
        }

        /// <summary>
        /// Deletes the database.
        /// </summary>
        public void DropDatabase()
        {
            this._context.Database.Delete();
        }


        /// <summary>
        /// Get property that represents DbSet of passed Type. If Type is not part of Context null is returned.
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        private static PropertyInfo GetDbSet(Type itemType)
        {
            // Matches properties typed exactly DbSet<itemType>. First throws
            // InvalidOperationException when the context has no such property, so TItem must be
            // mapped on GaviaDBContext.
            return typeof(GaviaDBContext).GetProperties().Where(item => item.PropertyType.Equals(typeof(DbSet<>).MakeGenericType(itemType))).First();
        }

        /// <summary>
        /// Turns on the change detection and detects changes.
        /// </summary>	
        public void EnableChangeDetection()
        {
            this._context.Configuration.AutoDetectChangesEnabled = true;
            // Picks up property changes made while detection was off; without this, SaveChanges
            // would miss them.
            this._context.ChangeTracker.DetectChanges();
        }

        /// <summary>
        /// Turns off the change detection.
        /// </summary>	
        public void DisableChangeDetection()
        {
            // While this is off, SaveChanges does not detect edits to tracked entities; call
            // EnableChangeDetection before saving them.
            this._context.Configuration.AutoDetectChangesEnabled = false;
        }

        /// <summary>
        /// Represents an option to commit entire changes that occured within context.
        /// </summary>
        public void Commit()
        {
            try
            {
                this._context.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                var errorMessages = new StringBuilder("DB validation errors:\n");
                foreach (var eve in ex.EntityValidationErrors)
                {
                    errorMessages.Append(String.Format("Entity: \"{0}\" State: \"{1}\"\n", eve.Entry.Entity.GetType().Name, eve.Entry.State));
                    foreach (var ve in eve.ValidationErrors)
                    {
                        errorMessages.Append(String.Format("- Property: \"{0}\", Error: \"{1}\"\n", ve.PropertyName, ve.ErrorMessage));
                    }
                }

                // Rethrows with every entity and property error flattened into the message, one
                // "Entity:" line per entity followed by its "- Property:" lines. The original
                // exception is kept as the inner exception.
                throw new DbEntityValidationException(errorMessages.ToString(), ex.EntityValidationErrors, ex);
            }
        }

        /// <summary>
        /// Get list of table names in DB
        /// </summary>
        /// <returns>List of table names</returns>
        public List<string> GetTableNames()
        {
            // SQL Server catalog query. Only tables are filtered against the internal names; views
            // are always listed, and UNION removes duplicate names.
            string query = "SELECT name FROM sys.tables WHERE name NOT IN({0}) UNION SELECT name FROM sys.views";
            query = String.Format(query, _context.internalTableNames());

            var results = _context.Database.SqlQuery<string>(query).ToList();

            return results;
        }

        /// <summary>
        /// Get list of column names for specified table
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public List<string> GetColumnNames(string tableName)
        {
            // SqlQuery sends {0} as a DbParameter rather than splicing it into the text. Null
            // becomes an empty string so the parameter always has a value.
            const string query = "SELECT column_name FROM INFORMATION_SCHEMA.COLUMNS WHERE table_name={0}";

            var results = _context.Database.SqlQuery<string>(query, tableName ?? String.Empty).ToList();

            return results;
        }

        /// <summary>
        /// Izvršava neki query na DB koji vraća 0 ili više redova podataka.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <param name="maxRows"></param>
        /// <returns></returns>
        public List<string> GetCustomQuery(string tableName, string columnName, int maxRows = 0)
        {
            List<string> rows = new List<string>();

            string query;
            // A maxRows of zero or less means no row limit. The count is an int, so only the names
            // need quoting.
            if (maxRows > 0)
                query = String.Format(@"SELECT TOP {0} CAST({1} AS VARCHAR(MAX)) FROM {2}", maxRows, QuoteIdentifier(columnName), QuoteIdentifier(tableName));
            else
                query = String.Format(@"SELECT CAST({0} AS VARCHAR(MAX)) FROM {1}", QuoteIdentifier(columnName), QuoteIdentifier(tableName));

            foreach (String row in _context.Database.SqlQuery<String>(query))
                rows.Add(row);

            return rows;
        }

        /// <summary>
        /// Bracket-quotes a single identifier and doubles any closing bracket, e.g. "a]b" becomes
        /// "[a]]b]". A dotted name such as "dbo.T" becomes one identifier "[dbo.T]", not a schema
        /// and a table.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? String.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        ///  Execute query on data set organized as column. This method doesn't aren't intended to be used for Insert | Update | Delete type queries.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="query">SQL query</param>
        /// <param name="parameters">Array of parameter objects</param>
        /// <returns>List of items</returns>
        internal IList<TItem> ExecuteQueryObject<TItem>(String query, params object[] parameters)
                where TItem : class, new()
        {
            return _context.Database.SqlQuery<TItem>(query, parameters).ToList();
        }

        /// <summary>
        /// Deferred: the query runs only when the result is enumerated, so this repository must not
        /// be disposed or Reset before then.
        /// </summary>
        internal IEnumerable<T> ExecuteQueryObject<T>(String query)
        {
            return _context.Database.SqlQuery<T>(query);
        }

        /// <summary>
        /// Execute query on DB.
        /// </summary>
        /// <param name="query">SQL query</param>
        /// <returns>Number of rows that are affected by this query</returns>
        internal int ExecuteSqlCommand(String query)
        {
            return _context.Database.ExecuteSqlCommand(query);
        }

        /// <summary>
        /// Execute query on DB.
        /// </summary>
        /// <param name="query">SQL query</param>
        /// <param name="parameters">Set of parameters</param>
        /// <returns>Number of rows that are affected by this query</returns>
        internal int ExecuteSqlCommand(String query, params object[] parameters)
        {
            return _context.Database.ExecuteSqlCommand(query, parameters);
        }

        /// <summary>
        /// Izvršava upit nad datasetom predstavljenim kao tipiziran dataset ili kao agregacija nad tipiziranim datasetom.
        /// </summary>
        /// <typeparam name="TItem"></typeparam>
        /// <param name="query"></param>
        /// <param name="parameters"></param>
        public void ExecuteQueryOnDataSet<TItem>(String query, params object[] parameters)
                where TItem : class, new()
        {
            (GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>).SqlQuery(query, parameters).ToList();
        }

        /// <summary>
        /// Create and open new database context. Call this function before each bulk requests to database for performance improvments.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <returns>Queryable data set</returns>
        public IQueryable<TItem> Reset<TItem>()
                where TItem : class, new()
        {
            Reset();
            return Select<TItem>();
        }

        /// <summary>
        /// Entities tracked by the old context become detached, and any changes not yet saved there
        /// are lost.
        /// </summary>
        public void Reset()
        {
            _context.Dispose();
            _context = createContext();
        }

        /// <summary>
        /// Provides select on given database table.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <returns>Queryable data set</returns>
        public IQueryable<TItem> Select<TItem>()
                where TItem : class, new()
        {
            return GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>;
        }

        /// <summary>
        /// Provides select on given database table. No Change tracking is done.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <returns>Queryable data set</returns>
        public IQueryable<TItem> SelectAsNoTracking<TItem>()
                where TItem : class, new()
        {
            return (GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>).AsNoTracking();
        }

        /// <summary>
        /// Prepare the entity as inserted. This method is part of change tracking mechanism.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="item">Entity that is inserted</param>
        /// <returns>Same entity</returns>
        public TItem Insert<TItem>(TItem item)
                where TItem : class, new()
        {
            (GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>).Add(item);

            try
            {
                // On success, store-generated keys are written back into item. If validation
                // fails, item stays Added in the context and is tried again by the next save.
                _context.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                var errorMessages = new StringBuilder("DB validation errors:\n");
                foreach (var eve in ex.EntityValidationErrors)
                {
                    errorMessages.Append(String.Format("Entity: \"{0}\" State: \"{1}\"\n", eve.Entry.Entity.GetType().Name, eve.Entry.State));
                    foreach (var ve in eve.ValidationErrors)
                    {
                        errorMessages.Append(String.Format("- Property: \"{0}\", Error: \"{1}\"\n", ve.PropertyName, ve.ErrorMessage));
                    }
                }

                throw new DbEntityValidationException(errorMessages.ToString(), ex.EntityValidationErrors, ex);
            }

            return item;
        }


        /// <summary>
        /// Prepare the entity as inserted. This method is part of change tracking mechanism
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="item">Entity that is inserted</param>
        /// <returns>Same entity</returns>
        public TItem InsertNoSave<TItem>(TItem item)
                where TItem : class, new()
        {
            (GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>).Add(item);

            // Nothing reaches the database until Commit or another saving call.
            return item;
        }


        /// <summary>
        /// Prepare the entity as updated. This method is part of change tracking mechanism. Admin mode.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="item">Entity that is updated</param>
        /// <returns>Same entity</returns>
        public TItem Update<TItem>(TItem item)
                where TItem : class, new()
        {
            return Update<TItem>(item, true);
        }

        /// <summary>
        /// Prepare the entity as updated. This method is part of change tracking mechanism. Admin mode.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="item">Entity that is updated</param>
        /// <param name="performSave">True for immediate commit, false to proceed without performing save to database.</param>
        /// <returns>Same entity</returns>
        public TItem Update<TItem>(TItem item, bool performSave)
                where TItem : class, new()
        {
            (GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>).Attach(item);
            // Marks every scalar property modified, so all columns are written, not just the
            // changed ones. The preceding Attach throws if another instance with the same key is
            // already tracked.
            _context.Entry(item).State = EntityState.Modified;

            if (performSave)
            {
                try
                {
                    _context.SaveChanges();
                }
                catch (DbEntityValidationException ex)
                {
                    var errorMessages = new StringBuilder("DB validation errors:\n");
                    foreach (var eve in ex.EntityValidationErrors)
                    {
                        errorMessages.Append(String.Format("Entity: \"{0}\" State: \"{1}\"\n", eve.Entry.Entity.GetType().Name, eve.Entry.State));
                        foreach (var ve in eve.ValidationErrors)
                        {
                            errorMessages.Append(String.Format("- Property: \"{0}\", Error: \"{1}\"\n", ve.PropertyName, ve.ErrorMessage));
                        }
                    }

                    throw new DbEntityValidationException(errorMessages.ToString(), ex.EntityValidationErrors, ex);
                }
            }

            return item;
        }


        /// <summary>
        /// Prepare the list of items as deleted. This method is part of change tracking mechanism. Admin mode.
        /// </summary>
        /// <typeparam name="TItem"></typeparam>
        /// <param name="listToDelete"></param>
        public void DeleteItems<TItem>(IList<TItem> listToDelete)
                where TItem : class, new()
        {
            DeleteItems<TItem>(listToDelete, true);
        }

        /// <summary>
        /// Prepare the list of items as deleted. This method is part of change tracking mechanism. Admin mode.
        /// </summary>
        /// <typeparam name="TItem"></typeparam>
        /// <param name="listToDelete"></param>
        /// <param name="mustSave"></param>
        public void DeleteItems<TItem>(IList<TItem> listToDelete, bool mustSave)
                where TItem : class, new()
        {
            if (listToDelete == null)
                throw new ArgumentNullException("listToDelete");

            // Setting the state attaches detached entities. An empty list changes nothing, but
            // SaveChanges still runs when mustSave is set.
            foreach (TItem temp in listToDelete)
                _context.Entry(temp).State = EntityState.Deleted;

            if (mustSave)
                _context.SaveChanges();
        }


        /// <summary>
        /// Prepare the entity  as deleted and commit change. This method is part of change tracking mechanism. Admin mode.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="item">Entity to delete</param>
        public void Delete<TItem>(TItem item) where TItem : class, new()
        {
            Delete<TItem>(item, true);
        }


        /// <summary>
        /// Prepare the entity  as deleted and commit change. This method is part of change tracking mechanism. Admin mode.
        /// </summary>
        /// <typeparam name="TItem">Target table</typeparam>
        /// <param name="item">Entity to delete</param>
        /// <param name="mustSave"></param>
        public void Delete<TItem>(TItem item, bool mustSave) where TItem : class, new()
        {
            DbSet<TItem> dbSet = GetDbSet(typeof(TItem)).GetValue(_context, null) as DbSet<TItem>;
            // Remove needs a tracked entity, so a detached one is attached first; an already
            // tracked one is removed as it stands.
            if (_context.Entry(item).State == EntityState.Detached)
                dbSet.Attach(item);
            dbSet.Remove(item);

            if (mustSave)
                _context.SaveChanges();
        }

    }
}
