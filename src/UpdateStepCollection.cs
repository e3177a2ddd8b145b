/*
 * Loads the update steps of one product from an XML file and runs them in step-number order on a
 * database connection. Load reads the product name from the root element, then turns each SQL node
 * into a step and stops at the first one that fails to load or has a duplicate number. Execute
 * opens the connection and puts the database in single-user mode before any step runs. It always
 * puts the database back in multi-user mode and closes the connection afterwards. Logging and the
 * user-mode state come from shared singletons.
 */
using System;
using System.Xml;
using System.Collections;
using System.Data.SqlClient;
using GalveTix.CalbeMex.Properties;

namespace GalveTix.CalbeMex
{
    public class UpdateStepCollection
    {
        /// <summary>
        /// Keyed by step number, so execution order follows the numbers, not the document order.
        /// </summary>
        private SortedList updateSteps;
        private string m_ProductName;
        LogWriter LogFile = LogWriter.GetInstance();
        UserModeHelper DbUserModeHelper = UserModeHelper.GetInstance();

        public UpdateStepCollection()
        {
            updateSteps = new SortedList();
        }

        public string ProductName
        {
            get { return m_ProductName; }
            set { m_ProductName = value; }
        }

        private bool Add(UpdateStep p_UpdateStep)
        {
            if (updateSteps.ContainsKey(p_UpdateStep.StepNumber)) {
                LogFile.WriteLine(Resources.FailureAddingUpdateStep, p_UpdateStep.StepName);
                return false;
            }
            updateSteps.Add(p_UpdateStep.StepNumber, p_UpdateStep);

            return true;
        }

        public bool Load(string p_XMLFileName)
        {
            XmlDocument xmlDoc = LoadXMLFile(p_XMLFileName);
            XmlNode updateStepsNode = xmlDoc.SelectSingleNode("UpdateSteps");
            // If the root element or its productname attribute is missing, a null reference is
            // dereferenced here, and Load throws without returning false.
            ProductName = updateStepsNode.Attributes.GetNamedItem("productname").Value;

            return ParseXMLForUpdateSteps(xmlDoc);
        }

        public bool Execute(SqlConnection p_SqlConnection, bool p_ForceSingleUser)
        {
            bool bRetVal = true;

            LogFile.WriteLine(Resources.UpdateStart, ProductName, DateTime.Now.ToString());
            LogFile.WriteLine("");

            try {
                p_SqlConnection.Open();

                // When single-user mode cannot be set, no step runs and the update is reported as
                // failed.
                if (DbUserModeHelper.SetDatabaseSingleUser(p_SqlConnection, p_ForceSingleUser)) {
                    foreach (UpdateStep updateStep in updateSteps.Values) {
                        if (!updateStep.Execute(p_SqlConnection)) {
                            bRetVal = false;
                            break;
                        }
                    }
                } else {
                    bRetVal = false;
                }
            }
            finally {
                DbUserModeHelper.SetDatabaseMultiUser(p_SqlConnection);
                p_SqlConnection.Close();
            }

            if (bRetVal) {
                LogFile.WriteLine(Resources.UpdateFinished, ProductName);
            } else {
                // The failure message includes the log file name taken from the shared
                // command-line switch settings.
                LogFile.WriteLine(Resources.UpdateFailed, DatabaseUpdateCommandLineSwitches.GetInstance().LogFileName, ProductName);
            }

            return bRetVal;
        }

        private bool ParseXMLForUpdateSteps(XmlDocument xmlDoc)
        {
            bool bRetVal = true;

            // With no SQL nodes, the loop does nothing and the parse succeeds with an empty list.
            XmlNodeList stepNodes = xmlDoc.SelectNodes("UpdateSteps/SQL");
            foreach (XmlNode stepNode in stepNodes) {
                bRetVal = CreateUpdateStep(stepNode);
                if (!bRetVal) {
                    break; 
                }
            }

            return bRetVal;
        }

        private bool CreateUpdateStep(XmlNode stepNode)
        {
            bool bRetVal = true;

            UpdateStep updateStep = new UpdateStep();
            bRetVal = updateStep.LoadUpdateStep(stepNode);
            if (bRetVal) {
                bRetVal = this.Add(updateStep);
            }
            
            return bRetVal;
        }

        private static XmlDocument LoadXMLFile(string p_FileName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external resources such as DTDs and entities referenced by the
            // file are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(p_FileName);
            
            return xmlDoc;     
        }
    }
}
