/*
 * Rewrites one tokenized T-SQL statement into SQLite text in a fixed order. Names and table hints
 * come first, then functions, TOP, OFFSET/FETCH and string concatenation, then the INSERT, DELETE
 * and UPDATE shapes, then coercion of string values against declared column types read from
 * SQLite, and last the binding of variables to numbered SQLite parameters. Column types gathered
 * from every table are cached and rebuilt whenever SQLite's schema_version changes.
 */
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

// Token rewriting of one T-SQL statement into SQLite text.
public sealed partial class Session
{
    Dictionary<string, HashSet<string>> columnTypes;
    long columnTypesVersion = -1;

    Translated Translate(List<Tok> src)
    {
        var t = new List<Tok>(src);
        var tr = new Translated();
        NormalizeNames(t);
        RemoveHints(t);
        RewriteFunctions(t);
        RewriteTop(t);
        RewriteOffset(t);
        RewriteConcat(t);
        if (t[0].Is("INSERT"))
        {
            if (!t[1].Is("INTO"))
            {
                t.Insert(1, new Tok(TokKind.Word, "INTO"));
            }
        }
        else if (t[0].Is("DELETE") && !t[1].Is("FROM"))
        {
            t.Insert(1, new Tok(TokKind.Word, "FROM"));
        }
        else if (t[0].Is("UPDATE"))
        {
            RewriteUpdate(t);
        }
        CoerceValues(t);
        BindVars(t, tr);
        tr.Sql = Lexer.Join(t);
        return tr;
    }

    // Drop dbo (and a database name before it); INFORMATION_SCHEMA.X -> the INFORMATION_SCHEMA_X view.
    static void NormalizeNames(List<Tok> t)
    {
        for (int i = 0; i + 2 < t.Count; i++)
        {
            if (!t[i].IsName || !t[i + 1].IsOp(".") || (i > 0 && t[i - 1].IsOp(".")))
            {
                continue;
            }
            if (t[i].NameIs("dbo") && t[i + 2].IsName)
            {
                t.RemoveRange(i, 2);
            }
            else if (i + 4 < t.Count && t[i + 2].NameIs("dbo") && t[i + 3].IsOp("."))
            {
                t.RemoveRange(i, 4);
            }
            else if (t[i].NameIs("INFORMATION_SCHEMA") && t[i + 2].IsName)
            {
                t[i] = new Tok(TokKind.Id, "INFORMATION_SCHEMA_" + t[i + 2].Text.ToUpperInvariant());
                t.RemoveRange(i + 1, 2);
            }
        }
    }

    // Table hints WITH (NOLOCK, ...).
    static void RemoveHints(List<Tok> t)
    {
        // Table hints are dropped outright, so NOLOCK, UPDLOCK and the like change no locking
        // here, unlike in SQL Server.
        for (int i = 1; i + 1 < t.Count; i++)
        {
            if (t[i].Is("WITH") && t[i + 1].IsOp("("))
            {
                t.RemoveRange(i, Lexer.Match(t, i + 1) - i + 1);
                i--;
            }
        }
    }

    static void RewriteFunctions(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.Kind == TokKind.Var && k.Text.StartsWith("@@"))
            {
                string fn;
                switch (k.Text.ToUpperInvariant())
                {
                    case "@@ROWCOUNT": fn = "tsql_rowcount"; break;
                    // @@ROWCOUNT is the only system function this stub keeps, and SQL Server's
                    // others, such as @@IDENTITY or @@TRANCOUNT, fail here with error 137.
                    default: throw new SqlError(137, "The stand-in does not know " + k.Text + ".");
                }
                t[i] = new Tok(TokKind.Word, fn);
                t.Insert(i + 1, new Tok(TokKind.Op, "("));
                t.Insert(i + 2, new Tok(TokKind.Op, ")"));
                continue;
            }
            if (k.Kind != TokKind.Word || i + 1 >= t.Count || !t[i + 1].IsOp("(") || (i > 0 && t[i - 1].IsOp(".")))
            {
                continue;
            }
            switch (k.Text.ToUpperInvariant())
            {
                case "CAST":
                case "CONVERT":
                case "TRY_CAST":
                case "TRY_CONVERT":
                {
                    int close = Lexer.Match(t, i + 1);
                    List<Tok> expr;
                    TsqlType type;
                    if (k.Text.ToUpperInvariant().EndsWith("CAST"))
                    {
                        int a = -1;
                        int depth = 0;
                        for (int j = i + 2; j < close; j++)
                        {
                            depth += t[j].IsOp("(") ? 1 : t[j].IsOp(")") ? -1 : 0;
                            if (depth == 0 && t[j].Is("AS"))
                            {
                                a = j;
                            }
                        }
                        if (a < 0)
                        {
                            throw new SqlError(102, "Incorrect syntax near 'CAST'.");
                        }
                        type = TsqlType.Parse(t, a + 1, close);
                        expr = t.GetRange(i + 2, a - i - 2);
                    }
                    else
                    {
                        var args = Lexer.SplitCommas(t, i + 2, close);
                        type = TsqlType.Parse(args[0], 0, args[0].Count);
                        expr = args[1];
                    }
                    var repl = new List<Tok> { new Tok(TokKind.Word, "tsql_cast"), new Tok(TokKind.Op, "(") };
                    repl.AddRange(expr);
                    repl.Add(new Tok(TokKind.Op, ","));
                    repl.Add(new Tok(TokKind.Str, type.ToString()));
                    repl.Add(new Tok(TokKind.Op, ")"));
                    t.RemoveRange(i, close - i + 1);
                    t.InsertRange(i, repl);
                    break;
                }
                case "SUBSTRING":
                    t[i] = new Tok(TokKind.Word, "substr");
                    break;
            }
        }
    }

    // SELECT [DISTINCT] TOP n / TOP (n) -> LIMIT n at the end of that SELECT.
    static void RewriteTop(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("SELECT"))
            {
                continue;
            }
            int j = i + 1;
            if (j < t.Count && t[j].IsAny("ALL", "DISTINCT"))
            {
                j++;
            }
            if (j >= t.Count || !t[j].Is("TOP"))
            {
                continue;
            }
            List<Tok> limit;
            int after;
            if (t[j + 1].IsOp("("))
            {
                int close = Lexer.Match(t, j + 1);
                limit = t.GetRange(j + 1, close - j);
                after = close + 1;
            }
            else
            {
                limit = new List<Tok> { t[j + 1] };
                after = j + 2;
            }
            if (after < t.Count && t[after].IsAny("PERCENT", "WITH"))
            {
                // SQL Server accepts TOP ... PERCENT and WITH TIES, but this stub refuses both.
                throw new SqlError(102, "The stand-in does not support TOP ... PERCENT / WITH TIES.");
            }
            t.RemoveRange(j, after - j);
            int depth = 0;
            int k = j;
            for (; k < t.Count; k++)
            {
                if (t[k].IsOp("("))
                {
                    depth++;
                }
                else if (t[k].IsOp(")"))
                {
                    if (depth == 0)
                    {
                        break;
                    }
                    depth--;
                }
                else if (depth == 0 && (t[k].IsOp(";") || t[k].IsAny("UNION", "EXCEPT", "INTERSECT")))
                {
                    break;
                }
            }
            limit.Insert(0, new Tok(TokKind.Word, "LIMIT"));
            t.InsertRange(k, limit);
        }
    }

    // OFFSET n ROWS [FETCH NEXT m ROWS ONLY] -> LIMIT m OFFSET n.
    static void RewriteOffset(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("OFFSET"))
            {
                continue;
            }
            int r = Lexer.Find(t, i + 1, t.Count, "ROW", "ROWS");
            if (r < 0)
            {
                continue;
            }
            var offset = t.GetRange(i + 1, r - i - 1);
            int end = r + 1;
            var limit = new List<Tok> { new Tok(TokKind.Num, "-1") };
            if (end < t.Count && t[end].Is("FETCH"))
            {
                int r2 = Lexer.Find(t, end + 2, t.Count, "ROW", "ROWS");
                limit = t.GetRange(end + 2, r2 - end - 2);
                end = r2 + 2;
            }
            var repl = new List<Tok> { new Tok(TokKind.Word, "LIMIT") };
            repl.AddRange(limit);
            repl.Add(new Tok(TokKind.Word, "OFFSET"));
            repl.AddRange(offset);
            t.RemoveRange(i, end - i);
            t.InsertRange(i, repl);
            i += repl.Count - 1;
        }
    }

    static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "lower", "upper", "ltrim", "rtrim", "substr", "replace", "concat"
    };

    // '+' between strings -> '||'.
    void RewriteConcat(List<Tok> t)
    {
        for (int i = 1; i + 1 < t.Count; i++)
        {
            // SQL Server chooses between addition and concatenation from the operand types. This
            // stub turns '+' into '||' only when a neighbour looks like text: a string literal, a
            // text-typed variable, a call to a name in StringFunctions, a tsql_cast to a text
            // type, or a name that is nvarchar in any table or view.
            if (t[i].IsOp("+") && (IsStringOperand(t, i - 1, true) || IsStringOperand(t, i + 1, false)))
            {
                t[i] = new Tok(TokKind.Op, "||");
            }
        }
    }

    bool IsStringOperand(List<Tok> t, int k, bool left)
    {
        var x = t[k];
        if (x.Kind == TokKind.Str)
        {
            return true;
        }
        if (x.Kind == TokKind.Var)
        {
            return vars.TryGetValue(x.Text, out var p) && p.Type != null && p.Type.IsText;
        }
        if (left && x.IsOp(")"))
        {
            int depth = 0;
            for (int j = k; j >= 0; j--)
            {
                depth += t[j].IsOp(")") ? 1 : t[j].IsOp("(") ? -1 : 0;
                if (depth == 0)
                {
                    return j > 0 && IsStringCall(t, j - 1);
                }
            }
            return false;
        }
        if (!x.IsName)
        {
            return false;
        }
        if (k + 1 < t.Count && t[k + 1].IsOp("("))
        {
            return IsStringCall(t, k);
        }
        if (!left && k + 2 < t.Count && t[k + 1].IsOp("."))
        {
            x = t[k + 2];
        }
        return ColumnIs(x.Text, "nvarchar", false);
    }

    bool IsStringCall(List<Tok> t, int nameIndex)
    {
        var n = t[nameIndex];
        if (!n.IsName)
        {
            return false;
        }
        if (n.NameIs("tsql_cast"))
        {
            int close = Lexer.Match(t, nameIndex + 1);
            var typeTok = t[close - 1];
            return typeTok.Kind == TokKind.Str && TsqlType.FromText(typeTok.Text).IsText;
        }
        return StringFunctions.Contains(n.Text);
    }

    // Column name -> the T-SQL type names it has in any table (for type-directed rewrites).
    Dictionary<string, HashSet<string>> ColumnTypes()
    {
        long version = (long)Scalar("PRAGMA schema_version");
        if (columnTypes == null || version != columnTypesVersion)
        {
            columnTypes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view')";
                using (var r = c.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var type = TsqlType.FromDeclared(r.IsDBNull(1) ? null : r.GetString(1));
                        if (type != null)
                        {
                            AddColumnType(r.GetString(0), type.IsText ? "nvarchar" : type.Name);
                        }
                    }
                }
            }
            columnTypesVersion = version;
        }
        return columnTypes;
    }

    void AddColumnType(string name, string type)
    {
        if (!columnTypes.TryGetValue(name, out var set))
        {
            columnTypes[name] = set = new HashSet<string>();
        }
        set.Add(type);
    }

    bool ColumnIs(string name, string type, bool only) => ColumnTypes().TryGetValue(name, out var set) && set.Contains(type) && (!only || set.Count == 1);

    static readonly string[] Comparisons = { "=", "<>", "!=", "<", ">", "<=", ">=" };

    // String values assigned to or compared with typed columns are converted as SQL Server converts them.
    void CoerceValues(List<Tok> t)
    {
        if (t[0].Is("INSERT") && t.Count > 4 && t[3].IsOp("("))
        {
            var types = TableColumns(t[2].Text);
            int close = Lexer.Match(t, 3);
            var cols = Lexer.SplitCommas(t, 4, close).Select(c => c[c.Count - 1].Text).ToList();
            if (close + 2 < t.Count && t[close + 1].Is("VALUES"))
            {
                for (int k = close + 2; k < t.Count && t[k].IsOp("("); )
                {
                    int end = Lexer.Match(t, k);
                    int i = 0;
                    for (int j = k + 1; j < end; j++)
                    {
                        if (t[j].IsOp(","))
                        {
                            i++;
                        }
                        else if ((t[j - 1].IsOp(",") || j == k + 1) && (t[j + 1].IsOp(",") || j + 1 == end) && i < cols.Count
                            && types.TryGetValue(cols[i], out var ct))
                        {
                            int added = Wrap(t, j, ct);
                            end += added;
                            j += added;
                        }
                    }
                    k = end + 1;
                    if (k < t.Count && t[k].IsOp(","))
                    {
                        k++;
                    }
                }
            }
        }
        else if (t[0].Is("UPDATE"))
        {
            var types = TableColumns(t[1].Text);
            int set = Lexer.Find(t, 2, t.Count, "SET");
            int end = Lexer.Find(t, set + 1, t.Count, "FROM", "WHERE");
            end = end < 0 ? t.Count : end;
            for (int k = set + 1; k + 2 < end; k++)
            {
                if (t[k].IsName && t[k + 1].IsOp("=") && (k + 3 == end || t[k + 3].IsOp(",")) && types.TryGetValue(t[k].Text, out var ct))
                {
                    end += Wrap(t, k + 2, ct);
                }
            }
        }
        for (int k = 1; k + 1 < t.Count; k++)
        {
            if (t[k].Kind != TokKind.Op || !Comparisons.Contains(t[k].Text))
            {
                continue;
            }
            if (t[k - 1].IsName && ColumnIs(t[k - 1].Text, "bit", true))
            {
                Wrap(t, k + 1, new TsqlType("bit"));
            }
            else if (t[k + 1].IsName && ColumnIs(t[k + 1].Text, "bit", true) && !(k + 2 < t.Count && t[k + 2].IsOp(".")))
            {
                k += Wrap(t, k - 1, new TsqlType("bit"));
            }
        }
    }

    // Wraps a string literal or a string-valued variable at t[k] in a conversion to type; returns the tokens added.
    int Wrap(List<Tok> t, int k, TsqlType type)
    {
        if (!(type.Name == "bit" || type.IsDate || type.Name == "uniqueidentifier" || type.IsInteger || type.Name == "decimal" || type.Name == "numeric"))
        {
            return 0;
        }
        bool isString = t[k].Kind == TokKind.Str || (t[k].Kind == TokKind.Var && vars.TryGetValue(t[k].Text, out var p) && p.Value is string);
        if (!isString || (k > 0 && t[k - 1].IsOp(",") && k > 1 && t[k - 2].NameIs("tsql_cast")))
        {
            return 0;
        }
        t.Insert(k + 1, new Tok(TokKind.Op, ","));
        t.Insert(k + 2, new Tok(TokKind.Str, type.ToString()));
        t.Insert(k + 3, new Tok(TokKind.Op, ")"));
        t.Insert(k, new Tok(TokKind.Op, "("));
        t.Insert(k, new Tok(TokKind.Word, "tsql_cast"));
        return 5;
    }

    Dictionary<string, TsqlType> TableColumns(string table)
    {
        var d = new Dictionary<string, TsqlType>(StringComparer.OrdinalIgnoreCase);
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT name, type FROM pragma_table_info(@t)";
            c.Parameters.AddWithValue("@t", table);
            using (var r = c.ExecuteReader())
            {
                while (r.Read())
                {
                    var type = TsqlType.FromDeclared(r.IsDBNull(1) ? null : r.GetString(1));
                    if (type != null)
                    {
                        d[r.GetString(0)] = type;
                    }
                }
            }
        }
        return d;
    }

    // UPDATE T SET T.c = S.c FROM T INNER JOIN T AS S ON cond [WHERE w] -> UPDATE T SET c = S.c FROM T AS S WHERE cond AND w.
    static void RewriteUpdate(List<Tok> t)
    {
        var target = t[1];
        int set = Lexer.Find(t, 2, t.Count, "SET");
        if (set < 0)
        {
            return;
        }
        int from = Lexer.Find(t, set + 1, t.Count, "FROM");
        int where = Lexer.Find(t, set + 1, t.Count, "WHERE");
        int setEnd = from >= 0 ? from : where >= 0 ? where : t.Count;
        if (t[set + 1].Kind == TokKind.Var)
        {
            // When an UPDATE's SET list starts with a variable, the whole list is replaced by a
            // no-op. So, unlike in SQL Server, no variable is assigned and no column in that list
            // changes.
            t.RemoveRange(set + 1, setEnd - set - 1);
            t.InsertRange(set + 1, Lexer.Tokenize("rowid = rowid"));
            return;
        }
        for (int k = set + 1; k + 2 < setEnd; k++)
        {
            bool start = k == set + 1 || t[k - 1].IsOp(",");
            if (start && t[k].IsName && t[k + 1].IsOp(".") && string.Equals(t[k].Text, target.Text, StringComparison.OrdinalIgnoreCase))
            {
                t.RemoveRange(k, 2);
                setEnd -= 2;
                from -= from >= 0 ? 2 : 0;
            }
        }
        if (from < 0)
        {
            return;
        }
        where = Lexer.Find(t, from + 1, t.Count, "WHERE");
        int fromEnd = where >= 0 ? where : t.Count;
        int join = Lexer.Find(t, from + 1, fromEnd, "JOIN");
        if (join < 0 || !t[from + 1].NameIs(target.Text))
        {
            return;
        }
        int jstart = t[join - 1].Is("INNER") ? join - 1 : join;
        if (jstart != from + 2)
        {
            return;
        }
        int on = Lexer.Find(t, join + 1, fromEnd, "ON");
        var source = t.GetRange(join + 1, on - join - 1);
        var cond = t.GetRange(on + 1, fromEnd - on - 1);
        var rest = where >= 0 ? t.GetRange(where + 1, t.Count - where - 1) : new List<Tok>();
        t.RemoveRange(from, t.Count - from);
        t.Add(new Tok(TokKind.Word, "FROM"));
        t.AddRange(source);
        t.Add(new Tok(TokKind.Word, "WHERE"));
        t.Add(new Tok(TokKind.Op, "("));
        t.AddRange(cond);
        t.Add(new Tok(TokKind.Op, ")"));
        if (rest.Count > 0)
        {
            t.Add(new Tok(TokKind.Word, "AND"));
            t.Add(new Tok(TokKind.Op, "("));
            t.AddRange(rest);
            t.Add(new Tok(TokKind.Op, ")"));
        }
    }

    // Variables -> positional SQLite parameters (names are case-insensitive in T-SQL).
    void BindVars(List<Tok> t, Translated tr)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Kind != TokKind.Var)
            {
                continue;
            }
            if (!vars.TryGetValue(t[i].Text, out var p))
            {
                throw new SqlError(137, "Must declare the scalar variable \"" + t[i].Text + "\".");
            }
            if (!map.TryGetValue(p.Name, out var name))
            {
                name = "@v" + map.Count;
                map[p.Name] = name;
                tr.Params.Add(new SqliteParameter(name, p.Value ?? DBNull.Value));
            }
            t[i] = new Tok(TokKind.Var, name);
        }
    }
}
