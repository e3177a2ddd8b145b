/*
 * Each test creates a fresh database on the shared StandIn fixture and writes SQL files and the
 * manifest m.xml into a ProgramRunner folder. It then runs the built program against that database
 * and checks the exit code, the console text, m.log and the rows left in the database. Step builds
 * most manifests; its default version query returns '1', so a step with required version "1" runs
 * unless a test replaces that query by string substitution.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace GalveTix.CalbeMex.Tests
{
    /// <summary>
    /// The update run end to end: the built program under Mono against the SQL Server stand-in.
    /// </summary>
    public class UpdateRunTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public UpdateRunTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// File steps are numbered 1, 2, ... in the order given, and the step is named S plus its
        /// number. Attributes go inside the SQL tag, and elements go between VersionSQL and
        /// SQLFiles. For example, Step(1, "1", "", "", "filename=\"a.sql\"") gives step S1 with one
        /// file step numbered 1 running a.sql.
        /// </summary>
        private static string Step(int number, string requiredVersion, string attributes, string elements, params string[] files)
        {
            string fileSteps = "";
            for (int i = 0; i < files.Length; i++)
                fileSteps += $"<file stepnumber=\"{i + 1}\" {files[i]} />";
            return $"<SQL stepname=\"S{number}\" stepnumber=\"{number}\" requiredversion=\"{requiredVersion}\" {attributes}>" +
                $"<VersionSQL>SELECT '1' AS Value</VersionSQL>{elements}<SQLFiles>{fileSteps}</SQLFiles></SQL>";
        }

        /// <summary>
        /// The manifest is rewritten on every call. Extra switches follow the fixture's connection
        /// switches.
        /// </summary>
        private int Run(ProgramRunner runner, string database, string switches, out string output, params string[] steps)
        {
            runner.Write("m.xml", "<UpdateSteps productname=\"P\">" + string.Concat(steps) + "</UpdateSteps>");
            return runner.Run("-input m.xml " + standIn.Arguments(database) + " " + switches, out output);
        }

        /// <summary>
        /// Eight hex characters of a new GUID keep each test's database apart on the fixture the
        /// class shares.
        /// </summary>
        private static string NewDatabase()
        {
            return "Db" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// S2 is listed first but S1 runs first, and S1's files run by file step number: a.sql
        /// creates Entries, then b.sql fills it and raises the version to 2. S2 then reads version
        /// 2 against its required 1, so c.sql is skipped. Entries is read back from db, so the "USE
        /// GalveTix" batch did not move the inserts to another database.
        /// </summary>
        [Fact]
        public void MatchingStepsRunTheirFilesInOrderAndOthersAreSkipped()
        {
            string db = NewDatabase();
            standIn.Execute(db, "CREATE TABLE Settings (Value nvarchar(10)); INSERT INTO Settings VALUES ('1');");
            using (var runner = new ProgramRunner())
            {
                runner.Write("b.sql", "INSERT INTO Entries VALUES ('second');\nUPDATE Settings SET Value = '2';\nGO\n");
                runner.Write("a.sql", "USE GalveTix\nGO\nCREATE TABLE Entries (Text nvarchar(20));\nINSERT INTO Entries VALUES ('first');\ngo\n");
                runner.Write("c.sql", "INSERT INTO Entries VALUES ('skipped');\n");
                string version = "<VersionSQL>SELECT Value FROM Settings</VersionSQL>";
                int exitCode = Run(runner, db, "", out string output,
                    Step(2, "1", "", "", "filename=\"c.sql\"").Replace("<VersionSQL>SELECT '1' AS Value</VersionSQL>", version),
                    $"<SQL stepname=\"S1\" stepnumber=\"1\" requiredversion=\"1\">{version}<SQLFiles>" +
                    "<file filename=\"b.sql\" stepnumber=\"2\" /><file filename=\"a.sql\" stepnumber=\"1\" /></SQLFiles></SQL>");

                Assert.Equal(0, exitCode);
                Assert.Contains("\tStep S1 completed successfully.", output);
                Assert.Contains("\tDatabase version: 2\n\tThe database version differs: skipping step.", output);
                Assert.Contains("The update of P finished successfully.", output);
                Assert.Contains("Step S1 completed successfully.", runner.Read("m.log"));
                Assert.Equal("first;second", standIn.Query(db, "SELECT Text FROM Entries ORDER BY rowid"));
            }
        }

        /// <summary>
        /// The second batch fails and ends the run: the first batch's table stays, the third batch
        /// never runs, and the log quotes the failing statement. The SQLite error text is passed
        /// through to the output unchanged.
        /// </summary>
        [Fact]
        public void ASqlErrorStopsTheRunAndTheStatementIsLogged()
        {
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "CREATE TABLE Done (x int);\nGO\nINSERT INTO Missing VALUES (1);\nGO\nCREATE TABLE NotReached (x int);\n");
                string db = NewDatabase();
                int exitCode = Run(runner, db, "", out string output, Step(1, "1", "", "", "filename=\"a.sql\""));

                Assert.Equal(1, exitCode);
                Assert.Contains("\t\tError running file a.sql:\n\t\tSQLite Error 1: 'no such table: Missing'.", output);
                Assert.Contains("The update of P failed. See m.log for details.", output);
                Assert.Contains("SQL statement:\n\t\t\n\t\tINSERT INTO Missing VALUES (1);", runner.Read("m.log"));
                Assert.Throws<SqlException>(() => standIn.Query(db, "SELECT * FROM NotReached"));
            }
        }

        /// <summary>
        /// Adding "WHERE 0" makes the version query return no row, and the run fails right after
        /// printing the required version.
        /// </summary>
        [Fact]
        public void AVersionQueryWithoutARowFailsTheRun()
        {
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "SELECT 1;");
                int exitCode = Run(runner, NewDatabase(), "", out string output,
                    Step(1, "1", "", "", "filename=\"a.sql\"").Replace("AS Value", "AS Value WHERE 0"));
                Assert.Equal(1, exitCode);
                Assert.Contains("\tRequired version: 1\n\tThe update of P failed. See m.log for details.", output);
            }
        }

        /// <summary>
        /// Only PRINT text that starts with "mgswarning:" is kept; it is printed without that
        /// prefix, after the success line. -noprogress is accepted here even though the usage hides
        /// it.
        /// </summary>
        [Fact]
        public void WarningsPrintedByTheFilesComeAtTheEnd()
        {
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "PRINT 'mgswarning:Check the totals';\nGO\nPRINT 'not a warning';\n");
                Assert.Equal(0, Run(runner, NewDatabase(), "-noprogress", out string output, Step(1, "1", "", "", "filename=\"a.sql\"")));
                Assert.Contains("The update of P finished successfully.\nCheck the totals\n", output);
                Assert.DoesNotContain("not a warning", output);
            }
        }

        /// <summary>
        /// The step's attribute demands level 110, and its Compatibility element raises that to 120
        /// for its sqlversion. The fixture keeps its default version 11.0.2100.60. At level 100 the
        /// database fails whatever the element says. At level 110 it fails with sqlversion 11.0 but
        /// passes with 12.0, because the element then does not apply. The printed name for each
        /// level is SQL Server 2008 for 100 and 2011 for 110.
        /// </summary>
        [Theory]
        [InlineData(100, "99.0", 1)]
        [InlineData(110, "11.0", 1)]
        [InlineData(110, "12.0", 0)]
        public void TheDatabaseMustReachTheStepsCompatibilityLevel(int databaseLevel, string sqlVersion, int expected)
        {
            string db = NewDatabase();
            standIn.Execute(db, $"ALTER DATABASE [{db}] SET COMPATIBILITY_LEVEL = {databaseLevel}");
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "SELECT 1;");
                int exitCode = Run(runner, db, "", out string output, Step(1, "1", "mindbcompatabilitylevel=\"110\"",
                    $"<Compatibility sqlversion=\"{sqlVersion}\" mindbcompatibilitylevel=\"120\" />", "filename=\"a.sql\""));
                Assert.Equal(expected, exitCode);
                Assert.Contains($"\tDatabase compatibility level: SQL Server {(databaseLevel == 100 ? "2008" : "2011")} ({databaseLevel})", output);
                Assert.Equal(expected == 1, output.Contains("The database compatibility level is below the minimum: the update cannot continue."));
            }
        }

        /// <summary>
        /// Both ARL queries must return a row, and the installed query must return nonzero. A
        /// version of 4 fails where 5, matching arlversion, passes, and "0" installed or either
        /// query made rowless by "WHERE 0" fails as well.
        /// </summary>
        [Theory]
        [InlineData("0", "5", 1)]
        [InlineData("1", "4", 1)]
        [InlineData("1", "5", 0)]
        [InlineData("1 WHERE 0", "5", 1)]
        [InlineData("1", "5 WHERE 0", 1)]
        public void TheArlMustBeInstalledAtTheStepsVersion(string installed, string version, int expected)
        {
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "SELECT 1;");
                int exitCode = Run(runner, NewDatabase(), "", out string output, Step(1, "1", "arlrequired=\"true\" arlversion=\"5\"",
                    $"<ARLInstalledSQL>SELECT {installed}</ARLInstalledSQL><ARLVersionSQL>SELECT {version}</ARLVersionSQL>", "filename=\"a.sql\""));
                Assert.Equal(expected, exitCode);
                Assert.Equal(expected == 1, output.Contains("The ARL requirements of this step are not met."));
            }
        }

        /// <summary>
        /// The database holds Orders in schema Sales and Customers in dbo, and only Orders is
        /// reported. -donttestowner skips the check, so the same database passes.
        /// </summary>
        [Theory]
        [InlineData("", 1)]
        [InlineData("-donttestowner", 0)]
        public void ObjectsOutsideDboHaltTheRunUnlessTheTestIsSkipped(string switches, int expected)
        {
            string db = NewDatabase();
            standIn.Execute(db, "CREATE SCHEMA Sales; CREATE TABLE [Sales].Orders (Id int); CREATE TABLE [dbo].Customers (Id int);");
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "SELECT 1;");
                int exitCode = Run(runner, db, switches, out string output, Step(1, "1", "testobjectowners=\"true\"", "", "filename=\"a.sql\""));
                Assert.Equal(expected, exitCode);
                Assert.Equal(expected == 1, output.Contains("Testing that all objects are owned by dbo... Failed.\n\tObjects not owned by dbo:\n\t\tTable Orders owned by Sales\n"));
            }
        }

        /// <summary>
        /// The file's SELECT rows are copied into Target over a second connection. Without
        /// multiusermode that connection is refused with the single-user message, and nothing is
        /// copied. The test resets MULTI_USER first so its own query can connect whatever mode the
        /// run leaves behind.
        /// </summary>
        [Theory]
        [InlineData("multiusermode=\"true\"", 0, "1,a;2,")]
        [InlineData("", 1, "")]
        public void ABcpFileStepCopiesItsRowsOverASecondConnection(string multiUser, int expected, string copied)
        {
            string db = NewDatabase();
            standIn.Execute(db, "CREATE TABLE Source (Id int, Name nvarchar(10)); INSERT INTO Source VALUES (1, 'a'), (2, NULL); CREATE TABLE Target (Id int, Name nvarchar(10));");
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "SELECT Id, Name FROM Source;\n");
                int exitCode = Run(runner, db, "", out string output, Step(1, "1", "", "",
                    $"filename=\"a.sql\" performbcpoperation=\"true\" targettablename=\"Target\" {multiUser}"));
                Assert.Equal(expected, exitCode);
                Assert.Equal(expected == 1, output.Contains($"Database '{db}' is already open and can only have one user at a time."));
                standIn.Execute(db, $"ALTER DATABASE [{db}] SET MULTI_USER");
                Assert.Equal(copied, standIn.Query(db, "SELECT Id, Name FROM Target ORDER BY Id"));
            }
        }

        /// <summary>
        /// The test's own open connection exists during the run. -forcesingleuser reports and kills
        /// it, so using it afterwards throws. -nosingleuser leaves it working.
        /// </summary>
        [Theory]
        [InlineData("-forcesingleuser", false)]
        [InlineData("-nosingleuser", true)]
        public void ForceSingleUserKillsTheOtherConnections(string switches, bool staysOpen)
        {
            string db = NewDatabase();
            using (var other = standIn.Connect(db))
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "SELECT 1;");
                Assert.Equal(0, Run(runner, db, switches, out string output, Step(1, "1", "", "", "filename=\"a.sql\"")));
                Assert.Equal(!staysOpen, output.Contains("Found 1 existing connection(s).\nKilling connection: spid "));
                Exception error = Record.Exception(() => new SqlCommand("SELECT 1", other).ExecuteScalar());
                Assert.Equal(staysOpen, error == null);
            }
        }
    }
}
