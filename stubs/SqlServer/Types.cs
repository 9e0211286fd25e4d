/*
 * Maps T-SQL type names to SQLite declared types and converts values into the stored SQLite forms,
 * raising SqlError numbers for bad input.
 */
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

// A T-SQL data type: lowercase name, length (-1 = max), precision, scale.
public sealed class TsqlType
{
    public string Name;
    public int Length;
    public int Precision;
    public int Scale;

    public TsqlType(string name, int length = 0, int precision = 0, int scale = 0)
    {
        Name = name;
        Length = length;
        Precision = precision;
        Scale = scale;
    }

    static readonly string[] Known =
    {
        "int", "bigint", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "smallmoney", "float", "real",
        "uniqueidentifier", "datetime", "datetime2", "smalldatetime", "date", "time", "datetimeoffset", "nvarchar",
        "varchar", "nchar", "char", "ntext", "text", "xml", "sysname", "varbinary", "binary", "image", "rowversion", "timestamp"
    };

    public bool IsText => Name == "nvarchar" || Name == "varchar" || Name == "nchar" || Name == "char" || Name == "ntext" || Name == "text" || Name == "xml";

    public bool IsDate => Name == "datetime" || Name == "datetime2" || Name == "smalldatetime" || Name == "date" || Name == "time" || Name == "datetimeoffset";

    public bool IsBinary => Name == "varbinary" || Name == "binary" || Name == "image" || Name == "rowversion";

    public bool IsInteger => Name == "int" || Name == "bigint" || Name == "smallint" || Name == "tinyint";

    // Parses a T-SQL type from tokens t[start..end): name [ ( n | max [, s] ) ].
    public static TsqlType Parse(List<Tok> t, int start, int end)
    {
        if (start >= end || !t[start].IsName)
        {
            throw new SqlError(102, "Incorrect syntax: type name expected.");
        }
        string name = t[start].Text.ToLowerInvariant();
        if (name == "sysname")
        {
            return new TsqlType("nvarchar", 128);
        }
        if (name == "rowversion" || name == "timestamp")
        {
            return new TsqlType("varbinary", 8);
        }
        if (Array.IndexOf(Known, name) < 0)
        {
            throw new SqlError(2715, "Column, parameter, or variable: cannot find data type " + t[start].Text + ".");
        }
        var type = new TsqlType(name);
        if (name == "decimal" || name == "numeric")
        {
            type.Precision = 18;
        }
        if (start + 1 < end && t[start + 1].IsOp("("))
        {
            int close = Lexer.Match(t, start + 1);
            var args = Lexer.SplitCommas(t, start + 2, close);
            int a = args.Count > 0 ? Num(args[0]) : 0;
            int b = args.Count > 1 ? Num(args[1]) : 0;
            if (name == "decimal" || name == "numeric")
            {
                type.Precision = a;
                type.Scale = b;
            }
            else if (name == "datetime2" || name == "time" || name == "float")
            {
                // float(n) keeps n as Scale and stays float here, whereas in SQL Server an n from
                // 1 to 24 makes the type real.
                type.Scale = a;
            }
            else
            {
                type.Length = a;
            }
        }
        else if (name == "nvarchar" || name == "varchar" || name == "nchar" || name == "char" || name == "varbinary" || name == "binary")
        {
            // A missing length always gives 1 here; SQL Server gives 1 in declarations but 30 in
            // CAST and CONVERT.
            type.Length = 1;
        }
        return type;
    }

    static int Num(List<Tok> a)
    {
        if (a.Count == 1 && a[0].Is("max"))
        {
            return -1;
        }
        return a.Count == 1 && a[0].Kind == TokKind.Num ? int.Parse(a[0].Text, CultureInfo.InvariantCulture) : 0;
    }

    public static TsqlType FromText(string text)
    {
        var t = Lexer.Tokenize(text);
        return Parse(t, 0, t.Count);
    }

    // The SQLite declared type that carries this T-SQL type (affinity keyword included) plus its collation.
    public string Declaration()
    {
        string len = Length == -1 ? "MAX" : Length.ToString(CultureInfo.InvariantCulture);
        switch (Name)
        {
            case "int":
                return "INT";
            case "bigint":
            case "smallint":
            case "tinyint":
                return Name.ToUpperInvariant();
            case "bit":
                return "BIT_INT";
            case "decimal":
            case "numeric":
                return Name.ToUpperInvariant() + "_" + Precision + "_" + Scale;
            case "money":
            case "smallmoney":
                return Name.ToUpperInvariant();
            case "float":
            case "real":
                return "FLOAT";
            case "uniqueidentifier":
                return "UNIQUEIDENTIFIER_TEXT COLLATE NOCASE";
            case "nvarchar":
            case "varchar":
            case "nchar":
            case "char":
                return Name.ToUpperInvariant() + "_" + len + " COLLATE TSQL_CI";
            case "ntext":
            case "text":
            case "xml":
                return Name.ToUpperInvariant() + "_TEXT COLLATE TSQL_CI";
            case "varbinary":
            case "binary":
                return Name.ToUpperInvariant() + "_" + len + "_BLOB";
            case "image":
                return "IMAGE_BLOB";
            default:
                return Name.ToUpperInvariant() + "_TEXT COLLATE TSQL_DATETIME";
        }
    }

    // Reads back a declared type written by Declaration(); null for SQLite's own names or none.
    public static TsqlType FromDeclared(string decl)
    {
        var parts = (decl ?? "").ToLowerInvariant().Split('_');
        string name = parts[0] == "integer" ? "int" : parts[0];
        if (Array.IndexOf(Known, name) < 0 || ((name == "text" || name == "bit") && parts.Length == 1))
        {
            return null;
        }
        if (name == "decimal" || name == "numeric")
        {
            return new TsqlType(name, 0, int.Parse(parts[1]), int.Parse(parts[2]));
        }
        bool sized = name.EndsWith("char") || name.EndsWith("binary");
        return new TsqlType(name, sized ? (parts[1] == "max" ? -1 : int.Parse(parts[1])) : 0);
    }

    public override string ToString()
    {
        if (Name == "decimal" || Name == "numeric")
        {
            return Name + "(" + Precision + "," + Scale + ")";
        }
        if (Length != 0)
        {
            return Name + "(" + (Length == -1 ? "max" : Length.ToString(CultureInfo.InvariantCulture)) + ")";
        }
        return Name;
    }
}

// Conversions between SQL Server's value forms and the stored SQLite forms.
public static class Conv
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    static readonly string[] DateFormats =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd",
        "yyyyMMdd", "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm", "HH:mm:ss.FFFFFFF", "HH:mm", "MM/dd/yyyy HH:mm:ss.FFFFFFF",
        "MM/dd/yyyy HH:mm", "MM/dd/yyyy", "M/d/yyyy", "M/d/yyyy H:mm:ss", "dd.MM.yyyy HH:mm:ss.FFFFFFF", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz"
    };

    public static bool TryDate(object v, out DateTime d)
    {
        d = default(DateTime);
        if (v is DateTime dt)
        {
            d = dt;
            return true;
        }
        var s = v as string;
        if (s == null)
        {
            return false;
        }
        s = s.Trim();
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out d))
        {
            if (d.Year == 1 && d.Month == 1 && d.Day == 1 && s.Length <= 16 && s.Contains(':') && !s.Contains('-'))
            {
                d = new DateTime(1900, 1, 1) + d.TimeOfDay;
            }
            return true;
        }
        return false;
    }

    public static string DateText(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static bool TryGuid(object v, out Guid g)
    {
        g = Guid.Empty;
        if (v is Guid gg)
        {
            g = gg;
            return true;
        }
        if (v is byte[] b && b.Length == 16)
        {
            g = new Guid(b);
            return true;
        }
        return v is string s && Guid.TryParse(s.Trim(), out g);
    }

    // CAST/CONVERT and assignment conversion to a T-SQL type, producing the stored SQLite value.
    public static object To(object v, TsqlType t)
    {
        if (v == null || v is DBNull)
        {
            return null;
        }
        if (t.IsInteger)
        {
            // There is no range check, so 300 converted to tinyint comes back as 300 here, where
            // SQL Server raises an arithmetic overflow error.
            if (v is long || v is int)
            {
                return Convert.ToInt64(v);
            }
            if (v is double dd)
            {
                return (long)Math.Truncate(dd);
            }
            if (v is string s && long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l))
            {
                return l;
            }
            throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + t.Name + ".");
        }
        if (t.Name == "bit")
        {
            var s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
            if (s == "true" || s == "false")
            {
                return s == "true" ? 1L : 0L;
            }
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            {
                return b != 0 ? 1L : 0L;
            }
            throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type bit.");
        }
        if (t.Name == "decimal" || t.Name == "numeric" || t.Name == "money" || t.Name == "smallmoney" || t.Name == "float" || t.Name == "real")
        {
            // Values pass through as long or double with no rounding to the type's scale and no
            // precision check, unlike SQL Server, which rounds decimal and money results.
            if (v is long || v is double)
            {
                return v;
            }
            if (v is string s && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            {
                return d;
            }
            throw new SqlError(8114, "Error converting data type nvarchar to " + t.Name + ".");
        }
        if (t.Name == "uniqueidentifier")
        {
            if (TryGuid(v, out var g))
            {
                return g.ToString("D");
            }
            throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
        }
        if (t.IsDate)
        {
            if (TryDate(v, out var d))
            {
                // time keeps the full date and time text here, while SQL Server's time holds no
                // date part; datetime is also not rounded to SQL Server's 1/300-second steps.
                return t.Name == "date" ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DateText(d);
            }
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        }
        // Length is ignored, so text is never cut to n here as CAST to varchar(n) does in SQL
        // Server.
        if (t.IsText)
        {
            if (v is byte[] b)
            {
                return Encoding.Unicode.GetString(b);
            }
            if (v is double dv)
            {
                return dv.ToString("0.0#############", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        if (t.IsBinary)
        {
            // Numbers become 8 bytes in BitConverter's machine order here, whereas SQL Server
            // converts an int to its 4 bytes in big-endian order.
            return v is string s ? Encoding.Unicode.GetBytes(s) : v is byte[] ? v : BitConverter.GetBytes(Convert.ToInt64(v));
        }
        return v;
    }
}
