// Stand-in for Microsoft SQL Server, not the server: a small TDS listener that answers what the
// update tool's SqlClient sends (login, SQL batches, RPC, bulk load) and hands the SQL on to SQLite,
// one SQLite file a database. It exists because SQL Server cannot be had on the project's machines.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

/// <summary>State shared by every session: the options, the sessions and the single-user databases.</summary>
public sealed class Server
{
    public string DataFolder = "data";
    public string Password = "";
    public string Version = "11.0.2100.60";
    public int CompatibilityLevel = 110;
    public readonly List<Session> Sessions = new();
    public readonly HashSet<string> SingleUser = new(StringComparer.OrdinalIgnoreCase);
    private int nextSpid = 51;

    public string FileOf(string database) => Path.Combine(DataFolder, database + ".db");

    public string SchemaFolderOf(string database) => Path.Combine(DataFolder, database + ".schemas");

    public int NextSpid() => Interlocked.Increment(ref nextSpid) - 1;

    public static int Main(string[] args)
    {
        var server = new Server();
        int port = 1433;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": server.DataFolder = args[i + 1]; break;
                case "--password": server.Password = args[i + 1]; break;
                case "--version": server.Version = args[i + 1]; break;
                case "--compatibility-level": server.CompatibilityLevel = int.Parse(args[i + 1]); break;
                default:
                    Console.Error.WriteLine("usage: SqlServer [--port N] [--data DIR] [--password PW] [--version V] [--compatibility-level N]");
                    return 2;
            }
        }
        Directory.CreateDirectory(server.DataFolder);
        using (File.Open(server.FileOf("master"), FileMode.OpenOrCreate)) { }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new Session(server, client);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}
