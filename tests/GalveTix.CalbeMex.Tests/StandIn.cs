/*
 * Starts the stubs/SqlServer listener as a child dotnet process on a free loopback port, with a
 * data folder and password of its own. It gives tests the matching command-line switches, plus
 * helpers that open a SqlConnection to run a statement or read rows. As an xUnit class fixture it
 * is shared by all tests of one class, and Dispose kills the process and deletes its data folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GalveTix.CalbeMex.Tests
{
    /// <summary>
    /// The SQL Server stand-in of stubs/SqlServer, started on a free port with a password of its own.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly string data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        private readonly string password = "Pw-" + Guid.NewGuid().ToString("N");
        private readonly int port;

        public StandIn()
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the child process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Climbs five folders from the test output folder and then descends into the stub's
            // bin folder. It reuses the name of the test folder's parent there, so for
            // .../bin/Debug/<framework> that name is Debug.
            string testFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            string dll = Path.GetFullPath(Path.Combine(testFolder, "..", "..", "..", "..", "..", "stubs", "SqlServer", "bin",
                Path.GetFileName(Path.GetDirectoryName(testFolder)), "net10.0", "SqlServer.dll"));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{data}\" --password {password}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Polls by connecting every 100 ms. If the process has exited, its output is thrown
            // instead. After 100 failed tries the filter no longer matches, so the SocketException
            // escapes, which gives up after about ten seconds.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (tries < 100)
                {
                    if (process.HasExited) throw new InvalidOperationException(dll + " " + process.StandardOutput.ReadToEnd());
                    Thread.Sleep(100);
                }
            }
        }

        public string Arguments(string database)
        {
            return $"-server 127.0.0.1,{port} -database {database} -user sa -password {password}";
        }

        public SqlConnection Connect(string database)
        {
            var connection = new SqlConnection($"Data Source=127.0.0.1,{port};Initial Catalog={database};User ID=sa;Password={password};Pooling=false");
            connection.Open();
            return connection;
        }

        public void Execute(string database, string sql)
        {
            using (var connection = Connect(database))
                new SqlCommand(sql, connection).ExecuteNonQuery();
        }

        /// <summary>
        /// Columns are joined by "," and rows by ";". A NULL column becomes an empty string through
        /// DBNull's ToString, so rows (1,'a') and (2,NULL) read back as "1,a;2,".
        /// </summary>
        public string Query(string database, string sql)
        {
            using (var connection = Connect(database))
            using (var reader = new SqlCommand(sql, connection).ExecuteReader())
            {
                var rows = new List<string>();
                while (reader.Read())
                    rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                return string.Join(";", rows);
            }
        }

        public void Dispose()
        {
            // Kills the server before deleting its folder so no database file is still open during
            // the delete.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(data, true);
        }
    }
}
