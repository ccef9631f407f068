/*
 * Runs DumpErrors.exe as a separate mono process against a SQLite database built by sqlite3, then
 * compares its console output and the files it wrote with exact expected text. MakeDatabase, Dump
 * and Written all go through Run and share the per-test folder, which holds the database, the
 * output folder and the XDG data folder for user settings. Each test builds its tables first, then
 * calls Dump, then calls Written. Timestamps are replaced with <stamp> before comparing, and
 * Written checks that every file name carries the same timestamp.
 */
#region

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

#endregion
namespace DumpErrors.Tests
{
    /// <summary>
    ///      Runs the built DumpErrors.exe under mono, one process a run, on a SQLite database and
    ///      into an output folder that each test makes for itself.
    /// </summary>
    public sealed class DumpErrorsTests : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Read once for the whole class from assembly metadata. Single throws if the
        /// "DumpErrorsExe" key is absent or repeated, so no test can run without it. A relative
        /// value is resolved against the current directory.
        /// </summary>
        private static readonly string exePath  = Path.GetFullPath(
            typeof( DumpErrorsTests ).Assembly
                                     .GetCustomAttributes< AssemblyMetadataAttribute >()
                                     .Single( attribute => attribute.Key == "DumpErrorsExe" )
                                     .Value );

        /// <summary>
        /// A new GUID folder per test instance keeps runs from sharing databases, output or
        /// settings; Dispose removes it.
        /// </summary>
        private readonly        string folder   = Path.Combine( Path.GetTempPath(), "DumpErrors." + Guid.NewGuid().ToString( "N" ) );
        private readonly        string database;
        private readonly        string output;

        /// <summary>
        /// Fourteen digits, the width of the yyyyMMddHHmmss format that Written parses.
        /// </summary>
        private const string stampPattern = @"\d{14}";

        private const string obsoleteView =
              "CREATE TABLE rf_level_definition ( id TEXT, rfc_tech_key INTEGER );"
            + "CREATE TABLE rfsmbr42ml ( member_tech_key INTEGER, DESCR TEXT );"
            + "INSERT INTO rfsmbr42ml VALUES ( 1, ' Old product ' ), ( 2, 'Current product' );"
            + "CREATE TABLE OBSOLETE_MEMBERS ( memb_key INTEGER );"
            + "INSERT INTO OBSOLETE_MEMBERS VALUES ( 1 );"
            + "CREATE VIEW PF_DEO_X_PRODUCT AS SELECT memb_key FROM OBSOLETE_MEMBERS;";

        private const string wildcardTables =
              "CREATE TABLE AG_A ( CODE TEXT, NOTE TEXT );"
            + "INSERT INTO AG_A VALUES ( 'A1', NULL ), ( 'A2', 'y' );"
            + "CREATE TABLE B ( CODE TEXT, NOTE TEXT );"
            + "INSERT INTO B VALUES ( 'V1', 'x' );"
            + "CREATE VIEW PF_DU_ACTUAL_S_ERR_V AS SELECT CODE, NOTE FROM B;";

        #endregion

        #region Constructors and Finalizer

        public DumpErrorsTests()
        {
            // The database file exists only once MakeDatabase has run; the usage and type tests
            // pass this path without creating it.
            database = Path.Combine( folder, "errors.db" );
            output   = Path.Combine( folder, "out" );

            // Also creates the test folder, which the database and the xdg settings go into.
            Directory.CreateDirectory( output );
        }

        public void Dispose()
        {
            // Recursive, so the database, outputs and any user.config go with it.
            Directory.Delete( folder, true );
        }

        #endregion

        #region Tests of each dump type

        [Fact]
        public void StructureDumpsEachAgAndImportTableThatHasRows()
        {
            MakeDatabase( "CREATE TABLE AG_PRODUCT ( CODE TEXT, PARENT TEXT, NOTE TEXT );"
                        + "INSERT INTO AG_PRODUCT VALUES ( ' P1 ', NULL, 'no parent ' ), ( 'P2', 'P1', 'loop' );"
                        + "CREATE TABLE AG_EMPTY ( CODE TEXT );"
                        + "CREATE TABLE AGENT_LOG ( CODE TEXT );"
                        + "INSERT INTO AGENT_LOG VALUES ( 'not an AG_ table' );"
                        + "CREATE TABLE EXT_EPSD_ERRORS ( LINE_NO INTEGER, MESSAGE TEXT );"
                        + "INSERT INTO EXT_EPSD_ERRORS VALUES ( 7, 'Bad date' );"
                        + "CREATE TABLE OTHER_ERRORS ( CODE TEXT );"
                        + "INSERT INTO OTHER_ERRORS VALUES ( 'X' );" );

            string console = Dump( 40, "EPBATCH", database, output, "structure" );

            Assert.Contains( "ConFileName=<stamp>_STRUCTURE.CON", console );
            Assert.Contains( "Number of structure table dump files written: 2...", console );
            Assert.Contains( "FileName=<stamp>_AG_PRODUCT.REJ", console );

            // Values are trimmed (' P1 ' becomes P1) and NULL becomes an empty field. Each .CON
            // count is data rows plus the header: AG_PRODUCT gives 2+1=3 and EXT_EPSD_ERRORS gives
            // 1+1=2. AG_EMPTY has no rows, and AGENT_LOG and OTHER_ERRORS are expected not to be
            // dumped.
            Assert.Equal( "<stamp>_AG_PRODUCT.REJ:\nCODE|PARENT|NOTE\nP1||no parent\nP2|P1|loop\n"
                        + "<stamp>_EXT_EPSD_ERRORS.REJ:\nLINE_NO|MESSAGE\n7|Bad date\n"
                        + "<stamp>_STRUCTURE.CON:\n<stamp>_AG_PRODUCT.REJ|3\n<stamp>_EXT_EPSD_ERRORS.REJ|2\n"
                        , Written() );
        }

        [Fact]
        public void ActualsDumpsEachActualErrorView()
        {
            MakeDatabase( "CREATE TABLE SALES ( PRODUCT TEXT, AMOUNT INTEGER );"
                        + "INSERT INTO SALES VALUES ( 'P1', 125 );"
                        + "CREATE VIEW PF_DU_ACTUAL_SALES_ERR_V AS SELECT PRODUCT, AMOUNT FROM SALES;"
                        + "CREATE VIEW PF_DU_PLAN_SALES_ERR_V AS SELECT PRODUCT FROM SALES;" );

            Dump( 40, "EPBATCH", database, output, "actuals" );

            // Only the ACTUAL view is dumped, its name PF_DU_ACTUAL_SALES_ERR_V becoming
            // PKB_ACTUAL_SALES. FACT.CON sorts before PKB ordinally, so it comes first.
            Assert.Equal( "<stamp>_FACT.CON:\n<stamp>_PKB_ACTUAL_SALES.REJ|2\n"
                        + "<stamp>_PKB_ACTUAL_SALES.REJ:\nPRODUCT|AMOUNT\nP1|125\n"
                        , Written() );
        }

        [Fact]
        public void ObsoleteDumpsTheMemberNamesOfEachObsoleteView()
        {
            MakeDatabase( obsoleteView + "INSERT INTO rf_level_definition VALUES ( 'PRODUCT', 42 ), ( 'REGION', 7 );" );

            Dump( 40, "EPBATCH", database, output, "obsolete" );

            // PRODUCT has level key 42, so member names come from rfsmbr42ml. Member 1 is listed
            // in the view, so ' Old product ' is written trimmed. Count 2 is one row plus the
            // header.
            Assert.Equal( "<stamp>_OBSOLETE.CON:\n<stamp>_PF_DEO_X_PRODUCT.OBS|2\n"
                        + "<stamp>_PF_DEO_X_PRODUCT.OBS:\nOBSOLETE_RF_MEMBER_NAME\nOld product\n"
                        , Written() );
        }

        [Fact]
        public void WildcardDumpsTheViewsAndTablesThatMatchAnyPattern()
        {
            MakeDatabase( wildcardTables );

            // The patterns differ in case from the names and are separated by a comma and a space,
            // yet both match. Table B does not match. The .CON lists the view before the table, in
            // pattern order.
            Dump( 40, "EPBATCH", database, output, "wildcard", "pf_du_%_Err_v, Ag_%" );

            Assert.Equal( "<stamp>_AG_A.WKD:\nCODE|NOTE\nA1|\nA2|y\n"
                        + "<stamp>_PKB_ACTUAL_S.WKD:\nCODE|NOTE\nV1|x\n"
                        + "<stamp>_WILDCARD.CON:\n<stamp>_PKB_ACTUAL_S.WKD|2\n<stamp>_AG_A.WKD|3\n"
                        , Written() );
        }

        [Fact]
        public void WildcardUsesItsOwnExtensionDelimiterAndNameOrderSettings()
        {
            // The folder name appends the lower-case hex SHA-1 of the exe's file URL. The expected
            // output below holds only if DumpErrors.exe reads its user settings from this folder
            // under XDG_DATA_HOME.
            string settings = Path.Combine( folder
                                          , "xdg"
                                          , "DumpErrors"
                                          , "DumpErrors.exe_Url_" + Convert.ToHexStringLower( SHA1.HashData( Encoding.UTF8.GetBytes( "file://" + exePath ) ) ) );

            Directory.CreateDirectory( settings );
            File.WriteAllText( Path.Combine( settings, "user.config" ),
                  "<configuration><configSections><sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, System\">"
                + "<section name=\"DumpErrors.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System\" />"
                + "</sectionGroup></configSections><userSettings><DumpErrors.Properties.Settings>"
                + "<setting name=\"WildcardExtensionName\" serializeAs=\"String\"><value>TXT</value></setting>"
                + "<setting name=\"WildcardCONName\" serializeAs=\"String\"><value /></setting>"
                + "<setting name=\"WildcardDelimiter\" serializeAs=\"String\"><value>;</value></setting>"
                + "<setting name=\"DateFirst\" serializeAs=\"String\"><value>False</value></setting>"
                + "</DumpErrors.Properties.Settings></userSettings></configuration>" );
            MakeDatabase( wildcardTables );

            Dump( 40, "EPBATCH", database, output, "wildcard", "AG_%" );

            // Extension TXT and delimiter ';' apply. DateFirst False puts the name before the
            // stamp. With the CON name empty, the control file is still named WILDCARD.
            Assert.Equal( "AG_A_<stamp>.TXT:\nCODE;NOTE\nA1;\nA2;y\n"
                        + "WILDCARD_<stamp>.CON:\nAG_A_<stamp>.TXT;3\n"
                        , Written() );
        }

        #endregion

        #region Tests of the outcomes other than a dump

        [Fact]
        public void MissingArgumentsGiveTheUsageLine()
        {
            Assert.StartsWith( "Usage: [user] [data source]", Dump( 214, "EPBATCH", database, output ) );
            // A padded, mixed-case " Wildcard " without a pattern gets the usage line rather than
            // the unknown-type message.
            Assert.StartsWith( "Usage: [user] [data source]", Dump( 214, "EPBATCH", database, output, " Wildcard " ) );
        }

        [Fact]
        public void AnUnknownTypeCannotDump()
        {
            Assert.Equal( "Type must be 'structure', 'actuals', 'obsolete' or 'wildcard'\nDump failed\n"
                        , Dump( 215, "EPBATCH", database, output, "tables" ) );
        }

        [Fact]
        public void NoRowsInAnyTableOfTheTypeWritesNoFile()
        {
            MakeDatabase( "CREATE TABLE AG_EMPTY ( CODE TEXT );" );

            Assert.Equal( "No records found in any structure tables.\n"
                        , Dump( 41, "EPBATCH", database, output, "structure" ) );
            // An empty string means the output folder holds no file at all.
            Assert.Equal( String.Empty, Written() );
        }

        [Fact]
        public void AFailureInsideTheDumpCannotDump()
        {
            // Only REGION is a level here, so no PRODUCT row exists for the view's name.
            MakeDatabase( obsoleteView + "INSERT INTO rf_level_definition VALUES ( 'REGION', 7 );" );

            // The message is the ArgumentException from ConfigurationManager.PasswordForKey,
            // printed before "Dump failed".
            Assert.Equal( "No password found for key 'NOBODY'.\nDump failed\n"
                        , Dump( 215, "NOBODY", database, output, "obsolete" ) );
            // With a valid login, the missing PRODUCT level still ends the obsolete dump in
            // failure.
            Assert.EndsWith( "\nDump failed\n", Dump( 215, "EPBATCH", database, output, "obsolete" ) );
            Assert.Equal( String.Empty, Written() );
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Makes the test's database with Debian's sqlite3.
        /// </summary>
        private void MakeDatabase( string sql )
        {
            int exited;

            // sqlite3 reads the SQL from standard input and creates the database file if it does
            // not exist.
            Run( "sqlite3", sql, out exited, database );

            Assert.Equal( 0, exited );
        }

        /// <summary>
        ///     Runs DumpErrors.exe, checks its exit code as a shell sees it, and returns its console
        ///     output with each timestamp written as &lt;stamp&gt;.
        /// </summary>
        private string Dump( int exitCode, params string[] args )
        {
            int    exited;
            // The exe path goes first so mono runs it with the test's arguments after it.
            string console = Run( "mono", null, out exited, new[] { exePath }.Concat( args ).ToArray() );

            Assert.Equal( exitCode, exited );

            return Regex.Replace( console, stampPattern, "<stamp>" );
        }

        /// <summary>
        ///     Returns each file of the output folder, in name order, as its name, a colon, a line
        ///     break and its contents, after checking that every name holds the same timestamp.
        /// </summary>
        private string Written()
        {
            StringBuilder written = new StringBuilder();
            string        first   = null;

            // Ordinal order gives the same sequence under any culture, so the expected strings can
            // fix it.
            foreach( string file in Directory.GetFiles( output ).OrderBy( name => name, StringComparer.Ordinal ) )
            {
                // Takes the first 14-digit run in the name; an empty match makes the parse below
                // throw.
                string stamp = Regex.Match( Path.GetFileName( file ), stampPattern ).Value;

                DateTime.ParseExact( stamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture );
                // The first file sets the stamp that every later file must repeat.
                Assert.Equal( first ?? stamp, stamp );

                first = stamp;
                written.Append( Path.GetFileName( file ) + ":\n" + File.ReadAllText( file ) );
            }

            return Regex.Replace( written.ToString(), stampPattern, "<stamp>" );
        }

        private string Run( string program, string input, out int exitCode, params string[] args )
        {
            // Standard input is always redirected so it can be closed, giving the child an end of
            // input.
            ProcessStartInfo start = new ProcessStartInfo( program )
            {
                RedirectStandardInput  = true,
                RedirectStandardOutput = true
            };

            foreach( string arg in args )
            {
                // ArgumentList passes each argument unquoted and whole, so " Wildcard " keeps its
                // spaces and "pf_du_%_Err_v, Ag_%" stays one argument.
                start.ArgumentList.Add( arg );
            }

            start.Environment[ "MONO_IOMAP" ]    = "all";
            // Points user-settings lookup into the test folder, so no real user's settings are
            // read or changed.
            start.Environment[ "XDG_DATA_HOME" ] = Path.Combine( folder, "xdg" );

            using( Process process = Process.Start( start ) )
            {
                // For the mono runs the input is null and nothing is written; closing still
                // signals end of input.
                process.StandardInput.Write( input );
                process.StandardInput.Close();

                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child while this process waits.
                string console = process.StandardOutput.ReadToEnd();

                process.WaitForExit();

                exitCode = process.ExitCode;

                return console;
            }
        }

        #endregion
    }
}
