/*
 * Exports rows from Oracle error tables or views to delimited text files, then writes a CON index
 * file that lists each file with its line count. Main checks the argument count. The constructor
 * reads the user, data source, output folder, dump type and optional wildcard patterns. DoDump
 * opens a connection using a password looked up from an XML file beside the executable, asks
 * GetTables for the source objects and GetColumnsForTable for each one's column order, and calls
 * DumpToFile per object. The static type and outputFiles fields carry results back to Main, which
 * prints a summary and returns a ReturnCode as the exit code.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text;
using JohnsEPLibrary;
using Oracle.ManagedDataAccess.Client;
using DumpErrors.Properties;

#endregion
namespace QuavoVel
{
    /// <summary>
    ///      Main driver for this application.
    /// </summary>
            sealed class DumpErrors
        {
            #region Private Members

            /// <summary>
            /// Filled once by the constructor: configurationPath points at EPBatchFacility.xml in
            /// the executable's folder, and wildCard stays null unless the dump type is wildcard.
            /// </summary>
            private readonly string       configurationPath   = String.Empty;
            private readonly string       dataSource          = String.Empty;
            private readonly string       login               = String.Empty;
            private readonly string       outputPath          = String.Empty;
            private readonly string[]     wildCard            = null;
            /// <summary>
            /// Template with two slots, for the timestamp and the alias, in an order chosen by
            /// DateFirst. DoDump overwrites it with the formatted name so that Main can print the
            /// final CON file name.
            /// </summary>
            private static   string       confileName         = "{0}_{1}.CON";
            /// <summary>
            /// Static so that Main, which runs after the instance work, can name the dump type in
            /// its messages. It holds the trimmed, lower-cased fourth argument.
            /// </summary>
            private static   string       type                = String.Empty;
            /// <summary>
            /// Maps each written dump file name to the line count DumpToFile returned. Only objects
            /// with rows are added, and both the CON file and Main's summary are built from it. Add
            /// throws if a name repeats, and the catch in DoDump turns that into CANNOT_DUMP.
            /// </summary>
            private static readonly 
                        Dictionary< string
                                  , long
                                  > outputFiles = new Dictionary< string
                                                                , long
                                                                >();

            /// <summary>
            /// Exit codes: negative values for failures, 9000 for a dump that wrote files and 9001
            /// for a run that found nothing to dump.
            /// </summary>
            private enum ReturnCode : int
            {
                ARGUMENT_MISSING = -9002,

                CANNOT_DUMP = -9001,

                SUCCESSFUL_DUMP = 9000,

                NO_ERRORS_TO_DUMP = 9001
            }

            #endregion

            #region Entry Point

            /// <summary>
            ///     Validates the arguments, performs the dump and reports the result.
            /// </summary>
            /// <returns>
            ///     <see cref="ReturnCode"/> as exit code.
            /// </returns>
            private static int Main( string[] args )
            {
                // Starts as failure, so any path that does not set it reports CANNOT_DUMP.
                ReturnCode returnCode        = ReturnCode.CANNOT_DUMP;
                int        requiredArguments = 4;

                // The fourth argument is read only if it exists. A wildcard type needs a fifth
                // argument holding the patterns, so four arguments ending in 'wildcard' fail the
                // check below.
                if( args.Length > 3 )
                {
                    if( args[ 3 ].Trim().ToLower() == "wildcard" )
                    {
                        requiredArguments = 5;
                    }
                }

                // Too few arguments skips the dump entirely and leads to the usage message.
                if( args.Length < requiredArguments )
                {
                    returnCode = ReturnCode.ARGUMENT_MISSING;
                }
                else
                {
                    try
                    {
                        // The constructor throws ArgumentException for an unknown type, and the
                        // catch prints its message and maps it to CANNOT_DUMP.
                        DumpErrors dumper = new DumpErrors( args );

                        returnCode = dumper.DoDump();
                    }
                    catch( Exception ex )
                    {
                        Console.WriteLine( ex.Message );

                        returnCode = ReturnCode.CANNOT_DUMP;
                    }
                }

                // Each outcome prints its own message. The default branch covers SUCCESSFUL_DUMP
                // and lists every file recorded in outputFiles.
                switch( returnCode )
                {
                    case ReturnCode.ARGUMENT_MISSING:
                        Console.WriteLine( "Usage: [user] [data source] [output path] [structure/actuals/obsolete/wildcard] [wildcard table name]" );
                        break;

                    case ReturnCode.CANNOT_DUMP:
                        Console.WriteLine( "Dump failed" );
                        break;

                    case ReturnCode.NO_ERRORS_TO_DUMP:
                        Console.WriteLine( "No records found in any {0} tables.", type );
                        break;

                    default:
                        Console.WriteLine( "1 CON file written..." );
                        Console.WriteLine( "" );
                        Console.WriteLine( "   ConFileName={0}", confileName );
                        Console.WriteLine( "" );
                        Console.WriteLine( "" );
                        Console.WriteLine( "Number of {0} table dump files written: {1}...", type, outputFiles.Count );
                        Console.WriteLine( "" );

                        foreach( string fileName in outputFiles.Keys )
                        {
                            Console.WriteLine( "   FileName={0}", fileName );
                        }
                        break;
                }

                // The enum value becomes the process exit code, e.g. 9000 on success and -9002
                // when arguments are short.
                return (int)returnCode;
            }

            #endregion

            #region Constructors and Finalizer

            private DumpErrors( string[] args )
            {
                // Arguments are positional: login, data source, output folder, type, then the
                // patterns for wildcard.
                login       = args[ 0 ].Trim();
                dataSource  = args[ 1 ].Trim();
                outputPath  = args[ 2 ].Trim();

                // Lower-cased so that the type comparisons here and in the other methods ignore
                // case. Anything but the four known types is rejected at the end of the
                // constructor, after the fields are set.
                type = args[ 3 ]
                            .Trim()
                            .ToLower();

                if( type == "wildcard" )
                {
                    // Patterns are upper-cased and split on commas. For example, 'abc%, x%' gives
                    // 'ABC%' and ' X%', and the leading space is trimmed when GetTables binds the
                    // value.
                    wildCard = args[ 4 ].Trim().ToUpper().Split( ',' );
                }

                // The configuration file is looked for beside the running executable, not in the
                // working directory.
                string directory = 
                    new System.IO.FileInfo( 
                        System.Reflection
                              .Assembly
                              .GetEntryAssembly()
                              .Location ).Directory.ToString();

                configurationPath   = directory + @"\EPBatchFacility.xml";

                    if (  type != "structure"
                       && type != "actuals"
                       && type != "obsolete"
                       && type != "wildcard"
                       )
                    {
                        throw new ArgumentException( "Type must be 'structure', 'actuals', 'obsolete' or 'wildcard'" );
                    }
            }

            #endregion

            #region Public Methods

            /// <summary>
            ///     Performs the error dump and creates CON file.
            /// </summary>
            /// <returns>
            ///     <see cref="ReturnCode"/>
            /// </returns>
            private ReturnCode DoDump()
            {
                ReturnCode returnStatus = ReturnCode.CANNOT_DUMP;

                // ConfigurationManager resolves to the referenced library here, since
                // System.Configuration is not imported. It is initialised with the XML path before
                // the password is looked up.
                ConfigurationManager eConfigManager = ConfigurationManager.Instance;

                eConfigManager.Initialize( configurationPath );

                // The login is passed as both arguments of the lookup.
                string password = eConfigManager.PasswordForKey( login, login );

                string connectionString =
                    string.Format( "Data Source={0};User ID={1};Password={2}",
                                   dataSource,
                                   login,
                                   password);

                // Created outside the try so that the finally below can close it whatever fails
                // after this point.
                OracleConnection dbConnection = new OracleConnection(connectionString);

                try
                {
                    dbConnection.Open();

                    List< string > tables = GetTables( dbConnection );

                    DateTime currentTime = DateTime.Now;

                    // Builds the run's timestamp from the year followed by two-digit month, day,
                    // hour, minute and second. Every dump file and the CON file of one run share
                    // it, so their names sort together.
                    string formattedDateTime =
                        string.Format( "{0}{1:00}{2:00}{3:00}{4:00}{5:00}",
                                       currentTime.Year,
                                       currentTime.Month,
                                       currentTime.Day,
                                       currentTime.Hour,
                                       currentTime.Minute,
                                       currentTime.Second
                                       );

                    // Each object yields a column list, a file name and, if it has rows, an entry
                    // in outputFiles.
                    foreach ( string table in tables )
                    {
                        List< string > columnList       = GetColumnsForTable( dbConnection, table );
                        StringBuilder  columnsString    = new StringBuilder();
                        string         fileExtension;
                        string         outputFileName;
                        long           recordCount;

                        // Joins the names with commas, e.g. ID, NAME and CODE become
                        // 'ID,NAME,CODE'. The string serves both as the SELECT list and, with the
                        // delimiter swapped in, as the file's header.
                        foreach ( string column in columnList )
                        {
                            if( columnsString.Length != 0 )
                            {
                                columnsString.Append( "," );
                            }

                            columnsString.Append( column );
                        }

                        // Structure and actuals use REJ, obsolete uses OBS, and wildcard takes the
                        // configured extension, falling back to WKD when the setting is blank.
                        fileExtension = "REJ";

                        if( type == "obsolete" )
                        {
                            fileExtension = "OBS";
                        }
                        else if( type == "wildcard" )
                        {
                            fileExtension = 
                                ( Settings.Default.WildcardExtensionName == String.Empty )
                                ? "WKD"
                                : Settings.Default.WildcardExtensionName;
                        }

                        outputFileName = string.Empty;

                        // With DateFirst, which defaults to true, the timestamp leads. For
                        // example, view PF_DU_ACTUAL_SALES_ERR_V gives
                        // '<timestamp>_PKB_ACTUAL_SALES.REJ', and otherwise
                        // 'PKB_ACTUAL_SALES_<timestamp>.REJ'.
                        if( Settings.Default.DateFirst )
                        {
                            outputFileName =
                                string.Format( "{0}_{1}.{2}",
                                               formattedDateTime,
                                               table.Replace( "PF_DU", "PKB" )
                                                    .Replace( "_ERR_V", "" ),
                                               fileExtension );
                        }
                        else
                        {
                            outputFileName =
                                string.Format( "{0}_{1}.{2}",
                                               table.Replace( "PF_DU","PKB")
                                                    .Replace( "_ERR_V","" ),
                                               formattedDateTime,
                                               fileExtension);                                                              
                        }

                        // Returns zero for an empty object, in which case no file is created and
                        // nothing is recorded.
                        recordCount = DumpToFile( dbConnection
                                                , table
                                                , columnsString.ToString()
                                                , outputFileName
                                                );

                        if( recordCount > 0L )
                        {
                            outputFiles.Add( outputFileName, recordCount );
                        }
                    }

                    // No object had rows, so no CON file is written.
                    if (outputFiles.Count == 0)
                    {
                        returnStatus = ReturnCode.NO_ERRORS_TO_DUMP;
                    }
                    else
                    {                                            
                        TextWriter    writer       = null;
                        // Actuals keep FACT as the CON alias and '|' as the delimiter. Other types
                        // use their upper-cased name, and wildcard may override both values from
                        // settings.
                        string        propertyAlias = "FACT";
                        string        delimiter     = "|";

                        if( type != "actuals" )
                        {
                            if( type == "wildcard" )
                            {
                                 delimiter =
                                     ( Settings.Default.WildcardDelimiter == String.Empty )
                                     ? delimiter
                                     : Settings.Default.WildcardDelimiter;

                                 propertyAlias =
                                    ( Settings.Default.WildcardCONName == String.Empty )
                                    ? type.ToUpper()
                                    : Settings.Default.WildcardCONName;  
                            }
                            else
                            {
                                propertyAlias = type.ToUpper();
                            }
                        }

                        // Fills the template once. For example, actuals with DateFirst gives
                        // '<timestamp>_FACT.CON'.
                        if (Settings.Default.DateFirst)
                        {
                            confileName = string.Format(confileName
                                                       , formattedDateTime
                                                       , propertyAlias
                                                       );
                        }
                        else
                        {
                            confileName = string.Format(confileName
                                                       , propertyAlias
                                                       , formattedDateTime
                                                       );
                        }

                        // The output path and file name are joined with a backslash, as for the
                        // dump files.
                        writer = File.CreateText( string.Format( "{0}\\{1}"
                                                               , outputPath
                                                               , confileName) );

                        try
                        {
                            // Writes one line per dump file as name, delimiter and count, e.g.
                            // 'X.REJ|11' for ten data rows plus the header.
                            foreach( string fileName in outputFiles.Keys )
                            {
                                writer.WriteLine( string.Format( "{0}{1}{2}"
                                                               , fileName
                                                               , delimiter
                                                               , outputFiles[ fileName ].ToString()
                                                               ) );
                            }
                        }
                        finally
                        {
                            writer.Close();
                        }

                        // Success is set only after the CON file is closed, so any write failure
                        // falls through to CANNOT_DUMP instead.
                        returnStatus = ReturnCode.SUCCESSFUL_DUMP;
                    }
                }
                catch (Exception ex)
                {
                    // Any database or file error is printed here and reported as CANNOT_DUMP,
                    // after which Main also prints 'Dump failed'.
                    Console.WriteLine(ex.Message);

                    returnStatus = ReturnCode.CANNOT_DUMP;
                }
                finally
                {
                    // The connection is closed on every path, including failures. The dump and CON
                    // files are closed where they are written.
                    dbConnection.Close();
                }

                return returnStatus;
            }

            /// <summary>
            /// Writes one object's rows to fileName in outputPath and returns the lines written. It
            /// counts rows first so that an empty object produces no file and returns zero.
            /// Otherwise it returns the count(*) result plus one for the header line.
            /// </summary>
            private long DumpToFile( OracleConnection  dbConnection
                                   , string            table
                                   , string            columnsString
                                   , string            fileName
                                   )
            {
                long               rowCount   = 0L;
                OracleCommand command    = dbConnection.CreateCommand();

                // The table name is placed into the SQL text because identifiers cannot be bound.
                // It comes from the data dictionary queries in GetTables.
                command.CommandText      = string.Format( "SELECT count(*) FROM   {0}",table );
                rowCount                 = Convert.ToInt64( command.ExecuteScalar().ToString() );

                if (rowCount > 0L)
                {
                    TextWriter         writer  = null;
                    OracleDataReader   reader;
                    StringBuilder      columnValues = new StringBuilder();

                    if (type == "obsolete")
                    {
                        // Obsolete views are named PF_DEO_<prefix>_<level id>. Removing PF_DEO_
                        // and everything up to the next underscore leaves the level id, e.g.
                        // PF_DEO_ABC_LEVEL1 gives LEVEL1. With no underscore, IndexOf returns -1
                        // and Substring(0) keeps the whole remainder.
                        string levelDefinitionName    = table.Replace("PF_DEO_", "");
                        long   techKey;

                        levelDefinitionName = levelDefinitionName.Substring(levelDefinitionName.IndexOf('_') + 1);

                        // The level's tech key selects the member table, e.g. key 42 selects
                        // rfsmbr42ml. Its DESCR is joined to the view on memb_key.
                        command.CommandText =
                                               "SELECT rfc_tech_key FROM   rf_level_definition WHERE  id = :levelDefinitionName";

                        command.Parameters.Add( new OracleParameter( "levelDefinitionName", levelDefinitionName ) );

                        techKey = Convert.ToInt64( command.ExecuteScalar()
                                                          .ToString() );

                        // Cleared because the same command runs the next query, which has no bind
                        // variables.
                        command.Parameters.Clear();

                        command.CommandText =
                                            string.Format("SELECT b.DESCR FROM   {0} a,        rfsmbr{1}ml b WHERE  a.memb_key = b.member_tech_key",
                                                                       table, techKey.ToString());
                    }
                    else
                    {
                        // Selects the columns in column_id order, so each value lines up with the
                        // header written below.
                        command.CommandText = string.Format("SELECT {0} FROM   {1}", columnsString, table);
                    }

                    writer = File.CreateText(string.Format("{0}\\{1}",
                                                           outputPath,
                                                           fileName));

                    try
                    {
                        // Obsolete files get a single fixed header matching their one DESCR
                        // column. The other types use the column names joined by the delimiter.
                        if (type == "obsolete")
                        {
                            writer.WriteLine("OBSOLETE_RF_MEMBER_NAME");
                        }
                        else
                        {
                            string delim =  "|";

                            if( type == "wildcard" )
                            {
                                delim = ( Settings.Default.WildcardDelimiter == String.Empty )
                                          ? "|"
                                          : Settings.Default.WildcardDelimiter;
                            }

                            writer.WriteLine( columnsString.Replace( ",", delim ));
                        }                    

                        // Counts the header line, so the figure recorded in the CON file is the
                        // data rows plus one.
                        rowCount++;

                        reader = command.ExecuteReader();

                        while (reader.Read())
                        {
                            columnValues.Clear();

                            // Values are trimmed and separated by the delimiter, with none after
                            // the last field. For example, 'A ', 'B' and a null value give 'A|B|'.
                            for (int ii = 0; ii < reader.FieldCount; ii++)
                            {
                                columnValues.Append( reader[ ii ]
                                                        .ToString()
                                                        .Trim());

                                if( ii != reader.FieldCount - 1 )
                                {
                                    string delim = "|";

                                    if( type == "wildcard" )
                                    {
                                        delim = ( Settings.Default.WildcardDelimiter == String.Empty )
                                                  ? delim
                                                  : Settings.Default.WildcardDelimiter;
                                    }

                                    columnValues.Append( delim );
                                }
                            }

                            writer.WriteLine( columnValues.ToString() );
                        }

                        reader.Close();
                    }
                    finally
                    {
                        // The dump file is closed even when the query or a write fails.
                        writer.Close();
                    }
                }

                return rowCount;
            }

            #endregion

            #region Private Methods

            /// <summary>
            ///     Returns the ordered list of column names in the oracle table.
            /// </summary>
            /// <param name="dbConnection">
            ///     Connection object
            /// </param>
            /// <param name="tableName">
            ///     Name of the table
            /// </param>
            /// <returns>
            ///     List of column names.
            /// </returns>
            private List< string > GetColumnsForTable( OracleConnection dbConnection
                                                     , string           tableName
                                                     )
            {
                List< string >  columns = new List< string >();
                OracleCommand   command = dbConnection.CreateCommand();

                // The bound name is compared exactly with the stored table name, and ordering by
                // column_id returns the columns in their declared order.
                command.CommandText = "SELECT column_name FROM   user_tab_columns WHERE  table_name = :tableName ORDER BY column_id";

                command.Parameters.Add( new OracleParameter( "tableName", tableName ) );

                OracleDataReader reader = command.ExecuteReader();

                while( reader.Read() )
                {
                    columns.Add( reader[ "column_name" ]
                                    .ToString() );
                }

                reader.Close();

                return columns;
            }

            /// <summary>
            ///     Return the list of error tables to be dumped.
            /// </summary>
            /// <param name="dbConnection">
            ///     Connection object
            /// </param>
            /// <returns>
            ///     List of error tables.
            /// </returns>
            private List< string > GetTables( OracleConnection dbConnection )
            {
                List< string >  tables  = new List< string >();
                OracleCommand   command = dbConnection.CreateCommand();

                // Actuals and obsolete alias view_name as table_name, so the single reader at the
                // end of the method can read one column name for every type.
                if ( type == "structure" )
                {
                    // Structure errors come from AG_ tables plus three fixed import tables. The
                    // underscore is escaped, as in LIKE it would match any one character.
                    command.CommandText =
                        "SELECT table_name FROM   user_tables" 
                       + " WHERE  table_name LIKE 'AG\\_%' ESCAPE '\\' "
                       + "        OR table_name IN ("
                       + "            'EXT_EPSD_ERRORS',"
                       + "            'EXT_EPSD_IMPORT_MEMBER_REL',"
                       + "            'EXT_EPSD_IMPORT_ATTR_DEF_POT' )";
                }
                else if ( type == "actuals" )
                {
                    // Matches actual error views such as PF_DU_ACTUAL_SALES_ERR_V, which DoDump
                    // shortens to PKB_ACTUAL_SALES in file names.
                    command.CommandText = 
                        "SELECT view_name table_name FROM   user_views WHERE  view_name LIKE 'PF_DU_ACTUAL_%_ERR_V%'";
                }
                else if ( type == "obsolete" )
                {
                    // Finds views of the form PF_DEO_<prefix>_<level id>, the shape DumpToFile
                    // parses to find the level.
                    command.CommandText = 
                        "SELECT view_name table_name FROM   user_views WHERE  view_name LIKE 'PF_DEO_%_%'";
                }

                // Builds one OR clause with a bind variable per pattern, e.g. two patterns give
                // 'WHERE view_name LIKE :wildCard0 OR view_name LIKE :wildCard1'. The clause runs
                // against user_views first, then is reused with the same bound parameters against
                // user_tables.
                if ( type == "wildcard" )
                {
                    string wildCardWhereClause = string.Empty;
                    int    parameterIndex      = 0;

                    foreach ( string wildCardItem in wildCard )
                    {
                        if ( wildCardWhereClause == String.Empty )
                        {
                            wildCardWhereClause = "WHERE";
                        }
                        else
                        {
                            wildCardWhereClause += " OR";
                        }

                        string parameterName = "wildCard" + parameterIndex.ToString();

                        parameterIndex++;
                        
                        // Allow views.
                        wildCardWhereClause +=
                            string.Format( " view_name LIKE :{0}", parameterName );

                        command.Parameters.Add( new OracleParameter( parameterName, wildCardItem.Trim() ) );
                    }

                    // Split always returns at least one item, so the clause always has at least
                    // one condition.
                    command.CommandText = string.Format( "SELECT view_name FROM   user_views {0}"
                          , wildCardWhereClause );

                    OracleDataReader viewReader = command.ExecuteReader();

                    while ( viewReader.Read() )
                    {
                        tables.Add( viewReader["view_name"].ToString() );
                    }

                    viewReader.Close();

                    // Add base tables that match also.

                    command.CommandText = string.Format( "SELECT table_name FROM   user_tables {0}"
                                                       , wildCardWhereClause.Replace( "view_name", "table_name" )
                                                       );
                }

                // Runs the query for the chosen type, or the user_tables query for wildcard.
                // Replace changes only the column names, since the placeholder names do not
                // contain view_name, so the bound parameters still match.
                OracleDataReader reader = command.ExecuteReader();

                while( reader.Read() )
                {
                    tables.Add( reader[ "table_name" ].ToString() );
                }

                reader.Close();

                return tables;
            }

            #endregion
        }
    }
