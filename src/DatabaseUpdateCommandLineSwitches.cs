/*
 * Holds the database-update tool's command-line options as attributed properties, fills them
 * through a CommandLineParser, checks them, and builds a SQL Server connection string from them.
 * One lazily created instance is shared by the whole process through GetInstance, so other classes
 * read the same option values. ParseCommandLine must run before those reads if the values are to
 * reflect the command line. Several getters supply defaults when nothing was given.
 * SQLConnectionString can prefer a connection string stored in the local machine registry, and it
 * writes that string's catalog back into DatabaseName.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Data.SqlClient;

using GalveTix.CalbeMex;

namespace GalveTix.CalbeMex
{
    public class DatabaseUpdateCommandLineSwitches
    {
        /// <summary>
        /// The sole instance, created on the first GetInstance call and never replaced.
        /// </summary>
        private static DatabaseUpdateCommandLineSwitches switches;

        private bool m_Help;
        private string m_InputFileName;
        private string m_SQLServerName;
        private string m_DatabaseName;

        private DatabaseUpdateCommandLineSwitches()
        {
            // The static resource manager on CommandLineSwitchAttribute is set here and again in
            // ParseCommandLine, each time before a parser reads the attributes.
            CommandLineSwitchAttribute.ResourceManager = GalveTix.CalbeMex.Properties.Resources.ResourceManager;
        }

        public static DatabaseUpdateCommandLineSwitches GetInstance()
        {
            // Locking on the type object makes the null check and the creation one step, so
            // callers arriving together on first use get the same instance.
            lock (typeof(DatabaseUpdateCommandLineSwitches))
            {
                if (switches == null)
                {
                    switches = new DatabaseUpdateCommandLineSwitches();
                }

                return switches;
            }
        }

        [CommandLineSwitch("HelpSwitch1", "HelpSwitchDescription", true, "HelpSwitch2", "HelpSwitch3")]
        public bool Help
        {
            get { return m_Help; }
            set { m_Help = value; }
        }

        [CommandLineSwitch("ForceSingleUserSwitch", "ForceSingleUserSwitchDescription", true)]
        public bool ForceSingleUser {get; set; }

        [CommandLineSwitch("NoProgessSwitch", "NoProgessSwitch", false)]
        public bool NoProgress { get; set; }

        [CommandLineSwitch("InputFileNameSwitch", "InputFileNameSwitchDescription", true)]
        public string InputFileName
        {
            // Null becomes empty in both directions, so ParseCommandLine can spot a missing input
            // file by comparing with string.Empty.
            get { return m_InputFileName ?? string.Empty; }
            set { m_InputFileName = value ?? string.Empty; }
        }

        [CommandLineSwitch("LogFileNameSwitch", "LogFileNameSwitchDescription", true)]
        public string LogFileName {get; set; }

        [CommandLineSwitch("NoSingleUserSwitch", "NoSingleUserSwitchDescription", true)]
        public bool NoSingleUser {get; set; }

        [CommandLineSwitch("DontTestOwnerSwitch", "DontTestOwnerSwitchDescription", false)]
        public bool DontTestOwner {get; set; }

        [CommandLineSwitch("SQLServerNameSwitch", "SQLServerNameSwitchDescription", true)]
        public string SQLServerName
        {
            // An unset or empty value reads as ".", which SQL Server clients take as the local
            // default instance. The field itself stays empty, so SQLConnectionString can still
            // tell that no server was given.
            get { if (string.IsNullOrEmpty(m_SQLServerName)) { return "." ; } 
                return m_SQLServerName; }
            set { m_SQLServerName = value; }
        }

        [CommandLineSwitch("DatabaseNameSwitch", "DatabaseNameSwitchDescription", true)]
        public string DatabaseName
        {
            // An unset or empty value reads as a fixed default name, but the field keeps its null
            // or empty value, and ParseCommandLine and SQLConnectionString examine the field
            // directly.
            get { if (string.IsNullOrEmpty(m_DatabaseName)) { return "GalveTix"; } 
                return m_DatabaseName; }
            set { m_DatabaseName = value; }
        }

        [CommandLineSwitch("SQLUserNameSwitch", "SQLUserNameSwitchDescription", true)]
        public string SQLUserName {get; set; }

        [CommandLineSwitch("SQLUserPasswordSwitch", "SQLUserPasswordSwitchDescription", true)]
        public string SQLUserPassword {get; set; }

        /// <summary>
        /// The string is rebuilt on every read, and a read can change DatabaseName, so read this
        /// before relying on DatabaseName when the registry path applies.
        /// </summary>
        public string SQLConnectionString
        {
            get
            {
                SqlConnectionStringBuilder ConnectionString = new SqlConnectionStringBuilder();

                string GalveTixSqlConnectionString = null;
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;

                // The registry key is optional. When the key or its value is missing, the string
                // stays null or empty and the explicit branch below builds the connection string
                // instead.
                rk = rk.OpenSubKey("SOFTWARE\\GalveTix Corp\\GalveTix\\Reporter\\CurrentVersion");
                if (rk != null)
                {
                    GalveTixSqlConnectionString = rk.GetValue("DatabaseConnectionString", string.Empty).ToString();
                }

                // The stored string is used only when no server name was supplied; a supplied
                // server name always forces the explicit branch.
                if (!string.IsNullOrEmpty(GalveTixSqlConnectionString) && string.IsNullOrEmpty(m_SQLServerName))
                {
                    try
                    {
                        GalveTixSqlConnectionString += ";Pooling=false;";
                        // The Driver clause is stripped because SqlConnectionStringBuilder throws
                        // on keywords it does not support, which would fall into the catch below.
                        GalveTixSqlConnectionString = Regex.Replace(GalveTixSqlConnectionString, "Driver={SQL Server};", "", RegexOptions.IgnoreCase);

                        if (rk != null)
                        {
                            ConnectionString.ConnectionString = GalveTixSqlConnectionString;

                            if (!string.IsNullOrEmpty(m_DatabaseName))
                            {
                                // An explicit database name overrides the catalog in the stored
                                // string.
                                ConnectionString.InitialCatalog = DatabaseName;
                            }
                            else
                            {
                                // Otherwise the stored catalog is copied into DatabaseName for
                                // later readers. An empty catalog leaves the field empty, so the
                                // getter falls back to its default.
                                DatabaseName = ConnectionString.InitialCatalog;
                            }
                        }
                    }

                    catch 
                    {
                        // Any failure while applying the stored string produces an empty
                        // connection string rather than an exception.
                        ConnectionString.ConnectionString = "";
                    }
                }
                else
                {
                    // Example: with no registry value, server db1 and no user name, the result
                    // holds Data Source=db1, Pooling=False, the default catalog and Integrated
                    // Security=True.
                    ConnectionString.DataSource = SQLServerName;
                    ConnectionString.Pooling = false;
                    ConnectionString.InitialCatalog = DatabaseName;

                    // Windows authentication is used when no user name is given, and in that case
                    // any password is ignored.
                    if (SQLUserName == null || SQLUserName == string.Empty)
                    {
                        ConnectionString.IntegratedSecurity = true;
                    }
                    else
                    {
                        ConnectionString.IntegratedSecurity = false;
                        ConnectionString.UserID = SQLUserName;
                        // A null password leaves the builder's Password unset, while an empty
                        // password is applied as given.
                        if (SQLUserPassword != null)
                        {
                            ConnectionString.Password = SQLUserPassword;
                        }
                    }
                }

                return ConnectionString.ConnectionString;
            }
        }

        /// <summary>
        /// Returns true when the switches parse and pass the checks. A help request also returns
        /// true with Help set, so callers must check Help before going on.
        /// </summary>
        public bool ParseCommandLine(string p_CommandLine)
        {
            CommandLineSwitchAttribute.ResourceManager = GalveTix.CalbeMex.Properties.Resources.ResourceManager;
            CommandLineParser parser = new CommandLineParser(this);

            parser.Parse(p_CommandLine, false);
            bool OK = (parser.UnmatchedSwitches.Length == 0);
            // An unrecognised switch prints the error and the usage text, and the else-if chain
            // below is skipped. The log-name and database-name steps at the end still run.
            if (OK == false)
            {
                consoleOutput("{0}", GalveTix.CalbeMex.Properties.Resources.MsgCommandLineError);
                consoleOutput("");
                consoleOutput("{0}", parser.Usage);
            }

            else if ((Help == true) || (p_CommandLine.Trim() == string.Empty) || InputFileName == string.Empty)
            {
                // A blank command line or a missing input file name is treated as a help request,
                // not as an error.
                m_Help = true;
                consoleOutput("{0}", parser.Usage);
            }

            else
                if (File.Exists(InputFileName) == false)
                {
                    // The resource string serves as the format, with the file name as its
                    // argument.
                    consoleOutput(GalveTix.CalbeMex.Properties.Resources.MsgFileDoesNotExist, InputFileName);
                    consoleOutput("");
                    consoleOutput("{0}", parser.Usage);
                    OK = false;
                }

           else if ((ForceSingleUser == true) && (NoSingleUser == true))
            {
                // ForceSingleUser and NoSingleUser cannot both be given; the message names both
                // switches and the help switch.
                consoleOutput(
                    GalveTix.CalbeMex.Properties.Resources.FenlerenForceSingleUserAndNoSingleUserCannotBothSpecified,
                    GalveTix.CalbeMex.Properties.Resources.ForceSingleUserSwitch,
                    GalveTix.CalbeMex.Properties.Resources.NoSingleUserSwitch,
                    GalveTix.CalbeMex.Properties.Resources.HelpSwitch2);
                consoleOutput("");
                OK = false;
            }

            if (LogFileName == string.Empty || LogFileName == null)
            {
                LogFileName = Path.GetFileNameWithoutExtension(InputFileName) + ".log";
            }

            // Only a database name that was given but is blank counts as an error; an absent
            // (null) name leaves the getter's default in force.
            if (m_DatabaseName != null)
            {
                if (m_DatabaseName.Trim() == string.Empty)
                {
                    consoleOutput(
                        GalveTix.CalbeMex.Properties.Resources.FenlerenDatabaseNotSpecified,
                        GalveTix.CalbeMex.Properties.Resources.DatabaseNameSwitch);
                    consoleOutput("");
                    OK = false;
                }
            }

            return OK;
        }

        /// <summary>
        /// All user-facing output goes to the console through the shared LogWriter.
        /// </summary>
        private void consoleOutput(string format, params object[] args)
        {
            LogWriter.GetInstance().WriteLineToConsole(format, args);
        }
    }
}
