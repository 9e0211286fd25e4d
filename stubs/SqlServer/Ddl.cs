/*
 * Translates T-SQL table DDL and stored procedures into SQLite. CREATE and ALTER TABLE become
 * SQLite statements or a full table rebuild. Procedures are stored as token text in __tsql_procs
 * and __tsql_params, then run statement by statement on EXEC or RPC. DROP and every other DDL form
 * are refused with error 102, unlike SQL Server.
 */
namespace SqlServerStandIn;

// DDL: tables, column changes, sp_rename, stored procedures.
public sealed partial class Session
{
    void Ddl(List<Tok> src)
    {
        var t = new List<Tok>(src);
        NormalizeNames(t);
        if (t.Count > 1 && t[0].Is("CREATE") && t[1].IsAny("PROC", "PROCEDURE"))
        {
            CreateProcedure(src);
            return;
        }
        var kw = t[0].Text.ToUpperInvariant();
        if (kw == "CREATE" && t[1].Is("TABLE"))
        {
            CreateTable(t);
        }
        else if (kw == "ALTER" && t[1].Is("TABLE"))
        {
            AlterTable(t);
        }
        else
        {
            throw Unsupported(src);
        }
    }

    void CreateTable(List<Tok> t)
    {
        int open = 3;
        if (!t[open].IsOp("("))
        {
            throw Unsupported(t);
        }
        int close = Lexer.Match(t, open);
        var items = Lexer.SplitCommas(t, open + 1, close);
        string identityCol = null;
        foreach (var item in items)
        {
            int id = item.FindIndex(x => x.Is("IDENTITY"));
            if (id > 0)
            {
                identityCol = item[0].Text;
            }
        }
        var defs = new List<string>();
        foreach (var item in items)
        {
            defs.Add(ColumnDefinition(item, identityCol));
        }
        Exec("CREATE TABLE " + t[2].Sql() + " (" + string.Join(", ", defs) + ")");
    }

    // One column definition -> SQLite (declared type carries the T-SQL type).
    static string ColumnDefinition(List<Tok> item, string identityCol)
    {
        var name = item[0];
        int typeEnd = 2;
        if (item.Count > 2 && item[2].IsOp("("))
        {
            typeEnd = Lexer.Match(item, 2) + 1;
        }
        var type = TsqlType.Parse(item, 1, typeEnd);
        var rest = new List<Tok>();
        bool identity = identityCol != null && name.NameIs(identityCol);
        for (int k = typeEnd; k < item.Count; k++)
        {
            var x = item[k];
            if (x.Is("IDENTITY"))
            {
                // The seed and increment of IDENTITY(seed, increment) are skipped, so numbering
                // follows SQLite AUTOINCREMENT from 1 by 1, unlike SQL Server, which honours both
                // values.
                if (k + 1 < item.Count && item[k + 1].IsOp("("))
                {
                    k = Lexer.Match(item, k + 1);
                }
            }
            else if (identity && x.Is("PRIMARY") && k + 1 < item.Count && item[k + 1].Is("KEY"))
            {
                k++;
            }
            else
            {
                rest.Add(x);
            }
        }
        string decl = identity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : type.Declaration();
        return name.Sql() + " " + decl + (rest.Count > 0 ? " " + Lexer.Join(rest) : "");
    }

    void AlterTable(List<Tok> t)
    {
        var table = t[2];
        int k = 3;
        if (t[k].Is("ADD"))
        {
            var items = Lexer.SplitCommas(t, k + 1, t.Count);
            foreach (var item in items)
            {
                string def = ColumnDefinition(item, null);
                Exec("ALTER TABLE " + table.Sql() + " ADD COLUMN " + def);
            }
            return;
        }
        if (t[k].Is("DROP"))
        {
            k += t[k + 1].Is("COLUMN") ? 2 : 1;
            foreach (var item in Lexer.SplitCommas(t, k, t.Count))
            {
                Exec("ALTER TABLE " + table.Sql() + " DROP COLUMN " + item[item.Count - 1].Sql());
            }
            return;
        }
        if (t[k].Is("ALTER") && t[k + 1].Is("COLUMN"))
        {
            var col = t[k + 2];
            var item = t.GetRange(k + 2, t.Count - k - 2);
            var type = TsqlType.Parse(item, 1, item.Count > 2 && item[2].IsOp("(") ? Lexer.Match(item, 2) + 1 : 2);
            string def = ColumnDefinition(item, null);
            Rebuild(table.Text, list =>
            {
                int i = list.FindIndex(x => x[0].NameIs(col.Text));
                if (i < 0)
                {
                    throw new SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '" + col.Text + "' does not exist in table '" + table.Text + "'.");
                }
                var old = list[i];
                var keep = new List<Tok>();
                int d = old.FindIndex(x => x.Is("DEFAULT"));
                if (d > 0)
                {
                    int e = d + 1 < old.Count && old[d + 1].IsOp("(") ? Lexer.Match(old, d + 1) : d + 1;
                    keep.AddRange(old.GetRange(d, e - d + 1));
                }
                var nt = Lexer.Tokenize(def);
                nt.AddRange(keep);
                list[i] = nt;
            }, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { col.Text, "tsql_cast(" + col.Sql() + ", '" + type + "')" } });
            return;
        }
        throw Unsupported(t);
    }

    // Rebuilds a table from its stored definition, edited (column type change).
    void Rebuild(string table, Action<List<List<Tok>>> edit, Dictionary<string, string> copyExpr)
    {
        var sql = Scalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @a0 COLLATE NOCASE", table) as string;
        if (sql == null)
        {
            throw new SqlError(4902, "Cannot find the object \"" + table + "\".");
        }
        var toks = Lexer.Tokenize(sql);
        table = toks[2].Text;
        int open = toks.FindIndex(x => x.IsOp("("));
        var items = Lexer.SplitCommas(toks, open + 1, Lexer.Match(toks, open));
        var oldCols = items.Select(x => x[0].Text).ToList();
        edit(items);
        var newCols = items.Select(x => x[0].Text).ToList();
        var copy = newCols.Where(n => oldCols.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
        string tmp = new Tok(TokKind.Id, "__rebuild_" + table).Sql();
        var seq = Scalar("SELECT seq FROM sqlite_sequence WHERE name = @a0", table);
        bool own = transaction == null;
        if (own)
        {
            Exec("PRAGMA foreign_keys = OFF");
            Exec("BEGIN IMMEDIATE");
        }
        try
        {
            Exec("CREATE TABLE " + tmp + " (" + string.Join(", ", items.Select(Lexer.Join)) + ")");
            string cols = string.Join(", ", copy.Select(n => new Tok(TokKind.Id, n).Sql()));
            string exprs = string.Join(", ", copy.Select(n => copyExpr != null && copyExpr.TryGetValue(n, out var e) ? e : new Tok(TokKind.Id, n).Sql()));
            Exec("INSERT INTO " + tmp + " (" + cols + ") SELECT " + exprs + " FROM " + new Tok(TokKind.Id, table).Sql());
            Exec("DROP TABLE " + new Tok(TokKind.Id, table).Sql());
            Exec("ALTER TABLE " + tmp + " RENAME TO " + new Tok(TokKind.Id, table).Sql());
            if (seq != null)
            {
                Exec("UPDATE sqlite_sequence SET seq = max(seq, " + Convert.ToInt64(seq) + ") WHERE name = '" + table.Replace("'", "''") + "'");
            }
            if (own)
            {
                Exec("COMMIT");
            }
        }
        catch
        {
            if (own)
            {
                TryExec("ROLLBACK");
            }
            throw;
        }
        finally
        {
            if (own)
            {
                Exec("PRAGMA foreign_keys = ON");
            }
        }
    }

    // sp_rename 'table.column', 'new', 'COLUMN'.
    void Rename(string objName, string newName, string objType)
    {
        var parts = Lexer.Tokenize(objName).Where(x => x.IsName).Select(x => x.Text).ToList();
        if (parts.Count > 1 && parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase))
        {
            parts.RemoveAt(0);
        }
        var nn = new Tok(TokKind.Id, newName).Sql();
        // Only columns can be renamed here; sp_rename on a table, index or other object raises
        // error 15248, while SQL Server renames it.
        if (parts.Count == 2 && (objType == null || objType.Equals("COLUMN", StringComparison.OrdinalIgnoreCase)))
        {
            Exec("ALTER TABLE " + new Tok(TokKind.Id, parts[0]).Sql() + " RENAME COLUMN " + new Tok(TokKind.Id, parts[1]).Sql() + " TO " + nn);
        }
        else
        {
            throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (" + objType + ") is wrong.");
        }
    }

    // EXEC proc args / EXEC sp_rename 'a', 'b', 'COLUMN'.
    void ExecText(List<Tok> st, TdsWriter w, int doneToken, int more)
    {
        int k = 1;
        var nameToks = new List<Tok>();
        while (k < st.Count && (st[k].IsName || st[k].IsOp(".")))
        {
            nameToks.Add(st[k++]);
        }
        if (nameToks.Count == 0)
        {
            throw Unsupported(st);
        }
        var ps = new List<Param>();
        foreach (var arg in Lexer.SplitCommas(st, k, st.Count))
        {
            // Every argument gets an empty Name, so arguments bind by position only, and a named
            // argument such as @x = 1 is not matched to its parameter by name as SQL Server does.
            var p = new Param { Name = "" };
            var sel = new List<Tok> { new Tok(TokKind.Word, "SELECT") };
            sel.AddRange(arg);
            using (var c = Command(Translate(sel)))
            {
                var v = c.ExecuteScalar();
                p.Value = v is DBNull ? null : v;
            }
            ps.Add(p);
        }
        if (!RunProcedure(nameToks[nameToks.Count - 1].Text, ps, w))
        {
            throw new SqlError(50000, "The procedure failed.");
        }
        w.Done(doneToken, more, 0, 0);
    }

    void CreateProcedure(List<Tok> st)
    {
        var nt = new List<Tok>(st);
        NormalizeNames(nt);
        string name = nt[2].Text;
        int asIdx = Lexer.Find(nt, 3, nt.Count, "AS");
        if (asIdx < 0)
        {
            throw Unsupported(st);
        }
        var decls = new List<(string, string, bool)>();
        foreach (var it in Lexer.SplitCommas(nt, 3, asIdx))
        {
            if (it.Count < 2 || it[0].Kind != TokKind.Var)
            {
                continue;
            }
            int end = it.FindIndex(x => x.IsAny("OUTPUT", "OUT"));
            var type = TsqlType.Parse(it, it[1].Is("AS") ? 2 : 1, end < 0 ? it.Count : end);
            bool output = end >= 0;
            decls.Add((it[0].Text, type.Declaration().Split(' ')[0], output));
        }
        string definition = string.Join(" ", st.Select(x => x.Kind == TokKind.Hex ? "0x" + x.Text : x.Sql()));
        if (Scalar("SELECT count(*) FROM __tsql_procs WHERE name = @a0", name) is long n && n > 0)
        {
            throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
        }
        Scalar("INSERT INTO __tsql_procs (name, definition) VALUES (@a0, @a1)", name, definition);
        for (int i = 0; i < decls.Count; i++)
        {
            Scalar("INSERT INTO __tsql_params (proc, ordinal, name, decl, is_output) VALUES (@a0, @a1, @a2, @a3, @a4)",
                name, i + 1, decls[i].Item1, decls[i].Item2, decls[i].Item3 ? 1 : 0);
        }
    }

    // Run a stored procedure by name with the RPC's (or EXEC's) arguments.
    bool RunProcedure(string name, List<Param> args, TdsWriter w)
    {
        try
        {
            if (name.Equals("sp_rename", StringComparison.OrdinalIgnoreCase))
            {
                string Arg(int i) => i < args.Count ? args[i].Value as string : null;
                Rename(Arg(0), Arg(1), Arg(2));
                return true;
            }
            var def = Scalar("SELECT definition FROM __tsql_procs WHERE name = @a0", name) as string;
            if (def == null)
            {
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            }
            vars.Clear();
            using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT name, decl FROM __tsql_params WHERE proc = @p ORDER BY ordinal";
                c.Parameters.AddWithValue("@p", name);
                using (var r = c.ExecuteReader())
                {
                    int pos = 0;
                    while (r.Read())
                    {
                        string pn = r.GetString(0);
                        var type = TsqlType.FromDeclared(r.GetString(1)) ?? new TsqlType("nvarchar", -1);
                        var given = args.FirstOrDefault(a => a.Name.Equals(pn, StringComparison.OrdinalIgnoreCase))
                            ?? (pos < args.Count && args[pos].Name == "" ? args[pos] : null);
                        pos++;
                        object value;
                        // Parameter defaults in the procedure header are not stored, so an omitted
                        // parameter always raises error 201, even where SQL Server would use its
                        // default.
                        if (given != null)
                        {
                            value = given.Value;
                        }
                        else
                        {
                            throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + pn + "', which was not supplied.");
                        }
                        // OUTPUT parameter values are never sent back to the caller, unlike SQL
                        // Server.
                        vars[pn] = new Param { Name = pn, Type = type, Value = Conv.To(value, type) };
                    }
                }
            }
            var toks = Lexer.Tokenize(def);
            int a = Lexer.Find(toks, 3, toks.Count, "AS");
            var body = toks.GetRange(a + 1, toks.Count - a - 1);
            foreach (var st in Lexer.Split(body))
            {
                long mark = w.Position;
                try
                {
                    Execute(st, w, 0xFF, DoneMore);
                }
                catch (Exception e)
                {
                    // Any error drops that statement's output and ends the procedure, whereas in
                    // SQL Server many errors end only the statement and the procedure goes on.
                    w.Truncate(mark);
                    WriteError(w, e, Lexer.Join(st));
                    return false;
                }
            }
            return true;
        }
        catch (Exception e)
        {
            WriteError(w, e, "EXEC " + name);
            return false;
        }
    }
}
