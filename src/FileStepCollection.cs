/*
 * Holds the SQL file steps of one update step, keyed and run in step-number order. LoadFileSteps
 * fills the list from an XML node, rejects duplicate step numbers and then checks that every
 * referenced file exists. Execute then runs the steps on a connection and stops at the first one
 * that fails. When the database is set to use single-user mode by default, Execute switches
 * between single-user and multi-user mode before each step, as the step requires. Logging and
 * user-mode state come from shared singletons.
 */
using System;
using System.Collections;
using System.Xml;

using GalveTix.CalbeMex.Properties;
using System.Data.SqlClient;

namespace GalveTix.CalbeMex
{
    public class FileStepCollection
    {
        /// <summary>
        /// The SortedList is keyed by step number, so steps run in numeric order, not in the order
        /// they appear in the XML.
        /// </summary>
        private SortedList fileSteps;
        private string m_StepName;
        LogWriter LogFile = LogWriter.GetInstance();
        UserModeHelper DbUserModeHelper = UserModeHelper.GetInstance();

        public FileStepCollection(string p_StepName)
        {
            fileSteps = new SortedList();
            m_StepName = p_StepName;
        }

        /// <summary>
        /// A second step with the same number is logged and refused, and false is returned; the
        /// first step stays in place.
        /// </summary>
        public bool Add(FileStep p_FileStep)
        {
            if (fileSteps.ContainsKey(p_FileStep.StepNumber)) {
                LogFile.WriteLine(Resources.FailureAddingFileStep, p_FileStep.FileName, m_StepName);
                return false;
            }
            fileSteps.Add(p_FileStep.StepNumber, p_FileStep);

            return true;
        }

        /// <summary>
        /// Loading stops at the first duplicate, and the file check runs only when every node was
        /// added.
        /// </summary>
        public bool LoadFileSteps(XmlNode stepNode)
        {
            bool retVal = true;

            try {
                XmlNodeList nodes = stepNode.SelectNodes("SQLFiles/file");
                foreach (XmlNode node in nodes) {
                    retVal = this.Add(new FileStep(node));
                    if (!retVal) {
                        break;
                    }
                }
                if (retVal) {
                    retVal = CheckAllFileStepSourceFilesExists();
                }
            } catch (Exception ex) {
                // Any exception makes the load fail; the message is written to both outputs, and
                // the stack trace only to the log file.
                retVal = false;
                LogFile.WriteLine(Resources.ErrorLoadingFileSteps, m_StepName);
                LogFile.WriteLine(ex.Message);
                LogFile.WriteLine("");
                LogFile.WriteLineToFile(ex.StackTrace);
                LogFile.WriteLineToFile("");
            }

            return retVal;
        }

        /// <summary>
        /// The local flag records whether a missing file was found, so the header is logged once,
        /// before the first missing file, and the result is the flag's inverse.
        /// </summary>
        private bool CheckAllFileStepSourceFilesExists()
        {
            bool bRetVal = false;
            foreach (FileStep fileStep in fileSteps.Values) {
                if (!System.IO.File.Exists(fileStep.FileName)) {
                    if (!bRetVal) {
                        bRetVal = true;
                        LogFile.WriteLine(Resources.ErrorLoadingFileSteps, m_StepName);
                    }
                    LogFile.Indent();
                    LogFile.WriteLine(Resources.MsgFileDoesNotExist, fileStep.FileName);
                    LogFile.Outdent();
                }
            }

            return bRetVal == false;
        }

        public bool Execute(System.Data.SqlClient.SqlConnection p_SqlConnection)
        {
            bool bRetVal = true;

            try {
                foreach (FileStep fileStep in fileSteps.Values) {

                    // A step marked ForceMultiUserMode switches a single-user database to
                    // multi-user, and a later unmarked step switches it back; nothing is switched
                    // when single-user is not the default.
                    if (DbUserModeHelper.IsSingleUserModeDefault) {
                        if ((DbUserModeHelper.IsCurrentlySingleUserMode) && fileStep.ForceMultiUserMode) {
                            LogFile.WriteLine(Resources.ToggleToMultiUserMode);
                            DbUserModeHelper.SetDatabaseMultiUser(p_SqlConnection);
                        } else if ((! DbUserModeHelper.IsCurrentlySingleUserMode) && ! fileStep.ForceMultiUserMode) {
                            LogFile.WriteLine(Resources.ToggleToSingleUserMode);
                            DbUserModeHelper.SetDatabaseSingleUser(p_SqlConnection, false);
                        }
                    }

                    // The first failing step ends the run, and the steps after it are not
                    // executed.
                    if (!fileStep.Execute(p_SqlConnection)) {
                        bRetVal = false;
                        break;
                    }
                }
            }
            catch (Exception ex) {
                LogWriter.GetInstance().WriteLine(ex.Message);
                LogWriter.GetInstance().WriteLineToFile(ex.StackTrace);
                return false;
            }

            return bRetVal;
        }
    }
}
