/*
 * Turns a T-SQL batch into a flat list of tokens and offers helpers that work on token lists by
 * parenthesis depth: Split cuts a batch into statements, Match finds a closing parenthesis, Find
 * looks for depth-0 keywords and SplitCommas splits at depth-0 commas. The rewriting code edits
 * these lists and prints them back with Join.
 */
using System.Text;

namespace SqlServerStandIn;

public enum TokKind
{
    Word,
    Id,
    Str,
    Num,
    Var,
    Op,
    Hex
}

// One T-SQL token. Word: keyword or bare name; Id: quoted name (unquoted text); Str: string value.
public sealed class Tok
{
    public TokKind Kind;
    public string Text;

    public Tok(TokKind kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public bool Is(string word) => Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);

    public bool IsAny(params string[] words)
    {
        foreach (var w in words)
        {
            if (Is(w))
            {
                return true;
            }
        }
        return false;
    }

    public bool IsOp(string op) => Kind == TokKind.Op && Text == op;

    public bool IsName => Kind == TokKind.Word || Kind == TokKind.Id;

    public bool NameIs(string name) => IsName && string.Equals(Text, name, StringComparison.OrdinalIgnoreCase);

    public string Sql()
    {
        switch (Kind)
        {
            case TokKind.Id:
                return "[" + Text + "]";
            case TokKind.Str:
                return "'" + Text.Replace("'", "''") + "'";
            case TokKind.Hex:
                return "X'" + Text + "'";
            default:
                return Text;
        }
    }

    public override string ToString() => Sql();
}

public static class Lexer
{
    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        int n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && i + 1 < n && s[i + 1] == '-')
            {
                while (i < n && s[i] != '\n')
                {
                    i++;
                }
            }
            else if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 0;
                while (i < n)
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*')
                    {
                        depth++;
                        i += 2;
                    }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/')
                    {
                        depth--;
                        i += 2;
                        if (depth == 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
            {
                if (c != '\'')
                {
                    i++;
                }
                list.Add(new Tok(TokKind.Str, Quoted(s, ref i, '\'', '\'')));
            }
            else if (c == '[')
            {
                list.Add(new Tok(TokKind.Id, Quoted(s, ref i, '[', ']')));
            }
            else if (c == '"')
            {
                list.Add(new Tok(TokKind.Id, Quoted(s, ref i, '"', '"')));
            }
            else if (c == '@')
            {
                int st = i++;
                if (i < n && s[i] == '@')
                {
                    i++;
                }
                while (i < n && IsIdChar(s[i]))
                {
                    i++;
                }
                list.Add(new Tok(TokKind.Var, s.Substring(st, i - st)));
            }
            else if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                int st = i + 2;
                i = st;
                while (i < n && Uri.IsHexDigit(s[i]))
                {
                    i++;
                }
                string hex = s.Substring(st, i - st);
                list.Add(new Tok(TokKind.Hex, hex.Length % 2 == 1 ? "0" + hex : hex));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int st = i;
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.'))
                {
                    i++;
                }
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+'))
                {
                    i += 2;
                    while (i < n && char.IsDigit(s[i]))
                    {
                        i++;
                    }
                }
                list.Add(new Tok(TokKind.Num, s.Substring(st, i - st)));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#')
            {
                int st = i;
                while (i < n && IsIdChar(s[i]))
                {
                    i++;
                }
                list.Add(new Tok(TokKind.Word, s.Substring(st, i - st)));
            }
            else
            {
                // A '$' money prefix ends up here as a one-character operator, whereas SQL Server
                // reads $12.50 as a money constant.
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two == "<>" || two == ">=" || two == "<=" || two == "!=" || two == "!<" || two == "!>" || two == "||")
                {
                    list.Add(new Tok(TokKind.Op, two == "!<" ? ">=" : two == "!>" ? "<=" : two));
                    i += 2;
                }
                else
                {
                    list.Add(new Tok(TokKind.Op, c.ToString()));
                    i++;
                }
            }
        }
        return list;
    }

    static bool IsIdChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';

    static string Quoted(string s, ref int i, char open, char close)
    {
        var sb = new StringBuilder();
        i++;
        while (i < s.Length)
        {
            if (s[i] == close)
            {
                if (i + 1 < s.Length && s[i + 1] == close)
                {
                    sb.Append(close);
                    i += 2;
                    continue;
                }
                i++;
                return sb.ToString();
            }
            sb.Append(s[i++]);
        }
        throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
    }

    public static string Join(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        foreach (var t in toks)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }
            sb.Append(t.Sql());
        }
        return sb.ToString();
    }

    static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "WITH"
    };

    // Split a batch into statements at ';' and before statement keywords at depth 0.
    public static List<List<Tok>> Split(List<Tok> toks)
    {
        var result = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0;
        int caseDepth = 0;
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (depth == 0 && t.IsOp(";") && !WholeRest(cur))
            {
                if (cur.Count > 0)
                {
                    result.Add(cur);
                }
                cur = new List<Tok>();
                caseDepth = 0;
                continue;
            }
            if (depth == 0 && caseDepth == 0 && cur.Count > 0 && t.Kind == TokKind.Word && StatementStarts.Contains(t.Text)
                && !Continues(cur, toks, i))
            {
                result.Add(cur);
                cur = new List<Tok>();
            }
            if (t.IsOp("("))
            {
                depth++;
            }
            else if (t.IsOp(")"))
            {
                depth--;
            }
            else if (depth == 0 && t.Is("CASE"))
            {
                caseDepth++;
            }
            else if (depth == 0 && t.Is("END") && caseDepth > 0)
            {
                caseDepth--;
            }
            cur.Add(t);
        }
        if (cur.Count > 0)
        {
            result.Add(cur);
        }
        return result;
    }

    static bool WholeRest(List<Tok> cur)
    {
        if (cur.Count == 0)
        {
            return false;
        }
        if (cur[0].Is("CREATE"))
        {
            for (int k = 1; k < Math.Min(cur.Count, 4); k++)
            {
                if (cur[k].IsAny("PROC", "PROCEDURE"))
                {
                    return true;
                }
            }
        }
        return false;
    }

    static bool Continues(List<Tok> cur, List<Tok> toks, int i)
    {
        var t = toks[i];
        var prev = cur[cur.Count - 1];
        var next = i + 1 < toks.Count ? toks[i + 1] : null;
        var first = cur[0];
        if (WholeRest(cur))
        {
            return true;
        }
        if (t.Is("SELECT"))
        {
            if (prev.IsAny("UNION", "ALL", "EXCEPT", "INTERSECT"))
            {
                return true;
            }
            if (first.Is("INSERT") && !SeenAtDepth0(cur, "VALUES", "SELECT", "DEFAULT", "EXEC", "EXECUTE"))
            {
                return true;
            }
            if (first.Is("WITH") && prev.IsOp(")") && !SeenAtDepth0(cur, "SELECT", "INSERT", "UPDATE", "DELETE"))
            {
                return true;
            }
            return false;
        }
        if (t.Is("WITH"))
        {
            return next != null && next.IsOp("(");
        }
        if (t.IsAny("ALTER", "DROP"))
        {
            return first.Is("ALTER") && next != null && next.Is("COLUMN");
        }
        return false;
    }

    static bool SeenAtDepth0(List<Tok> cur, params string[] words)
    {
        return Find(cur, 1, cur.Count, words) >= 0;
    }

    public static int Match(List<Tok> t, int open)
    {
        int depth = 0;
        for (int k = open; k < t.Count; k++)
        {
            if (t[k].IsOp("("))
            {
                depth++;
            }
            else if (t[k].IsOp(")"))
            {
                depth--;
                if (depth == 0)
                {
                    return k;
                }
            }
        }
        throw new SqlError(102, "Incorrect syntax: missing ')'.");
    }

    // Index of the first word at depth 0 (relative to start) from start, or -1.
    public static int Find(List<Tok> t, int start, int end, params string[] words)
    {
        int depth = 0;
        for (int k = start; k < end; k++)
        {
            if (t[k].IsOp("("))
            {
                depth++;
            }
            else if (t[k].IsOp(")"))
            {
                depth--;
            }
            else if (depth == 0 && t[k].IsAny(words))
            {
                return k;
            }
        }
        return -1;
    }

    // Splits t[start..end) at depth-0 commas.
    public static List<List<Tok>> SplitCommas(List<Tok> t, int start, int end)
    {
        var res = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0;
        for (int k = start; k < end; k++)
        {
            if (t[k].IsOp("("))
            {
                depth++;
            }
            else if (t[k].IsOp(")"))
            {
                depth--;
            }
            if (depth == 0 && t[k].IsOp(","))
            {
                res.Add(cur);
                cur = new List<Tok>();
                continue;
            }
            cur.Add(t[k]);
        }
        if (cur.Count > 0)
        {
            res.Add(cur);
        }
        return res;
    }
}

public sealed class SqlError : Exception
{
    public int Number;

    public SqlError(int number, string message) : base(message)
    {
        Number = number;
    }
}
