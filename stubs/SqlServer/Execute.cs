/*
 * Dispatches one tokenized statement. DML is translated, run on SQLite and streamed to the TDS
 * writer, with column metadata inferred by the stub rather than known from the schema. DDL goes to
 * Ddl and EXEC to ExecText.
 */
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Session
{
    // A translated statement ready for SQLite.
    sealed class Translated
    {
        public string Sql;
        public List<SqliteParameter> Params = new List<SqliteParameter>();
    }

    void Execute(List<Tok> st, TdsWriter w, int doneToken, int more)
    {
        var first = st[0];
        string kw = first.Kind == TokKind.Word ? first.Text.ToUpperInvariant() : "";
        switch (kw)
        {
            case "SELECT":
            case "WITH":
            case "INSERT":
            case "UPDATE":
            case "DELETE":
                RunDml(st, w, doneToken, more);
                return;
            case "CREATE":
            case "ALTER":
            case "DROP":
                Ddl(st);
                break;
            case "EXEC":
            case "EXECUTE":
                ExecText(st, w, doneToken, more);
                return;
            default:
                throw Unsupported(st);
        }
        w.Done(doneToken, more, 0, 0);
    }

    static SqlError Unsupported(List<Tok> st) => new SqlError(102, "The stand-in cannot translate this statement: " + Lexer.Join(st));

    SqliteCommand Command(Translated tr)
    {
        var c = db.CreateCommand();
        c.CommandText = tr.Sql;
        foreach (var p in tr.Params)
        {
            c.Parameters.Add(p);
        }
        return c;
    }

    void RunDml(List<Tok> st, TdsWriter w, int doneToken, int more)
    {
        var tr = Translate(st);
        string kind = st[0].Text.ToUpperInvariant();
        if (kind == "WITH")
        {
            int main = Lexer.Find(st, 1, st.Count, "SELECT", "INSERT", "UPDATE", "DELETE");
            kind = main < 0 ? "SELECT" : st[main].Text.ToUpperInvariant();
        }
        int cmd = kind == "SELECT" ? 0xC1 : kind == "INSERT" ? 0xC3 : kind == "DELETE" ? 0xC4 : 0xC5;
        long rows = 0;
        long changes;
        using (var c = Command(tr))
        using (var reader = c.ExecuteReader())
        {
            if (reader.FieldCount > 0)
            {
                var data = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    data.Add(row);
                }
                rows = data.Count;
                var cols = ResultColumns(st, reader, data);
                w.ColMetadata(cols);
                foreach (var row in data)
                {
                    w.Row(cols, row);
                }
            }
            reader.Close();
            changes = reader.RecordsAffected;
        }
        if (kind == "INSERT" && changes > 0)
        {
            string table = InsertTarget(st);
            if (table != null && HasIdentity(table))
            {
                identity = (long)Scalar("SELECT last_insert_rowid()");
            }
        }
        rowCount = kind == "SELECT" ? rows : Math.Max(0, changes);
        if (kind == "SELECT")
        {
            w.Done(doneToken, more | DoneCount, cmd, rows);
        }
        else
        {
            w.Done(doneToken, more | DoneCount, cmd, rowCount);
        }
    }

    static string InsertTarget(List<Tok> st)
    {
        int k = 1;
        if (k < st.Count && st[k].Is("INTO"))
        {
            k++;
        }
        while (k + 2 < st.Count && st[k + 1].IsOp(".") && st[k + 2].IsName)
        {
            k += 2;
        }
        return k < st.Count && st[k].IsName ? st[k].Text : null;
    }

    bool HasIdentity(string table)
    {
        var v = Scalar("SELECT count(*) FROM pragma_table_info(@a0) WHERE pk = 1 AND upper(type) = 'INTEGER'", table);
        return v != null && (long)v > 0;
    }

    // Result column names and types.
    List<Col> ResultColumns(List<Tok> st, SqliteDataReader reader, List<object[]> data)
    {
        var items = SelectItems(st);
        if (items != null && items.Count != reader.FieldCount)
        {
            items = null;
        }
        bool infoSchema = st.Any(t => t.NameIs("INFORMATION_SCHEMA"));
        var cols = new List<Col>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var col = new Col { Name = reader.GetName(i) };
            if (items != null && items[i].Item1 != null)
            {
                col.Name = items[i].Item1;
            }
            if (items != null)
            {
                col.Type = items[i].Item2;
            }
            // In INFORMATION_SCHEMA queries, a column without an inferred type is described as
            // nvarchar(128), so a column such as ORDINAL_POSITION gets that type where SQL Server
            // describes int.
            if (col.Type == null && infoSchema)
            {
                col.Type = TsqlType.FromText("nvarchar(128)");
            }
            if (col.Type == null)
            {
                col.Type = TsqlType.FromDeclared(DeclType(reader, i));
            }
            if (col.Type == null)
            {
                col.Type = FallbackType(data, i);
            }
            if (col.Type.IsText || col.Type.IsBinary)
            {
                // Plp is set from the lengths of the returned values (over 8000 bytes or 4000
                // characters), not from the declared max type as in SQL Server, so the same column
                // can be described differently from one result to the next.
                col.Plp = data.Any(r => r[i] != null && (r[i] is byte[] b ? b.Length > 8000 : TdsWriter.TextOf(r[i]).Length > 4000));
            }
            cols.Add(col);
        }
        return cols;
    }

    static string DeclType(SqliteDataReader reader, int i)
    {
        try
        {
            return reader.GetDataTypeName(i);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    static TsqlType FallbackType(List<object[]> data, int i)
    {
        bool anyReal = false;
        bool anyText = false;
        bool anyBlob = false;
        bool big = false;
        foreach (var r in data)
        {
            var v = r[i];
            if (v is long l)
            {
                big |= l > int.MaxValue || l < int.MinValue;
            }
            else if (v is double)
            {
                anyReal = true;
            }
            else if (v is byte[])
            {
                anyBlob = true;
            }
            else if (v != null)
            {
                anyText = true;
            }
        }
        // The type is guessed from the values: text wins over blob, which wins over float. With no
        // rows, or only nulls, the column is reported as int.
        if (anyText)
        {
            return new TsqlType("nvarchar", -1);
        }
        if (anyBlob)
        {
            return new TsqlType("varbinary", -1);
        }
        if (anyReal)
        {
            return new TsqlType("float");
        }
        return new TsqlType(big ? "bigint" : "int");
    }

    // The outer select list of a statement: (name or null to keep SQLite's, type or null) per item; null when it has '*'.
    List<(string, TsqlType)> SelectItems(List<Tok> st)
    {
        int s = Lexer.Find(st, 0, st.Count, "SELECT");
        if (st[0].Is("WITH"))
        {
            s = -1;
            for (int k = 1; k < st.Count; k++)
            {
                if (st[k].IsOp("("))
                {
                    k = Lexer.Match(st, k);
                    if (k + 1 < st.Count && st[k + 1].Is("SELECT"))
                    {
                        s = k + 1;
                        break;
                    }
                }
            }
        }
        if (s < 0 || st[0].IsAny("INSERT", "UPDATE", "DELETE"))
        {
            return null;
        }
        int k0 = s + 1;
        if (k0 < st.Count && st[k0].IsAny("ALL", "DISTINCT"))
        {
            k0++;
        }
        if (k0 < st.Count && st[k0].Is("TOP"))
        {
            k0 = st[k0 + 1].IsOp("(") ? Lexer.Match(st, k0 + 1) + 1 : k0 + 2;
        }
        int end = Lexer.Find(st, k0, st.Count, "FROM", "INTO", "WHERE", "GROUP", "ORDER", "UNION", "EXCEPT", "INTERSECT", "HAVING");
        var result = new List<(string, TsqlType)>();
        foreach (var item in Lexer.SplitCommas(st, k0, end < 0 ? st.Count : end))
        {
            if (item.Count == 0 || item[item.Count - 1].IsOp("*"))
            {
                return null;
            }
            string alias = null;
            var expr = item;
            if (item.Count >= 3 && item[item.Count - 2].Is("AS"))
            {
                alias = item[item.Count - 1].Text;
                expr = item.GetRange(0, item.Count - 2);
            }
            else if (item.Count >= 3 && item[1].IsOp("=") && item[0].IsName)
            {
                alias = item[0].Text;
                expr = item.GetRange(2, item.Count - 2);
            }
            else if (item.Count >= 2 && item[item.Count - 1].IsName && !item[item.Count - 1].Is("END")
                && (item[item.Count - 2].IsName || item[item.Count - 2].IsOp(")") || item[item.Count - 2].Kind == TokKind.Str
                    || item[item.Count - 2].Kind == TokKind.Num || item[item.Count - 2].Kind == TokKind.Var))
            {
                alias = item[item.Count - 1].Text;
                expr = item.GetRange(0, item.Count - 1);
            }
            bool columnRef = expr.Count == 1 && expr[0].IsName || expr.Count == 3 && expr[0].IsName && expr[1].IsOp(".") && expr[2].IsName
                || expr.Count == 5 && expr[3].IsOp(".") && expr[4].IsName;
            result.Add((alias ?? (columnRef ? null : ""), columnRef ? null : ExprType(expr)));
        }
        return result;
    }

    TsqlType ExprType(List<Tok> e)
    {
        if (e.Count == 0)
        {
            return null;
        }
        var f = e[0];
        if (e.Count == 1)
        {
            if (f.Kind == TokKind.Var)
            {
                if (f.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                {
                    return new TsqlType("int");
                }
                return vars.TryGetValue(f.Text, out var p) ? p.Type : null;
            }
            if (f.Kind == TokKind.Str)
            {
                // A string literal is typed nvarchar(4000) whatever its length or N prefix, while
                // SQL Server types 'abc' as varchar(3).
                return new TsqlType("nvarchar", 4000);
            }
            if (f.Kind == TokKind.Num && f.Text.Contains('.'))
            {
                int dot = f.Text.IndexOf('.');
                return new TsqlType("numeric", 0, Math.Max(f.Text.Length - 1, 1), f.Text.Length - dot - 1);
            }
            return null;
        }
        if (e[0].IsOp("(") && Lexer.Match(e, 0) == e.Count - 1)
        {
            return ExprType(e.GetRange(1, e.Count - 2));
        }
        if (f.Is("CASE") && e[e.Count - 1].Is("END"))
        {
            TsqlType found = null;
            int depth = 0;
            for (int k = 1; k < e.Count - 1; k++)
            {
                if (e[k].IsOp("("))
                {
                    depth++;
                }
                else if (e[k].IsOp(")"))
                {
                    depth--;
                }
                else if (depth == 0 && e[k].IsAny("THEN", "ELSE"))
                {
                    int j = Lexer.Find(e, k + 1, e.Count - 1, "WHEN", "ELSE", "END");
                    var branch = e.GetRange(k + 1, (j < 0 ? e.Count - 1 : j) - k - 1);
                    if (branch.Count == 1 && branch[0].Is("NULL"))
                    {
                        continue;
                    }
                    var bt = ExprType(branch);
                    // Branches of differing types give no type here, whereas SQL Server picks the
                    // branch type of highest precedence.
                    if (bt == null || (found != null && found.Name != bt.Name))
                    {
                        return null;
                    }
                    found = bt;
                }
            }
            return found;
        }
        if (f.Kind != TokKind.Word || !e[1].IsOp("(") || Lexer.Match(e, 1) != e.Count - 1)
        {
            return null;
        }
        switch (f.Text.ToUpperInvariant())
        {
            case "CAST":
            {
                int a = -1;
                int depth = 0;
                for (int k = 2; k < e.Count - 1; k++)
                {
                    depth += e[k].IsOp("(") ? 1 : e[k].IsOp(")") ? -1 : 0;
                    if (depth == 0 && e[k].Is("AS"))
                    {
                        a = k;
                    }
                }
                return a < 0 ? null : TsqlType.Parse(e, a + 1, e.Count - 1);
            }
            case "CONVERT":
            {
                var args = Lexer.SplitCommas(e, 2, e.Count - 1);
                return TsqlType.Parse(args[0], 0, args[0].Count);
            }
            case "COUNT":
            case "LEN":
            case "CHARINDEX":
                return new TsqlType("int");
            case "COUNT_BIG":
            case "ROW_NUMBER":
            case "RANK":
            case "DENSE_RANK":
                return new TsqlType("bigint");
            case "SCOPE_IDENTITY":
                return new TsqlType("numeric", 0, 38, 0);
            case "LOWER":
            case "UPPER":
            case "LTRIM":
            case "RTRIM":
            case "SUBSTRING":
            case "REPLACE":
                // These functions always get the type with length -1, while SQL Server derives
                // their result type from the argument.
                return new TsqlType("nvarchar", -1);
            case "COALESCE":
            case "MIN":
            case "MAX":
            case "SUM":
            {
                // The type comes from the first argument only, while SQL Server's COALESCE takes
                // the highest-precedence type among all arguments.
                var args = Lexer.SplitCommas(e, 2, e.Count - 1);
                return args.Count > 0 ? ExprType(args[0]) : null;
            }
            default:
                return null;
        }
    }
}
