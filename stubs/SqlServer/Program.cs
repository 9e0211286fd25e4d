// A plain stand-in for SQL Server, for this project's tests and example only: it is NOT SQL Server.
// It speaks enough TDS (PRELOGIN without TLS, LOGIN7 with SQL authentication, SQL batches, RPC sp_executesql
// and RPC by procedure name, transaction manager requests) on 127.0.0.1 for System.Data.SqlClient and
// Entity Framework 6, and runs the T-SQL this project sends on SQLite, translated token by token.
// Statements it cannot translate fail with an ERROR that names them.
// Usage: SqlServer <port> <database file> [script.sql ...]   (scripts are split into batches on GO lines)
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: SqlServer <port> <database file> [script.sql ...]");
            return 2;
        }
        string dbPath = Path.GetFullPath(args[1]);
        using (var c = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False"))
        {
            c.Open();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode = WAL;" + Functions.InternalTables;
                cmd.ExecuteNonQuery();
            }
        }
        foreach (var script in args.Skip(2))
        {
            if (!RunScript(dbPath, script))
            {
                return 1;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.Out.WriteLine("listening on 127.0.0.1:" + port);
        Console.Out.Flush();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            var session = new Session(client.GetStream(), dbPath);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }

    // Runs a script the way sqlcmd does: batches separated by GO lines, each batch through one session.
    static bool RunScript(string dbPath, string path)
    {
        var text = File.ReadAllText(path);
        // A GO line with a repeat count, such as GO 5, is accepted by sqlcmd but does not match
        // here, so it stays in the batch text.
        var batches = Regex.Split(text, @"^[ \t]*GO[ \t]*(?:--[^\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var session = new Session(Stream.Null, dbPath);
        try
        {
            foreach (var batch in batches)
            {
                if (batch.Trim().Length == 0)
                {
                    continue;
                }
                var error = session.RunScriptBatch(batch);
                if (error != null)
                {
                    Console.Error.WriteLine(path + ": " + error);
                    return false;
                }
            }
        }
        finally
        {
            session.Close();
        }
        return true;
    }
}
