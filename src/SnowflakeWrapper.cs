/*
 * Adapts a Snowflake database to the host platform's database-wrapper interfaces. It reads
 * metadata from INFORMATION_SCHEMA views and DESC TABLE, runs DDL produced by the SqlBuilder
 * helpers, inserts rows, and lists, scripts and calls stored procedures. Every query and command
 * goes through the single SnowflakeDbConnection that the constructor opens. BeginTransaction
 * stores its transaction in a shared field, and CommitTransaction or RollbackTransaction clear it,
 * so that pair brackets batch work such as InsertRowsAsync. Methods that change a table's shape
 * call UpdateTableSchemaCache afterwards so later schema lookups see the change. Most entry points
 * first pass the schema through EnsureTableSchema, which substitutes PUBLIC for an empty schema.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Forguncy;
using ForguncyCoreUtilities;
using ForguncyDataAccess;
using Forguncy.DBTypeExtensions;
using Forguncy.Log.Abstractions;
using GrapeCity.Forguncy.DataBaseApi;
using GrapeCity.Forguncy.DataBaseApi.Context;
using GrapeCity.Forguncy.Log;
using GrapeCity.Forguncy.Plugin;
using GrapeCity.Forguncy.ServerApi;
using GrapeCity.Forguncy.ServerApi.Plugins.DatabaseProviders;
using Snowflake.Data.Client;
using Snowflake.Data.Core;
using SnowflakeWrapper.SqlBuilder;


namespace SnowflakeWrapper
{
    /// <summary>
    /// One instance wraps one live connection and at most one open transaction, so an instance is
    /// tied to that connection's session for its whole life.
    /// </summary>
    [Designer("CommonWrapperDesigner.CommonWrapperDesigner, CommonDbWrapperDesigner")]

    [Icon("pack://application:,,,/SnowflakeWrapper;component/Resources/Icon.png")]
    public class SnowflakeWrapper : DataWrapperBase, IDataBaseWrapper, ITableSchemaEditable, ITableBasicEditable, ITableExtensionMethod
    {
        /// <summary>
        /// Stays null when the constructor receives an empty connection string. Otherwise it is
        /// opened in the constructor, used by every command and released in Dispose.
        /// </summary>
        private SnowflakeDbConnection _dbConnection;
        /// <summary>
        /// Holds the transaction started by BeginTransaction. CommitTransaction and
        /// RollbackTransaction reset it to null, so a second commit or rollback does nothing.
        /// </summary>
        private SnowflakeDbTransaction _transaction;
        // Removes a parenthesised length or precision, e.g. "NUMBER(38,0)" becomes "NUMBER".
        private static readonly System.Text.RegularExpressions.Regex _dataTypeFilterRegex = new System.Text.RegularExpressions.Regex(@"\(.*?\)");
        /// <summary>
        /// Passes a fixed identifier to the base class. A null or empty connection string skips
        /// connection setup entirely, leaving _dbConnection null.
        /// </summary>
        public SnowflakeWrapper(string connectionString) : base(connectionString, new Guid("637a6546-e4f0-4319-81a5-ffed2634da99"))
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return;
            }
            _dbConnection = CreateConnection(connectionString) as SnowflakeDbConnection;
            // The connection is opened eagerly so that later commands, transactions and
            // LAST_QUERY_ID lookups all share one session.
            _dbConnection.Open();
        }

        public DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionStr)
        {
            return new SnowflakeDbConnectionStringBuilder { ConnectionString = connectionStr };
        }

        public override DbConnection CreateConnection(string connectionStr)
        {
            // Normalises the string to end in exactly one semicolon: "a=1;;" becomes "a=1;" and
            // "a=1" becomes "a=1;".
            return new SnowflakeDbConnection(connectionStr.TrimEnd(';') + ";");
        }

        public override DbCommand CreateCommand()
        {
            // Commands come from the shared connection, so they run in the same session as every
            // other call on this wrapper.
            return _dbConnection.CreateCommand();
        }

        /// <summary>
        /// Picks the Snowflake type of an insert or update parameter from the column's declared
        /// type after stripping any parenthesised part.
        /// </summary>
        public override DbParameter CreateDBDbParameter(string paramName, object value, ColumnInfo columnInfo)
        {
            var parameter = InsertValuesSqlBuilder.CreateDbParameter(paramName, value);
            string type = columnInfo.DataType;
            if (type != null)
            {
                type = _dataTypeFilterRegex.Replace(type, string.Empty);
            }

            // The parse ignores case, so "text" or "TEXT" both select SFDataType.TEXT. A null type
            // fails the parse and falls through to the string comparisons below.
            if (Enum.TryParse<SFDataType>(type, true, out var dbType))
            {
                // TIME is deliberately not applied, so a TIME column keeps whatever type
                // InsertValuesSqlBuilder.CreateDbParameter gave the parameter.
                if (dbType != SFDataType.TIME)
                {
                    parameter.SFDataType = dbType;
                }
            }
            else if (type == "bpchar")
            {
                // The "bpchar" and "bool" checks compare exactly and are case-sensitive, unlike
                // the enum parse above, so "BOOL" matches neither branch.
                parameter.DbType = System.Data.DbType.AnsiString;
            }
            else if (type == "bool")
            {
                // DBNull is left as created. Any other value goes through Convert.ToBoolean: for
                // example "true" becomes true and 0 becomes false. A value that cannot be
                // converted throws.
                if (value != DBNull.Value)
                {
                    parameter.SFDataType = SFDataType.BOOLEAN;
                    parameter.Value = Convert.ToBoolean(value);
                }
            }
            return parameter;
        }

        public override DbDataAdapter CreateAdapter(DbCommand cmd)
        {
            return new SnowflakeDbDataAdapter(cmd as SnowflakeDbCommand);
        }

        public int DefaultMaxColumnLength => AlterTableColumnSqlBuilder.DefaultMaxColumnLength;

        public IDictionary<string, string> CommonlyUsedStatements => BaseCommonlyStatements;

        public string GetDefaultTableSchema()
        {
            return EnsureTableSchema(null);
        }

        /// <summary>
        /// Null or empty maps to "PUBLIC"; any other value is returned unchanged, with no case
        /// folding.
        /// </summary>
        public override string EnsureTableSchema(string tableSchema)
        {
            if (!string.IsNullOrEmpty(tableSchema))
            {
                return tableSchema;
            }

            return "PUBLIC";
        }

        public List<string> EnumerateDataSchemas()
        {
            List<string> names = new List<string>();
            // SHOW DATABASES returns one row per database. Its "name" column is read with as
            // string, so a non-string value would add a null entry.
            DataTable dataTable = FillData("SHOW DATABASES");
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                names.Add(dataTable.Rows[i]["name"] as string);
            }

            return names;
        }

        /// <summary>
        /// Builds an empty DataTable describing a table in three queries. The first reads column
        /// facts from INFORMATION_SCHEMA.COLUMNS. The second reads primary and unique key flags
        /// from DESC TABLE. The third is a LIMIT 0 select that yields typed DataColumns. The
        /// collected facts are then applied to that DataTable.
        /// </summary>
        public override DataTable GetTableDefine(string tableSchema, string tableName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            var columnParameters = new List<DbParameter>
            {
                new SnowflakeDbParameter { ParameterName = "p1", DbType = DbType.String, Value = tableName },
                new SnowflakeDbParameter { ParameterName = "p2", DbType = DbType.String, Value = tableSchema }
            };
            // Name and schema are bound as :p1 and :p2 and compared exactly. Rows come back in
            // ORDINAL_POSITION order, which fixes the column order of the select built below.
            DataTable columnsTable = FillData("SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = :p1 AND TABLE_SCHEMA = :p2 ORDER BY ORDINAL_POSITION", parameters: columnParameters);
            // Any empty result raises this exception, including the one a nonexistent table
            // produces, not only a permissions problem.
            if (columnsTable.Rows.Count == 0)
            {
                throw new FgcDbException($"Insufficient permissions for table {tableName} in {tableSchema}.");
            }
            // Empty numeric metadata becomes 0. Other values go through int.Parse, which throws
            // for text outside the Int32 range or with a decimal point.
            var columnDefineList = columnsTable.Rows.Cast<DataRow>()
                .Select(row => new DataTableColumnDefine
                {
                    Name = row["COLUMN_NAME"] as string,
                    DataType = row["DATA_TYPE"],
                    IsNullable = row["IS_NULLABLE"] as string == "YES",
                    Default = row["COLUMN_DEFAULT"],
                    CharacterMaximumLength = row["CHARACTER_MAXIMUM_LENGTH"].IsEmpty() ? 0 : int.Parse(row["CHARACTER_MAXIMUM_LENGTH"].ToString()),
                    NumericPrecision = row["NUMERIC_PRECISION"].IsEmpty() ? 0 : int.Parse(row["NUMERIC_PRECISION"].ToString()),
                    NumericPrecisionRadix = row["NUMERIC_PRECISION_RADIX"].IsEmpty() ? 0 : int.Parse(row["NUMERIC_PRECISION_RADIX"].ToString()),
                    NumericScale = row["NUMERIC_SCALE"].IsEmpty() ? 0 : int.Parse(row["NUMERIC_SCALE"].ToString()),
                    DatetimePrecision = row["DATETIME_PRECISION"].IsEmpty() ? 0 : int.Parse(row["DATETIME_PRECISION"].ToString()),
                    IsIdentity = row["IS_IDENTITY"] as string == "YES",
                    IdentityStart = row["IDENTITY_START"].IsEmpty() ? 0 : int.Parse(row["IDENTITY_START"].ToString()),
                    IdentityIncrement = row["IDENTITY_INCREMENT"].IsEmpty() ? 0 : int.Parse(row["IDENTITY_INCREMENT"].ToString())
                }).ToList();

            var fullTableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            // DESC TABLE reports "Y" in its "primary key" and "unique key" columns. Any other
            // value, including null, counts as false.
            var uniqueOrPrimaryKeyConstraintColumns = FillData("DESC TABLE " + fullTableName).Rows.Cast<DataRow>().Select(row => new DataTableColumnDefineOnTable
            {
                Name = row["name"] as string,
                Type = row["type"],
                IsPrimaryKey = row["primary key"] as string == "Y",
                IsUnique = row["unique key"] as string == "Y",
            }).ToList();

            // Each column name is wrapped by GetObjectNameWithSeparator and joined with commas.
            // LIMIT 0 then returns no rows but still fills in the typed column schema.
            var selectSql = string.Join(',', columnDefineList.Select(c => SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(c.Name)));
            var dataSql = $"SELECT {selectSql} FROM {fullTableName} LIMIT 0";
            var table = FillData(dataSql);
            table.TableName = tableName;

            table.AddRequired(columnDefineList);
            table.AddPrimaryKey(uniqueOrPrimaryKeyConstraintColumns);
            table.AddUnique(uniqueOrPrimaryKeyConstraintColumns);
            table.AddDefaultValue(columnDefineList);
            table.AddColumnType(columnDefineList, uniqueOrPrimaryKeyConstraintColumns);
            table.AddAutoIncrement(columnDefineList);

            return table;
        }

        public override DataTable GetSqlDataTypes(string tableName, string tableSchema)
        {
            // GetTableDefine takes schema first while this method takes table name first, so the
            // arguments are swapped on purpose here.
            DataTable definedColumns = GetTableDefine(tableSchema, tableName);

            DataTable sqltype = new DataTable(tableName);
            sqltype.Columns.Add("DATA_TYPE");
            sqltype.Columns.Add("COLUMN_NAME");

            foreach (DataColumn c in definedColumns.Columns)
            {
                DataRow dr = sqltype.NewRow();
                // Produces one row per column. The type text comes from the column's
                // "LinkedDBColumnType" extended property rather than from the .NET DataType.
                dr["DATA_TYPE"] = c.ExtendedProperties["LinkedDBColumnType"].ToString();
                dr["COLUMN_NAME"] = c.ColumnName;
                sqltype.Rows.Add(dr);
            }
            return sqltype;
        }

        /// <summary>
        /// Reports no row-version column for any table.
        /// </summary>
        public override string GetTableRowVersionColumn(string tableName, string tableSchema, string rowVersionDataType = "timestamp")
        {
            return null;
        }

        /// <summary>
        /// The schema is not defaulted here. An empty schema lists base tables in every schema
        /// except INFORMATION_SCHEMA, whereas IsTableExist defaults an empty schema to PUBLIC.
        /// </summary>
        public List<DBTableInfo> GetDBAllTableInfo(string tableSchema = "", string tableName = "")
        {
            List<DBTableInfo> r = new List<DBTableInfo>();
            foreach (DataRow row in GetAllTables(tableSchema, tableName).Rows)
            {
                r.Add(new DBTableInfo()
                {
                    Name = row["TABLE_NAME"] as string,
                    DBType = DatabaseWrapperType,
                    Schema = row["TABLE_SCHEMA"] as string
                });
            }
            return r;
        }

        /// <summary>
        /// Every view is reported with IsUpdatable set to true, and CreateViewSql holds the
        /// VIEW_DEFINITION text as stored by Snowflake.
        /// </summary>
        public List<DBViewInfo> GetDBAllViewInfo(string tableSchema = "", string viewName = "")
        {
            List<DBViewInfo> r = new List<DBViewInfo>();
            foreach (DataRow row in GetAllViews(tableSchema, viewName).Rows)
            {
                r.Add(new DBViewInfo()
                {
                    Name = row["TABLE_NAME"] as string,
                    DBType = DatabaseWrapperType,
                    Schema = row["TABLE_SCHEMA"] as string,
                    CreateViewSql = row["VIEW_DEFINITION"] as string,
                    IsUpdatable = true

                });
            }
            return r;
        }

        public override bool IsTableExist(string tableSchema, string tableName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            // Counts matches from GetAllTables after defaulting the schema, so IsTableExist(null,
            // "T") checks only PUBLIC.T.
            return GetAllTables(tableSchema, tableName).Rows.Count > 0;
        }

        public bool IsViewExist(string tableSchema, string viewName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            return GetAllViews(tableSchema, viewName).Rows.Count > 0;
        }

        public override List<FgcRelationInfo> GetRelationTable()
        {
            return new List<FgcRelationInfo>();
        }

        public List<string> GetDefaultValueConstrainNameOnColumn(string tableSchema, string tableName, string columnName)
        {
            return new List<string>();
        }

        public IFormulaSqlTranslator GetTranslator()
        {
            new SnowflakeFormulaSqlTranslator(SqlTranslatorContext);
            // Returns the translator context itself through an as cast, so the result is null if
            // that context does not implement IFormulaSqlTranslator.
            return SqlTranslatorContext as IFormulaSqlTranslator;
        }

        protected override IDBUtilities GetDBUtilities()
        {
            return SnowflakeDBUtilities.Instance;
        }
        /// <param name="schema">数据库表结构</param>
        /// <param name="tableName">表名関数</param>
        /// <returns></returns>
        private DataTable GetAllTables(string schema, string tableName)
        {
            // Filter conditions are appended with AND because the base query already has a WHERE
            // clause. Parameter names stay fixed (p1 for schema, p2 for name) whichever filters
            // are present.
            var parameters = new List<DbParameter>();

            string cmdText = @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";

            // IsEmpty is the extension used throughout this class. An empty schema excludes only
            // the INFORMATION_SCHEMA system views rather than defaulting to PUBLIC.
            if (schema.IsEmpty())
            {
                cmdText += " AND TABLE_SCHEMA != 'INFORMATION_SCHEMA'";
            }
            else
            {
                cmdText += " AND TABLE_SCHEMA = :p1";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p1", DbType = DbType.String, Value = schema });
            }

            if (!tableName.IsEmpty())
            {
                cmdText += " AND TABLE_NAME = :p2";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p2", DbType = DbType.String, Value = tableName });
            }

            return FillData(cmdText, parameters: parameters);
        }

        /// <summary>
        ///  获取视图信息
        /// </summary>
        /// <param name="schema">数据库表结构</param>
        /// <param name="viewName">视图名称</param>
        /// <returns></returns>
        private DataTable GetAllViews(string schema, string viewName)
        {

            var parameters = new List<DbParameter>();

            // This base query has no WHERE clause, and both schema branches add one. That is what
            // allows the name filter below to start with AND.
            var cmdText = @"SELECT * FROM INFORMATION_SCHEMA.VIEWS";

            if (string.IsNullOrEmpty(schema))
            {
                cmdText += " WHERE TABLE_SCHEMA != 'INFORMATION_SCHEMA'";
            }
            else
            {
                cmdText += " WHERE TABLE_SCHEMA = :p1";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p1", DbType = DbType.String, Value = schema });
            }

            if (!string.IsNullOrEmpty(viewName))
            {
                cmdText += " AND TABLE_NAME = :p2";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p2", DbType = DbType.String, Value = viewName });
            }

            return FillData(cmdText, parameters: parameters);
        }

        public List<string> GetUniqueConstrainNameOnColumn(string tableSchema, string tableName, string columnName)
        {
            return new List<string>();
        }

        public List<string> GetPrimaryKeyConstrainNameOnTable(string schema, string tableName)
        {
            return GetAllConstraints(SnowflakeConstraintType.PrimaryKey, schema, tableName);
        }

        /// <summary>
        /// Looks up constraint names of one type, optionally narrowed by table and schema. A null
        /// or empty result yields an empty list rather than null.
        /// </summary>
        private List<string> GetAllConstraints(SnowflakeConstraintType type, string schema = "", string tableName = "")
        {
            var cmdText = @"SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = :p1";
            var parameters = new List<DbParameter>();
            string typeText = "";
            // Converts the enum to the CONSTRAINT_TYPE text stored by Snowflake; for example
            // PrimaryKey becomes "PRIMARY KEY".
            switch (type)
            {
                case SnowflakeConstraintType.Unique:
                    typeText = "UNIQUE";
                    break;
                case SnowflakeConstraintType.PrimaryKey:
                    typeText = "PRIMARY KEY";
                    break;
                case SnowflakeConstraintType.ForeignKey:
                    typeText = "FOREIGN KEY";
                    break;
            }

            parameters.Add(new SnowflakeDbParameter { ParameterName = "p1", DbType = DbType.String, Value = typeText });
            if (!string.IsNullOrEmpty(tableName))
            {
                cmdText += " AND TABLE_NAME = :p2";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p2", DbType = DbType.String, Value = tableName });
            }

            // The schema and table filters are independent, and the parameters are bound by name,
            // so p3 can appear without p2.
            if (!string.IsNullOrEmpty(schema))
            {
                cmdText += " AND TABLE_SCHEMA = :p3";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p3", DbType = DbType.String, Value = schema });
            }

            var t = FillData(cmdText, parameters: parameters);
            if (t == null || t.Rows.Count == 0)
            {
                return new List<string>();
            }

            return t.Rows.Cast<DataRow>().Select(row => row["CONSTRAINT_NAME"] as string).ToList();
        }

        /// <summary>
        /// Inserts all rows inside one transaction and reports the outcome as a string: null on
        /// success, or the exception message after a warning log and a rollback. Callers must
        /// therefore check the return value rather than catch.
        /// </summary>
        protected override async Task<string> InsertRowsAsync(string tableSchema, string tableName, List<Dictionary<string, object>> rowValues, Dictionary<string, string> typeDic, bool isSwitchIdentitySetting = false, bool isIdentityInsertOn = true)
        {
            BeginTransaction();

            try
            {
                if (isSwitchIdentitySetting)
                {
                    SwitchIdentityInsertSetting(isIdentityInsertOn, tableSchema, tableName);
                }

                // Each Task.Run is awaited before the next row starts, so rows are inserted one at
                // a time and in list order.
                foreach (var item in rowValues)
                {
                    await Task.Run(async () =>
                    {
                        await InsertRowAsync(tableSchema, tableName, item, typeDic);
                    });
                }

                if (isSwitchIdentitySetting)
                {
                    // Collects every column name used by any row, without duplicates. Rows {A,B}
                    // and {B,C} give [A,B,C], and that list is passed when the identity setting is
                    // switched back off.
                    var allPropertyNames = rowValues.SelectMany(a => a.Keys.ToList()).Distinct().ToList();
                    SwitchIdentityInsertSetting(false, tableSchema, tableName, allPropertyNames);
                }

                CommitTransaction();
                return null;
            }
            catch (Exception error)
            {
                Logger.Exception(error, null, Microsoft.Extensions.Logging.LogLevel.Warning);
                RollbackTransaction();
                return error.Message;
            }
        }

        /// <summary>
        /// Converts the DataRow to a name-value map and inserts it. When requested, it then reads
        /// the row back through ReturningValues. That read happens after the inner insert has set
        /// LastInsertId and LastInsertValues.
        /// </summary>
        public override async Task<Dictionary<string, object>> InsertRowAsync(DataRow row, string tableSchema, bool getJustInsertedRow, List<string> queryColumnsList, Dictionary<string, FgcAutoGenreatedIDInfo> autoGenreatedIDInfos)
        {
            var table = row.Table;
            var rowValue = SnowflakeDBUtilities.Instance.GetRowValue(row, table);
            // Column types are looked up only when SettingParameterTypeWhenUpdate is on. Otherwise
            // typeDic is null and the SQL builder chooses parameter types alone.
            var typeDic = SettingParameterTypeWhenUpdate ? GetTableDataTypeInfo(row.Table.TableName, tableSchema).ToDictionary(a => a.Key, a => a.Value.DataType) : null;
            await InsertRowAsync(tableSchema, row.Table.TableName, rowValue, typeDic);

            if (getJustInsertedRow)
            {
                var queryColumns = DataAccessUtilities.GetQueryColumns(table, tableSchema, ConnectionString, DatabaseWrapperType);
                return ReturningValues(tableSchema, table.TableName, queryColumns);
            }

            return null;
        }

        /// <summary>
        /// Builds a query for the auto-increment column's maximum value at the point of the
        /// session's most recent statement. LAST_QUERY_ID() with no argument refers to that
        /// statement, so the result depends on which query ran last on this connection.
        /// </summary>
        private string GetInsertRowIdSql(string tableSchema,string tableName,string autoIncrementColumnName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            var fullTableName = GetDBUtilities().GetWrapperFullName(tableName, tableSchema);
            autoIncrementColumnName = GetDBUtilities().GetWrapperFullName(autoIncrementColumnName);

            return $"SELECT MAX({autoIncrementColumnName}) FROM {fullTableName} AT(statement=>LAST_QUERY_ID());";
        }

        /// <summary>
        /// Runs one INSERT built from rowValue. If the table has an auto-increment column, it then
        /// reuses the same command to fetch that column's value into LastInsertId, and finally
        /// records the inserted values in LastInsertValues.
        /// </summary>
        public override async Task InsertRowAsync(string tableSchema, string tableName, Dictionary<string, object> rowValue, Dictionary<string, string> typeDic)
        {
            using (var command = CreateCommand() as SnowflakeDbCommand)
            {
                // The row-version column is dropped from the map before the SQL is built, so it
                // never appears in the INSERT column list.
                RemoveRowVersionColumn(rowValue);

                var builder = new InsertValuesSqlBuilder(tableSchema, tableName, rowValue);
                command.CommandText = builder.GetInsertValuesSqlBuilder();
                builder.AddInsertValuesParameters(command.Parameters);

                try
                {
                    await command.ForguncyExecuteScalarAsync(Logs);
                }
                catch(Exception e)
                {
                    // Logs the failing SQL text and rethrows, so the caller (InsertRowsAsync, for
                    // example) still sees the exception and can roll back.
                    Logger.Exception(e, command.CommandText, "InsertRowAsync");
                    throw;
                }

                // Only the first column marked AutoIncrement is used. GetDataTableSchema takes the
                // table name before the schema.
                var autoIncrementColumn = GetDataTableSchema(tableName,tableSchema).Columns.OfType<DataColumn>().FirstOrDefault(c => c.AutoIncrement);
                if (autoIncrementColumn != null)
                {
                    try
                    {
                        command.CommandText = GetInsertRowIdSql(tableSchema, tableName, autoIncrementColumn.ColumnName);

                        // The identity query has no parameters, so the INSERT's parameters are
                        // cleared before the command is reused.
                        command.Parameters.Clear();
                        var result = await command.ForguncyExecuteScalarAsync(Logs);
                        // A null or unparseable result leaves autoIncrementId at 0: "42" gives 42,
                        // and null gives 0.
                        long.TryParse(result?.ToString(), out long autoIncrementId);
                        LastInsertId = autoIncrementId;
                    }
                    catch(Exception e)
                    {
                        Logger.Exception(e, command.CommandText, "InsertRowAsync2");
                        throw;
                    }
                }

                LastInsertValues = rowValue;
            }
        }



        /// <summary>
        /// Only TimeSpan columns are converted. The value's text is parsed as a DateTime and its
        /// time of day is kept, so "13:45:10" becomes 13:45:10. All other column types pass through
        /// unchanged.
        /// </summary>
        public override object ConvertColumnValueWhenFillTableData(DataColumn dataColumn, object value)
        {
            if (dataColumn.DataType == typeof(TimeSpan))
            {
                if (DateTime.TryParse(value?.ToString(), out var dateTime))
                {
                    return dateTime.TimeOfDay;
                }
                else
                {
                    // Unparseable or null input becomes DBNull when the column allows nulls, and
                    // plain null otherwise.
                    if (dataColumn.AllowDBNull)
                    {
                        return DBNull.Value;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return value;
        }

        public override void CreateTable(string tableSchema, DataTable dataTable,
            FgcCreateTableOptions options = null, CreateObjectOption createObjectOption = CreateObjectOption.All)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            // The full CREATE TABLE statement, including any options, comes from TableSqlBuilder
            // and runs as a single command.
            string cmdText = TableSqlBuilder.GetCreateTableSql(tableSchema, dataTable, options);
            ExecuteNonQueryCommand(cmdText);
        }

        public void DeleteTable(string tableSchema, string tableName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string cmdText = TableSqlBuilder.GetDropTableSql(tableSchema, tableName);
            ExecuteNonQueryCommand(cmdText);
            // The cache is refreshed after the DROP succeeds. If the DROP throws, the cache entry
            // is left as it was.
            UpdateTableSchemaCache(tableName, tableSchema);
        }

        public void RenameTable(string tableSchema, string oldName, string newName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string cmdText = TableSqlBuilder.GetRenameTableSql(tableSchema, oldName, newName);
            ExecuteNonQueryCommand(cmdText);
            // Both names are refreshed, so the cache drops the old entry and picks up the renamed
            // table.
            UpdateTableSchemaCache(oldName, tableSchema);
            UpdateTableSchemaCache(newName, tableSchema);

        }

        public void AddOrUpdateTableIndexes(string tableSchema, string tableName, string indexName, IEnumerable<DBIndexColumn> indexColumns, bool isUnique = false)
        {
        }

        public Dictionary<string, string> CheckDuplicateTableIndexes(string tableSchema, string excludeTableName, IEnumerable<string> indexes)
        {
            return new Dictionary<string, string>();
        }

        public void CreateView(string tableSchema, string viewName, string sqlBody, bool ensureSqlValid = true)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            var sql = ViewSqlBuilder.GetCreateViewSql(tableSchema, viewName, sqlBody);
            ExecuteNonQueryCommand(sql);
        }

        public void DeleteView(string tableSchema, string viewName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string cmdText = ViewSqlBuilder.GetDropViewSql(tableSchema, viewName);
            ExecuteNonQueryCommand(cmdText);
        }

        /// <summary>
        /// Checks the new view body before changing anything. It creates a throwaway view with a
        /// fixed name from that body and always drops it again. An invalid body therefore throws
        /// before the migration statements run, leaving the old view in place.
        /// </summary>
        public void EditView(string tableSchema, string oldViewName, string newViewName, string newSqlBody, bool ensureSqlValid)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string tempViewName = "BB5D37EAD05143DA909EADF316BE82";
            try
            {
                // A copy left over from an earlier failed attempt is removed first, so the CREATE
                // below does not fail on a name clash.
                if (IsViewExist(tableSchema, tempViewName))
                {
                    DeleteView(tableSchema, tempViewName);
                }

                CreateView(tableSchema, tempViewName, newSqlBody, ensureSqlValid);
            }
            finally
            {
                if (IsViewExist(tableSchema, tempViewName))
                {
                    DeleteView(tableSchema, tempViewName);
                }
            }

            // The migration statements are executed one by one in the order GetMigrateViewSql
            // returns them. There is no transaction around them here.
            var sqlList = ViewSqlBuilder.GetMigrateViewSql(tableSchema, oldViewName, newViewName, newSqlBody);
            foreach (var sql in sqlList)
            {
                ExecuteNonQueryCommand(sql);
            }
        }

        public string GetViewSelectSql(string tableSchema, string viewName)
        {
            // The schema is not defaulted, so an empty schema searches every non-system schema and
            // takes the first match. If nothing matches, the result is an empty string.
            var viewInfo = GetDBAllViewInfo(tableSchema, viewName).FirstOrDefault();
            return viewInfo != null ? GetPureViewSelectSql(viewInfo.CreateViewSql) : "";
        }

        public void AddColumn(string tableSchema, string tableName, DataColumn column)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            // Only the column's name and .NET type are copied into a new DataColumn. Settings on
            // the passed column such as AllowDBNull, MaxLength or DefaultValue do not reach the
            // generated SQL.
            string cmdText = AlterTableColumnSqlBuilder.GetAddColumnSql(tableSchema, tableName, new DataColumn(column.ColumnName) { DataType = column.DataType });
            ExecuteNonQueryCommand(cmdText);
            UpdateTableSchemaCache(tableName, tableSchema);
        }

        public void ChangeColumnName(string tableSchema, string tableName, string oldName, string newName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string cmdText = AlterTableColumnSqlBuilder.GetRenameColumnSql(tableSchema, tableName, oldName, newName);
            ExecuteNonQueryCommand(cmdText);
            UpdateTableSchemaCache (tableName, tableSchema);
        }

        /// <summary>
        /// Loads the current definition, changes the length on that DataColumn, and regenerates the
        /// column type from it. It returns silently when the column is missing or its type cannot
        /// change length.
        /// </summary>
        public void ChangeColumnLength(string tableSchema, string tableName, string columnName, string length)
        {
            DataTable schemaTable = GetTableDefine(tableSchema, tableName);
            if (!schemaTable.Columns.Contains(columnName))
            {
                return;
            }
            DataColumn dataColumn = schemaTable.Columns[columnName];
            if (!dataColumn.IsColumnSupportChangeLength())
            {
                return;
            }
            dataColumn.ChangeColumnNameLength(length);

            string cmdText = AlterTableColumnSqlBuilder.GetAlterColumnTypeSql(tableSchema,tableName,dataColumn);
            ExecuteNonQueryCommand(cmdText);
            UpdateTableSchemaCache(tableName, tableSchema);
        }

        public void DeleteColumn(string tableSchema, string tableName, string columnName)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string cmdText = AlterTableColumnSqlBuilder.GetDropColumnSql(tableSchema, tableName, columnName);
            ExecuteNonQueryCommand(cmdText);
            UpdateTableSchemaCache (tableName, tableSchema);
        }

        /// <summary>
        /// Applies one kind of column change, refreshes the cache whether or not SQL ran, and
        /// returns newValue unchanged.
        /// </summary>
        public object UpdateColumn(string tableSchema, string tableName, string columnName, ColumnUpdateType type, object newValue)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            string cmdText = "";
            switch (type)
            {
                case ColumnUpdateType.Default:
                    // Only clearing a default produces SQL. A non-empty newValue for Default
                    // leaves cmdText empty, so nothing executes.
                    if (newValue.IsEmpty())
                    {
                        cmdText = AlterTableColumnSqlBuilder.GetColumnDropDefaultValueSql(tableSchema, tableName, columnName);
                    }
                    break;
                case ColumnUpdateType.Unique:
                    // Unique and NotNull act only on a bool newValue. Any other value, including
                    // null, produces no SQL.
                    if (newValue is bool check)
                    {
                        if (check)
                        {
                            cmdText = AlterTableColumnSqlBuilder.GetColumnAddUniqueSql(tableSchema, tableName, columnName);
                        }
                        else
                        {
                            cmdText = AlterTableColumnSqlBuilder.GetColumnDropUniqueSql(tableSchema, tableName, columnName);
                        }
                    }

                    break;
                case ColumnUpdateType.NotNull:
                    if (newValue is bool notNull)
                    {
                        if (notNull)
                        {
                            cmdText = AlterTableColumnSqlBuilder.GetColumnSetNotNullSql(tableSchema, tableName, columnName);
                        }
                        else
                        {
                            cmdText = AlterTableColumnSqlBuilder.GetColumnDropNotNullSql(tableSchema, tableName, columnName);
                        }
                    }

                    break;
            }

            if (!string.IsNullOrEmpty(cmdText))
            {
                ExecuteNonQueryCommand(cmdText);
            }

            UpdateTableSchemaCache(tableName, tableSchema);

            return newValue;
        }

        public void ChangeColumnType(string tableSchema, string tableName, string columnName, Type type)
        {
            tableSchema=EnsureTableSchema(tableSchema);
            // The target type is expressed as a .NET type. AlterTableColumnSqlBuilder maps it to a
            // Snowflake column type.
            var c = new DataColumn(columnName, type);
            string cmdText = AlterTableColumnSqlBuilder.GetAlterColumnTypeSql(tableSchema,tableName,c);
            ExecuteNonQueryCommand(cmdText);
            UpdateTableSchemaCache(tableName, tableSchema);
        }

        public void InsertColumn(string tableSchema, string tableName, DataColumn column, int position)
        {
            // Delegates to AddColumn, so the column is added the same way AddColumn adds it.
            AddColumn(tableSchema, tableName, column);
        }

        /// <summary>
        /// Rebuilds a CREATE OR REPLACE PROCEDURE script from INFORMATION_SCHEMA.PROCEDURES. When
        /// several rows match the name, only the first is scripted.
        /// </summary>
        public string GetStoredProcedureCreateSql(string schema, string storedProcedureName)
        {
            schema = EnsureTableSchema(schema);
            foreach (DataRow row in GetAllStoredProcedures(schema, storedProcedureName).Rows)
            {
                string signature = row["ARGUMENT_SIGNATURE"] as string;
                string dataType = row["DATA_TYPE"] as string;
                string language = row["PROCEDURE_LANGUAGE"] as string;
                string body = row["PROCEDURE_DEFINITION"] as string;

                var sbList = new List<string>();

                // The signature is used as stored. For example "(X NUMBER)" with return type
                // "NUMBER" yields the lines CREATE OR REPLACE PROCEDURE <name> (X NUMBER), RETURNS
                // NUMBER, LANGUAGE …, AS, then the $$-delimited body.
                sbList.Add(@"CREATE OR REPLACE PROCEDURE " + SnowflakeDBUtilities.Instance.GetWrapperFullName(storedProcedureName, schema) + @" " + signature);
                sbList.Add(@"RETURNS " + dataType);
                sbList.Add(@"LANGUAGE " + language);
                sbList.Add(@"AS");
                sbList.Add(@"$$");
                // A null definition becomes an empty body between the $$ delimiters rather than
                // the text "null".
                sbList.Add(body ?? "");
                sbList.Add(@"$$;");


                return string.Join(Environment.NewLine, sbList);
            }

            return string.Empty;
        }

        public List<FgcStoredProcedureInfo> GetStoredProcedureInfos(string schema = "")
        {
            schema = EnsureTableSchema(schema);
            var data = GetAllStoredProcedures(schema);
            List<FgcStoredProcedureInfo> storedProcedureInfos = new List<FgcStoredProcedureInfo>();
            foreach (DataRow row in data.Rows)
            {
                var name = row["PROCEDURE_NAME"] as string;
                var nameWithSchema = SnowflakeDBUtilities.Instance.GetWrapperFullName(name,schema);
                // Strips the parentheses and splits on commas: "(A NUMBER, B VARCHAR)" gives the
                // entries A:NUMBER and B:VARCHAR. Each entry must split into exactly two
                // space-separated words, so "()" or any multi-word type yields no entry.
                var parameters = ((row["ARGUMENT_SIGNATURE"] as string ?? string.Empty).Trim().TrimStart('(').TrimEnd(')').Split(",") ?? Array.Empty<string>()).Select(p =>
                {
                    var r = p.Trim().Split(" ");
                    if (r.Length == 2)
                    {
                        var par = new FgcParameterInfo()
                        {
                            Name = r[0],
                            DataType = r[1],
                            ParDirection = ParameterDirection.Input,
                        };
                        return par;
                    }

                    return null;
                }).Where(p => p != null).ToList();
                storedProcedureInfos.Add(new FgcStoredProcedureInfo { Name = name, Schema = schema, NameWithSchema = nameWithSchema, DisplayName = nameWithSchema, Parameters = parameters });
            }

            return storedProcedureInfos;
        }

        /// <summary>
        /// Unlike the table and view lookups, the schema condition is always added. An empty schema
        /// therefore matches only PROCEDURE_SCHEMA = '', and both shown callers default the schema
        /// first.
        /// </summary>
        public DataTable GetAllStoredProcedures(string schema = "",string procedureName="")
        {
            string cmdText = @"SELECT * FROM INFORMATION_SCHEMA.PROCEDURES";
            var parameters = new List<DbParameter>();

            cmdText += " WHERE PROCEDURE_SCHEMA = :p0";
            parameters.Add(new SnowflakeDbParameter { ParameterName = "p0", DbType = DbType.String, Value = schema});

            if (!string.IsNullOrEmpty(procedureName))
            {
                cmdText += " AND PROCEDURE_NAME = :p1";
                parameters.Add(new SnowflakeDbParameter { ParameterName = "p1", DbType = DbType.String, Value = procedureName });
            }

            return FillData(cmdText,parameters:parameters);
        }

        /// <summary>
        /// Builds a CALL statement with positional parameters p0, p1, and so on, and returns its
        /// result set wrapped in FgcStoredProcedureResult.
        /// </summary>
        public async Task<IStoredProcedureResult> ExecuteStoredProcedureAsync(string tableSchema, string storedProcedureName, List<FgcStoredProcedureParameter> parList)
        {
            tableSchema = EnsureTableSchema(tableSchema);
            var name = SnowflakeDBUtilities.Instance.GetWrapperFullName(storedProcedureName, tableSchema);

            List<string> cmdTextList = new List<string>();
            cmdTextList.Add(@"CALL " + name + @"(");

            var dbParams = new List<DbParameter>();

            if (parList != null)
            {
                // This Select is lazy. dbParams is filled only when string.Join enumerates it on
                // the next line, which must happen before FillTableAsync reads dbParams.
                var pars = parList.Select((p, index) =>
                {
                    dbParams.Add(InsertValuesSqlBuilder.CreateDbParameter($"p{index}", p.Value));
                    return $"{SnowflakeDBUtilities.Instance.ParameterSymbol}p{index}";
                });
                cmdTextList.Add(string.Join(',', pars));
            }

            // With a null parList the statement becomes "CALL name(" and ");" on separate lines,
            // with no arguments and no parameters.
            cmdTextList.Add(");");

            var resultTable = await FillTableAsync(string.Join(Environment.NewLine, cmdTextList), dbParams);

            return new FgcStoredProcedureResult() { Result = resultTable };
        }

        /// <summary>
        /// Each dictionary entry maps a parameter name to a value and an optional SFDataType code.
        /// For example ("x", (5, null)) binds x as TEXT with value 5. A null dictionary throws from
        /// Select.
        /// </summary>
        public async Task<object> ExecuteSqlAsync(string sqlStatement, IDictionary<string, (object, int?)> parameters, int secondTimeout)
        {
            var dbParameters = parameters.Select(p =>
            {
                var dbParam = new SnowflakeDbParameter
                {
                    ParameterName = p.Key,
                    SFDataType = p.Value.Item2.HasValue ? (SFDataType)p.Value.Item2.Value : SFDataType.TEXT,
                    Value = p.Value.Item1
                };

                return dbParam;
            }).ToArray();
            return await DoSqlExecutionAsync(sqlStatement, dbParameters, secondTimeout);
        }

        /// <summary>
        /// Replaces the reference in _transaction without checking for an existing one. The
        /// transaction is opened on the shared connection.
        /// </summary>
        public override void BeginTransaction(IsolationLevel? isolationLevel = null, bool closeFk = false)
        {
            if (isolationLevel.HasValue)
            {
                _transaction = _dbConnection.BeginTransaction(isolationLevel.Value) as SnowflakeDbTransaction;
            }
            else
            {
                _transaction = _dbConnection.BeginTransaction() as SnowflakeDbTransaction;
            }
        }

        public override void CommitTransaction()
        {
            if (_transaction != null)
            {
                _transaction.Commit();
                _transaction = null;
            }
        }

        public override void RollbackTransaction()
        {
            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction = null;
            }
        }

        public string GetTestFormulaSql(string formulaFieldSQL, string sourceTableSchema, string sourceTableName, string aliases)
        {
            // The table name is qualified with the schema, while the formula text and alias are
            // inserted verbatim. LIMIT 5 keeps the preview result small.
            sourceTableName = GetTableNameString(sourceTableName, sourceTableSchema);
            return string.Format("SELECT {0} FROM {1} AS {2} LIMIT 5", formulaFieldSQL, sourceTableName, aliases);
        }

        /// <summary>
        /// The connection is disposed before the transaction, and any exception raised by either is
        /// swallowed. Both fields are nulled so later commit or rollback calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                _dbConnection?.Dispose();
                _dbConnection = null;
                _transaction?.Dispose();
                _transaction = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// These explicit interface members forward to the base class's members of the same name
        /// and add no behaviour of their own.
        /// </summary>
        string IDataBaseWrapper.DatabaseWrapperType => base.DatabaseWrapperType;

        string IDataBaseWrapper.DataProviderName => base.DataProviderName;

        DataBasePluginConfig IDataBaseWrapper.DataBaseConfigContext { get => base.DataBaseConfigContext; set => base.DataBaseConfigContext = value; }

        string IDataBaseWrapper.LanguageContext { get => base.LanguageContext; set => base.LanguageContext = value; }

        ISqlTranslatorContext IDataBaseWrapper.SqlTranslatorContext { get => base.SqlTranslatorContext; set => base.SqlTranslatorContext = value; }
    }
}
