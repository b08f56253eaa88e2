// Plain stand-in for the host platform's API: the base class that a database plug-in derives from,
// and the part of the host that calls it.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Forguncy.Log.Abstractions;
using GrapeCity.Forguncy.DataBaseApi;
using GrapeCity.Forguncy.DataBaseApi.Context;

namespace GrapeCity.Forguncy.ServerApi
{
    public interface IDataBaseWrapper
    {
        string DatabaseWrapperType { get; }
        string DataProviderName { get; }
        DataBasePluginConfig DataBaseConfigContext { get; set; }
        string LanguageContext { get; set; }
        ISqlTranslatorContext SqlTranslatorContext { get; set; }
    }
}

namespace GrapeCity.Forguncy.ServerApi.Plugins.DatabaseProviders
{
    public interface ITableSchemaEditable
    {
    }

    public interface ITableBasicEditable
    {
    }

    public interface ITableExtensionMethod
    {
    }

    public abstract class DataWrapperBase : IDisposable
    {
        private readonly Dictionary<string, DataTable> _tableSchemaCache = new Dictionary<string, DataTable>();

        protected DataWrapperBase(string connectionString, Guid id)
        {
            ConnectionString = connectionString;
            DatabaseWrapperType = id.ToString();
        }

        public string ConnectionString { get; }
        public string DatabaseWrapperType { get; }
        public string DataProviderName { get; set; }
        public DataBasePluginConfig DataBaseConfigContext { get; set; }
        public string LanguageContext { get; set; }
        public ISqlTranslatorContext SqlTranslatorContext { get; set; }
        public IDictionary<string, string> BaseCommonlyStatements { get; } = new Dictionary<string, string>();
        public bool SettingParameterTypeWhenUpdate { get; set; }
        public long LastInsertId { get; set; }
        public Dictionary<string, object> LastInsertValues { get; set; }
        public ExecutionLogs Logs { get; } = new ExecutionLogs();

        public abstract DbConnection CreateConnection(string connectionStr);
        public abstract DbCommand CreateCommand();
        public abstract DbParameter CreateDBDbParameter(string paramName, object value, ColumnInfo columnInfo);
        public abstract DbDataAdapter CreateAdapter(DbCommand cmd);
        public abstract string EnsureTableSchema(string tableSchema);
        public abstract DataTable GetTableDefine(string tableSchema, string tableName);
        public abstract DataTable GetSqlDataTypes(string tableName, string tableSchema);
        public abstract string GetTableRowVersionColumn(string tableName, string tableSchema, string rowVersionDataType = "timestamp");
        public abstract bool IsTableExist(string tableSchema, string tableName);
        public abstract List<FgcRelationInfo> GetRelationTable();
        protected abstract IDBUtilities GetDBUtilities();
        protected abstract Task<string> InsertRowsAsync(string tableSchema, string tableName, List<Dictionary<string, object>> rowValues, Dictionary<string, string> typeDic, bool isSwitchIdentitySetting = false, bool isIdentityInsertOn = true);
        public abstract Task<Dictionary<string, object>> InsertRowAsync(DataRow row, string tableSchema, bool getJustInsertedRow, List<string> queryColumnsList, Dictionary<string, FgcAutoGenreatedIDInfo> autoGenreatedIDInfos);
        public abstract Task InsertRowAsync(string tableSchema, string tableName, Dictionary<string, object> rowValue, Dictionary<string, string> typeDic);
        public abstract void CreateTable(string tableSchema, DataTable dataTable, FgcCreateTableOptions options = null, CreateObjectOption createObjectOption = CreateObjectOption.All);
        public abstract void BeginTransaction(IsolationLevel? isolationLevel = null, bool closeFk = false);
        public abstract void CommitTransaction();
        public abstract void RollbackTransaction();

        public virtual object ConvertColumnValueWhenFillTableData(DataColumn dataColumn, object value)
        {
            return value;
        }

        public DataTable FillData(string sql, List<DbParameter> parameters = null)
        {
            using (var command = CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange((parameters ?? new List<DbParameter>()).ToArray());
                var table = new DataTable();
                CreateAdapter(command).Fill(table);
                return table;
            }
        }

        public Task<DataTable> FillTableAsync(string sql, List<DbParameter> parameters)
        {
            return Task.Run(() => FillData(sql, parameters));
        }

        public Task<object> DoSqlExecutionAsync(string sql, DbParameter[] parameters, int secondTimeout)
        {
            return Task.Run<object>(() => FillData(sql, parameters.ToList()));
        }

        public void ExecuteNonQueryCommand(string sql)
        {
            using (var command = CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public DataTable GetDataTableSchema(string tableName, string tableSchema)
        {
            var key = EnsureTableSchema(tableSchema) + "." + tableName;
            if (!_tableSchemaCache.TryGetValue(key, out var table))
            {
                table = GetTableDefine(tableSchema, tableName);
                _tableSchemaCache[key] = table;
            }
            return table;
        }

        public void UpdateTableSchemaCache(string tableName, string tableSchema)
        {
            _tableSchemaCache.Remove(EnsureTableSchema(tableSchema) + "." + tableName);
        }

        public Dictionary<string, ColumnInfo> GetTableDataTypeInfo(string tableName, string tableSchema)
        {
            return GetSqlDataTypes(tableName, tableSchema).Rows.Cast<DataRow>()
                .ToDictionary(r => (string)r["COLUMN_NAME"], r => new ColumnInfo { DataType = (string)r["DATA_TYPE"] });
        }

        public void RemoveRowVersionColumn(Dictionary<string, object> rowValue, string tableName = null, string tableSchema = null)
        {
            var rowVersionColumn = GetTableRowVersionColumn(tableName, tableSchema);
            if (rowVersionColumn != null)
            {
                rowValue?.Remove(rowVersionColumn);
            }
        }

        public virtual void SwitchIdentityInsertSetting(bool isIdentityInsertOn, string tableSchema, string tableName, List<string> columnNames = null)
        {
        }

        public Dictionary<string, object> ReturningValues(string tableSchema, string tableName, List<string> queryColumns)
        {
            var utilities = GetDBUtilities();
            var autoIncrementColumn = GetDataTableSchema(tableName, tableSchema).Columns.Cast<DataColumn>().First(c => c.AutoIncrement);
            var columns = string.Join(",", queryColumns.Select(c => utilities.GetWrapperFullName(c)));
            var sql = $"SELECT {columns} FROM {GetTableNameString(tableName, tableSchema)} WHERE {utilities.GetWrapperFullName(autoIncrementColumn.ColumnName)} = {utilities.ParameterSymbol}p0";
            var table = FillData(sql, new List<DbParameter> { CreateDBDbParameter("p0", LastInsertId, new ColumnInfo()) });
            return table.Rows.Cast<DataRow>().Select(r => table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c])).FirstOrDefault();
        }

        public string GetTableNameString(string tableName, string tableSchema)
        {
            return GetDBUtilities().GetWrapperFullName(tableName, EnsureTableSchema(tableSchema));
        }

        public string GetPureViewSelectSql(string createViewSql)
        {
            return Regex.Match(createViewSql ?? "", @"^\s*CREATE\s+(?:OR\s+REPLACE\s+)?VIEW\s+.+?\s+AS\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
        }

        /// <summary>
        /// The host's way to insert many rows at once.
        /// </summary>
        public Task<string> InsertRows(string tableSchema, string tableName, List<Dictionary<string, object>> rowValues, Dictionary<string, string> typeDic)
        {
            return InsertRowsAsync(tableSchema, tableName, rowValues, typeDic);
        }

        /// <summary>
        /// The host's way to read a table's rows into the table that GetTableDefine shaped.
        /// </summary>
        public DataTable GetTableData(string tableSchema, string tableName)
        {
            var table = GetTableDefine(tableSchema, tableName);
            var data = FillData($"SELECT * FROM {GetTableNameString(tableName, tableSchema)}");
            foreach (DataRow source in data.Rows)
            {
                var row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    row[column] = ConvertColumnValueWhenFillTableData(column, source[column.ColumnName]) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
