// STAND-IN for the Oracle.ManagedDataAccess driver. No Oracle server and no .NET Framework Oracle
// driver can be had here, so these classes hold only the members that DumpErrors calls and hand
// its SQL on to SQLite through Mono.Data.Sqlite. The connection string's Data Source is the path
// of a SQLite database file; User ID and Password are taken and not checked. Open adds the parts
// of Oracle's dictionary that DumpErrors reads (user_tables, user_views, user_tab_columns) as
// temporary views over SQLite's own catalogue, with upper-case names as Oracle stores them.

#region

using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

#endregion
namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    ///      Connection to the SQLite database file named by the connection string's Data Source.
    /// </summary>
    public sealed class OracleConnection
    {
        #region Private Members

        private const    string           dictionaryViews =
              "CREATE TEMP VIEW user_tables AS"
            + " SELECT upper( name ) table_name FROM main.sqlite_master"
            + " WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!';"
            + " CREATE TEMP VIEW user_views AS"
            + " SELECT upper( name ) view_name FROM main.sqlite_master WHERE type = 'view';"
            + " CREATE TEMP VIEW user_tab_columns AS"
            + " SELECT upper( m.name ) table_name, upper( c.name ) column_name, c.cid + 1 column_id"
            + " FROM main.sqlite_master m, pragma_table_info( m.name ) c"
            + " WHERE m.type IN ( 'table', 'view' );";

        private readonly SqliteConnection connection;

        #endregion

        #region Constructors and Finalizer

        /// <summary>
        ///     Takes "Data Source=…;User ID=…;Password=…". A missing database file makes Open fail,
        ///     as an unknown data source does.
        /// </summary>
        public OracleConnection( string connectionString )
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();

            builder.ConnectionString = connectionString;

            connection = new SqliteConnection( string.Format( "Data Source={0};FailIfMissing=True"
                                                            , builder[ "Data Source" ]
                                                            ) );
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Opens the database and adds the dictionary views for this connection.
        /// </summary>
        public void Open()
        {
            connection.Open();

            using( SqliteCommand command = connection.CreateCommand() )
            {
                command.CommandText = dictionaryViews;
                command.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand( connection.CreateCommand() );
        }

        #endregion
    }

    /// <summary>
    ///      A SQL statement whose bind variables (:name) are bound from Parameters by name.
    /// </summary>
    public sealed class OracleCommand
    {
        #region Private Members

        private readonly SqliteCommand           command;
        private readonly List< OracleParameter > parameters = new List< OracleParameter >();

        #endregion

        #region Constructors and Finalizer

        internal OracleCommand( SqliteCommand command )
        {
            this.command = command;
        }

        #endregion

        #region Public Properties

        public string CommandText
        {
            get
            {
                return command.CommandText;
            }
            set
            {
                command.CommandText = value;
            }
        }

        public List< OracleParameter > Parameters
        {
            get
            {
                return parameters;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Returns the first column of the first row, or null where there is no row.
        /// </summary>
        public object ExecuteScalar()
        {
            BindParameters();

            return command.ExecuteScalar();
        }

        public OracleDataReader ExecuteReader()
        {
            BindParameters();

            return new OracleDataReader( command.ExecuteReader() );
        }

        #endregion

        #region Private Methods

        private void BindParameters()
        {
            command.Parameters.Clear();

            foreach( OracleParameter parameter in parameters )
            {
                command.Parameters.Add( new SqliteParameter( ":" + parameter.ParameterName
                                                           , parameter.Value
                                                           ) );
            }
        }

        #endregion
    }

    /// <summary>
    ///      A value bound to the bind variable of the same name.
    /// </summary>
    public sealed class OracleParameter
    {
        #region Constructors and Finalizer

        public OracleParameter( string parameterName
                              , object value
                              )
        {
            ParameterName = parameterName;
            Value         = value;
        }

        #endregion

        #region Public Properties

        public string ParameterName { get; private set; }

        public object Value         { get; private set; }

        #endregion
    }

    /// <summary>
    ///      Forward-only reader over the rows of a query. A null value reads as DBNull.
    /// </summary>
    public sealed class OracleDataReader
    {
        #region Private Members

        private readonly SqliteDataReader reader;

        #endregion

        #region Constructors and Finalizer

        internal OracleDataReader( SqliteDataReader reader )
        {
            this.reader = reader;
        }

        #endregion

        #region Public Properties

        public int FieldCount
        {
            get
            {
                return reader.FieldCount;
            }
        }

        public object this[ int index ]
        {
            get
            {
                return reader[ index ];
            }
        }

        public object this[ string columnName ]
        {
            get
            {
                return reader[ columnName ];
            }
        }

        #endregion

        #region Public Methods

        public bool Read()
        {
            return reader.Read();
        }

        public void Close()
        {
            reader.Close();
        }

        #endregion
    }
}
