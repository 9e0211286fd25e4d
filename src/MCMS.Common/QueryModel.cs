/*
 * Object model of a data-source query. JSonObject gathers an action, source lists with joins,
 * columns, filters, sorting, paging and flags, and it can be filled from JSON by Newtonsoft or
 * built up in code. SqlParam and NameValue carry a prepared statement and its text parameters to
 * the data layer.
 */
using System.Collections.Generic;
using System.Data;
using System.Web;
using Newtonsoft.Json;

namespace MCMS.Common
{
    // The JSON query of a data source (DataSource.Query), also built in code.

    public enum ActionType
    {
        Select = 0,
        Insert = 1,
        Update = 2,
        Delete = 3
    }

    // None marks the FROM list; LeftJoin is the name ListWorkflowIntegration gives it.
    public enum JoinType
    {
        None = 0,
        /// <summary>
        /// The two names have equal values, so JoinType.LeftJoin == JoinType.None is true and no
        /// code can tell them apart. ToString may print either name.
        /// </summary>
        LeftJoin = None,
        Inner = 1,
        Outer = 2
    }

    public enum SortDirection
    {
        None = 0,
        Asc = 1,
        Desc = 2
    }

    public class JSonObject
    {
        public JSonObject()
        {
            // Every collection starts empty, so callers can add to it straight away. Paging stays
            // null until set.
            Lists = new List<List>();
            Columns = new List<Column>();
            Filters = new List<Filter>();
            Sorting = new List<Sorting>();
        }

        public ActionType Action { get; set; }
        /// <summary>
        /// List&lt;List&gt; is the generic list of the MCMS.Common.List class below. The number of
        /// type arguments keeps the two names apart.
        /// </summary>
        public List<List> Lists { get; set; }
        public List<Column> Columns { get; set; }
        public List<Filter> Filters { get; set; }
        public List<Sorting> Sorting { get; set; }
        public Paging Paging { get; set; }
        public int Limit { get; set; }
        public bool Distinct { get; set; }
        public bool Count { get; set; }
        public bool History { get; set; }
        public string User { get; set; }

        /// <summary>
        /// Uploaded request files are kept out of JSON and must be attached in code.
        /// </summary>
        [JsonIgnore]
        public HttpFileCollectionBase Files { get; set; }
    }

    public class List
    {
        /// <summary>
        /// The only constructor takes the name, so ShortName, JoinType and On start as null, None
        /// and null. Newtonsoft calls this constructor and matches the JSON name member to its
        /// parameter.
        /// </summary>
        public List(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string ShortName { get; set; }
        public JoinType JoinType { get; set; }
        public string On { get; set; }
    }

    public class Column
    {
        /// <summary>
        /// The @ lets the C# keyword as serve as a parameter name. Value stays null unless set, and
        /// when it is read with Json.StringConverter it comes back as a string.
        /// </summary>
        public Column(string name, string @as)
        {
            Name = name;
            As = @as;
        }

        public string Name { get; set; }
        public string As { get; set; }
        public object Value { get; set; }
    }

    public class Filter
    {
        public string Column { get; set; }
        public string Criteria { get; set; }
        public object Value { get; set; }
    }

    public class Sorting
    {
        public string Column { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class Paging
    {
        public string PageIndex { get; set; }
        public int PageItems { get; set; }
    }

    // A statement for the data layer: text or stored procedure name, with its parameters.
    public class SqlParam
    {
        public SqlParam()
        {
            // Text is the default. A stored procedure call needs CommandType.StoredProcedure, with
            // the procedure name in SqlString.
            CommandType = CommandType.Text;
            NameValues = new List<NameValue>();
        }

        public CommandType CommandType { get; set; }
        public List<NameValue> NameValues { get; set; }
        public string SqlString { get; set; }
        public bool IsContainVariableList { get; set; }
    }

    public class NameValue
    {
        public NameValue(string name, string value)
        {
            Name = name;
            Value = value;
            // Every parameter starts as Input, so an output parameter must change
            // ParameterDirection after construction. Value is always text.
            ParameterDirection = ParameterDirection.Input;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public ParameterDirection ParameterDirection { get; set; }
    }
}
