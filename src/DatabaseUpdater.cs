using System;
using System.Data.SqlClient;
using GalveTix.CalbeMex.Properties;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace GalveTix.CalbeMex
{
    /// <summary>
    /// Database Upgrade Assistant 
    /// Summary description for DataBaseUpdater.
    /// </summary>
    public class DatabaseUpdater
    {
        /// <summary>
        /// Server info messages starting with this prefix are matched case-insensitively after
        /// lowercasing. They are collected and logged after the run with the prefix removed, so
        /// "MGSWARNING:low space" logs "low space".
        /// </summary>
        private const string c_Warningprefix = @"mgswarning:";

        private UpdateStepCollection UpdateSteps;
        private List<string> m_InfoWarnings = new List<string>();
        private LogWriter LogFile = LogWriter.GetInstance();

        private DatabaseUpdateCommandLineSwitches switches
            = DatabaseUpdateCommandLineSwitches.GetInstance();

        #region Execute call command methods

        /// <summary>
        /// Default Constructor for DatabaseUpdater.
        /// </summary>
        public DatabaseUpdater()
        {
            // create a new collection of updatesteps
            UpdateSteps = new UpdateStepCollection();
        }

        /// <summary>
        /// Processes the command line arguments and execute calls the
        /// models command methods that are appropriate.
        /// </summary>
        /// <param name="p_CommandLineArgs">The command line arguments provided by the user.</param>
        /// <param name="p_StandardOutput">The standard output of the application.</param>
        /// <param name="p_StandardError">The standard error the application.</param>
        public bool Execute(string[] p_CommandLineArgs, TextWriter p_StandardOutput, TextWriter p_StandardError)
        {
            // This is the overall result. It is false for a bad command line, a failed manifest
            // load, a missing or rejected connection string, or a failed step run. When Help is
            // set, the parse result is returned and nothing runs.
            bool commandLineParsedOk = true;

            // regenerate the raw commandline
            string commandLine = reconstructCommandLine(p_CommandLineArgs);

            // try and instantiate the command line switches
            commandLineParsedOk = switches.ParseCommandLine(commandLine);

            if (commandLineParsedOk && switches.Help == false)
            {
                // The log is opened only when steps will run. The finally block still writes the
                // collected warnings and closes the log if loading or execution throws.
                LogFile.LoadFile(switches.LogFileName);

                try
                {
                    // Try and load the file
                    // if it worked
                    if ((commandLineParsedOk = UpdateSteps.Load(switches.InputFileName)) == true)
                    {
                        // create the sql connection object.
                        SqlConnection sqlConnection = null;

                        if ((commandLineParsedOk = CreateSQLConnection(out sqlConnection)) == true)
                        {
                            // Hook up the event that handles the database info messages
                            sqlConnection.InfoMessage += sqlConnection_InfoMessage;

                            commandLineParsedOk = UpdateSteps.Execute(sqlConnection, switches.ForceSingleUser);
                        }
                    }
                }
                finally
                {
                    // Logs any messages generated
                    LogMessages();

                    LogFile.Close();
                }
            }

            return commandLineParsedOk;
        }

        void sqlConnection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            // if message starts with warning prefix collect for logging later
            if (e.Message.ToLower().StartsWith(c_Warningprefix))
            {
                // Strip off the warning to reveal the message
                m_InfoWarnings.Add(e.Message.Substring(c_Warningprefix.Length));
            }
        }

        /// <summary>
        /// Log messages collected from SQL server.
        /// </summary>
        private void LogMessages()
        {
            // for each info message from sql server log it
            foreach (string message in m_InfoWarnings)
            {
                LogFile.WriteLine(message);
            }
        }

        /// <summary>
        /// Returns false with a null connection when the connection string is null, empty, or
        /// rejected by the SqlConnection constructor. The same error line is logged in both cases.
        /// </summary>
        private bool CreateSQLConnection(out SqlConnection p_SqlConnection)
        {
            bool ret = true;

            string connectionString = switches.SQLConnectionString;

            if (connectionString != null && connectionString != String.Empty)
            {
                try
                {
                    // Create a new connection
                    p_SqlConnection = new SqlConnection(connectionString);
                }
                // Catch any error
                catch (Exception)
                {
                    ret = false;
                    p_SqlConnection = null;
                    // Output error message
                    LogFile.WriteLine(Resources.ErrorReadingConnectionString);
                }
            }
            else
            {
                ret = false;
                p_SqlConnection = null;
                // Output error message
                LogFile.WriteLine(Resources.ErrorReadingConnectionString);
            }
            return ret;
        }

        /// <summary>
        /// reconstruct the command line string after grabbing the array of command line arguments from main
        /// </summary>
        /// <param name="commandLineArgs"></param>
        /// <returns></returns>
        private static string reconstructCommandLine(string[] commandLineArgs)
        {
            // Arguments containing a space or tab are wrapped in quotes so they stay one token,
            // and every argument gets a leading space. For example, {"-in", "my file.xml"} becomes
            // " -in \"my file.xml\"".
            StringBuilder builder = new StringBuilder();

            foreach (string commandLineArg in commandLineArgs)
            {
                if (commandLineArg.IndexOfAny(new char[] { ' ', '\t' }) >= 0)
                {
                    builder.AppendFormat(" \"{0}\"", commandLineArg);
                }
                else
                {
                    builder.AppendFormat(" {0}", commandLineArg);
                }
            }



            return builder.ToString();
        }

        #endregion
    }
}
