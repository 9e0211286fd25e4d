// A small stand-in for the DbExtensions package, written from this project's callers
// (src/BLL/DataSourceManager/SqlGenerator.cs); only the members they call. It writes plain
// T-SQL text: no parameters are kept, VALUES writes {0}, {1}, ... for string.Format.
using System.Linq;
using System.Text;

namespace DbExtensions
{
    public static class SQL
    {
        public static SqlBuilder WITH(string body)
        {
            return new SqlBuilder().Clause("WITH", body, ", ");
        }

        public static SqlBuilder SELECT(string body)
        {
            return new SqlBuilder().SELECT(body);
        }

        public static SqlBuilder UPDATE(string body)
        {
            return new SqlBuilder().Clause("UPDATE", body, null);
        }

        public static SqlBuilder DELETE_FROM(string body)
        {
            return new SqlBuilder().Clause("DELETE FROM", body, null);
        }

        public static SqlBuilder INSERT_INTO(string body)
        {
            return new SqlBuilder().Clause("INSERT INTO", body, null);
        }
    }

    public class SqlBuilder
    {
        private readonly StringBuilder _text = new StringBuilder();

        // The clause last named, whether its keyword is written yet, and what joins a second
        // body of it to the first (null: every call starts the clause anew).
        private string _clause;
        private bool _clauseWritten;
        private string _separator;

        public SqlBuilder SELECT(string body)
        {
            return Clause("SELECT", body, ", ");
        }

        public SqlBuilder FROM(string body)
        {
            return Clause("FROM", body, ", ");
        }

        // FROM (\n\t<sub-query, one tab deeper>) alias
        public SqlBuilder FROM(SqlBuilder subQuery, string alias)
        {
            return Clause("FROM", "(" + Indent(subQuery) + ") " + alias, ", ");
        }

        public SqlBuilder INNER_JOIN(string body)
        {
            return Clause("INNER JOIN", body, null);
        }

        public SqlBuilder LEFT_JOIN(string body)
        {
            return Clause("LEFT JOIN", body, null);
        }

        public SqlBuilder SET(string body)
        {
            return Clause("SET", body, ", ");
        }

        // WHERE with no body: written only once a later _If gives it one.
        public SqlBuilder WHERE()
        {
            return Arm("WHERE", " AND ");
        }

        public SqlBuilder WHERE(string body)
        {
            return Clause("WHERE", body, " AND ");
        }

        public SqlBuilder ORDER_BY()
        {
            return Arm("ORDER BY", ", ");
        }

        // VALUES ({0}, {1}, ...): one placeholder per value, for the caller's string.Format.
        public SqlBuilder VALUES(params object[] values)
        {
            // The values are only counted here. DbExtensions' SqlBuilder also keeps them as the
            // command's parameter values.
            var placeholders = string.Join(", ", Enumerable.Range(0, values.Length).Select(i => "{" + i + "}"));
            return Clause("VALUES", "(" + placeholders + ")", null);
        }

        // Gives the current clause the body when the condition holds.
        public SqlBuilder _If(bool condition, string body)
        {
            return condition ? Clause(_clause, body, _separator) : this;
        }

        public SqlBuilder Append(string text)
        {
            _text.Append(text);
            return this;
        }

        // A builder appended to another starts a new line, one tab deeper.
        public SqlBuilder Append(SqlBuilder builder)
        {
            _text.Append(Indent(builder));
            return this;
        }

        public override string ToString()
        {
            return _text.ToString();
        }

        internal SqlBuilder Clause(string keyword, string body, string separator)
        {
            if (_clause == keyword && _clauseWritten && separator != null)
            {
                _text.Append(separator);
            }
            else
            {
                if (_text.Length > 0)
                {
                    _text.Append('\n');
                }
                _text.Append(keyword).Append(' ');
            }
            _text.Append(body);
            _clause = keyword;
            _clauseWritten = true;
            _separator = separator;
            return this;
        }

        private SqlBuilder Arm(string keyword, string separator)
        {
            if (_clause != keyword)
            {
                _clause = keyword;
                _clauseWritten = false;
                _separator = separator;
            }
            return this;
        }

        private static string Indent(SqlBuilder builder)
        {
            return ("\n" + builder).Replace("\n", "\n\t");
        }
    }
}
