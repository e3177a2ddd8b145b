/*
 * Runs one SQL script file named by a manifest XML node against a database. Each statement is
 * either executed directly or run as a query whose rows are bulk-copied into a target table. The
 * constructor reads the node's attributes, and Execute picks the path from PerformBCPOperation.
 * Both paths split the file with SQLParser, log through the LogWriter instance, report progress as
 * a whole-number percentage and stop at the first SqlException. The result is true unless a
 * statement raised a SqlException, so a file with no statements also returns true.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Data;
using System.Collections.Specialized;
using System.Data.Common;
using GalveTix.CalbeMex.Properties;

namespace GalveTix.CalbeMex
{
    /// 
    /// This is a step within an update step that represents a file to be
    /// opened and the contents run as SQL statements
    /// 
    public class FileStep
    {
        private string m_FileName;
        private int m_StepNumber;

        /// <summary>
        /// Logger taken from LogWriter.GetInstance; the progress and error output of both execution
        /// paths goes through it.
        /// </summary>
        LogWriter LogFile = LogWriter.GetInstance();
        public FileStep(XmlNode p_XmlNode)
        {
            // filename and stepnumber are required: GetNamedItem returns null for a missing
            // attribute, so reading Value then throws. stepnumber must also parse as an int.
            FileName = p_XmlNode.Attributes.GetNamedItem("filename").Value;
            StepNumber = Convert.ToInt32(p_XmlNode.Attributes.GetNamedItem("stepnumber").Value);

            // Optional; when absent, ForceMultiUserMode keeps its default of false.
            // Convert.ToBoolean accepts only true or false text, in any letter case, and throws
            // FormatException for anything else.
            if (p_XmlNode.Attributes["multiusermode"] != null)
                ForceMultiUserMode = Convert.ToBoolean(p_XmlNode.Attributes["multiusermode"].Value);

            if (p_XmlNode.Attributes["performbcpoperation"] != null)
                PerformBCPOperation = Convert.ToBoolean(p_XmlNode.Attributes["performbcpoperation"].Value);

            // performbcpoperation is parsed first because this check depends on it.
            // targettablename is read only for a bulk-copy step, where it is mandatory; on a plain
            // step it is ignored and TargetTableName stays null.
            if ((PerformBCPOperation) && (p_XmlNode.Attributes["targettablename"] != null))
                TargetTableName = p_XmlNode.Attributes["targettablename"].Value;
            else if (PerformBCPOperation)
                throw new Exception("BCP operation specified with no target table name");
        }

        #region Properties
        public string FileName
        {
            get
            {
                return m_FileName;
            }

            set
            {
                m_FileName = value;
            }
        }

        public int StepNumber
        {
            get
            {
                return m_StepNumber;
            }
            set
            {
                m_StepNumber = value;
            }
        }

        public bool ForceMultiUserMode { get; private set; }

        public bool PerformBCPOperation { get; private set; }

        public string TargetTableName { get; private set; }
        #endregion

        #region Methods

        /// 
        /// This will go through the specified file and run the statements within
        /// 
        public bool Execute(SqlConnection p_SqlConnection)
        {
            // Both paths stop at the first failing statement and return false; otherwise they
            // return true.
            if (PerformBCPOperation)
                return ExecuteBCP(p_SqlConnection);
            else
                return ExecuteNonBCP(p_SqlConnection);
        }

        /// 
        /// This will execute the the specified file using the traditional method
        /// 
        private bool ExecuteNonBCP(SqlConnection p_SqlConnection)
        {
            bool returnValue = true;

            StringCollection SQLStatements = SQLParser.SplitFileIntoSQLStatements(FileName);

            int NumberOfSQLStatements = SQLStatements.Count;
            int SQLStatementNumber = 0;
            int PercentComplete = 0;

            // The initial 0% line appears only when progress output is enabled.
            if (DatabaseUpdateCommandLineSwitches.GetInstance().NoProgress == false)
                LogFile.WritePercentComplete(Resources.PercentComplete, FileName, PercentComplete);

            LogFile.WriteLineToFile(Resources.RunningFileStep, FileName);
            foreach (string SQLStatement in SQLStatements)
            {
                // Each statement gets its own command on the caller's connection, which must
                // already be open for ExecuteNonQuery to work.
                SqlCommand ExecuteSQLStatment = new SqlCommand(SQLStatement, p_SqlConnection);

                // Never timeout
                ExecuteSQLStatment.CommandTimeout = 0;

                // Try to run the statement
                try
                {
                    ExecuteSQLStatment.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    // Only SqlException is handled here; any other exception type leaves the
                    // method. The error is logged indented, with the stack trace and the failing
                    // statement, and then the loop breaks so later statements in the file never
                    // run.
                    LogFile.Indent();
                    LogFile.WriteLine("");
                    LogFile.WriteLine(Resources.FileStepError, FileName);
                    LogFile.WriteLine(ex.Message);
                    LogFile.WriteLine("");
                    LogFile.WriteLineToFile(Resources.StackTrace);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(ex.StackTrace);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(Resources.SQLStatement);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(SQLStatement);
                    LogFile.WriteLineToFile("");
                    LogFile.Outdent();
                    returnValue = false;
                    break;
                }

                SQLStatementNumber += 1;
                // Convert.ToInt32 on a decimal rounds halves to even. With 8 statements, 1/8 gives
                // 12.5 and prints 12, while 3/8 gives 37.5 and prints 38. With 3 statements the
                // sequence is 33, 67, 100.
                int CurrentPercent = Convert.ToInt32(((decimal)SQLStatementNumber / (decimal)NumberOfSQLStatements) * 100);
                if (CurrentPercent != PercentComplete)
                {
                    PercentComplete = CurrentPercent;

                    // A line is written only when the rounded value changes. A 1000-statement file
                    // stays at 0 through the fifth statement, because 0.5 rounds to 0, and moves
                    // to 1 at the sixth. With NoProgress set, only the final 100 is written.
                    if (DatabaseUpdateCommandLineSwitches.GetInstance().NoProgress == false || PercentComplete == 100)
                        LogFile.WritePercentComplete(Resources.PercentComplete, FileName, PercentComplete);
                }
            }

            // This runs both after a full pass and after a break.
            LogFile.WriteLineToConsole(String.Empty);


            return returnValue;
        }

        ///
        /// This will execute the specified file using a BCP methods
        /// 
        private bool ExecuteBCP(SqlConnection p_SqlConnection)
        {
            bool returnValue = true;

            StringCollection SQLStatements = SQLParser.SplitFileIntoSQLStatements(FileName);

            int NumberOfSQLStatements = SQLStatements.Count;
            int SQLStatementNumber = 0;
            int PercentComplete = 0;

            if (DatabaseUpdateCommandLineSwitches.GetInstance().NoProgress == false)
                LogFile.WritePercentComplete(Resources.PercentComplete, FileName, PercentComplete);


            LogFile.WriteLineToFile(Resources.RunningFileStep, FileName);
            foreach (string SQLStatement in SQLStatements)
            {
                // Create a command and point the source connection to the SQLStatement
                DbCommand sourceCommand = p_SqlConnection.CreateCommand();
                sourceCommand.CommandType = CommandType.Text;
                sourceCommand.CommandText = SQLStatement;

                // Never timeout
                sourceCommand.CommandTimeout = 0;

                // Initialize the SQLBulkCopy connection to the target SQL Server
                SqlConnection targetConnection = null;
                DbDataReader dataReader = null;

                // Try to run the statement
                try
                {
                    // Create a DataReader initialized with the results of the source command
                    dataReader = sourceCommand.ExecuteReader();

                    // Open the destination connection and create the SQLBulkCopy object using the connection string
                    DatabaseUpdateCommandLineSwitches databaseUpgradeCommandLineSwitches = DatabaseUpdateCommandLineSwitches.GetInstance();
                    var targetSqlConnectionString = databaseUpgradeCommandLineSwitches.SQLConnectionString;
                    // The destination is a separate connection built from the SQLConnectionString
                    // switch, so the source and target can differ. A new target connection is
                    // opened and closed for each statement.
                    targetConnection = new SqlConnection(targetSqlConnectionString);
                    targetConnection.Open();
                    // KeepIdentity inserts the source's identity values instead of letting the
                    // target generate new ones. The null argument means no external transaction.
                    SqlBulkCopy sqlCopy = new SqlBulkCopy(targetConnection, SqlBulkCopyOptions.KeepIdentity, null);

                    // Rows are sent in batches of 10,000, and each copy may take up to 3600
                    // seconds. The source command, by contrast, has no timeout.
                    sqlCopy.BatchSize = 10000;
                    sqlCopy.BulkCopyTimeout = 3600;
                    sqlCopy.DestinationTableName = TargetTableName;
                    sqlCopy.NotifyAfter = 1;

                    // Perform the insert
                    sqlCopy.WriteToServer(dataReader);

                    // Closing the reader lets the source connection accept the next statement's
                    // reader, since a connection without MARS allows only one open reader.
                    sqlCopy.Close();
                    targetConnection.Close();
                    dataReader.Close();
                }
                catch (SqlException ex)
                {
                    // Uses the same reporting and break as the plain path. A SqlException from
                    // reading the source, opening the target or writing rows all lands here.
                    LogFile.Indent();
                    LogFile.WriteLine("");
                    LogFile.WriteLine(Resources.FileStepError, FileName);
                    LogFile.WriteLine(ex.Message);
                    LogFile.WriteLine("");
                    LogFile.WriteLineToFile(Resources.StackTrace);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(ex.StackTrace);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(Resources.SQLStatement);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(SQLStatement);
                    LogFile.WriteLineToFile("");
                    LogFile.Outdent();
                    returnValue = false;
                    break;
                }

                SQLStatementNumber += 1;
                // Same half-to-even rounding and change-only output as in ExecuteNonBCP.
                int CurrentPercent = Convert.ToInt32(((decimal)SQLStatementNumber / (decimal)NumberOfSQLStatements) * 100);
                if (CurrentPercent != PercentComplete)
                {
                    PercentComplete = CurrentPercent;

                    if (DatabaseUpdateCommandLineSwitches.GetInstance().NoProgress == false || PercentComplete == 100)
                        LogFile.WritePercentComplete(Resources.PercentComplete, FileName, PercentComplete);
                }
            }

            LogFile.WriteLineToConsole(String.Empty);


            return returnValue;
        }

        #endregion
    }

}
