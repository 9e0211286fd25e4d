/*
 * Turns stored data source definitions into executed SQL and hands the results back as compressed
 * XML, CSV or JSON. It also covers create, read, update and delete for data sources and their
 * parameters. Every lookup and write opens its own DataSourceBSO or DataSourceParameterBSO in a
 * using block, so no connection or state is shared between calls. The central step is the
 * GetDataSourceResult(object) overload. The key and id overloads resolve a definition and forward
 * to it. It deserializes the stored JSON query, has SqlGenerator build the SQL, runs it, and fills
 * an MDataSourceResult with tables and output values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using MCMS.BOL.DataSourceManager;
using MCMS.Common;
using MCMS.Common.Exceptions;
using MCMS.Common.Extension;
using MCMS.Common.Helper;
using MCMS.Common.Json;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Omu.ValueInjecter;

namespace BLL.DataSourceManager
{
    /// <summary>
    /// Static facade with no fields; every method is independent and can be called in any order.
    /// </summary>
    public class DataSourceManager
    {
        /// <summary>
        /// Datasource'dan olusacak sql'e ait tek tabloyu (First'i alıyor) Bytearray olarak donen method
        /// </summary>
        /// <param name="key">Datasource'un key alanı</param>
        /// <param name="nameValueCollection">Datasource'dan gelen parametereler varsa bunun karsılıkları</param>
        /// <returns></returns>
        public static byte[] OutputAsExcel(string key, NameValueCollection nameValueCollection)
        {
            // A null key returns null without touching the database, so callers must handle a null
            // byte array.
            if (key != null)
            {
                var sql = GetDataSourceResult(key, nameValueCollection);
                if (sql.ResultCode != ResultCode.Success)
                {
                    throw new Exception(sql.ResultMessage);
                }

                // Only the first table is exported; on a successful Select the list holds exactly
                // the generated query's table, and on other actions it holds an empty placeholder
                // table.
                var dataTable = sql.Results.First();
                byte[] data = null;
                if (dataTable != null)
                {
                    // The output is the DataTable written as XML with its schema embedded and then
                    // GZip-compressed, not a spreadsheet file; a reader must decompress it and use
                    // DataTable.ReadXml to rebuild typed columns.
                    var ms = new MemoryStream();
                    var gzip = new GZipStream(ms, CompressionMode.Compress);
                    dataTable.WriteXml(gzip, XmlWriteMode.WriteSchema);
                    // The GZip stream must be closed before ToArray, because closing flushes the
                    // remaining compressed bytes and the footer into the MemoryStream; reading
                    // earlier would give a truncated archive.
                    gzip.Close();
                    data = ms.ToArray();
                    ms.Close();
                }
                return data;
            }
            // Reached only for a null key; an unknown key instead makes GetDataSourceResult report
            // a failure, which the check above turns into an exception.
            return null;
        }

        /// <summary>
        /// Datasource'dan olusacak sql'e ait tek tabloyu (First'i alıyor) CSV'ye donen method
        /// </summary>
        /// <param name="key">Datasource'un key alanı</param>
        /// <param name="seperator">, ; gibi</param>
        /// <param name="nameValueCollection">Datasource'dan gelen parametereler varsa bunun karsılıkları</param>
        /// <returns></returns>
        public static string OutputAsCsv(string key, string seperator, NameValueCollection nameValueCollection)
        {
            if (key != null)
            {
                var sql = GetDataSourceResult(key, nameValueCollection);
                if (sql.ResultCode != ResultCode.Success)
                {
                    throw new Exception(sql.ResultMessage);
                }
                // Failures throw an Exception carrying the result message rather than returning
                // "Error"; that string comes back only for a null key.
                var dataTable = sql.Results.First();

                var builder = new StringBuilder();
                var coll = new List<DataColumn>();
                // Binary columns are dropped from both the header and the rows, so the header and
                // every row line up on the same filtered column list.
                foreach (DataColumn column in dataTable.Columns)
                {
                    if (column.DataType != typeof(byte[]))
                    {
                        coll.Add(column);
                    }
                }
                var columnNames = coll.Select(column => column.ColumnName);

                // Column names are joined into the header line as they are and do not pass through
                // ToCsvField.
                builder.AppendLine(string.Join(seperator, columnNames));

                foreach (DataRow row in dataTable.Rows)
                {
                    // row[column].ToString() yields an empty string for DBNull, so database nulls
                    // become empty fields; each value is then quoted only when needed.
                    var fields = coll.Select(column => ToCsvField(row[column].ToString(), seperator));
                    builder.AppendLine(string.Join(seperator, fields));
                }

                return builder.ToString();
            }
            // The literal "Error" is returned as CSV text, so callers must compare against it to
            // tell a null key apart from data.
            return "Error";
        }

        // A field holding the separator, a quote or a line break goes in quotes, its quotes doubled.
        private static string ToCsvField(string value, string seperator)
        {
            // Example with separator ";": a;b becomes "a;b", say "hi" becomes "say ""hi""", and
            // plain text is returned unchanged. A multi-character separator is matched as a whole
            // substring.
            if (value.Contains(seperator) || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Datasource'dan olusacak sql'e ait tek tabloyu (First'i alıyor) Json'a donen method
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="nameValueCollection"></param>
        /// <param name="indent"></param>
        /// <param name="dateTimeFormat"></param>
        /// <returns></returns>
        public static OperationResult OutputAsJson(DataSourceViewModel dataSource, NameValueCollection nameValueCollection,
            bool indent, string dateTimeFormat)
        {
            // Starts out successful and is downgraded only when the query result is not Success;
            // Entity ends as a JSON string, empty when no table exists.
            var result = new OperationResult(ResultType.ResultSuccess);
            var formatting = Formatting.None;
            var json = string.Empty;
            if (indent)
            {
                formatting = Formatting.Indented;
            }
            // The view model overload is called directly, so the definition is not looked up again
            // by key here.
            var sql = GetDataSourceResult(dataSource, nameValueCollection);
            if (sql.ResultCode != ResultCode.Success)
            {
                result.ResultType = ResultType.ResultFatalError;
                result.Text = sql.ResultMessage;
                return result;
            }
            // The query text is parsed from dataSource.Query inside GetDataSourceResult, so a
            // malformed definition surfaces as a non-success result and the fatal error branch
            // above.
            var dataTable = sql.Results.First();
            if (dataTable != null)
            {
                if (dataTable.Rows.Count > 0)
                {
                    result.Entity = json;
                }
                var jSonArray = new List<IDictionary<string, object>>();

                IDictionary<string, object> row = null;
                foreach (DataRow datarow in dataTable.Rows)
                {
                    row = new Dictionary<string, object>();
                    foreach (DataColumn col in dataTable.Columns)
                    {
                        var fldValue = datarow[col];
                        // Binary cells are turned into a string of the form mime*base64, with the
                        // MIME type detected from the bytes by FileHelper, so clients can split on
                        // the first asterisk to rebuild a data URI or file.
                        if (col.DataType == typeof(byte[]))
                        {
                            if (fldValue.IsNotNull())
                            {
                                var bytes = (byte[])fldValue;
                                fldValue = FileHelper.FindMimeFormByteArray(bytes) + "*" + Convert.ToBase64String(bytes);
                            }
                        }
                        // Keys are trimmed column names; two columns that trim to the same name
                        // make Dictionary.Add throw, and that exception is not caught in this
                        // method.
                        row.Add(col.ColumnName.Trim(), fldValue);
                    }
                    jSonArray.Add(row);
                }
                // Each row becomes one JSON object in an array, and DateTime values are written
                // with the caller's dateTimeFormat through IsoDateTimeConverter.
                json = JsonConvert.SerializeObject(jSonArray, formatting, new IsoDateTimeConverter { DateTimeFormat = dateTimeFormat });
            }
            result.Entity = json;
            return result;
        }

        /// <summary>
        /// Datasource'da desteklenen column typeları getirir
        /// </summary>
        /// <returns></returns>
        public static List<DataTypeViewModel> GetDataTypes()
        {
            // The list is rebuilt on every call, and the display names double as lookup keys in
            // ConvertToUnigateDataType, so renaming an entry breaks that mapping with an
            // InvalidOperationException from First.
            return new List<DataTypeViewModel>
                         {
                             new DataTypeViewModel {DataTypeName = "Çok Satırlı Metin", DataType = 8, Type = typeof (string)},
                             new DataTypeViewModel {DataTypeName = "Tek Satırlı Metin", DataType = 1, Type = typeof (string)},
                             new DataTypeViewModel {DataTypeName = "Tarih", DataType = 9, Type = typeof (DateTime)},
                             new DataTypeViewModel {DataTypeName = "Tarih ve Saat", DataType = 22, Type = typeof (DateTime)},
                             new DataTypeViewModel {DataTypeName = "Parola", DataType = 17, Type = typeof (string)},
                             new DataTypeViewModel {DataTypeName = "Ondalıklı", DataType = 19, Type = typeof (string)},
                             new DataTypeViewModel {DataTypeName = "Tam Sayı", DataType = 21, Type = typeof (int)},
                             new DataTypeViewModel {DataTypeName = "Saat", DataType = 23, Type = typeof (DateTime)},
                             new DataTypeViewModel {DataTypeName = "Kısa HTML", DataType = 24, Type = typeof (string)},
                             new DataTypeViewModel {DataTypeName = "Uzun HTML", DataType = 3, Type = typeof (string)},
                             new DataTypeViewModel {DataTypeName = "Evet/Hayır", DataType = 25, Type = typeof (bool)},
                             new DataTypeViewModel {DataTypeName = "Dosya", DataType = 26, Type = typeof (string)}
                         };
        }

        /// <summary>
        /// Datasource'un parametrelerini getirir
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static List<DataSourceParameter> GetDataSourceParametersByDataSourceId(int dataSourceId)
        {
            using (var dataSourceParameterBSO = new DataSourceParameterBSO())
            {
                // Returns entities straight from the BSO; an id with no parameters yields whatever
                // GetList returns for no matches.
                var dataSourceParameters = dataSourceParameterBSO.GetList(i => i.DataSourceId == dataSourceId);
                return dataSourceParameters;
            }
        }

        /// <summary>
        /// Stored'un parametrelerini ve veri tiplerini Unigate'ye uygun daturlmus olarak getirir.
        /// </summary>
        /// <param name="procedureName"></param>
        /// <returns></returns>
        public static List<DataSourceParameterViewModel> GetProcedureParameters(string procedureName)
        {
            using (var dataSourceParameterBSO = new DataSourceParameterBSO())
            {
                // Maps each stored procedure parameter into an unsaved view model with zero ids,
                // the leading @ removed (for example @UserId becomes UserId), IsOut true only for
                // the exact mode "OUT", and an empty default value typed like the parameter.
                var returnModel = dataSourceParameterBSO.GetProcedureParameters(procedureName).Select(procedureParameter => new DataSourceParameterViewModel
                {
                    Name = procedureParameter.Name.Replace("@", ""),
                    DataSourceId = 0,
                    DataType = ConvertToUnigateDataType(procedureParameter.DataType),
                    DefaultValue = null,
                    DefaultValueViewModel = new DefaultValueModel { DataType = ConvertToUnigateDataType(procedureParameter.DataType), Value = "" },
                    Id = 0,
                    IsOut = procedureParameter.ParameterMode == "OUT",
                    LookupListId = 0,
                    ListViewModel = new DataSourceParameterListViewModel { Id = 0, Title = "" }
                }).ToList();

                return returnModel;
            }
        }

        /// <summary>
        /// Maps a SQL type name to a code from GetDataTypes; matching is exact and case-sensitive,
        /// so "INT" falls through to the default.
        /// </summary>
        private static int ConvertToUnigateDataType(string sqlDataTypeName)
        {
            switch (sqlDataTypeName)
            {
                case "date":
                case "time":
                case "timestamp":
                    // date, time and timestamp all map to the plain date entry (code 9), not to
                    // the time or date-and-time entries.
                    return GetDataTypes().First(i => i.DataTypeName == "Tarih").DataType;
                case "integer":
                case "int":
                case "smallint":
                case "bigint":
                    // Example: "bigint" resolves to the integer entry, whose DataType is 21.
                    return GetDataTypes().First(i => i.DataTypeName == "Tam Sayı").DataType;
                case "numeric":
                case "decimal":
                case "float":
                case "real":
                case "double":
                    return GetDataTypes().First(i => i.DataTypeName == "Ondalıklı").DataType;
                default:
                    // Any unlisted type, including varchar, bit or binary types, becomes the long
                    // HTML entry (code 3).
                    return GetDataTypes().First(i => i.DataTypeName == "Uzun HTML").DataType;
            }
        }

        /// <summary>
        /// Datasource'u getirir
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static DataSource GetDataSourceById(int dataSourceId)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                // Find returns the entity or null; GetDataSourceResult(int) relies on the null
                // case to report a missing data source.
                var dataSource = dataSourceBSO.Find(i => i.Id == dataSourceId);
                return dataSource;
            }
        }

        /// <summary>
        /// Datasource'u getirir.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static DataSource GetDataSourceByKey(string key)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var dataSource = dataSourceBSO.Find(i => i.Key == key);
                return dataSource;
            }
        }

        /// <summary>
        /// ViewModel olarak datasource'u getirir.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static DataSourceViewModel GetDataSourceViewModelByKey(string key)
        {
            // Never returns null: when the key is unknown the model stays default-constructed, so
            // callers detect absence by Id == 0, as GetDataSourceResult(string) does.
            var model = new DataSourceViewModel();
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var dataSource = dataSourceBSO.Find(i => i.Key == key);
                if (dataSource != null)
                {
                    // InjectFrom copies properties with matching names and types from the entity
                    // onto the view model.
                    model.InjectFrom(dataSource);
                }
            }
            return model;
        }

        /// <summary>
        /// JSON Arabuttonda kolon filtresi yapılabilmesi icin eklendi
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static List<string> GetColumnNameByTableName(string tableName)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                return dataSourceBSO.GetColumnNameForTable(tableName);
            }
        }

        /// <summary>
        /// Verilen key'e karsılık gelen datasource icin olusturulan sql'i dataset olarak doner
        /// </summary>
        /// <param name="key"></param>
        /// <param name="conditionParamsAndValues"></param>
        /// <returns></returns>
        [Obsolete("Kullanımı iptal edildi.")]
        public static DataTable GetDataTableByDataSourceByKey(string key, NameValueCollection conditionParamsAndValues = null)
        {
            if (key == null)
                return null;
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var sg = new SqlGenerator();
                var result = sg.GetSql(key, conditionParamsAndValues);
                // The generator's result is cast straight to SqlParam without checking its result
                // code, so a failed generation gives a null SqlParam to ToDataTable.
                var dataTable = dataSourceBSO.ToDataTable(result.Entity as SqlParam);
                return dataTable;
            }
        }

        /// <summary>
        /// Verilen sql'e karsılık gelen dataset'i doner.
        /// </summary>
        /// <param name="sqlParameter"></param>
        /// <returns></returns>
        public static DataTable ToDataTable(SqlParam sqlParameter)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var dataTable = dataSourceBSO.ToDataTable(sqlParameter);
                return dataTable;
            }
        }

        /// <summary>
        /// Direk sql'i calıstırır. Insert, Delete, Update' gibi sonucu count(*) olanları execute eder.
        /// </summary>
        /// <param name="sqlParameter"></param>
        /// <returns></returns>
        public static int Execute(SqlParam sqlParameter)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var sqlValue = dataSourceBSO.Execute(sqlParameter);
                return sqlValue;
            }
        }

        /// <summary>
        /// Hazır where kriteri ile datasource listesi döner.
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static List<DataSourceViewModel> GetListByCriteria(Expression<Func<DataSource, bool>> expression)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                // The expression is passed to GetAll, and the list is materialized before
                // conversion so the query runs while the BSO is still open.
                return dataSourceBSO.GetAll(expression).ToList().ToModel<DataSource, DataSourceViewModel>().ToList();
            }
        }

        /// <summary>
        /// Datasource view modelini doner
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static DataSourceViewModel GetDataSourceModelById(int dataSourceId)
        {
            var model = new DataSourceViewModel();
            using (var dataSourceBSO = new DataSourceBSO())
            {
                // Same pattern as the key-based lookup: a missing id returns an empty model with
                // Id 0 instead of null.
                var dataSource = dataSourceBSO.Find(i => i.Id == dataSourceId);
                if (dataSource != null)
                {
                    model.InjectFrom(dataSource);
                }
            }
            return model;
        }

        /// <summary>
        /// Datasource'un parametrelerini Unigate viewmodeline donusturur.
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId)
        {
            using (var dataSourceParameterBSO = new DataSourceParameterBSO())
            {
                // Unlike GetDataSourceParametersByDataSourceId, this returns view models built
                // inside the BSO.
                var list = dataSourceParameterBSO.GetDataSourceParameterByDataSourceId(dataSourceId);
                return list;
            }
        }

        /// <summary>
        /// Parametre Günceller.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static int UpdateDataSourceParameter(DataSourceParameterViewModel model)
        {
            using (var dataSourceParameterBSO = new DataSourceParameterBSO())
            {
                var dataSourceParameter = new DataSourceParameter();
                dataSourceParameter.InjectFrom(model);
                // The view model is copied into a fresh entity by matching property names, so its
                // Id must identify the row to update; the BSO's return value is passed through
                // unchanged.
                var result = dataSourceParameterBSO.Update(dataSourceParameter);
                return result;
            }
        }

        /// <summary>
        /// NameValueCollection koleksiyonu içindeki parametrelerin değerlerini NameValueCollection olarak döner
        /// </summary>
        /// <param name="key"></param>
        /// <param name="conditionParamsAndValues"></param>
        /// <returns></returns>
        public static MDataSourceResult GetDataSourceResult(string key, NameValueCollection conditionParamsAndValues = null)
        {
            // Returns a result object in every case; failures are reported through ResultCode and
            // ResultMessage rather than thrown.
            var result = new MDataSourceResult();
            if (key == null)
            {
                result.ResultCode = ResultCode.Fatal;
                result.ResultMessage = "Key değeri boş geçilemez";
                return result;
            }
            try
            {
                var dataSource = GetDataSourceViewModelByKey(key);
                // An unknown key gives a model with Id 0, so this check, not a null check, catches
                // missing definitions and reports ResultCode.Exception.
                if (dataSource.IsNull() || dataSource.Id == 0)
                {
                    result.ResultCode = ResultCode.Exception;
                    result.ResultMessage = "Datasource bulunamadı";
                    return result;
                }
                return GetDataSourceResult(dataSource, conditionParamsAndValues);
            }
            catch (Exception ex)
            {
                result.ResultCode = ResultCode.Error;
                result.ResultMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// NameValueCollection koleksiyonu içindeki parametrelerin değerlerini NameValueCollection olarak döner
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static MDataSourceResult GetDataSourceResult(int dataSourceId)
        {
            var result = new MDataSourceResult();
            if (dataSourceId == 0)
            {
                result.ResultCode = ResultCode.Fatal;
                result.ResultMessage = "Key değeri doğru değil";
                return result;
            }
            try
            {
                // Runs the data source with its stored default values as parameters, so any value
                // a caller would normally supply comes from DefaultValue.
                var dataSource = GetDataSourceById(dataSourceId);
                var dataSourceParameters = GetDataSourceParametersByDataSourceId(dataSourceId);
                var nvc = new NameValueCollection();
                foreach (var dataSourceParameter in dataSourceParameters)
                {
                    // NameValueCollection.Add appends, so two parameters with the same name become
                    // one key holding both values joined by a comma.
                    nvc.Add(dataSourceParameter.Name, dataSourceParameter.DefaultValue);
                }
                // The parameter list is read before this null check, so a missing data source
                // still costs one parameter query before ResultCode.Exception is returned.
                if (dataSource.IsNull())
                {
                    result.ResultCode = ResultCode.Exception;
                    result.ResultMessage = "Datasource bulunamadı";
                    return result;
                }
                var dataSourceViewModel = new DataSourceViewModel();
                dataSourceViewModel.InjectFrom(dataSource);
                return GetDataSourceResult(dataSourceViewModel, nvc);
            }
            catch (Exception ex)
            {
                result.ResultCode = ResultCode.Error;
                result.ResultMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Datasource'un Json'ına gore NameValueCollection koleksiyonu içindeki parametrelerin değerlerini NameValueCollection olarak döner
        /// </summary>
        /// <param name="dataSourceOrJSonObject"></param>
        /// <param name="conditionParamsAndValues"></param>
        /// <returns></returns>
        public static MDataSourceResult GetDataSourceResult(object dataSourceOrJSonObject, NameValueCollection conditionParamsAndValues = null)
        {
            var result = new MDataSourceResult();
            try
            {
                // Only a DataSourceViewModel (whose Query holds the JSON definition) or an already
                // built JSonObject is accepted; anything else throws and ends up as
                // ResultCode.Error in the catch below.
                if (!(dataSourceOrJSonObject is DataSourceViewModel || dataSourceOrJSonObject is JSonObject))
                {
                    throw new Exception("DataSource veya JSONObject tipinden başka parametre geçilemez.");
                }
                JSonObject jSonObject;
                if (dataSourceOrJSonObject is DataSourceViewModel)
                {
                    var dataSource = (DataSourceViewModel)dataSourceOrJSonObject;
                    var settings = new JsonSerializerSettings();

                    settings.Converters.Add(new StringConverter());
                    // StringConverter is registered for deserializing the stored query; a null or
                    // invalid Query throws here and is reported as an error result.
                    jSonObject = JsonConvert.DeserializeObject<JSonObject>(dataSource.Query, settings);
                }
                else
                {
                    jSonObject = (JSonObject)dataSourceOrJSonObject;
                }
                var outNvc = new NameValueCollection();
                var dataTableList = new List<DataTable>();

                // Select runs a query and returns its table plus paging values; every other action
                // changes data and returns only affected-row or insert output values.
                if (jSonObject.Action == ActionType.Select)
                {
                    DataTable dataSourceDataTable;
                    if (dataSourceOrJSonObject is DataSourceViewModel)
                    {
                        var sg = new SqlGenerator();
                        // SqlString is saved on the result before execution, so even when the
                        // query later throws, callers have the generated SQL available.
                        var sp = (sg.GetSql((DataSourceViewModel)dataSourceOrJSonObject, conditionParamsAndValues).Entity as SqlParam);
                        result.Sql = sp.SqlString;
                        dataSourceDataTable = ToDataTable(sp);
                        // When the generated SQL contains list variables, string cells are passed
                        // through AssistedLink to replace slug tokens after the query has run.
                        if (sp.IsContainVariableList)
                        {
                            dataSourceDataTable = AssistedLink(dataSourceDataTable);
                        }
                    }
                    else // eger dataSourceViewModel gonderilmemisse yani backendden gonderiliyorsa parametre olarak jSonObject gonderilmistir
                    {
                        var sg = new SqlGenerator();
                        var sp = (sg.GetSql((JSonObject)dataSourceOrJSonObject, conditionParamsAndValues).Entity as SqlParam);
                        result.Sql = sp.SqlString;
                        dataSourceDataTable = ToDataTable(sp);
                        if (sp.IsContainVariableList)
                        {
                            dataSourceDataTable = AssistedLink(dataSourceDataTable);
                        }
                    }
                    dataTableList.Add(dataSourceDataTable);
                    var totalRow = 0;
                    var totalPageCount = 0;
                    string currentPage = "0";
                    // Paging values are read only when paging is configured and rows exist;
                    // otherwise TotalRow and TotalPage are "0" and CurrentPage is "0".
                    if (jSonObject.Paging != null && dataSourceDataTable.Rows.Count > 0)
                    {
                        // The paged query must put a TotalRow column in its rows; only the first
                        // row's value is read.
                        totalRow = Convert.ToInt32(dataSourceDataTable.Rows[0]["TotalRow"]);
                        // Integer ceiling division: with 45 rows and PageItems 10, (45 + 9) / 10 =
                        // 5 pages. A PageItems of 0 throws DivideByZeroException, which the catch
                        // turns into ResultCode.Error.
                        totalPageCount = (totalRow + jSonObject.Paging.PageItems - 1) / jSonObject.Paging.PageItems;
                        // The page index is resolved against the caller's parameters, so a
                        // parameterized index reports the value actually used.
                        currentPage = jSonObject.Paging.PageIndex.ToValue(conditionParamsAndValues);
                    }
                    outNvc.Add("TotalRow", totalRow.ToString(CultureInfo.InvariantCulture));
                    outNvc.Add("TotalPage", totalPageCount.ToString(CultureInfo.InvariantCulture));
                    outNvc.Add("CurrentPage", currentPage);
                    result.ResultMessage = "Başarılı";
                }
                else
                {
                    var sg = new SqlGenerator();
                    OperationResult sqlResult;
                    if (dataSourceOrJSonObject is DataSourceViewModel)
                    {
                        sqlResult = sg.GetSql((DataSourceViewModel)dataSourceOrJSonObject, conditionParamsAndValues);
                    }
                    else
                    {
                        sqlResult = sg.GetSql((JSonObject)dataSourceOrJSonObject, conditionParamsAndValues);
                    }
                    var sp = (sqlResult.Entity as SqlParam);

                    result.ResultMessage = "İşlem başarı ile gerçekleştirilmiştir.";

                    // When the definition targets list tables, the change goes through
                    // ListWorkflowIntegration instead of running the generated SQL, and
                    // sg.JSonObject (filled by GetSql) is what gets passed on.
                    if (sg.IsListTable) // eger deger olarak list tabloları geliyorsa, yani list1.eposta = 'sdfsdf' geldiyse
                    {
                        var lw = new ListWorkflowIntegration();
                        switch (jSonObject.Action) // bakılan tablonun datasource'a göre ilgili statuleri değişir.
                        {
                            case ActionType.Delete:
                                sqlResult = lw.Delete(sg.JSonObject, conditionParamsAndValues);
                                break;
                            case ActionType.Update:
                                sqlResult = lw.Update(sg.JSonObject, conditionParamsAndValues);
                                var length = sqlResult.Entity;
                                // Entity from the list update is written as the affected row count
                                // using its default ToString.
                                outNvc.Add("AffectedRow", length.ToString());
                                break;
                            case ActionType.Insert:
                                sqlResult = lw.Insert(sg.JSonObject, conditionParamsAndValues);
                                // An insert replaces the whole output collection with the one
                                // returned by the workflow, so no other output keys survive for
                                // inserts.
                                outNvc = sqlResult.Entity as NameValueCollection;
                                break;
                            default:
                                throw new McmsException("Hatalı sorgu");
                        }
                        // On failure, all alert messages are joined with trailing spaces into
                        // ResultMessage, replacing the success text set above, and the code
                        // becomes Failure.
                        if (sqlResult.ResultType != ResultType.ResultSuccess) // birseyler yanlış gitmişse onu bildiriyoruz :).
                        {
                            result.ResultMessage = sqlResult.Alerts.Aggregate("", (current, alert) => current + (alert.Message + " "));
                            result.ResultCode = ResultCode.Failure;
                        }
                    }
                    else// else durumu ise sql'de degisiklik yapmak
                    {
                        // Plain tables run the generated statement directly and report its return
                        // value as AffectedRow, formatted with the invariant culture.
                        var length = Execute(sp);
                        outNvc.Add("AffectedRow", length.ToString(CultureInfo.InvariantCulture));
                    }
                    // An empty table is added so that callers taking Results.First() still get a
                    // table after insert, update or delete.
                    dataTableList.Add(new DataTable());

                }
                result.OutParameters = outNvc;
                result.Results = dataTableList;
            }
            catch (Exception ex)
            {
                result.ResultCode = ResultCode.Error;
                result.ResultMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Rewrites {{slug}} tokens in string cells with the matching value from lists of Type 3,
        /// and returns the table unchanged when no such list or slug exists.
        /// </summary>
        private static DataTable AssistedLink(DataTable dataTable)
        {
            // Every list is loaded and filtered in memory on each call, and then each matching
            // list table is queried, so the cost grows with the number of such lists.
            var slugLists = ListManager.GetAllList()
               .Where(i => i.Type == 3).ToList();
            if (!slugLists.Any())
            {
                return dataTable;
            }
            var slugDic = new Dictionary<string, string>();
            foreach (var slugList in slugLists)
            {
                // Each list's Slug and Value columns are read through the JSonObject overload,
                // aliased as Key and Value so ToCollection can fill KeyValue items.
                var result = GetDataSourceResult(new JSonObject
                {
                    Lists = { new List(slugList.TableName) },
                    Columns = { new Column(slugList.TableName + ".Slug", "Key"), new Column(slugList.TableName + ".Value", "Value") }
                });
                if (result.ResultCode == ResultCode.Success)
                {
                    // Lists whose query fails are skipped silently; only successful results add
                    // entries.
                    var results = result.Results[0].ToCollection<KeyValue>();
                    if (results.Any())
                    {

                        foreach (var keyValue in results)
                        {
                            // Keys are lowercased so matching ignores case; when the same slug
                            // appears in several lists, the first list read wins.
                            var key = keyValue.Key.ToLower();
                            if (!slugDic.ContainsKey(key))
                            {
                                slugDic.Add(key, keyValue.Value);
                            }
                        }
                    }
                }
            }

            if (!slugDic.Any()) return dataTable;

            // Matches the literal pattern {{word}}, where word is letters, digits or underscore;
            // for example "Go to {{Home}}" looks up "home".
            var regex = new Regex(@"\{{(\w+)\}}", RegexOptions.Compiled);
            foreach (DataRow row in dataTable.Rows)
            {
                // BeginEdit and EndEdit group each row's cell changes into one edit.
                row.BeginEdit();
                foreach (DataColumn col in dataTable.Columns)
                {
                    // Only string columns are rewritten; other types cannot hold tokens and would
                    // reject a string value.
                    if (col.DataType != typeof(string)) continue;

                    if (row[col] != null && !string.IsNullOrWhiteSpace(row[col].ToString()))
                    {
                        var val = regex.Replace(row[col].ToString(), match =>
                        {
                            var key = match.Groups[1].Value.ToLower();
                            // An unknown slug is replaced by its lowercased name without braces,
                            // so {{Missing}} becomes missing rather than staying as a token.
                            return slugDic.ContainsKey(key) ? slugDic[key] : key;
                        });

                        row[col] = val;
                    }
                }
                row.EndEdit();
            }

            return dataTable;
        }

        /// <summary>
        /// Datasource'dan olusan sqli dondurur.
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static string GenerateSql(int dataSourceId)
        {
            var sqlGenerator = new SqlGenerator();
            var result = sqlGenerator.GetSql(dataSourceId, null);
            if (result.ResultCode == ResultCode.Success)
            {
                return (result.Entity as SqlParam).SqlString;
            }
            // On failure the generator's message text is returned in place of SQL, so the return
            // value alone does not tell SQL from an error.
            return result.Text;
        }

        /// <summary>
        /// Datasourceview modelden sql olusturur.
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="conditionParamsAndValues"></param>
        /// <returns></returns>
        public static string GenerateSql(DataSourceViewModel dataSource, NameValueCollection conditionParamsAndValues = null)
        {
            var sqlGenerator = new SqlGenerator();
            var result = sqlGenerator.GetSql(dataSource, conditionParamsAndValues);
            if (result.ResultCode == ResultCode.Success)
            {
                return (result.Entity as SqlParam).SqlString;
            }
            return result.Text;
        }

        /// <summary>
        /// JSON Object'dan sql generate eder.
        /// </summary>
        /// <param name="jSonObject"></param>
        /// <param name="conditionParamsAndValues"></param>
        /// <returns></returns>
        public static string GenerateSql(JSonObject jSonObject, NameValueCollection conditionParamsAndValues = null)
        {
            // Used when a query object is built in code rather than loaded from a stored
            // definition; failure handling is the same as the other overloads.
            var sqlGenerator = new SqlGenerator();
            var result = sqlGenerator.GetSql(jSonObject, conditionParamsAndValues);
            if (result.ResultCode == ResultCode.Success)
            {
                return (result.Entity as SqlParam).SqlString;
            }
            return result.Text;
        }

        /// <summary>
        /// Datasource'un view modelinden parametre ekler 
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>
        public static DataSourceParameterViewModel InsertDataSourceParameter(DataSourceParameterViewModel viewModel)
        {
            using (var dataSourceParameterBSO = new DataSourceParameterBSO())
            {
                // Property values are copied by name, and the new id is read back from the entity
                // after Insert.
                var dataSourceParameter = new DataSourceParameter();
                dataSourceParameter.InjectFrom(viewModel);
                var result = dataSourceParameterBSO.Insert(dataSourceParameter);
                if (result > 0)
                {
                    // Only a positive Insert result updates the caller's model with the new id;
                    // otherwise null is returned and the model keeps its old id.
                    viewModel.Id = dataSourceParameter.Id;
                    return viewModel;
                }
                return null;
            }
        }

        /// <summary>
        /// Datasource'a ait parametreleri siler
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <returns></returns>
        public static int DeleteDataSourceParameter(int dataSourceId)
        {
            using (var dataSourceParameterBSO = new DataSourceParameterBSO())
            {
                try
                {
                    // Removes every parameter of the data source in one call; any exception is
                    // swallowed and reported only as 0.
                    dataSourceParameterBSO.Delete(i => i.DataSourceId == dataSourceId);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }

            }
        }

        /// <summary>
        /// Datasource'u gunceller (Sadece Datasource tablosunu)
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static DataSourceViewModel UpdateDataSource(DataSourceViewModel model)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var dataSource = new DataSource();
                dataSource.InjectFrom(model);
                // The Update return value is ignored; the model comes back with the id the entity
                // carries, which is the id it was given.
                dataSourceBSO.Update(dataSource);
                model.Id = dataSource.Id;
                return model;
            }
        }

        /// <summary>
        /// Datasource'u ekler (Sadece Datasource tablosunu)
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static DataSourceViewModel InsertDataSource(DataSourceViewModel model)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                var dataSource = new DataSource();
                dataSource.InjectFrom(model);
                // Whatever id the entity holds after Insert is copied onto the model; the insert's
                // outcome is not checked.
                dataSourceBSO.Insert(dataSource);
                model.Id = dataSource.Id;
                return model;
            }
        }

        /// <summary>
        /// Datasource'u siler (Sadece Datasource tablosunu)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static int DeleteDataSource(int id)
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                try
                {
                    // Only the data source row is deleted; its parameters need
                    // DeleteDataSourceParameter, and failures come back as 0 with the exception
                    // discarded.
                    dataSourceBSO.Delete(i => i.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }


        /// <summary>
        /// Datasource'da olan kayıtlı procedureler
        /// </summary>
        /// <returns></returns>
        public static List<string> GetProcedures()
        {
            using (var dataSourceBSO = new DataSourceBSO())
            {
                // The procedure names come straight from the BSO, and the BSO is disposed after
                // the list is returned.
                return dataSourceBSO.GeProcedures();
            }
        }
    }
}
