/*
 * Models one step of an update manifest. LoadUpdateStep reads the step's attributes and child
 * elements from XML and builds its FileStepCollection, and Execute then decides whether to run
 * those file steps on an open connection. Execute passes through gates in order: the database
 * compatibility level when a minimum is set, the ARL requirements, an exact match between
 * RequiredVersion and the value returned by the VersionSQL query, and an optional check that no
 * objects sit outside the dbo schema. IsARLInstalled and GetInstalledARLVersion store their
 * results in ARLInstalled and ARLInstalledVersion, which ARLRequirementsMet then compares.
 * LoadUpdateStep must run before Execute.
 */
using System;
using System.Collections;
using System.Xml;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Resources;
using System.Data;
using GalveTix.CalbeMex.Properties;

namespace GalveTix.CalbeMex
{
    ///
    /// This class represents a single update step from within a manifest
    /// 
    public class UpdateStep
    {
        LogWriter LogFile = LogWriter.GetInstance();
        public UpdateStep()
        {
            // Maps compatibility-level numbers to display names. In this class it is read only to
            // label levels in CheckDBCompatabilityLevel's log output, and it does not restrict
            // which levels pass.
            m_DBCompabilityLevels = new Hashtable();

            // Populate the Hashtable of DB compatibility numbers to SQL version names
            m_DBCompabilityLevels.Add(60, "SQL Server 6");
            m_DBCompabilityLevels.Add(65, "SQL Server 6.5");
            m_DBCompabilityLevels.Add(70, "SQL Server 7");
            m_DBCompabilityLevels.Add(80, "SQL Server 2000");
            m_DBCompabilityLevels.Add(90, "SQL Server 2005");
            m_DBCompabilityLevels.Add(100, "SQL Server 2008");
            m_DBCompabilityLevels.Add(110, "SQL Server 2011");
        }

        /// 
        /// This will load an update step from the manifest
        /// 
        public bool LoadUpdateStep(XmlNode p_XmlNode)
        {
            // stepname, stepnumber, requiredversion and the VersionSQL child element are required;
            // a missing one yields a null node and the Value or InnerText access throws. The other
            // settings are optional and fall back to false, 0, null or an empty string.
            StepName = p_XmlNode.Attributes.GetNamedItem("stepname").Value;
            StepNumber = Convert.ToInt32(p_XmlNode.Attributes.GetNamedItem("stepnumber").Value);
            RequiredVersion = p_XmlNode.Attributes.GetNamedItem("requiredversion").Value;
            MinDBCompabilityLevel = GetMinDBCompabilityLevel(p_XmlNode);
            TestObjectOwner = GetTestObjectOwners(p_XmlNode);

            XmlNode SQLVersionNode = p_XmlNode.SelectSingleNode("VersionSQL");
            VersionSQL = SQLVersionNode.InnerText;

            ARLRequired = GetARLRequired(p_XmlNode);
            RequiredARLVersion = GetRequiredARLVersion(p_XmlNode);

            ARLVersionSQL = GetARLVersionSQL(p_XmlNode);
            ARLInstalledSQL = GetARLInstalledSQL(p_XmlNode);
            ExtraCompatibilitySqlVersion = GetExtraCompatibilitySqlVersion(p_XmlNode);
            ExtraMinCompatibilityLevel = GetExtraMinCompatibilityLevel(p_XmlNode);

            // FileSteps is replaced on each load, and the method returns whether the file steps
            // loaded.
            FileSteps = new FileStepCollection(StepName);

            return FileSteps.LoadFileSteps(p_XmlNode);
        }

        /// <summary>
        /// An empty string means no installed-check query is run in ARLRequirementsMet.
        /// </summary>
        private string GetARLInstalledSQL(XmlNode p_XmlNode)
        {
            XmlNode ARLInstalledSQLNode = p_XmlNode.SelectSingleNode("ARLInstalledSQL");

            if (ARLInstalledSQLNode != null)
                return ARLInstalledSQLNode.InnerText;
            else
                return string.Empty;
        }

        private string GetARLVersionSQL(XmlNode p_XmlNode)
        {
            XmlNode ARLVersionSQLNode = p_XmlNode.SelectSingleNode("ARLVersionSQL");

            if (ARLVersionSQLNode != null)
                return ARLVersionSQLNode.InnerText;
            else
                return string.Empty;
        }

        /// <summary>
        /// Null when arlversion is absent, which skips the installed-version comparison. A present
        /// value must parse as an int.
        /// </summary>
        private int? GetRequiredARLVersion(XmlNode p_Node)
        {
            XmlNode ARLVersionNode = p_Node.Attributes.GetNamedItem("arlversion");

            if (ARLVersionNode != null)
                return Convert.ToInt32(ARLVersionNode.Value);
            else
                return null;
        }

        /// <summary>
        /// An absent attribute means the ARL is not required.
        /// </summary>
        private bool GetARLRequired(XmlNode p_Node)
        {
            XmlNode ARLRequiredNode = p_Node.Attributes.GetNamedItem("arlrequired");

            if (ARLRequiredNode != null)
                return Convert.ToBoolean(ARLRequiredNode.Value);
            else
                return false;
        }

        /// <summary>
        /// An absent attribute means the owner check in Execute is skipped.
        /// </summary>
        private bool GetTestObjectOwners(XmlNode p_Node)
        {
            XmlNode TestObjectOwnersNode = p_Node.Attributes.GetNamedItem("testobjectowners");

            if (TestObjectOwnersNode != null)
                return Convert.ToBoolean(TestObjectOwnersNode.Value);
            else
                return false;
        }

        
        /// 
        /// Looks for the mindbcompatibilitylevel attribute on the Step and sets it if found
        /// 
        private int GetMinDBCompabilityLevel(XmlNode p_XmlNode)
        {
            // The step attribute is spelled mindbcompatabilitylevel, while the Compatibility
            // element uses mindbcompatibilitylevel, so each manifest must match its spelling
            // exactly.
            XmlNode MinDBCompabilityLevelValue = p_XmlNode.Attributes.GetNamedItem("mindbcompatabilitylevel");

            if (MinDBCompabilityLevelValue != null)
                return Convert.ToInt32(MinDBCompabilityLevelValue.Value);

            // 0 makes Execute skip CheckDBCompatabilityLevel entirely.
            return 0; // Assume the compatibility level is not set.
        }

        /// 
        /// Support to allowing an SQL 2014 upgrade to set compatability level of 120 for SQL 2014
        /// but a lower compatability when installing on SQL 2012, omitted attributes means this is not
        /// supported, i.e. 90 compatibility applies for all versions.
        /// 
        private string GetExtraCompatibilitySqlVersion(XmlNode p_XmlNode)
        {
            string sqlVersion = string.Empty;
            // Reads sqlversion from the first Compatibility child. The result is empty when either
            // the child or the attribute is missing, which disables the version-based override.
            XmlNode compatabilityVersion = p_XmlNode.SelectSingleNode("Compatibility");

            if ((compatabilityVersion != null) && (compatabilityVersion.Attributes["sqlversion"] != null))
            {
                sqlVersion = compatabilityVersion.Attributes["sqlversion"].Value;
            }
            return sqlVersion;
        }

        /// All-in-one parser for extra configuration give what SQL server version is installed.
        private int? GetExtraMinCompatibilityLevel(XmlNode p_XmlNode)
        {
            int? compatabilityLevel = null;
            XmlNode compatabilityVersion = p_XmlNode.SelectSingleNode("Compatibility");

            // int.Parse throws on non-numeric text. The override applies only when both this and
            // sqlversion are present, and only if the step's own minimum is above 0.
            if ((compatabilityVersion != null) && (compatabilityVersion.Attributes["mindbcompatibilitylevel"] != null))
            {
                compatabilityLevel = int.Parse(compatabilityVersion.Attributes["mindbcompatibilitylevel"].Value);
            }
            return compatabilityLevel;
        }


        #region Public Propeties

        public string StepName { get; set; }
        public int StepNumber { get; set; }
        public string RequiredVersion { get; set; }
        public string VersionSQL { get; set; }
        public FileStepCollection FileSteps{ get ; set; }
        public int MinDBCompabilityLevel { get; set; }
        public bool ForceMultiUserModeForCurrentStep { get; set; }
        #endregion
        #region Private Propeties

        /// 
        /// Contains a map of the DB compatibility numbers to SQL version names
        /// 
        private Hashtable m_DBCompabilityLevels { get; set; }

        private int? RequiredARLVersion { get; set; }

        private bool ARLRequired { get; set; }

        private string ARLVersionSQL { get; set; }

        private string ARLInstalledSQL { get; set; }

        private bool ARLInstalled { get; set; }

        private int ARLInstalledVersion { get; set; }

        private bool TestObjectOwner { get; set; }

        private int? ExtraMinCompatibilityLevel { get; set; }

        private string ExtraCompatibilitySqlVersion { get; set; }
        #endregion

        #region Methods
        /// 
        /// Executes the update step
        /// 
        public bool Execute(SqlConnection p_SqlConnection)
        {
            bool returnValue = true;
            string sourceVersion;

            LogFile.WriteLine(Resources.PreparingStep, StepName);
            // 0 means no minimum, so the server is not queried. The check may replace
            // MinDBCompabilityLevel through the Compatibility override.
            if (MinDBCompabilityLevel > 0)
                returnValue = CheckDBCompatabilityLevel(p_SqlConnection);

            // Each gate runs only if the earlier ones passed, so the first failure ends the step
            // with false.
            if (returnValue)
                returnValue = ARLRequirementsMet(p_SqlConnection); //Checks to see if the ARL is installed if required

            if (returnValue)
            {
                LogFile.Indent();
                LogFile.WriteLine(Resources.RequiredVersion, RequiredVersion);

                // A query error, or a query that returns no row, fails the step. A version that
                // differs from RequiredVersion skips the step but leaves returnValue true. The
                // comparison is exact and case-sensitive, so 5.1 and 5.10 do not match.
                if (GetSourceVersion(p_SqlConnection, out sourceVersion) == true)
                {
                    if (RequiredVersion == sourceVersion)
                    {
                        LogFile.WriteLine(Resources.ExecutingStep);

                        // Skipped when the DontTestOwner switch is set or the step lacks
                        // testobjectowners=true.
                        if(returnValue && !DatabaseUpdateCommandLineSwitches.GetInstance().DontTestOwner && TestObjectOwner)
                        {
                            returnValue = TestObjectOwners(p_SqlConnection);
                        }

                        if (returnValue)
                        {
                            returnValue = FileSteps.Execute(p_SqlConnection);

                            if (returnValue == true)
                                LogFile.WriteLine(Resources.FileStepsSuccess, StepName);
                            else
                                LogFile.WriteLine(Resources.FileStepsFailed, StepName);
                        }
                    }
                    else
                    {
                        LogFile.WriteLine(Resources.SkippingStep);
                        LogFile.WriteLine("");
                    }

                    LogFile.Outdent();
                    LogFile.WriteLine("");
                }
                else
                    returnValue = false;
            }
            return returnValue;
        }

        private bool TestObjectOwners(SqlConnection p_SqlConnection)
        {
            // Lists top-level objects (parent_object_id = 0), not shipped with SQL Server
            // (IsMSShipped = 0), whose schema is not dbo. Any row fails the check.
            const string tsqlDetectAllObjectOwnedByUsersOtherThanDbo = "SELECT o.[type], o.name, schema_name(o.[schema_id]) as [owner] FROM sys.objects as o WHERE schema_id <> SCHEMA_ID('dbo') AND parent_object_id = 0 AND OBJECTPROPERTY(object_id, 'IsMSShipped') = 0";

            var returnValue = true;
            LogFile.Write(Resources.TestingAllObjectsOwnedByDBO);

            var foundObjects = new System.Collections.Generic.List<string>();

            try
            {
                var getObjectOwner = new SqlCommand(tsqlDetectAllObjectOwnedByUsersOtherThanDbo, p_SqlConnection);

                using (SqlDataReader reader = getObjectOwner.ExecuteReader())
                {
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            string objectType;

                            // sys.objects.type is char(2) and pads single-letter codes, so 'P ' is
                            // trimmed and lower-cased to 'p' before matching.
                            switch (reader["type"].ToString().ToLower().Trim())
                            {
                                case "p":
                                    objectType = "Stored Procedure";
                                    break;
                                case "if":
                                case "tf":
                                case "fn":
                                    objectType = "Function";
                                    break;
                                case "v":
                                    objectType = "View";
                                    break;
                                case "u":
                                    objectType = "Table";
                                    break;
                                default:
                                    // Codes not listed above are shown raw, for example a
                                    // trigger's TR.
                                    objectType = string.Format("Unknown ({0})", reader["type"]);
                                    break;
                            }

                            // Every returned row fails the step; all rows are still read so the
                            // log can list each one.
                            returnValue = false;
                            foundObjects.Add(string.Format(Resources.ObjectedOwnedbyNonDBO, objectType,
                                                           reader["name"],
                                                           reader["owner"]));
                        }
                    }
                }

                // Only a returned row sets returnValue to false before this point, so when this
                // branch runs foundObjects always has entries.
                if (returnValue == false && foundObjects.Count > 0)
                {
                    LogFile.WriteLine(Resources.DifferentOwnershipDetected, false);
                    LogFile.WriteLine(Resources.NonDBOObjectsFound);
                    LogFile.Indent();
                    // The try/finally keeps the log indentation balanced even if a write throws.
                    try
                    {
                        foreach (string foundobject in foundObjects)
                        {
                            LogFile.WriteLine(foundobject);
                        }
                    }
                    finally
                    {
                        LogFile.Outdent();
                    }

                    LogFile.WriteLine(Resources.MigrationHaltedSeeKB);
                    LogFile.WriteLine(string.Empty);
                }
                else
                    LogFile.WriteLine(Resources.Validated, false);
            }
            catch (Exception ex)
            {
                // Any exception here, not just SqlException, fails the check and is logged rather
                // than rethrown.
                returnValue = false;
                LogFile.WriteLine(ex);
            }

            return returnValue;
        }

        private bool ARLRequirementsMet(SqlConnection p_SqlConnection)
        {
            // Installed status must be known before the version query, which runs only for an
            // installed ARL. With arlrequired=false and no ARL, the check passes. With
            // arlrequired=true and no ARL, it fails. With arlversion=5 and installed version 4, it
            // fails.
            bool returnValue = true;

            LogFile.Indent();

            try
            {
                if (String.IsNullOrEmpty(ARLInstalledSQL) == false)
                    returnValue = IsARLInstalled(p_SqlConnection);

                // ARLInstalled stays false unless IsARLInstalled ran and read true, so without
                // ARLInstalledSQL the version query never runs.
                if (returnValue && ARLInstalled == true && String.IsNullOrEmpty(ARLVersionSQL) == false)
                    returnValue = GetInstalledARLVersion(p_SqlConnection);

                if (returnValue == true) // Only do the check here if we haven't errored out
                {
                    if (ARLRequired == true)
                    {
                        LogFile.WriteLine(String.Format(Resources.ARLRequired, ARLRequired));
                        LogFile.WriteLine(String.Format(Resources.ARLInstalled, ARLInstalled));
                        returnValue = ARLInstalled;
                    }

                    if (returnValue == true) // Don't do the next check if ARL is not installed yet we need it
                    {
                        // The version is compared only for an installed ARL. If ARLVersionSQL is
                        // empty, ARLInstalledVersion stays 0, so arlversion=3 fails because 0 >= 3
                        // is false.
                        if (RequiredARLVersion.HasValue == true && ARLInstalled == true)
                        {
                            LogFile.WriteLine(String.Format(Resources.RequiredARLVersion, RequiredARLVersion));
                            LogFile.WriteLine(String.Format(Resources.InstalledARLVersion, ARLInstalledVersion));

                            // This is a lifted int? comparison that passes when the installed
                            // version is at least the required one, e.g. 7 against 5.
                            returnValue = (ARLInstalledVersion >= RequiredARLVersion) && (RequiredARLVersion != null);
                        }
                    }

                    if (returnValue == false)
                        LogFile.WriteLine(Resources.ARLRequirmentsNotMet);
                }
            }
            finally
            {
                // Runs even when a non-SqlException escapes a query, keeping the Indent above
                // balanced.
                LogFile.Outdent();
            }

            return returnValue;
        }

        private bool GetInstalledARLVersion(SqlConnection p_SqlConnection)
        {
            bool returnValue = true;

            // The manifest's query text runs as written, and only the first column of the first
            // row is used.
            SqlCommand GetARLVersionSql = new SqlCommand(ARLVersionSQL, p_SqlConnection);

            try
            {
                using (SqlDataReader reader = GetARLVersionSql.ExecuteReader())
                {
                    // When no row is returned, ARLInstalledVersion keeps its previous value, which
                    // is 0 on an object where it was never set.
                    if (reader.Read())
                        ARLInstalledVersion = Convert.ToInt32(reader[0]);
                }
            }
            catch (SqlException ex)
            {
                // A SqlException is logged and returns false, which makes ARLRequirementsMet fail
                // without reaching its requirement checks.
                returnValue = false;

                LogFile.WriteLine(Resources.ErrorRerievingARLVersion);
                LogFile.Indent();
                LogFile.WriteLine(ex.Message);
                LogFile.WriteLine("");
                LogFile.WriteLineToFile(Resources.StackTrace);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(ex.StackTrace);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(Resources.SQLStatement);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(ARLVersionSQL);
                LogFile.WriteLineToFile("");
                LogFile.Outdent();
            }

            return returnValue;
        }

        private bool IsARLInstalled(SqlConnection p_SqlConnection)
        {
            bool returnValue = true;

            SqlCommand GetARLInstalledSql = new SqlCommand(ARLInstalledSQL, p_SqlConnection);

            try
            {
                using (SqlDataReader reader = GetARLInstalledSql.ExecuteReader())
                {
                    // No row counts as not installed. Otherwise the first column goes through
                    // Convert.ToBoolean, so a bit value of 1 or any nonzero number means
                    // installed.
                    ARLInstalled = reader.Read() && Convert.ToBoolean(reader[0]);
                }
            }
            catch (SqlException ex)
            {
                returnValue = false;

                LogFile.WriteLine(Resources.ErrorRerievingARLInstalled);
                LogFile.Indent();
                LogFile.WriteLine(ex.Message);
                LogFile.WriteLine("");
                LogFile.WriteLineToFile(Resources.StackTrace);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(ex.StackTrace);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(Resources.SQLStatement);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(ARLInstalledSQL);
                LogFile.WriteLineToFile("");
                LogFile.Outdent();
            }

            return returnValue;
        }


        /// 
        /// If MinDBCompabilityLevel is set, this will make sure the target database has the correct compatability mode
        /// 
        private bool CheckDBCompatabilityLevel(SqlConnection p_SqlConnection)
        {
            bool returnValue = true;

            LogFile.Indent();

            try
            {

                // Allow a higher compatability level for SQL server installations.
                if ((ExtraCompatibilitySqlVersion != string.Empty) && ExtraMinCompatibilityLevel != null)
                {
                    var actualSqlVersion = GetSqlServerVersion(p_SqlConnection);
                    var actual = new Version(actualSqlVersion);
                    var expected = new Version(ExtraCompatibilitySqlVersion);
                    if (actual >= expected)
                        MinDBCompabilityLevel = ExtraMinCompatibilityLevel.Value;
                }

                // The map lookup only labels the log line. A level missing from the map gets no
                // name, so 120 is logged as just " (120)".
                var minDBCompatLevel = m_DBCompabilityLevels[MinDBCompabilityLevel] + " (" + MinDBCompabilityLevel + ")";
                LogFile.WriteLine(Resources.MinDBCompatability, minDBCompatLevel);
                // sp_helpdb with @dbname returns a row for the connection's current database. Its
                // compatibility_level is compared with the minimum, so 100 against 90 passes.
                SqlCommand getDBCompatabilityLevelCommand = new SqlCommand("sp_helpdb", p_SqlConnection);
                getDBCompatabilityLevelCommand.CommandType = CommandType.StoredProcedure;
                getDBCompatabilityLevelCommand.Parameters.AddWithValue("@dbname", p_SqlConnection.Database);

                // Only SqlException from sp_helpdb is caught here. A failure in the version
                // override above, such as an unparsable version string, propagates after the outer
                // finally outdents.
                try
                {
                    using (SqlDataReader dataReader = getDBCompatabilityLevelCommand.ExecuteReader())
                    {
                        dataReader.Read();
                        var compatibilityLevel = Convert.ToInt32(dataReader["compatibility_level"].ToString());
                        var dbCompatLevel = m_DBCompabilityLevels[compatibilityLevel] + " (" + compatibilityLevel + ")";
                        LogFile.WriteLine(Resources.FoundDBCompabilityLevel, dbCompatLevel);
                        returnValue = compatibilityLevel >= MinDBCompabilityLevel;

                        if (!returnValue)
                            LogFile.WriteLine(Resources.MinDBCompatilityLevelNotMetMigrationCannotContinue);
                    }
                }
                catch (SqlException ex)
                {
                    returnValue = false;

                    LogFile.WriteLine(Resources.ErrorRerievingDBCompatibilityLevel);
                    LogFile.Indent();
                    LogFile.WriteLine(ex.Message);
                    LogFile.WriteLine("");
                    LogFile.WriteLineToFile(Resources.StackTrace);
                    LogFile.WriteLineToFile("");
                    LogFile.WriteLineToFile(ex.StackTrace);
                    LogFile.WriteLineToFile("");
                    LogFile.Outdent();
                }
            }
            finally
            {
                LogFile.Outdent();
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the server's product version string, such as 12.0.2000.8, which
        /// CheckDBCompatabilityLevel parses with System.Version.
        /// </summary>
        private string GetSqlServerVersion(SqlConnection sqlConnection)
        {
            const string query = "SELECT SERVERPROPERTY('productversion') AS DBVersion";
            var sqlCommandQ = new SqlCommand(query, sqlConnection);
            return sqlCommandQ.ExecuteScalar().ToString();
        }

        private bool GetSourceVersion(SqlConnection p_SqlConnection, out string p_SourceVersion)
        {
            bool returnValue = true;

            p_SourceVersion = String.Empty;

            // VersionSQL must return a column named Value, and the first row's value as text is
            // the source version. With no row the method returns false and leaves the version
            // empty, and Execute then fails the step.
            SqlCommand GetSourceVersion = new SqlCommand(VersionSQL, p_SqlConnection);

            try
            {
                using (SqlDataReader reader = GetSourceVersion.ExecuteReader())
                {
                    if (reader.Read() == false)
                        return false;
                    LogFile.WriteLine(Resources.FoundVersion, reader["Value"].ToString());
                    p_SourceVersion = reader["Value"].ToString();
                }
            }
            catch (SqlException ex)
            {
                // A SqlException is logged with the query text and returns false, which fails the
                // whole step.
                returnValue = false;

                LogFile.WriteLine(Resources.ErrorRerievingVersion);
                LogFile.Indent();
                LogFile.WriteLine(ex.Message);
                LogFile.WriteLine("");
                LogFile.WriteLineToFile(Resources.StackTrace);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(ex.StackTrace);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(Resources.SQLStatement);
                LogFile.WriteLineToFile("");
                LogFile.WriteLineToFile(VersionSQL);
                LogFile.WriteLineToFile("");
                LogFile.Outdent();
            }

            return returnValue;
        }
        #endregion
    }
}
