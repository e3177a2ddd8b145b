/*
 * Calls library classes directly inside the test process: SQLParser splitting a script,
 * DatabaseUpdateCommandLineSwitches building a connection string from switches or from the
 * registry, and ApplicationInfo formatting the assembly's details. GetInstance hands out state
 * that SQLParser also reads, as the first test relies on, so each test sets the fields it depends
 * on. The in-process collection keeps these tests from running alongside CommandLineParserTests.
 */
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GalveTix.CalbeMex.Tests
{
    [Collection("in-process")]
    public class LibraryTests
    {
        /// <summary>
        /// Registry key the connection string falls back to. The registry test writes a value under
        /// it and afterwards deletes the whole tree above it.
        /// </summary>
        private const string RegistryKey = "SOFTWARE\\GalveTix Corp\\GalveTix\\Reporter\\CurrentVersion";

        /// <summary>
        /// The script has two separators, "  go  " with spaces around it and "GO" on its own line.
        /// Together they yield two statements, not three, so the empty batch between them is
        /// dropped. "use [GalveTix]" becomes "USE [Target];", and the quoted name in the SET line
        /// is replaced by the DatabaseName set just before.
        /// </summary>
        [Fact]
        public void SQLParserSplitsAtGoAndRewritesTheDatabaseName()
        {
            DatabaseUpdateCommandLineSwitches.GetInstance().DatabaseName = "Target";
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "use [GalveTix]\ncreate table a (x int);\n  go  \nGO\nSET @fenlerenDatabaseCreateName = 'GalveTix'\nselect 1;\n");
                var statements = SQLParser.SplitFileIntoSQLStatements(file);
                Assert.Equal(2, statements.Count);
                Assert.Equal("USE [Target];\ncreate table a (x int);\n", statements[0].Replace("\r", ""));
                Assert.Equal("SET @fenlerenDatabaseCreateName = 'Target'\nselect 1;\n", statements[1].Replace("\r", ""));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The switches map one to one onto data source, catalog, user and password, and pooling is
        /// expected to be off. Setting SQLUserName to null then turns the same switches into
        /// integrated security.
        /// </summary>
        [Fact]
        public void ConnectionStringFromTheSwitches()
        {
            var switches = DatabaseUpdateCommandLineSwitches.GetInstance();
            switches.ParseCommandLine("-server srv,1433 -database db -user sa -password pw");
            var builder = new SqlConnectionStringBuilder(switches.SQLConnectionString);
            Assert.Equal("srv,1433", builder.DataSource);
            Assert.Equal("db", builder.InitialCatalog);
            Assert.False(builder.IntegratedSecurity);
            Assert.Equal("sa", builder.UserID);
            Assert.Equal("pw", builder.Password);
            Assert.False(builder.Pooling);

            switches.SQLUserName = null;
            Assert.True(new SqlConnectionStringBuilder(switches.SQLConnectionString).IntegratedSecurity);
        }

        /// <summary>
        /// With no server and no database given, the string comes from the registry value.
        /// SqlConnectionStringBuilder rejects an unknown keyword such as Driver, so the returned
        /// string must no longer contain it. Setting DatabaseName afterwards overrides the Initial
        /// Catalog from the registry.
        /// </summary>
        [Fact]
        public void ConnectionStringFromTheRegistryWhenNoServerIsGiven()
        {
            var switches = DatabaseUpdateCommandLineSwitches.GetInstance();
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey))
                    key.SetValue("DatabaseConnectionString", "Driver={SQL Server};Data Source=regsrv;Initial Catalog=regdb;User ID=u;Password=p");
                switches.SQLServerName = null;
                switches.DatabaseName = null;
                var builder = new SqlConnectionStringBuilder(switches.SQLConnectionString);
                Assert.Equal("regsrv", builder.DataSource);
                Assert.Equal("regdb", builder.InitialCatalog);
                Assert.Equal("u", builder.UserID);
                Assert.False(builder.Pooling);

                switches.DatabaseName = "other";
                Assert.Equal("other", new SqlConnectionStringBuilder(switches.SQLConnectionString).InitialCatalog);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\GalveTix Corp");
            }
        }

        [Fact]
        public void AppInfoShowsProductVersionAndCopyright()
        {
            Assert.Equal("GalveTix Database Update\nVersion 1.0.0.1\nCopyright GalveTix Corp\n\n",
                ApplicationInfo.GetAppInfo(typeof(DatabaseUpdater).Assembly));
        }
    }
}
