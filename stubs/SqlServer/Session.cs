/*
 * Serves one client over a TDS stream on its own SQLite connection: Run reads whole messages until
 * the stream ends, and Handle answers each prelogin, login, batch, RPC or transaction request with
 * one response built in a TdsWriter. The transaction, identity, row count and variables persist
 * across requests, and an open transaction is rolled back on exit.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

// One TDS connection: its own SQLite connection, transaction, identity and row count.
public sealed partial class Session
{
    const int DoneMore = 0x01;
    const int DoneError = 0x02;
    const int DoneCount = 0x10;
    static long transactionCounter;

    readonly Stream net;
    readonly string dbPath;
    SqliteConnection db;
    int packetSize = 4096;
    string database = "master";
    long? identity;
    long rowCount;
    byte[] transaction;
    readonly Dictionary<string, Param> vars = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);

    public Session(Stream net, string dbPath)
    {
        this.net = net;
        this.dbPath = dbPath;
    }

    public static SqliteConnection Open(string path, Session owner)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, DefaultTimeout = 30, Pooling = false }.ToString());
        c.Open();
        Functions.Register(c, owner);
        return c;
    }

    public void Run()
    {
        try
        {
            db = Open(dbPath, this);
            while (true)
            {
                var msg = ReadMessage(out byte type, out byte status);
                if (msg == null)
                {
                    break;
                }
                Handle(type, status, msg);
            }
        }
        catch (IOException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("session ended: " + e);
        }
        finally
        {
            if (transaction != null)
            {
                TryExec("ROLLBACK");
            }
            db?.Dispose();
            net.Dispose();
        }
    }

    byte[] ReadExact(int n, bool eofOk)
    {
        var b = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = net.Read(b, got, n - got);
            if (r <= 0)
            {
                if (eofOk && got == 0)
                {
                    return null;
                }
                throw new IOException("connection closed");
            }
            got += r;
        }
        return b;
    }

    byte[] ReadMessage(out byte type, out byte status)
    {
        var ms = new MemoryStream();
        type = 0;
        status = 0;
        bool first = true;
        while (true)
        {
            var h = ReadExact(8, first);
            if (h == null)
            {
                return null;
            }
            if (first)
            {
                type = h[0];
                status = h[1];
                first = false;
            }
            int len = (h[2] << 8) | h[3];
            ms.Write(ReadExact(len - 8, false));
            if ((h[1] & 1) != 0)
            {
                return ms.ToArray();
            }
        }
    }

    void Send(byte[] payload)
    {
        int max = packetSize - 8;
        int off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            bool last = off + n >= payload.Length;
            // Every packet header carries the same fixed SPID bytes, whereas SQL Server sends each
            // session's own SPID.
            var h = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0 };
            net.Write(h, 0, 8);
            net.Write(payload, off, n);
            off += n;
        }
        while (off < payload.Length);
        net.Flush();
    }

    void Handle(byte type, byte status, byte[] msg)
    {
        if ((status & 0x18) != 0)
        {
            // The reset clears only the identity and row count, and for the plain reset flag an
            // open transaction; SQL Server's connection reset also drops temporary tables and
            // restores SET options and other session state.
            ResetSession((status & 0x08) != 0);
        }
        var w = new TdsWriter();
        switch (type)
        {
            case 0x12:
                Send(PreLogin());
                return;
            case 0x10:
                Login(msg, w);
                break;
            case 0x01:
            {
                var r = new TdsReader(msg);
                r.SkipAllHeaders();
                string text = Encoding.Unicode.GetString(msg, r.Pos, msg.Length - r.Pos);
                vars.Clear();
                RunBatch(text, w, false);
                break;
            }
            case 0x03:
                Rpc(msg, w);
                break;
            case 0x0E:
                TransactionRequest(msg, w);
                break;
            default:
                // Attention (cancel) and bulk-load packets land here and get an error, whereas SQL
                // Server acknowledges an attention with a DONE token carrying the attention flag.
                w.Error(4002, "The stand-in does not accept TDS packets of type " + type + ".", 20);
                w.Done(0xFD, DoneError, 0, 0);
                break;
        }
        Send(w.ToArray());
    }

    void ResetSession(bool dropTransaction)
    {
        identity = null;
        rowCount = 0;
        if (dropTransaction && transaction != null)
        {
            TryExec("ROLLBACK");
            transaction = null;
        }
    }

    static byte[] PreLogin()
    {
        var b = new List<byte>();
        void Opt(byte token, int off, int len)
        {
            b.Add(token);
            b.Add((byte)(off >> 8));
            b.Add((byte)off);
            b.Add((byte)(len >> 8));
            b.Add((byte)len);
        }
        Opt(0, 26, 6);
        Opt(1, 32, 1);
        Opt(2, 33, 1);
        Opt(3, 34, 0);
        Opt(4, 34, 1);
        b.Add(0xFF);
        b.AddRange(new byte[] { 11, 0, 0x08, 0x34, 0, 0, 0x02, 0x00, 0x00 });
        return b.ToArray();
    }

    void Login(byte[] msg, TdsWriter w)
    {
        var r = new TdsReader(msg);
        // Only the packet size and database name are read; the user name and password are never
        // checked, unlike SQL Server, which rejects a failed login.
        r.Pos = 8;
        int size = r.I32();
        packetSize = size >= 512 && size <= 32767 ? size : 4096;
        r.Pos = 68;
        int dbOff = r.U16();
        int dbLen = r.U16();
        if (dbLen > 0)
        {
            database = Encoding.Unicode.GetString(msg, dbOff, dbLen * 2);
        }
        w.EnvChange(1, database, "master");
        w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
        w.EnvChange(2, "us_english", "");
        w.LoginAck();
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
    }

    void TransactionRequest(byte[] msg, TdsWriter w)
    {
        var r = new TdsReader(msg);
        r.SkipAllHeaders();
        int request = r.U16();
        try
        {
            if (request == 5)
            {
                if (transaction != null)
                {
                    throw new SqlError(3902, "A transaction is already open on this connection; the stand-in does not nest transactions.");
                }
                Exec("BEGIN IMMEDIATE");
                transaction = BitConverter.GetBytes(Interlocked.Increment(ref transactionCounter));
                w.EnvChangeBytes(8, transaction, new byte[0]);
            }
            else if (request == 7 || request == 8)
            {
                if (transaction == null)
                {
                    throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                }
                var old = transaction;
                transaction = null;
                Exec(request == 7 ? "COMMIT" : "ROLLBACK");
                w.EnvChangeBytes(request == 7 ? 9 : 10, new byte[0], old);
            }
            else
            {
                throw new SqlError(8501, "Distributed transactions (transaction manager request " + request + ") are not available in the stand-in.");
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e)
        {
            WriteError(w, e, "transaction manager request " + request);
            w.Done(0xFD, DoneError, 0, 0);
        }
    }

    void Rpc(byte[] msg, TdsWriter w)
    {
        var r = new TdsReader(msg);
        r.SkipAllHeaders();
        int nameLen = r.U16();
        // Procedure id 10 (sp_executesql) is the only id recognised; other well-known ids such as
        // sp_prepare or sp_prepexec become "#unknown", while SQL Server runs them.
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#unknown") : r.Chars(nameLen);
        r.U16();
        var ps = new List<Param>();
        try
        {
            while (!r.End)
            {
                int b = msg[r.Pos];
                if (b == 0x80 || b == 0xFF || b == 0xFE)
                {
                    break;
                }
                ps.Add(r.ReadParam());
            }
        }
        catch (Exception e)
        {
            WriteError(w, e, "RPC " + proc);
            w.Done(0xFE, DoneError, 0, 0);
            return;
        }
        vars.Clear();
        var lower = ProcName(proc);
        bool ok;
        if (lower.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            // The second parameter, the parameter-definition string, is skipped unparsed, so
            // declared types are never checked against the values as SQL Server does.
            foreach (var p in ps.Skip(2))
            {
                vars[p.Name] = p;
            }
            ok = RunBatch(ps.Count > 0 ? ps[0].Value as string ?? "" : "", w, true);
        }
        else
        {
            ok = RunProcedure(lower, ps, w);
        }
        if (ok)
        {
            w.ReturnStatus(0);
        }
        w.Done(0xFE, ok ? 0 : DoneError, 0, 0);
    }

    static string ProcName(string name)
    {
        var t = Lexer.Tokenize(name);
        return t.Count > 0 ? t[t.Count - 1].Text : name;
    }

    // Runs a batch (or sp_executesql text); stops at the first error. Returns false on error.
    bool RunBatch(string text, TdsWriter w, bool inProc)
    {
        List<List<Tok>> stmts;
        try
        {
            stmts = Lexer.Split(Lexer.Tokenize(text));
        }
        catch (Exception e)
        {
            WriteError(w, e, text);
            w.Done(inProc ? 0xFF : 0xFD, DoneError, 0, 0);
            return false;
        }
        for (int i = 0; i < stmts.Count; i++)
        {
            bool last = i == stmts.Count - 1 && !inProc;
            long mark = w.Position;
            try
            {
                Execute(stmts[i], w, inProc ? 0xFF : 0xFD, last ? 0 : DoneMore);
            }
            catch (Exception e)
            {
                w.Truncate(mark);
                WriteError(w, e, Lexer.Join(stmts[i]));
                w.Done(inProc ? 0xFF : 0xFD, DoneError | (inProc ? DoneMore : 0), 0, 0);
                return false;
            }
        }
        if (stmts.Count == 0 && !inProc)
        {
            w.Done(0xFD, 0, 0, 0);
        }
        return true;
    }

    void WriteError(TdsWriter w, Exception e, string statement)
    {
        int number = 50000;
        string message = e.Message;
        if (e is SqlError se)
        {
            number = se.Number;
        }
        else if (e is SqliteException sq)
        {
            (number, message) = MapSqliteError(sq.Message);
        }
        else
        {
            message = e.GetType().Name + ": " + e.Message;
        }
        lastError = "error " + number + ": " + message + "\n  in: " + statement;
        Console.Error.WriteLine(lastError);
        w.Error(number, message + " [stand-in statement: " + (statement.Length > 1500 ? statement.Substring(0, 1500) + "..." : statement) + "]");
    }

    static readonly (string, int, string)[] SqliteErrors =
    {
        ("no such table: ", 208, "Invalid object name '{0}'."), ("no such column: ", 207, "Invalid column name '{0}'."),
        ("UNIQUE constraint failed: ", 2627, "Violation of UNIQUE KEY constraint: cannot insert duplicate key in {0}."),
        ("FOREIGN KEY constraint failed", 547, "The statement conflicted with a FOREIGN KEY constraint{0}."),
        ("NOT NULL constraint failed: ", 515, "Cannot insert the value NULL into column '{0}'; column does not allow nulls."),
        ("syntax error", 102, "Incorrect syntax{0}.")
    };

    static (int, string) MapSqliteError(string m)
    {
        string detail = m.StartsWith("SQLite Error ") ? m.Substring(m.IndexOf(':') + 1).Trim().Trim('.').Trim('\'') : m;
        var coded = System.Text.RegularExpressions.Regex.Match(detail, "#(\\d+)#(.*)$", System.Text.RegularExpressions.RegexOptions.Singleline);
        if (coded.Success)
        {
            return (int.Parse(coded.Groups[1].Value), coded.Groups[2].Value);
        }
        foreach (var (key, number, text) in SqliteErrors)
        {
            int k = detail.IndexOf(key, StringComparison.Ordinal);
            if (k >= 0)
            {
                return (number, string.Format(text, detail.Substring(k + key.Length)) + (number == 102 ? " (" + detail + ")" : ""));
            }
        }
        return (50000, detail);
    }

    void Exec(string sql)
    {
        using (var c = db.CreateCommand())
        {
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }
    }

    void TryExec(string sql)
    {
        try
        {
            Exec(sql);
        }
        catch (SqliteException)
        {
        }
    }

    object Scalar(string sql, params object[] args)
    {
        using (var c = db.CreateCommand())
        {
            c.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                c.Parameters.AddWithValue("@a" + i, args[i] ?? DBNull.Value);
            }
            var v = c.ExecuteScalar();
            return v is DBNull ? null : v;
        }
    }

    string lastError;

    public string RunScriptBatch(string text)
    {
        if (db == null)
        {
            db = Open(dbPath, this);
        }
        vars.Clear();
        lastError = null;
        return RunBatch(text, new TdsWriter(), false) ? null : lastError;
    }

    public void Close()
    {
        if (transaction != null)
        {
            TryExec("ROLLBACK");
            transaction = null;
        }
        db?.Dispose();
    }

    public long? Identity => identity;

    public long RowCount => rowCount;

}
