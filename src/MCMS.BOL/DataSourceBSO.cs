/*
 * Gives data sources raw access to the database behind the shared EF context: schema lookups
 * through INFORMATION_SCHEMA, and statements or stored procedures run as ADO.NET commands on the
 * context's own connection. ToDataTable and Execute both build their command through
 * CreateCommand, which turns each SqlParam name-value into a SqlParameter. DataSourceParameterBSO
 * reads a procedure's declared parameters and joins stored data source parameters to the titles of
 * their lookup lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MCMS.Common;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL.DataSourceManager
{
    public class DataSourceBSO : BaseBSO<DataSource>
    {
        // The table's column names in their order.
        public List<string> GetColumnNameForTable(string tableName)
        {
            // @p0 is EF's positional placeholder, so tableName travels as a parameter, and a name
            // matching no table gives an empty list. The match is on TABLE_NAME alone, so
            // same-named tables in different schemas all contribute their columns.
            return Context.Database.SqlQuery<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @p0 ORDER BY ORDINAL_POSITION",
                tableName).ToList();
        }

        // Runs the statement (or stored procedure) and returns its first result set.
        public DataTable ToDataTable(SqlParam sqlParam)
        {
            var table = new DataTable("Table");
            using (var command = CreateCommand(sqlParam))
            using (var adapter = new SqlDataAdapter(command))
            {
                // Fill opens the closed connection itself and closes it again afterwards, so no
                // explicit Open is needed here, unlike in Execute; only the first result set lands
                // in the table.
                adapter.Fill(table);
            }
            return table;
        }

        // Runs the statement (or stored procedure) and returns the number of rows it affected.
        public int Execute(SqlParam sqlParam)
        {
            using (var command = CreateCommand(sqlParam))
            {
                // ExecuteNonQuery needs an open connection; the finally closes it again, so the
                // context's shared connection is left closed even when the statement throws.
                command.Connection.Open();
                try
                {
                    // For a statement that changes no rows through DML, such as a plain SELECT,
                    // SQL Server reports -1 here.
                    return command.ExecuteNonQuery();
                }
                finally
                {
                    command.Connection.Close();
                }
            }
        }

        // The names of the database's stored procedures.
        public List<string> GeProcedures()
        {
            return Context.Database.SqlQuery<string>(
                "SELECT ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE = 'PROCEDURE' ORDER BY ROUTINE_NAME").ToList();
        }

        private SqlCommand CreateCommand(SqlParam sqlParam)
        {
            // The command borrows the context's connection rather than creating one; disposing the
            // command leaves that connection with the context that owns it.
            var command = new SqlCommand(sqlParam.SqlString, (SqlConnection)Context.Database.Connection)
            {
                CommandType = sqlParam.CommandType
            };
            foreach (var nameValue in sqlParam.NameValues)
            {
                // A null value becomes DBNull.Value because ADO.NET treats a parameter whose Value
                // is null as not supplied; Direction comes from the name-value, so output
                // parameters are declared as such.
                command.Parameters.Add(new SqlParameter(nameValue.Name, (object)nameValue.Value ?? DBNull.Value)
                {
                    Direction = nameValue.ParameterDirection
                });
            }
            return command;
        }
    }

    public class DataSourceParameterBSO : BaseBSO<DataSourceParameter>
    {
        // The parameters of a stored procedure, in their order (Name with its '@').
        public List<ProcedureParameter> GetProcedureParameters(string procedureName)
        {
            // INOUT is folded into OUT, so an INOUT parameter is reported with the mode OUT.
            return Context.Database.SqlQuery<ProcedureParameter>(
                "SELECT PARAMETER_NAME AS Name, DATA_TYPE AS DataType, CASE PARAMETER_MODE WHEN 'INOUT' THEN 'OUT' ELSE PARAMETER_MODE END AS ParameterMode "
                + "FROM INFORMATION_SCHEMA.PARAMETERS WHERE SPECIFIC_NAME = @p0 ORDER BY ORDINAL_POSITION",
                procedureName).ToList();
        }

        // The data source's parameters with the title of their lookup list.
        public List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId)
        {
            // A left join: a parameter without a lookup list, or whose list row is gone, still
            // appears with a null Title, which the projection below turns into an empty string.
            // The first ToList materialises the anonymous rows, so the view models and their
            // nested DefaultValueModel are built in memory rather than translated to SQL.
            var lists = Context.Set<MList>();
            return (from parameter in Set
                    where parameter.DataSourceId == dataSourceId
                    join list in lists on parameter.LookupListId equals list.Id into lookup
                    from list in lookup.DefaultIfEmpty()
                    orderby parameter.Id
                    select new { parameter, list.Title }).ToList()
                .Select(p => new DataSourceParameterViewModel
                {
                    Id = p.parameter.Id,
                    Name = p.parameter.Name,
                    DataSourceId = p.parameter.DataSourceId,
                    DataType = p.parameter.DataType,
                    DefaultValue = p.parameter.DefaultValue,
                    DefaultValueViewModel = new DefaultValueModel { DataType = p.parameter.DataType, Value = p.parameter.DefaultValue },
                    IsOut = p.parameter.IsOut,
                    LookupListId = p.parameter.LookupListId,
                    ListViewModel = new DataSourceParameterListViewModel { Id = p.parameter.LookupListId, Title = p.Title ?? "" }
                }).ToList();
        }
    }

    // A row of INFORMATION_SCHEMA.PARAMETERS.
    public class ProcedureParameter
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public string ParameterMode { get; set; }
    }
}
