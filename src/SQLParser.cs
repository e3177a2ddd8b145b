/*
 * Splits a SQL script file into batches at lines that consist of GO alone, and retargets USE lines
 * and creation-name SET lines to the database chosen on the command line. It reads DatabaseName
 * from the shared DatabaseUpdateCommandLineSwitches instance, so the command line should be parsed
 * before calling.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalveTix.CalbeMex
{
    /// <summary>
    /// This class depends on the script having GO between statements.
    /// </summary>
    public static class SQLParser
    {
        public static StringCollection SplitFileIntoSQLStatements(string p_FileName)
        {
            StringCollection ResultCollection = new StringCollection();
            StreamReader SqlFileReader = new StreamReader(p_FileName);

            try
            {
                StringBuilder CurrentSqlStatement = new StringBuilder();
                string l_CurrentLine;
                // Each line is checked against the four patterns before the GO test. A line that
                // matches a pattern anywhere is replaced whole, so any other text on it is
                // dropped.
                while ((l_CurrentLine = SqlFileReader.ReadLine()) != null)
                {
                    Match DbCheckResult = Regex.Match(l_CurrentLine, @"(USE)\s+\[?(GalveTix)\]?.*", RegexOptions.IgnoreCase);
                    Match DwCheckResult = Regex.Match(l_CurrentLine, @"(USE)\s+\[?(FNMPDataWarehouse)\]?.*", RegexOptions.IgnoreCase);
                    Match DbSetCheckResult = Regex.Match(l_CurrentLine, @"SET @fenlerenDatabaseCreateName = 'GalveTix'", RegexOptions.IgnoreCase);
                    Match DwSetCheckResult = Regex.Match(l_CurrentLine, @"SET @fenlerenDatabaseCreateName = 'FNMPDataWarehouse'", RegexOptions.IgnoreCase);

                    if (DbCheckResult.Success || DwCheckResult.Success)
                    {
                        string TargetDatabaseName = DatabaseUpdateCommandLineSwitches.GetInstance().DatabaseName;
                        // Closing brackets are doubled to keep the name inside the bracketed
                        // identifier; for example a]b becomes USE [a]]b];.
                        l_CurrentLine = @"USE [" + TargetDatabaseName.Replace("]","]]") + @"];";
                        CurrentSqlStatement.AppendLine(l_CurrentLine);
                    }

                    else
                        if (DbSetCheckResult.Success || DwSetCheckResult.Success)
                        {
                            string TargetDatabaseName = DatabaseUpdateCommandLineSwitches.GetInstance().DatabaseName;
                            // Single quotes are doubled to keep the name inside the string
                            // literal.
                            l_CurrentLine = @"SET @fenlerenDatabaseCreateName = '" + TargetDatabaseName.Replace("'", "''") + @"'";
                            CurrentSqlStatement.AppendLine(l_CurrentLine);
                        }

                    else
                            if (l_CurrentLine.ToUpper().Trim() != "GO")
                            {
                                CurrentSqlStatement.AppendLine(l_CurrentLine);
                            }
                            else
                            {
                                // Consecutive GO lines add nothing because the builder is empty. A
                                // batch made only of blank lines is still added, since each blank
                                // line adds a line break.
                                if (CurrentSqlStatement.ToString() != "" && CurrentSqlStatement.ToString() != string.Empty)
                                {
                                    ResultCollection.Add(CurrentSqlStatement.ToString());
                                }
                                CurrentSqlStatement = new StringBuilder();
                            }
                }

                // Text after the last GO becomes the final batch; for example, lines A, GO, B
                // yield two entries.
                if (CurrentSqlStatement.ToString() != "" && CurrentSqlStatement.ToString() != string.Empty)
                {
                    ResultCollection.Add(CurrentSqlStatement.ToString());
                }
            }
            finally
            {
                // The reader is closed even when reading throws.
                SqlFileReader.Close();
            }

            return ResultCollection;
        }

    }
}
