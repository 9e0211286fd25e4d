/*
 * Registers SQLite collations and functions that mimic T-SQL behaviour on each connection, then
 * creates the procedure registry tables and temporary INFORMATION_SCHEMA views.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

// App-defined SQLite functions and collations where SQL Server's semantics differ.
public static class Functions
{
    static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
    const CompareOptions CI = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    static readonly ConcurrentDictionary<string, Regex> Likes = new ConcurrentDictionary<string, Regex>();
    static readonly ConcurrentDictionary<string, TsqlType> Types = new ConcurrentDictionary<string, TsqlType>();

    public const string InternalTables =
        "CREATE TABLE IF NOT EXISTS __tsql_procs (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT);" +
        "CREATE TABLE IF NOT EXISTS __tsql_params (proc TEXT COLLATE NOCASE, ordinal INTEGER, name TEXT, decl TEXT, is_output INTEGER);";

    const string UserTables = "m.type = 'table' AND m.name NOT LIKE 'sqlite%' AND substr(m.name, 1, 2) <> '__'";

    // The catalog views (the columns the project's queries read), answered from SQLite's schema and the procedure registry.
    static readonly string Views =
        "CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT m.name COLLATE NOCASE AS TABLE_NAME FROM main.sqlite_master m WHERE " + UserTables + ";"
        + "CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT m.name COLLATE NOCASE AS TABLE_NAME, "
        + "p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE " + UserTables + ";"
        + "CREATE TEMP VIEW INFORMATION_SCHEMA_ROUTINES AS SELECT name COLLATE NOCASE AS ROUTINE_NAME, 'PROCEDURE' AS ROUTINE_TYPE FROM main.__tsql_procs;"
        + "CREATE TEMP VIEW INFORMATION_SCHEMA_PARAMETERS AS SELECT proc COLLATE NOCASE AS SPECIFIC_NAME, "
        + "ordinal AS ORDINAL_POSITION, CASE WHEN is_output = 1 THEN 'INOUT' ELSE 'IN' END AS PARAMETER_MODE, "
        + "name COLLATE NOCASE AS PARAMETER_NAME, tsql_typeinfo(decl) AS DATA_TYPE FROM main.__tsql_params;";

    public static void Register(SqliteConnection c, Session s)
    {
        c.CreateCollation("TSQL_CI", (a, b) => Compare.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CI));
        c.CreateCollation("TSQL_DATETIME", CompareDates);
        c.CreateFunction("like", (string p, string v) => Like(p, v, null));
        c.CreateFunction("like", (string p, string v, string e) => Like(p, v, e));
        c.CreateFunction("upper", (string v) => v?.ToUpperInvariant());
        c.CreateFunction("lower", (string v) => v?.ToLowerInvariant());
        c.CreateFunction("len", (object v) => v == null || v is DBNull ? null : (object)(long)Text(v).TrimEnd(' ').Length);
        c.CreateFunction("charindex", (object a, object b) => CharIndex(a, b, 1));
        c.CreateFunction("charindex", (object a, object b, long start) => CharIndex(a, b, start));
        c.CreateFunction("scope_identity", () => s?.Identity);
        c.CreateFunction("tsql_rowcount", () => s == null ? 0 : s.RowCount);
        c.CreateFunction("serverproperty", (string n) => ServerProperty(n));
        c.CreateFunction("tsql_cast", (object v, string type) => Cast(v, type));
        c.CreateFunction("tsql_typeinfo", (string decl) => TsqlType.FromDeclared(decl)?.Name);
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "PRAGMA foreign_keys = ON;" + InternalTables + Views;
            cmd.ExecuteNonQuery();
        }
    }

    static object Cast(object v, string type)
    {
        try
        {
            return Conv.To(v is DBNull ? null : v, Types.GetOrAdd(type, TsqlType.FromText));
        }
        catch (SqlError e)
        {
            throw new InvalidOperationException("#" + e.Number + "#" + e.Message);
        }
    }

    static string Text(object v) => v is byte[] b ? Encoding.Unicode.GetString(b) : Convert.ToString(v, CultureInfo.InvariantCulture);

    static int CompareDates(string a, string b)
    {
        if (a.Length == b.Length && a.Length == 27 && a[4] == '-' && b[4] == '-')
        {
            return string.CompareOrdinal(a, b);
        }
        if (Conv.TryDate(a, out var x) && Conv.TryDate(b, out var y))
        {
            return x.CompareTo(y);
        }
        return string.CompareOrdinal(a, b);
    }

    static object CharIndex(object a, object b, long start)
    {
        if (a == null || b == null || a is DBNull || b is DBNull)
        {
            return null;
        }
        string find = Text(a);
        string s = Text(b);
        int from = (int)Math.Max(0, Math.Min(start - 1, s.Length));
        return (long)(Compare.IndexOf(s, find, from, CI) + 1);
    }

    static long? Like(string pattern, string value, string escape)
    {
        if (pattern == null || value == null)
        {
            return null;
        }
        var re = Likes.GetOrAdd(escape + "\u0001" + pattern, _ => LikeRegex(pattern, escape));
        return re.IsMatch(value) ? 1 : 0;
    }

    static Regex LikeRegex(string p, string escape)
    {
        var sb = new StringBuilder("^");
        char esc = string.IsNullOrEmpty(escape) ? '\0' : escape[0];
        for (int i = 0; i < p.Length; i++)
        {
            char ch = p[i];
            if (ch == esc && esc != '\0' && i + 1 < p.Length)
            {
                sb.Append(Regex.Escape(p[++i].ToString()));
            }
            else if (ch == '%')
            {
                sb.Append(".*");
            }
            else if (ch == '_')
            {
                sb.Append('.');
            }
            else if (ch == '[' && p.IndexOf(']', i + 1) > i + 1)
            {
                int end = p.IndexOf(']', i + 1);
                string cls = p.Substring(i + 1, end - i - 1);
                bool neg = cls.StartsWith("^");
                sb.Append('[').Append(neg ? "^" : "").Append(cls.Substring(neg ? 1 : 0).Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                i = end;
            }
            else
            {
                sb.Append(Regex.Escape(ch.ToString()));
            }
        }
        sb.Append(" *$");
        // Matching always ignores case, unlike SQL Server, where LIKE follows the collation and
        // can be case-sensitive.
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    static object ServerProperty(string name)
    {
        // Only EngineEdition is answered; every other property name gives null, unlike SQL Server.
        switch ((name ?? "").ToLowerInvariant())
        {
            case "engineedition": return 3L;
            default: return null;
        }
    }
}
