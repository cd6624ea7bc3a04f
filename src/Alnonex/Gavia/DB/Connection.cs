namespace Alnonex.Gavia.DB {
  using System.Reflection;
  using System;
  using System.Data;
  using System.Data.Entity;
  using System.Data.SqlClient;
  using System.IO;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Security.Principal;
  using System.Collections.Generic;
  using Alnonex.Gavia.DB.DBEntities;
  using System.Threading;

  /// <summary>
  /// Connection provides information about the database that will be used for an instance of the application
  /// </summary>
  public class Connection {
    private DBProvider _dbProvider;
    private string _dbFilename;
    private string _dbServer;
    private string _databaseName;
    private string _username;
    private string _password;
    private bool _useIntegratedSecurity;
    /// <summary>
    /// The timeout goes into every connection string built afterwards; changing it does not affect
    /// connections already open.
    /// </summary>
    private int _connectionTimeout = 60; //60 seconds is the default for SQL Server

    private DBMigrationMode _migrationMode;
    private bool _isValidDatabase;
    private bool _isNewDatabase;
    private bool _hasIsValidDBInitialized;
    private bool _hasDBStatus;
    private bool _isConnected;
    private Revision _selectedRevision;

    private const string _localDBDefaultVersion = "v11.0";
    private const string _dbPrefix = "gavia_";
    private const string _defaultProvider = "System.Data.SqlClient";
    private const string _workingRevComment = "Currently working revision";

    // needed for automatic update
    private const string SCHEMA_VERSION_NAME = "SchemaVersion";
    private const int SCHEMA_VERSION_NUMBER = 4;
    private const string VERSION_DISPLAY_NAME = "1.1";

    /// <summary>
    /// Initializes a <see cref="Connection"/> for a specific LocalDB database file, upgrades schema, and connects
    /// </summary>
    /// <param name="dbFilename">The full path to the database file</param>
    /// <param name="createDatabase">Specifies whether to create a new database file</param>
    private Connection(string dbFilename, bool createDatabase) :this(dbFilename, createDatabase, DBMigrationMode.MigrateDatabaseToLatestVersion) {
    }

    /// <summary>
    /// Initializes a <see cref="Connection"/> for a specific LocalDB database file, with a migration mode, and optionally connects
    /// </summary>
    /// <param name="dbFilename">The full path to the database file</param>
    /// <param name="createDatabase">Specifies whether to create a new database file</param>
    /// <param name="migrationMode">Specifies the migration mode</param>
    /// <remarks>
    /// The database file and log file are created in the current directory, and the database is attached (if needed). Therefore Entity Framework context connection
    /// strings use the AttachDbFilename syntax.
    /// </remarks>
    private Connection(string dbFilename, bool createDatabase, DBMigrationMode migrationMode) {
      _dbProvider = DBProvider.LocalDB;
      _dbFilename = dbFilename;

      _migrationMode = migrationMode;

      // A file being created does not exist yet, so nothing is attached. The file is created later
      // through the AttachDbFilename connection string.
      if (!createDatabase)
        attachLocalDB();

      // A LocalDB connection counts as connected at once, because the file path identifies the
      // database.
      _isConnected = true;
    }

    /// <summary>
    /// Initializes a <see cref="Connection"/> for a specific SQL database on a SQL Server
    /// </summary>
    /// <param name="dbProvider">SQL Server provider</param>
    /// <param name="server">The SQL server</param>
    /// <param name="databaseName">The database name; can be null until connected (see <see cref="ConnectDatabase(string, bool)"/>)</param>
    /// <param name="username">User name that will be used to connect to SQL Server</param>
    /// <param name="password">Password that will be used to connect to SQL Server</param>
    /// <param name="useIntegratedSecurity">Specifies that Windows authentication should be used to connect to the database</param>
    /// <param name="migrationMode">Specifies the migration mode</param>
    private Connection(DBProvider dbProvider, string server, string databaseName, string username, string password, 
      bool useIntegratedSecurity, DBMigrationMode migrationMode) {
      _dbProvider = dbProvider;
      _dbServer = server;
      _databaseName = databaseName;
      _username = username;
      _password = password;
      _useIntegratedSecurity = useIntegratedSecurity;

      _migrationMode = migrationMode;

      // if we use an uninitialized database name, we cannot really connect.
      if (!string.IsNullOrEmpty(_databaseName)) {
        // Without a database name, the connection stays unconnected until ConnectDatabase or
        // CreateDatabase supplies one.
        _isConnected = true;
      }
    }

    /// <summary>
    /// Sets the migration mode of the Connection
    /// </summary>
    /// <param name="dbMigrationMode">Migration mode to use when the next Entity Framework connection is made</param>
    public void SetMigrationMode(DBMigrationMode dbMigrationMode) {
      _migrationMode = dbMigrationMode;
    }

    /// <summary>
    /// Verifies whether the filename provided points to an existing file, and creates a <see cref="Connection" /> instance for it
    /// </summary>
    /// <param name="dbFilename">The filename that we need to check</param>
    /// <returns>A <see cref="Connection"/> to connect to the database file, if it exists</returns>
    public static Connection ConnectToLocalDBFile(string dbFilename) {
      return ConnectToLocalDBFile(dbFilename, DBMigrationMode.MigrateDatabaseToLatestVersion);
    }

    /// <summary>
    /// Verifies whether the filename provided points to an existing file, and creates a <see cref="Connection" /> instance for it,
    /// using a specific migration mode
    /// </summary>
    /// <param name="dbFilename">The filename that we need to check</param>
    /// <param name="migrationMode">Specifies the migration mode</param>
    /// <returns>A <see cref="Connection"/> to connect to the database file, if it exists</returns>
    public static Connection ConnectToLocalDBFile(string dbFilename, DBMigrationMode migrationMode) {
      if (string.IsNullOrEmpty(dbFilename)) throw new ArgumentNullException("dbFilename");
      // verify database extension, fix if needed
      if (!Path.HasExtension(dbFilename)) {
        // ".mdf" is appended only when there is no extension at all. For example "proj" becomes
        // "proj.mdf", but "proj.dat" is left as it is.
        dbFilename += ".mdf";
      }

      if (!File.Exists(dbFilename)) {
        throw new ArgumentException(string.Format("The specified filename doesn't exist: {0}", dbFilename));
      }

      return new Connection(dbFilename, false, migrationMode);
    }

    /// <summary>
    /// Determines whether the Entity Framework database schema should be changed.
    /// </summary>
    /// <remarks>
    /// The schema version is obtained from the T_Versions table. If the table is not found, we assume that an upgrade should be done.
    /// </remarks>
    /// <param name="dbFilename">The database file to check</param>
    /// <param name="previousVersionInfo">If the file contains a previous version of the schema (not a newer and not the current one),
    /// contains a human readable description of the version number</param>
    /// <returns>The status of the database schema compared to the schema of this version of the application.</returns>
    public static DBSchemaChangeStatus DetectDBSchemaChangesLocalDB(string dbFilename, out string previousVersionInfo) {
      // The false flag attaches the file first. The empty database name does not matter for
      // LocalDB, because the connection string is built from the file path.
      Connection conn = new Connection(dbFilename, false, DBMigrationMode.NoTableCreation);
      return InternalDetectDBSchemaChanges(conn.CreateConnectionString(string.Empty), out previousVersionInfo);
    }

    /// <summary>
    /// Determines whether the Entity Framework database schema should be changed.
    /// </summary>
    /// <remarks>
    /// The schema version is obtained from the T_Versions table. If the table is not found, we assume that an upgrade should be done.
    /// </remarks>
    /// <param name="connectionString">A connection string that points to the database to check</param>
    /// <param name="previousVersionInfo">If the file contains a previous version of the schema (not a newer and not the current one),
    /// contains a human readable description of the version number</param>
    /// <returns>The status of the database schema compared to the schema of this version of the application.</returns>
    public static DBSchemaChangeStatus DetectDBSchemaChangesSQLDB(string connectionString, out string previousVersionInfo) {
      return InternalDetectDBSchemaChanges(connectionString, out previousVersionInfo);
    }

    private static DBSchemaChangeStatus InternalDetectDBSchemaChanges(string connectionString, out string previousVersionInfo) {
      previousVersionInfo = "<unknown>";
      using (SqlConnection conn = new SqlConnection(connectionString)) {
        conn.Open();
        SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name='T_Versions'", conn);
        // A missing T_Versions table means the data predates version tracking. That always counts
        // as needing an upgrade, with a fixed description.
        if ((int)cmd.ExecuteScalar() == 0) { // we have an 1.0 or 1.1 beta database
          previousVersionInfo = "1.0 or 1.1 (beta)";
          return DBSchemaChangeStatus.NeedsUpgrade;
        }
        cmd = new SqlCommand(string.Format("SELECT VersionNumber FROM dbo.T_Versions WHERE Name='{0}'", SCHEMA_VERSION_NAME), conn);
        object o = cmd.ExecuteScalar();
        // A missing row or a non-integer value counts as version 0 and is therefore treated as
        // older.
        int prevVersion = 0;
        if (o is int)
          prevVersion = (int)o;
        if (prevVersion == SCHEMA_VERSION_NUMBER)
          return DBSchemaChangeStatus.Identical;

        // The display text is read only when the versions differ. If the row is missing,
        // "<unknown>" is kept.
        cmd = new SqlCommand(string.Format("SELECT DisplayVersion FROM dbo.T_Versions WHERE Name='{0}'", SCHEMA_VERSION_NAME), conn);
        o = cmd.ExecuteScalar();
        if (o != null)
          previousVersionInfo = o.ToString();

        // A lower stored number means NeedsUpgrade and a higher one means NeedsDowngrade.
        // SCHEMA_VERSION_NUMBER and VERSION_DISPLAY_NAME must be raised together when the schema
        // changes.
        if (prevVersion < SCHEMA_VERSION_NUMBER) // we have an older database
          return DBSchemaChangeStatus.NeedsUpgrade;
        else
          return DBSchemaChangeStatus.NeedsDowngrade;
      }
    }

    /// <summary>
    /// Updates the Entity Framework database schema version in the database table, to indicate that the version has been updated
    /// </summary>
    public void UpdateSchemaVersion() {
      if (!_isConnected) throw new InvalidOperationException("This connection instance is not yet connected to a database.");

      // This must run before the version row is written. The drop is skipped once T_Versions
      // exists, and writing the row needs that table.
      DropManualIndexOnOldDatabases();

      using (GaviaDBRepository dbRepo = Connect()) {
        DBVersion version = dbRepo.Select<DBVersion>().Where(v => v.Name == SCHEMA_VERSION_NAME).FirstOrDefault();
        if (version != null) {
          version.VersionNumber = SCHEMA_VERSION_NUMBER;
          version.DisplayVersion = VERSION_DISPLAY_NAME;
          dbRepo.Update(version);
        } else {
          version = new DBVersion() { DisplayVersion = VERSION_DISPLAY_NAME, Name = SCHEMA_VERSION_NAME, VersionNumber = SCHEMA_VERSION_NUMBER };
          dbRepo.Insert(version);
        }
      }
    }

    private void DropManualIndexOnOldDatabases() {
      // on old databases with a manual index it would lead to clear List errors when loading documents with page overlaps
      using (SqlConnection conn = new SqlConnection(GetConnectionString())) {
        conn.Open();
        SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name='T_Versions'", conn);
        // An existing T_Versions table marks a database that has already passed this step.
        if ((int)cmd.ExecuteScalar() > 0) // newer versions, index already dropped or not present
          return;
        cmd = new SqlCommand("SELECT COUNT(*) FROM sys.indexes WHERE name='IX_DocumentTypeID' AND object_id = OBJECT_ID('T_TrainingDocuments')", conn);
        if ((int)cmd.ExecuteScalar() == 0) // index already dropped or not present
          return;
        cmd = new SqlCommand("drop index IX_DocumentTypeID ON dbo.T_TrainingDocuments", conn);
        try {
          cmd.ExecuteNonQuery();
        } catch (Exception) {
          // okay, that didn't work. return anyway
        }
      }
    }

    /// <summary>
    /// Creates a local database file that can be connected to later. 
    /// </summary>
    /// <param name="dbFilename">The filename of the database. An exception is thrown if the file already exists.</param>
    /// <returns>A <see cref="Connection"/> instance to allow connecting to the new database file</returns>
    public static Connection CreateLocalDBFile(string dbFilename) {
      if (string.IsNullOrEmpty(dbFilename)) throw new ArgumentNullException("dbFilename");
      // verify database extension, fix if needed
      if (!Path.HasExtension(dbFilename)) {
        dbFilename += ".mdf";
      }

      if (File.Exists(dbFilename)) {
        throw new ArgumentException(string.Format("The specified DB filename already exists: {0}", dbFilename));
      }
      var conn = new Connection(dbFilename, true);
      conn.CreateDatabase();
      return conn;
    }

    // small method to force Entity Framework to create database tables
    private void CreateDatabase() {
      // Creation always migrates to the latest version, whatever this connection's own migration
      // mode is. The true argument allows the repository to create the database.
      var initializer = CreateDatabaseInitializer(DBMigrationMode.MigrateDatabaseToLatestVersion);
      using (var dbRepo = new GaviaDBRepository(CreateConnectionString(_databaseName), _defaultProvider, true, initializer)) {
        // The result is discarded. This first query is what makes Entity Framework run the
        // initializer and build the tables.
        dbRepo.Select<DBRevision>().FirstOrDefault();
      }
    }

    /// <summary>
    /// Creates an instance of a <see cref="Connection"/> to connect to a database server. It is possible to create a new database and initialize
    /// the Entity Framework tables. To force a new database to be created, use the <see cref="DBMigrationMode.DropCreateDatabaseAlways"/> value in
    /// the migration mode parameter.
    /// </summary>
    /// <param name="serverName">The database server (SQL Express)</param>
    /// <param name="databaseName">The name of the database on the server. Leave null or empty if you don't want to connect to a specific database,
    /// in that case you can use <see cref="GetExistingDatabaseNames(bool)"/> later.
    /// </param>
    /// <returns>A <see cref="Connection"/> instance to use when connecting to a database</returns>
    /// <remarks>If the database name is left empty here, then you cannot call certain functions in the Connection until you call
    /// <see cref="ConnectDatabase(string, bool)"/> or <see cref="CreateDatabase(string,bool)"/>.
    /// This limitation is caused by the fact that the database name is part of the connection string, and we rely on that connection string
    /// to create the Entity Framework context.
    /// </remarks>
    public static Connection ConnectToDBServer(string serverName, string databaseName) {
      if (string.IsNullOrEmpty(databaseName)) {
        // Without a database name there is nothing to migrate, so tables are not created. That
        // mode persists after ConnectDatabase unless SetMigrationMode changes it.
        return ConnectToDBServer(serverName, databaseName, DBMigrationMode.NoTableCreation);
      } else {
        return ConnectToDBServer(serverName, databaseName, DBMigrationMode.MigrateDatabaseToLatestVersion);
      }
    }

    /// <summary>
    /// Creates an instance of a <see cref="Connection"/> to connect to a database server with the specified migration mode. 
    /// It is possible to create a new database and initialize the Entity Framework tables. To force a new database to be created, use the 
    /// See <see cref="DBMigrationMode.DropCreateDatabaseAlways"/> value in the <paramref name="migrationMode"/> parameter.
    /// </summary>
    /// <param name="serverName">The database server (SQL Express)</param>
    /// <param name="databaseName">The name of the database on the server. Leave null or empty if you don't want to connect to a specific database,
    /// in that case you can use <see cref="GetExistingDatabaseNames(bool)"/> later.</param>
    /// <param name="migrationMode">The migration mode that should be used when connecting with this Connection</param>
    /// <returns>A <see cref="Connection"/> instance to use when connecting to a database</returns>
    /// <remarks>If the database name is left empty here, then you cannot call certain functions in the Connection until you call
    /// <see cref="ConnectDatabase(string, bool)"/> or <see cref="CreateDatabase(string,bool)"/>.
    /// This limitation is caused by the fact that the database name is part of the connection string, and we rely on that connection string
    /// to create the Entity Framework context.
    /// </remarks>
    public static Connection ConnectToDBServer(string serverName, string databaseName, DBMigrationMode migrationMode) {
      if (string.IsNullOrEmpty(serverName)) throw new ArgumentException("serverName must not be empty");

      // Integrated security is used, so username and password stay empty.
      return new Connection(DBProvider.SQLServer, serverName, databaseName, string.Empty, string.Empty, true, migrationMode);
    }

    /// <summary>
    /// Creates an instance of a <see cref="Connection"/> to connect to a database server. It is possible to create a new database and initialize
    /// the Entity Framework tables. To force a new database to be created, use the <see cref="DBMigrationMode.DropCreateDatabaseAlways"/> value in
    /// the migration mode parameter.
    /// </summary>
    /// <param name="serverName">The database server (SQL Express)</param>
    /// <param name="databaseName">The name of the database on the server. Leave null or empty if you don't want to connect to a specific database,
    /// in that case you can use <see cref="GetExistingDatabaseNames(bool)"/> later.
    /// </param>
    /// <param name="username">The username to use when connecting to the database server</param>
    /// <param name="password">The password to use when connecting to the database server</param>
    /// <returns>A <see cref="Connection"/> instance to use when connecting to a database</returns>
    /// <remarks>If the database name is left empty here, then you cannot call certain functions in the Connection until you call
    /// <see cref="ConnectDatabase(string, bool)"/> or <see cref="CreateDatabase(string,bool)"/>.
    /// This limitation is caused by the fact that the database name is part of the connection string, and we rely on that connection string
    /// to create the Entity Framework context.
    /// </remarks>
    public static Connection ConnectToDBServer(string serverName, string databaseName, string username, string password) {
      if (string.IsNullOrEmpty(databaseName)) {
        return ConnectToDBServer(serverName, databaseName, username, password, DBMigrationMode.NoTableCreation);
      } else {
        return ConnectToDBServer(serverName, databaseName, username, password, DBMigrationMode.MigrateDatabaseToLatestVersion);
      }
    }

    /// <summary>
    /// Creates an instance of a <see cref="Connection"/> to connect to a database server. It is possible to create a new database and initialize
    /// the Entity Framework tables. To force a new database to be created, use the <see cref="DBMigrationMode.DropCreateDatabaseAlways"/> value in
    /// the migration mode parameter.
    /// </summary>
    /// <param name="serverName">The database server (SQL Express)</param>
    /// <param name="databaseName">The name of the database on the server. Leave null or empty if you don't want to connect to a specific database,
    /// in that case you can use <see cref="GetExistingDatabaseNames(bool)"/> later.
    /// </param>
    /// <param name="username">The username to use when connecting to the database server</param>
    /// <param name="password">The password to use when connecting to the database server</param>
    /// <param name="migrationMode">The migration mode that should be used when connecting with this Connection</param>
    /// <returns>A <see cref="Connection"/> instance to use when connecting to a database</returns>
    /// <remarks>If the database name is left empty here, then you cannot call certain functions in the Connection until you call
    /// <see cref="ConnectDatabase(string, bool)"/> or <see cref="CreateDatabase(string,bool)"/>.
    /// This limitation is caused by the fact that the database name is part of the connection string, and we rely on that connection string
    /// to create the Entity Framework context.
    /// </remarks>
    public static Connection ConnectToDBServer(string serverName, string databaseName, string username, string password, DBMigrationMode migrationMode) {
      if (string.IsNullOrEmpty(serverName)) throw new ArgumentException("serverName must not be empty");
      // Only the user name is required; the password may be empty.
      if (string.IsNullOrEmpty(username)) throw new ArgumentException("username must not be empty");
      return new Connection(DBProvider.SQLServer, serverName, databaseName, username, password, false, migrationMode);
    }

    /// <summary>
    /// Gets the database provider
    /// </summary>
    public DBProvider DBProvider {
      get { return _dbProvider; }
    }

    /// <summary>
    /// Get the server name of the database
    /// </summary>
    public string ServerName {
      get { return _dbServer; }
    }

    /// <summary>
    /// Get the name of the database (or the database file for LocalDB)
    /// </summary>
    public string DatabaseName {
      get {
        if (_dbProvider == DBProvider.LocalDB) {
          // For LocalDB this is the file path. _databaseName is never assigned for that provider.
          return _dbFilename;
        } else {
          return _databaseName;
        }
      }
    }

    /// <summary>
    /// Gets the username used to authenticate when connecting with a SQL Express database
    /// </summary>
    public string Username {
      get { return _username; }
    }

    /// <summary>
    /// Gets the setting that specifies whether Windows authentication should be used to connect with a SQL Express database
    /// </summary>
    public bool UseIntegratedSecurity {
      get { return _useIntegratedSecurity; }
    }

    /// <summary>
    /// Gets whether the database file or database is valid.
    /// </summary>
    /// <remarks>You can create an instance of the Connection class and use its methods, without the underlying database being valid! Therefore you have to verify
    /// whether the database is valid yourself</remarks>
    public bool IsValidDatabase {
      get {
        if (!_hasIsValidDBInitialized) {
          _isValidDatabase = InternalGetIsValidDatabase();
          _hasIsValidDBInitialized = true;
        }

        return _isValidDatabase;
      }
    }

    /// <summary>
    /// Gets whether the database is new (i.e. doesn't have any revisions yet)
    /// </summary>
    public bool IsNewDatabase {
      get {
        if (!_hasDBStatus)
          UpdateDatabaseStatus(false);
        return _isNewDatabase;
      }
    }

    /// <summary>
    /// Gets whether the connection is active (i.e. after a database has been created/selected)
    /// </summary>
    public bool IsConnected {
      get { return _isConnected; }
    }

    /// <summary>
    /// Gets the ID of the currently selected revision;
    /// </summary>
    public int SelectedRevisionID {
      get {
        if (!_hasDBStatus)
          UpdateDatabaseStatus(false);
        if (_selectedRevision == null)
          return 0;
        else
          return _selectedRevision.ID;
      }
    }

    /// <summary>
    /// Gets the currently selected revision or null if not connected/initialized
    /// </summary>
    public Revision SelectedRevision {
      get {
        if (!_hasDBStatus)
          UpdateDatabaseStatus(false);
        return _selectedRevision;
      }
    }

    /// <summary>
    /// Gets the database prefix that should be used for all database names on a SQL Server being used in the application
    /// </summary>
    public static string DBPrefix {
      get { return _dbPrefix; }
    }

    /// <summary>
    /// Gets or sets the connection timeout in seconds
    /// </summary>
    public int ConnectionTimeout {
      get { return _connectionTimeout; }
      set { _connectionTimeout = value;
      }
    }

    /// <summary>
    /// Gets the names of the existing databases on the server. 
    /// </summary>
    /// <param name="usePrefix">Specifies whether only databases with the database prefix should be listed, with the prefix removed</param>
    /// <returns>
    /// A list of database names, or an empty list when none were found on the <see cref="ServerName"/>.
    /// </returns>
    /// <remarks>
    /// Get the database names from a SQL Express server. If you specify that the prefix should be used, only databases with the application prefix
    /// are listed and the prefix is removed, so the resulting names can be used as the argument to <see cref="ConnectDatabase(string, bool)"/>.
    /// Databases with a space in their name are skipped.
    /// </remarks>
    public List<string> GetExistingDatabaseNames(bool usePrefix) {
      string query1;
      if (usePrefix) {
        query1 = string.Format("select name from master.sys.databases where name like '{0}%'", _dbPrefix);
      } else {
        query1 = "select name from master.sys.databases WHERE name NOT IN ('master','model','msdb','tempdb') AND is_distributor=0";
      }

      // string.Empty is passed rather than null because CreateConnectionString replaces only null
      // with the stored name. The query is therefore not tied to the selected database.
      using (SqlConnection sqlConn = new SqlConnection(CreateConnectionString(string.Empty))) {
        SqlCommand cmd = new SqlCommand(query1, sqlConn);
        cmd.Connection.Open();
        // CloseConnection makes disposing the reader close the connection as well.
        SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
        List<string> list = new List<string>();
        if (reader.HasRows) {
          while (reader.Read()) {
            // Names containing a space are left out, so they never reach ConnectDatabase.
            if (!reader[0].ToString().Contains(" ")) { // skip broken DB names (these apparently don't work so well in SQL Server
              string name = reader[0].ToString();
              if (usePrefix)
                name = name.Substring(_dbPrefix.Length);
              list.Add(name);
            }
          }
        }
        reader.Dispose();
        cmd.Dispose();
        return list;
      }
    }

    /// <summary>
    /// Connects this instance to an existing database
    /// </summary>
    /// <param name="databaseName">The name of the database</param>
    /// <param name="usePrefix">Should the database prefix be prepended on the specified database name before making the connection?</param>
    /// <remarks>Call this method to connect to an existing database (on a SQL Express server). You can also call this method to connect
    /// to a database that doesn't have the application prefix, so you should set <paramref name="usePrefix"/> to false in that case.
    /// You cannot use this method to create a database. Use <see cref="CreateDatabase(string, bool)"/> for that purpose.
    /// </remarks>
    public void ConnectDatabase(string databaseName, bool usePrefix) {
      if (_dbProvider != DBProvider.SQLServer)
        throw new NotSupportedException("This function is only supported when connected to an SQLServer");
      // A database is chosen only once per instance. Switching databases needs a new Connection.
      if (_isConnected)
        throw new InvalidOperationException("This connection instance is already connected to a database.");

      if (usePrefix) {
        _databaseName = string.Format("{0}{1}", _dbPrefix, databaseName);
      } else {
        _databaseName = databaseName;
      }

      _isConnected = true;
    }

    /// <summary>
    /// Creates a new database and connects to it (only for a SQL Express database server)
    /// </summary>
    /// <param name="databaseName">The name of the database</param>
    /// <param name="usePrefix">Should the database prefix be prepended on the specified database name for the new database?</param>
    /// <remarks>
    /// This method should only be called right after <see cref="ConnectToDBServer(string, string, string, string)"/>. The database is
    /// initialized according to the migration mode of this Connection.
    /// </remarks>
    public void CreateDatabase(string databaseName, bool usePrefix) {
      if (_dbProvider != DBProvider.SQLServer)
        throw new NotSupportedException("This function is only supported when connected to an SQLServer");
      if (_isConnected)
        throw new InvalidOperationException("This connection instance is already connected to a database.");
      if (usePrefix) {
        _databaseName = string.Format("{0}{1}", _dbPrefix, databaseName);
      } else {
        _databaseName = databaseName;
      }

      // The name and the connected flag must be set first, because the status check builds its
      // connection string from them. The true argument lets it create the database.
      _isConnected = true;
      UpdateDatabaseStatus(true);
    }

    /// <summary>
    /// Connect to the database server, so the database can be selected or created. This is necessary to call select, insert, update, or delete
    /// commands on the database.
    /// </summary>
    /// <returns>
    /// A GaviaDBRepository, which can be cast to IGaviaDBRepository or DisposableGaviaDBRepository
    /// </returns>
    /// <exception cref="InvalidOperationException">Thrown when the connection was not yet connected to a database (<see cref="CreateDatabase(string, bool)" />/<see cref="ConnectDatabase(string, bool)"/>
    /// has not been called yet)
    /// </exception>
    public GaviaDBRepository Connect() {
      if (!_isConnected)
        throw new InvalidOperationException("This connection instance is not yet connected to a database.");
      // This uses the current migration mode, so SetMigrationMode affects every later Connect.
      return InternalConnect(_migrationMode);
    }

    private GaviaDBRepository InternalConnect(DBMigrationMode migrationMode) {
      var initializer = CreateDatabaseInitializer(migrationMode);
      return new GaviaDBRepository(CreateConnectionString(_databaseName), _defaultProvider, false, initializer);
    }

    /// <summary>
    /// Retrieves the EF connection string. For SQL Server connections, note that the SQL Server database is selected according to the connection string
    /// specified in the selection or creation function.
    /// </summary>
    /// <returns>
    /// The Entity Framework connection string.
    /// </returns>
    public string GetConnectionString() {
      return CreateConnectionString(_databaseName);
    }

    /// <summary>
    /// Drops the database on the server. This instance cannot be used anymore afterwards.
    /// </summary>
    public void DropDatabase() {
      string databaseName;
      // An attached LocalDB file carries a generated database name, so the real name is asked from
      // the server.
      if (_dbProvider == DBProvider.LocalDB) {
        using (SqlConnection sqlCon = new SqlConnection(CreateConnectionString(_databaseName))) {
          sqlCon.Open();
          databaseName = new SqlCommand("select db_name()", sqlCon).ExecuteScalar().ToString();
        }
      } else {
        if (string.IsNullOrEmpty(_databaseName)) throw new ArgumentException("Database name is not yet initialized.");
        databaseName = _databaseName;
      }

      // Doubling "]" keeps the name inside the brackets. For example "a]b" becomes [a]]b].
      string quotedName = databaseName.Replace("]", "]]");
      // The session opens without the target database and switches to master, so it does not block
      // its own drop.
      using (SqlConnection sqlCon = new SqlConnection(CreateConnectionString(string.Empty))) {
        sqlCon.Open();
        new SqlCommand("USE master", sqlCon).ExecuteNonQuery();
        // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions and rolls back their work
        // so the DROP is not blocked.
        new SqlCommand(string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", quotedName), sqlCon).ExecuteNonQuery();
        new SqlCommand(string.Format("DROP DATABASE [{0}]", quotedName), sqlCon).ExecuteNonQuery();
        sqlCon.Close();
      }
      // Afterwards Connect throws until the instance is connected again, and validity is checked
      // anew.
      _isValidDatabase = false;
      _hasIsValidDBInitialized = false;
      _isConnected = false;
    }

    /// <summary>
    /// Detaches a SQL Server LocalDB. You can call this method on a non-LocalDB connection, but it has no effect.
    /// </summary>
    public void DetachLocalDB() {
      if (_dbProvider == DBProvider.LocalDB) {
        string databaseName;
        using (SqlConnection sqlCon = new SqlConnection(CreateConnectionString(_databaseName))) {
          sqlCon.Open();
          databaseName = new SqlCommand("select db_name()", sqlCon).ExecuteScalar().ToString();
          sqlCon.Close();
        }
        string quotedName = databaseName.Replace("]", "]]");
        // This connects to the LocalDB instance without AttachDbFilename, so the session itself
        // does not hold the file open.
        using (SqlConnection sqlCon = new SqlConnection(string.Format("Data Source=(LocalDB)\\{0};Integrated Security=True;Connection Timeout={1}", _localDBDefaultVersion, _connectionTimeout))) {
          sqlCon.Open();
          // Taking the database offline first ends other sessions so sp_detach_db can succeed.
          new SqlCommand(string.Format("ALTER DATABASE [{0}] SET OFFLINE WITH ROLLBACK IMMEDIATE \n\r exec sp_detach_db @dbname = [{1}]", quotedName, quotedName), sqlCon).ExecuteNonQuery();
          sqlCon.Close();
        }
        _isValidDatabase = false;
        _hasIsValidDBInitialized = false;
        _isConnected = false;
      }
    }

    private bool isAttachedLocalDb(SqlConnection cn) {
      // Attached names are the file name plus a generated suffix, so the name is matched by prefix
      // and the physical path must match exactly.
      string query1 = "SELECT COUNT(mf.database_id) FROM sys.master_files mf, master.sys.databases db WHERE db.name LIKE @fName + '%' AND mf.physical_name = @fileName AND mf.database_id = DB_ID(db.name)";
      string fName = Path.GetFileNameWithoutExtension(_dbFilename);

      SqlCommand cmd = new SqlCommand(query1, cn);
      cmd.Parameters.AddWithValue("@fName", fName);
      cmd.Parameters.AddWithValue("@fileName", _dbFilename);
      return (int)cmd.ExecuteScalar() > 0;
    }

    private void attachLocalDB() {
      if (_dbProvider == DBProvider.LocalDB) {
        string connStr = string.Format("Data Source=(LocalDB)\\{0};Integrated Security=True;Connection Timeout={1}", _localDBDefaultVersion, _connectionTimeout);
        string fName = Path.GetFileNameWithoutExtension(_dbFilename);
        using (SqlConnection cn = new SqlConnection(connStr)) {
          cn.Open();
          if (!isAttachedLocalDb(cn)) {
            // The log file is expected next to the data file. For example "C:\x\proj.mdf" gives
            // "C:\x\proj_log.ldf".
            string lNameLog = Path.ChangeExtension(_dbFilename, null);
            lNameLog += "_log.ldf";
            // A 32-character hex suffix makes every attach name distinct, for example "proj_"
            // followed by 32 hex digits.
            string UniqueIdentifier = Guid.NewGuid().ToString().Replace("-", "");
            SqlCommand attachCmd = new SqlCommand("EXEC sp_attach_db @dbname = @dbName, @filename1 = @fileName1, @filename2 = @fileName2", cn);
            attachCmd.Parameters.AddWithValue("@dbName", string.Format("{0}_{1}", fName, UniqueIdentifier));
            attachCmd.Parameters.AddWithValue("@fileName1", _dbFilename);
            attachCmd.Parameters.AddWithValue("@fileName2", lNameLog);
            attachCmd.ExecuteNonQuery();
          }
          cn.Close();
        }
      }
    }

    /// <summary>
    /// Called after connection to the DB, to create the initial revision (finalizes database creation)
    /// </summary>
    /// <returns>The newly created initial revision</returns>
    public Revision CreateInitialRevision() {
      // An initial revision can only be created on a valid database that has no working revision
      // yet.
      if (!IsValidDatabase) throw new InvalidOperationException("This connection instance is not yet connected to a database.");
      if (!IsNewDatabase) throw new InvalidOperationException("This database has already an initial revision.");

      DBRevision rev = new DBRevision();
      rev.Comment = _workingRevComment;
      rev.UserName = WindowsIdentity.GetCurrent().Name;
      rev.Created = DateTime.Now;
      rev.StartIteration = 0;
      rev.EndIteration = 0;
      rev.IsWorkInProgress = true;

      rev.ProjectID = 0;

      Revision result;
      using (GaviaDBRepository dbRepo = Connect()) {
        dbRepo.Insert(rev);
      }
      // The Revision is built after Insert, so it wraps the entity as inserted.
      result = new Revision(rev);
      _selectedRevision = result;
      _isNewDatabase = false;
      return result;
    }


    /// <summary>
    /// Called when a new revision has to be created
    /// </summary>
    /// <param name="dbRepo">GaviaDBRepository instance to use; this must be passed, because the old one is typically disposed by the Project
    /// itself when saving, since it's stored in the Project's DatabaseConnection variable.</param>
    /// <param name="comment">A user or application-supplied comment to store with the new revision</param>
    /// <param name="newWorkingProjectID">The ID of the project that the user wants to store in the new working revision</param>
    /// <param name="workingConflict">Whether the newWorkingProjectID and the ProjectID of the working revision are in conflict</param>
    /// <returns>
    /// The newly created revision in non-WIP state with the specified comment
    /// </returns>
    /// <remarks>When passing in workingConflict = true, a note is automatically embedded in the return value, so that the user can
    /// later decipher what happened. In this case a new revision with the user comment is inserted after the one auto-inserted with the 
    /// note.</remarks>
    public Revision CreateRevision(GaviaDBRepository dbRepo, string comment, int newWorkingProjectID, bool workingConflict) {
      if (dbRepo == null) throw new ArgumentNullException("dbRepo");
      if (!IsValidDatabase) throw new InvalidOperationException("This connection instance is not yet connected to a database.");

      // get WIP revision
      var workingRevs = dbRepo.Select<DBRevision>().Where(r => r.IsWorkInProgress == true);
      // One work-in-progress revision is expected. If there are several, the first one returned is
      // used.
      DBRevision workingRev = workingRevs.FirstOrDefault();
      if (workingRev == null) throw new InvalidOperationException("Missing working revision.");

      DBRevision r;
      // Without a conflict, the working revision itself becomes the committed revision carrying
      // the user comment. With a conflict, it is frozen under an automatic note, and a separate
      // revision with the user comment is inserted after it.
      if (!workingConflict) {
        workingRev.Comment = comment;
        workingRev.UserName = WindowsIdentity.GetCurrent().Name;
        workingRev.Created = DateTime.Now;
        workingRev.IsWorkInProgress = false;
        dbRepo.Update<DBRevision>(workingRev);
        r = workingRev;
      } else {
        // The note names the currently selected revision, so _selectedRevision must be set before
        // a conflicting call.
        workingRev.Comment = string.Format("Automatic revision before reverting to revision {0}", _selectedRevision.ID);
        workingRev.IsWorkInProgress = false;
        dbRepo.Update(workingRev);
        r = new DBRevision();
        r.Comment = comment;
        r.UserName = WindowsIdentity.GetCurrent().Name;
        r.Created = DateTime.Now;
        r.IsWorkInProgress = false;
        r.ProjectID = 0;
        dbRepo.Insert(r);
      }
      // Either way, a new working revision holding newWorkingProjectID is added and becomes the
      // selected revision. The committed revision is what gets returned.
      DBRevision newRev = new DBRevision();
      newRev.Comment = _workingRevComment;
      newRev.UserName = WindowsIdentity.GetCurrent().Name;
      newRev.Created = DateTime.Now;
      newRev.IsWorkInProgress = true;
      newRev.ProjectID = newWorkingProjectID;
      dbRepo.Insert<DBRevision>(newRev);
      _selectedRevision = new Revision(newRev);
      return new Revision(r);
    }

    /// <summary>
    /// Selects a revision with the specified revision ID. If a non-existing revision ID is used, an exception is thrown.
    /// </summary>
    /// <param name="revisionID">The ID of the revision to select</param>
    public void SelectRevision(int revisionID) {
      using (var dbRepo = Connect()) {
        List<DBRevision> revs = dbRepo.Select<DBRevision>().Where(rev => rev.ID == revisionID).ToList();
        // An unknown ID throws and leaves the current selection unchanged.
        if (revs.Count == 0) throw new ArgumentException(string.Format("Invalid revision ID {0} specified. No such revision found.", revisionID));
        _selectedRevision = new Revision(revs[0]);
      }
    }

    /// <summary>
    /// Gets a list of the revisions in this Connection's database
    /// </summary>
    /// <returns>A list of all revisions, ordered by ID ascending</returns>
    public List<Revision> GetAllRevisions() {
      List<Revision> result = new List<Revision>();
      using (var dbRepo = Connect()) {
        foreach (var rev in dbRepo.Select<DBRevision>().OrderBy(rev => rev.ID).ToList()) {
          result.Add(new Revision(rev));
        }
      }
      return result;
    }

    /// <summary>
    /// Copies a database in a different <see cref="Connection"/>. If <paramref name="copyAllRevisions"/> is false, only the selected revision
    /// and its project are copied. When <paramref name="copyTrainDocs"/> is false, the training documents, training pages, and training attachments are not copied.
    /// </summary>
    /// <param name="destConnection">The destination database connection (the current connection is the source)</param>
    /// <param name="copyAllRevisions">Whether to copy all the revisions (true) or only the selected revision (false) to the destination database.</param>
    /// <param name="copyTrainDocs">Whether to copy the training documents (true) or not (false).</param>
    public void CopyDatabaseTo(Connection destConnection, bool copyAllRevisions, bool copyTrainDocs) {
      using (var srcRepo = Connect()) {
        using (var dstRepo = destConnection.Connect()) {
          foreach (var version in srcRepo.SelectAsNoTracking<DBVersion>()) {
            dstRepo.Insert(ShallowCopyEntity(version));
          }
          foreach (DBGlobalProperty gp in srcRepo.SelectAsNoTracking<DBGlobalProperty>()) {
            dstRepo.InsertNoSave(ShallowCopyEntity(gp));
          }
          foreach (DBOCRSettings ocr in srcRepo.SelectAsNoTracking<DBOCRSettings>()) {
            dstRepo.Insert(ShallowCopyEntity(ocr));
          }
          foreach (var model in srcRepo.SelectAsNoTracking<DBModel>()) {
            dstRepo.Insert(ShallowCopyEntity(model));
          }
          foreach (var dict in srcRepo.SelectAsNoTracking<DBDictionary>()) {
            dstRepo.Insert(ShallowCopyEntity(dict));
          }
          // Projects get new IDs in the destination, and idMap translates old IDs to new ones. For
          // example, source project 5 inserted as 1 turns revision ProjectID 5 into 1. Revisions
          // whose project is not in the map are not copied.
          if (copyAllRevisions) { // repair project IDs again
            Dictionary<int, int> idMap = new Dictionary<int, int>();
            foreach (var project in srcRepo.SelectAsNoTracking<DBProject>()) {
              DBProject copy = ShallowCopyEntity(project);
              copy = dstRepo.Insert(copy);
              idMap.Add(project.ID, copy.ID);
            }
            foreach (var rev in srcRepo.SelectAsNoTracking<DBRevision>()) {
              DBRevision copy = ShallowCopyEntity(rev);
              if (idMap.ContainsKey(rev.ProjectID)) {
                copy.ProjectID = idMap[rev.ProjectID];
                dstRepo.Insert(copy);
              }
            }
          } else {
            // First throws when the selected revision's project does not exist in the source.
            DBProject proj = srcRepo.SelectAsNoTracking<DBProject>().Where(p => p.ID == SelectedRevision.ProjectID).First();
            DBProject copy = ShallowCopyEntity(proj);
            copy = dstRepo.Insert(copy);
            // selected revision project ID will be different than the origin, fix that
            DBRevision selectedRev = srcRepo.SelectAsNoTracking<DBRevision>().Where(r => r.ID == SelectedRevision.ID).First();
            DBRevision selectedCopy = ShallowCopyEntity(selectedRev);
            selectedCopy.ProjectID = copy.ID;
            dstRepo.Insert(selectedCopy);
          }

          // Training data is copied without any ID translation, unlike projects and revisions.
          if (copyTrainDocs) {
            foreach (var doc in srcRepo.SelectAsNoTracking<DBTrainingDocument>()) {
              dstRepo.Insert(ShallowCopyEntity(doc));
            }
            foreach (var attachment in srcRepo.SelectAsNoTracking<DBTrainingAttachment>()) {
              dstRepo.Insert(ShallowCopyEntity(attachment));
            }
            foreach (var page in srcRepo.SelectAsNoTracking<DBTrainingPage>()) {
              dstRepo.Insert(ShallowCopyEntity(page));
            }
          }
        }
      }
    }

    // This method will create a new TEntity, cloning all the properties that are readable, writable and not virtual.
    // Navigation properties (virtual) are not copied.
    /// <summary>
    /// Creates a shallow copy of an Entity Framework object. Expects all relations to the target object to be set in the other way from the target.
    /// </summary>
    /// <typeparam name="TEntity">Entity Framework class</typeparam>
    /// <param name="source">Source data to copy to new instance</param>
    /// <returns>Shallow copy of <paramref name="source"/></returns>
    public TEntity ShallowCopyEntity<TEntity>(TEntity source) where TEntity : class, new() {
      // Only readable, writable, non-virtual properties are copied. Navigation properties are
      // therefore skipped, while key and foreign key values are copied as they are.
      IEnumerable<PropertyInfo> properties = typeof(TEntity).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetGetMethod().IsVirtual);
      TEntity result = new TEntity();
      foreach (PropertyInfo info in properties) {
        info.SetValue(result, info.GetValue(source, null), null);
      }
      return result;
    }

    // small method that creates the connection string based on the connection settings
    private string CreateConnectionString(string databaseName) {
      // Only null is replaced with the stored name; an empty string is kept.
      if (databaseName == null) databaseName = _databaseName;
      string result = null;
      switch (_dbProvider) {
        case DBProvider.LocalDB:
          // LocalDB ignores databaseName and identifies the database by its file path.
          result = string.Format("Data Source=(LocalDB)\\{0};AttachDbFilename={1};Integrated Security=True;Connection Timeout={2}",
            _localDBDefaultVersion, _dbFilename, _connectionTimeout);
          break;
        case DBProvider.SQLServer:
          if (_useIntegratedSecurity) {
            result = string.Format("Server={0};Database={1};Integrated Security=SSPI;Connection Timeout={2};", _dbServer, databaseName, _connectionTimeout);
          } else {
            result = string.Format("Server={0};Database={1};User Id={2};Password={3};Connection Timeout={4};", _dbServer, databaseName, _username,
              _password, _connectionTimeout);
          }
          break;
      }
      return result;
    }

    // creates a IDatabaseInitializer<GaviaDBContext> based on the migration mode setting
    private IDatabaseInitializer<GaviaDBContext> CreateDatabaseInitializer(DBMigrationMode migrationMode) {
      IDatabaseInitializer<GaviaDBContext> initializer = null;
      // NoTableCreation, and any other mode not listed, leaves the initializer null.
      switch (migrationMode) {
        case DBMigrationMode.MigrateDatabaseToLatestVersion:
          initializer = new MigrateDatabaseToLatestVersion<GaviaDBContext, DBConfiguration>();
          break;
        case DBMigrationMode.DropCreateDatabaseAlways:
          initializer = new DropCreateDatabaseAlways<GaviaDBContext>();
          break;
        case DBMigrationMode.NoAutomaticMigration:
          initializer = new CreateDatabaseIfNotExists<GaviaDBContext>();
          break;
      }
      return initializer;
    }

    // method that checks whether the currently set database has a revisions table (T_Revisions) - if it does, we assume it's a valid database of the application
    private bool InternalGetIsValidDatabase() {
      using (SqlConnection sqlCon = new SqlConnection(CreateConnectionString(_databaseName))) {
        sqlCon.Open();
        SqlCommand sqlCmd = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name='T_Revisions'", sqlCon);
        // A database counts as valid only when exactly one T_Revisions table exists.
        if ((int)sqlCmd.ExecuteScalar() == 1)
          return true;
      }
      return false;
    }

    // method that updates the database status: whether it is a new database (no working revision yet), and the currently selected
    // revision (only when the database is not new)
    private void UpdateDatabaseStatus(bool createIfNotExists) {
      // If the query throws, the status flags stay unset, so the next property access tries again.
      _isValidDatabase = false;
      DBRevision currentRev = null;
      var initializer = CreateDatabaseInitializer(_migrationMode);
      using (var dbRepo = new GaviaDBRepository(CreateConnectionString(_databaseName), _defaultProvider, createIfNotExists, initializer)) {
        // don't further initialize anything if this command doesn't have any rows: that means this is a DB without any entity framework tables!
        if (dbRepo.ExecuteQueryObject<int>("SELECT COUNT(*) FROM sys.tables WHERE name='T_Revisions'").First() > 0) {
          currentRev = dbRepo.Select<DBRevision>().Where(rev => rev.IsWorkInProgress == true).FirstOrDefault();
          _isValidDatabase = true;
        }
      }

      if (currentRev != null) {
        _isNewDatabase = false;
        _selectedRevision = new Revision(currentRev);
      } else {
        _isNewDatabase = true;
      }

      _hasDBStatus = true;
      // This also marks validity as known, so IsValidDatabase reuses this result instead of
      // querying again.
      _hasIsValidDBInitialized = true;
    }
  }
}
