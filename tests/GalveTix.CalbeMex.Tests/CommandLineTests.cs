/*
 * Runs the built program through ProgramRunner, each case in its own temporary folder, and checks
 * the exit code and the printed text. Giving no arguments or asking for help prints the usage and
 * exits with 0. Errors on the command line or in the manifest exit with 1 and print a message
 * first, and for some command-line errors the usage follows the message.
 */
using Xunit;

namespace GalveTix.CalbeMex.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// An empty line and each of the three help switches all print the usage. Each documented
        /// switch must appear with its leading tab and a trailing space, and -noprogress and
        /// -donttestowner must stay hidden even though UpdateRunTests passes them.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("-help")]
        [InlineData("-h")]
        [InlineData("-?")]
        public void UsageListsEveryDocumentedSwitch(string arguments)
        {
            using (var runner = new ProgramRunner())
            {
                Assert.Equal(0, runner.Run(arguments, out string output));
                Assert.StartsWith("Usage:", output);
                foreach (var name in new[] { "help", "h", "?", "forcesingleuser", "input", "log", "nosingleuser", "server", "database", "user", "password" })
                    Assert.Contains("\t-" + name + " ", output);
                Assert.DoesNotContain("-noprogress", output);
                Assert.DoesNotContain("-donttestowner", output);
            }
        }

        /// <summary>
        /// The last argument says whether the usage follows the message: only the unknown switch
        /// and the missing input file print it. m.xml is written for every case, so the last two
        /// cases get past the input check and fail on the switch pair or on a database name that is
        /// only a space.
        /// </summary>
        [Theory]
        [InlineData("-bogus", "Error: unknown switch on the command line.", true)]
        [InlineData("-input missing.xml", "The file missing.xml does not exist.", true)]
        [InlineData("-input m.xml -forcesingleuser -nosingleuser", "The -forcesingleuser and -nosingleuser switches cannot both be specified. Use -h for help.", false)]
        [InlineData("-input m.xml -database \" \"", "No database name given with -database.", false)]
        public void CommandLineErrorsExitWithOne(string arguments, string message, bool usage)
        {
            using (var runner = new ProgramRunner())
            {
                runner.Write("m.xml", "<UpdateSteps productname=\"P\" />");
                Assert.Equal(1, runner.Run(arguments, out string output));
                Assert.StartsWith(message, output);
                Assert.Equal(usage, output.Contains("Usage:"));
            }
        }

        /// <summary>
        /// Each manifest breaks one rule: two steps share step number 1, a file step names
        /// gone.sql, which is never written, or a bulk-copy file step has no target table name.
        /// </summary>
        [Theory]
        [InlineData("<SQL stepname=\"A\" stepnumber=\"1\" requiredversion=\"1\"><VersionSQL>x</VersionSQL></SQL>"
            + "<SQL stepname=\"B\" stepnumber=\"1\" requiredversion=\"1\"><VersionSQL>x</VersionSQL></SQL>",
            "Failed to add update step B: its step number is already used.")]
        [InlineData("<SQL stepname=\"A\" stepnumber=\"1\" requiredversion=\"1\"><VersionSQL>x</VersionSQL>"
            + "<SQLFiles><file filename=\"gone.sql\" stepnumber=\"1\" /></SQLFiles></SQL>",
            "Error loading the file steps of step A.\n\tThe file gone.sql does not exist.")]
        [InlineData("<SQL stepname=\"A\" stepnumber=\"1\" requiredversion=\"1\"><VersionSQL>x</VersionSQL>"
            + "<SQLFiles><file filename=\"a.sql\" stepnumber=\"1\" performbcpoperation=\"true\" /></SQLFiles></SQL>",
            "Error loading the file steps of step A.\nBCP operation specified with no target table name")]
        public void ManifestErrorsExitWithOne(string steps, string message)
        {
            using (var runner = new ProgramRunner())
            {
                runner.Write("a.sql", "select 1;");
                runner.Write("m.xml", "<UpdateSteps productname=\"P\">" + steps + "</UpdateSteps>");
                Assert.Equal(1, runner.Run("-input m.xml", out string output));
                // Carriage returns are removed so the multi-line messages compare equal on any
                // platform. The log m.log must hold at least the first line of each message.
                Assert.Equal(message, output.Trim().Replace("\r", ""));
                Assert.Contains(message.Split('\n')[0], runner.Read("m.log"));
            }
        }
    }
}
