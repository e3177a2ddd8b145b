/*
 * Switches the target database between single-user and multi-user access around an update, using
 * the connection the caller supplies. A lazily created singleton holds a LogWriter and a static
 * flag recording the last mode set. NoSingleUser and DatabaseName come from the shared
 * DatabaseUpdateCommandLineSwitches instance. SetDatabaseSingleUser can first kill other sessions
 * on the database, and on failure it lists them. Both helpers move the connection to master and
 * back to its own database around their sysprocesses query.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

namespace GalveTix.CalbeMex
{
    class UserModeHelper
    {
        private LogWriter LogFile = LogWriter.GetInstance();
        /// <summary>
        /// Starts as true before any call, and only the two Set methods change it, each after its
        /// ALTER DATABASE succeeds.
        /// </summary>
        private static bool m_IsCurrentlySingleUserMode = true;
        private static UserModeHelper m_UserModeHelper = null;

        private UserModeHelper() { }

        public static UserModeHelper GetInstance()
        {
            lock (typeof(UserModeHelper))
            {
                if (m_UserModeHelper == null) { m_UserModeHelper = new UserModeHelper(); }
                return m_UserModeHelper;
            }
        }

        public bool IsCurrentlySingleUserMode
        {
            get { return m_IsCurrentlySingleUserMode; }
            private set { m_IsCurrentlySingleUserMode = value; }
        }

        public bool SetDatabaseMultiUser(System.Data.SqlClient.SqlConnection p_SqlConnection)
        {
            bool OK = true;
            // Nothing is done when NoSingleUser was given, the same condition under which
            // SetDatabaseSingleUser skips its work.
            if ((DatabaseUpdateCommandLineSwitches.GetInstance().NoSingleUser == false))
            {

                try
                {
                    string DatabaseName = DatabaseUpdateCommandLineSwitches.GetInstance().DatabaseName;
                    string strSql = string.Empty;
                    // The name goes through QuoteName because it is joined into the statement
                    // text.
                    strSql = "alter database " + QuoteName(DatabaseName) + " set MULTI_USER";
                    System.Data.SqlClient.SqlCommand Command = new System.Data.SqlClient.SqlCommand(strSql, p_SqlConnection);
                    Command.ExecuteNonQuery();
                    IsCurrentlySingleUserMode = false;
                }
                catch (Exception ex)
                {
                    // After logging, the exception is rethrown, so this method either returns true
                    // or throws; it never returns false.
                    OK = false;
                    LogFile.WriteLine(Properties.Resources.SettingMultiUserFailed);
                    throw ex;
                }
            }

            return OK;
        }

        public bool IsSingleUserModeDefault
        {
            get
            {
                return (DatabaseUpdateCommandLineSwitches.GetInstance().NoSingleUser == false);
            }
        }

        public bool SetDatabaseSingleUser(System.Data.SqlClient.SqlConnection p_SqlConnection, bool p_ForceSingleUser)
        {
            bool OK = true;
            // When NoSingleUser is set, the method returns true without touching the database.
            if (IsSingleUserModeDefault)
            {

                try
                {
                    if (p_ForceSingleUser)
                    { KillExistingConnectionsToDatabase(p_SqlConnection); }
                    string DatabaseName = DatabaseUpdateCommandLineSwitches.GetInstance().DatabaseName;
                    string strSql = string.Empty;
                    // WITH ROLLBACK AFTER 60 SECONDS lets other sessions keep running for up to 60
                    // seconds, then rolls back their open transactions and disconnects them.
                    strSql = "alter database " + QuoteName(DatabaseName) + " set SINGLE_USER with rollback after 60 seconds";
                    System.Data.SqlClient.SqlCommand Command = new System.Data.SqlClient.SqlCommand(strSql, p_SqlConnection);
                    Command.ExecuteNonQuery();
                    IsCurrentlySingleUserMode = true;
                }
                catch (System.Data.SqlClient.SqlException)
                {
                    OK = false;
                    LogFile.WriteLine(Properties.Resources.SettingSingleUserFailed);
                    PrintExistingConnections(p_SqlConnection);
                }
                catch (Exception ex)
                {
                    OK = false;
                    LogFile.WriteLine(ex.Message);
                    LogFile.WriteLineToFile(ex.StackTrace);
                }
            }

            return OK;
        }

        private static string QuoteName(string p_Name)
        {
            // Null becomes [], and each ] is doubled; for example a]b gives [a]]b].
            return "[" + (p_Name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private void KillExistingConnectionsToDatabase(System.Data.SqlClient.SqlConnection p_SqlConnection)
        {
            LogFile.WriteLine(Properties.Resources.CheckingForExistingConnections);
            // The name is read from the connection before it moves to master, so it is the
            // connection's current database and not the DatabaseName switch.
            string DatabaseName = p_SqlConnection.Database;
            System.Data.SqlClient.SqlCommand Command = new System.Data.SqlClient.SqlCommand();
            Command.Connection = p_SqlConnection;
            // Moving this session to master keeps it out of the list below, so it does not kill
            // itself.
            Command.CommandText = "use master";
            Command.ExecuteNonQuery();

            Command.CommandText =
                "select spid, hostname, loginame "
                + "from dbo.sysprocesses "
                + "where db_name(dbid) = @DatabaseName";
            Command.Parameters.AddWithValue("@DatabaseName", DatabaseName);

            System.Data.SqlClient.SqlDataReader dr = Command.ExecuteReader();
            Hashtable instances = new Hashtable();
            while (dr.Read())
            {
                // Entries are keyed by spid, and Hashtable.Add throws if the same spid is returned
                // twice.
                instances.Add(
                    dr["spid"].ToString(),
                    String.Format(Properties.Resources.ExistingConnectionDetail,
                         dr["spid"].ToString().Trim(),
                         dr["hostname"].ToString().Trim(),
                         dr["loginame"].ToString().Trim()
                     )
                 );
            }
            dr.Close();
            Command.Parameters.Clear();

            LogFile.WriteLine(Properties.Resources.FoundConnectionCount, instances.Count);
            // Hashtable order is unspecified, so sessions are killed in no fixed order.
            foreach (DictionaryEntry de in instances)
            {
                LogFile.WriteLine(Properties.Resources.KillConnection , de.Value);
                Command.CommandText = "kill " + de.Key;
                Command.ExecuteNonQuery();
            }

            LogFile.WriteLine("");
            // Puts the connection back on its original database for the ALTER DATABASE that
            // follows.
            Command.CommandText = "use " + QuoteName(DatabaseName);
            Command.ExecuteNonQuery();
        }

        private void PrintExistingConnections(System.Data.SqlClient.SqlConnection p_SqlConnection)
        {
            LogFile.WriteLine(Properties.Resources.PrintExistingConnection, p_SqlConnection.Database);

            string DatabaseName = p_SqlConnection.Database;
            System.Data.SqlClient.SqlCommand Command = new System.Data.SqlClient.SqlCommand();
            Command.Connection = p_SqlConnection;
            Command.CommandText = "use master";
            Command.ExecuteNonQuery();

            // Same query as in KillExistingConnectionsToDatabase, but it names
            // master..sysprocesses explicitly, and the rows are only logged, indented.
            System.Data.SqlClient.SqlCommand cmd2 = new System.Data.SqlClient.SqlCommand(
                "select spid, hostname, loginame " +
                "from master..sysprocesses " +
                "where db_name(dbid) = @DatabaseName"
                , p_SqlConnection);
            cmd2.Parameters.AddWithValue("@DatabaseName", DatabaseName);

            LogFile.Indent();
            System.Data.SqlClient.SqlDataReader dr2 = cmd2.ExecuteReader();
            while (dr2.Read())
            {
                LogWriter.GetInstance().WriteLine(
                    Properties.Resources.ExistingConnectionDetail,
                    dr2["spid"].ToString().Trim(),
                    dr2["hostname"].ToString().Trim(),
                    dr2["loginame"].ToString().Trim()
                    );
            }
            dr2.Close();
            LogFile.Outdent();
            LogFile.WriteLine("");
            // Returns the connection to its original database, as
            // KillExistingConnectionsToDatabase does.
            Command.CommandText = "use " + QuoteName(DatabaseName);
            Command.ExecuteNonQuery();
        }
    }
}
