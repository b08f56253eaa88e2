/*
 * Builds Snowflake CREATE, DROP and RENAME TABLE statements, qualifying each table name with its
 * schema through SnowflakeDBUtilities. A create statement comes from either a DataTable, whose
 * column types and constraints come from AlterTableColumnSqlBuilder, or a list of column
 * definitions that already carry their type text. Both paths assemble a parenthesized body of
 * column clauses followed by an optional table-level primary key clause. The DataTable path can
 * insert an auto-increment ID column into the caller's table, so it changes its input.
 */
using GrapeCity.Forguncy.DataBaseApi;
using System.Data;
using System.Data.Common;
using ForguncyCoreUtilities;
using Snowflake.Data.Client;

namespace SnowflakeWrapper.SqlBuilder
{
    public class TableSqlBuilder
    {
        public static string GetCreateTableSql(string tableSchema, DataTable dataTable, FgcCreateTableOptions options)
        {
            var tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(dataTable.TableName, tableSchema);

            // The body is built after the name, and building it may add an ID column and key to
            // dataTable itself.
            string createTableBody = CreateTableBodySql(tableSchema, dataTable, options);
            return $"CREATE TABLE {tableName} {createTableBody}";
        }

        public static string GetCreateTableSql(string tableSchema, string tableName, List<FgcColumnDefine> columnDefines, FgcPrimaryKeyDefine pkDefine)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);

            string createTableBody = CreateTableBodySql(tableSchema, columnDefines, pkDefine);
            return $"CREATE TABLE {tableName} {createTableBody}";
        }

        public static string GetDropTableSql(string tableSchema, string tableName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);

            // IF EXISTS lets the statement succeed when the table is already absent.
            return $"DROP TABLE IF EXISTS {tableName}";
        }

        public static string GetRenameTableSql(string tableSchema, string oldName, string newName)
        {
            oldName = SnowflakeDBUtilities.Instance.GetWrapperFullName(oldName, tableSchema);
            // Both names are qualified with the same schema, so the rename stays within
            // tableSchema.
            newName = SnowflakeDBUtilities.Instance.GetWrapperFullName(newName, tableSchema);

            return $"ALTER TABLE {oldName} RENAME TO {newName}";
        }


        #region private

        private static string CreateTableBodySql(string tableSchema, DataTable dataTable, FgcCreateTableOptions options)
        {
            // A null options argument is replaced with a new default instance so AutoCreateID can
            // be read below.
            options ??= new FgcCreateTableOptions();

            // 获取字段名字符串
            HashSet<string> columnNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set ignores case, so an existing column named "id" counts as a clash with "ID".
            foreach (DataColumn column in dataTable.Columns)
            {
                columnNameSet.Add(column.ColumnName);
            }

            if (options.AutoCreateID)
            {
                string columnName = "ID"; // 自动创建的自增主键为 ID
                if (columnNameSet.Contains(columnName))
                {
                    // On a clash, the name comes from DbCommonHelper, based on "ID" and the
                    // existing names.
                    columnName = DbCommonHelper.GetDefaultName(columnName, columnNameSet);
                }

                DataColumn idColumn = new DataColumn()
                {
                    ColumnName = columnName,
                    AutoIncrement = true,
                    AutoIncrementSeed = 1, // 默认自增种子为 1
                    AutoIncrementStep = 1, // 默认自增步长为 1
                    AllowDBNull = false,
                    DataType = typeof(int),
                    Unique = true
                };

                // Inserting at index 0 makes ID the first column, and assigning PrimaryKey
                // replaces any key the table had, so ID becomes the only key column in the clause.
                dataTable.Columns.Insert(0, idColumn);
                dataTable.PrimaryKey = new[] { idColumn };
            }


            var columns = new List<string>();
            // Each column becomes one clause of quoted name, mapped type and constraint text, in
            // the table's column order.
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                string columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(dataColumn.ColumnName);
                string typeString = AlterTableColumnSqlBuilder.GetColumnTypeString(dataColumn);
                string constraint = AlterTableColumnSqlBuilder.GetColumnConstraint(dataColumn);

                columns.Add($"{columnName} {typeString} {constraint}");
            }

            // 拼接主键
            string primayKeySql = CreateMultiPrimaryKeySql(dataTable);
            // The key clause carries its own leading comma, so it follows the last column
            // directly; with no key only a trailing space remains before the parenthesis.
            return $"({string.Join(", ", columns)} {primayKeySql})"; // ({columnName} 类型 字段约束)
        }


        private static string CreateTableBodySql(string tableSchema, List<FgcColumnDefine> columnDefines, FgcPrimaryKeyDefine pkDefine)
        {
            List<string> columns = new List<string>();
            foreach (FgcColumnDefine columnDefine in columnDefines)
            {
                string columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnDefine.Name);
                // DBType is used verbatim, unlike the DataTable path, which maps each column's
                // data type.
                string typeString = columnDefine.DBType;
                string constraint = AlterTableColumnSqlBuilder.GetColumnConstraint(columnDefine);
                columns.Add($"{columnName} {typeString} {constraint}");
            }


            // 拼接主键
            string primayKeySql = CreateMultiPrimaryKeySql(pkDefine);
            return $"({string.Join(", ", columns)} {primayKeySql})"; // ({columnName} 类型 字段约束)
        }


        // 创建主键sql创建
        private static string CreateMultiPrimaryKeySql(DataTable dataTable)
        {
            // DataTable.PrimaryKey returns an empty array when no key is set, so this check needs
            // no null test.
            if (dataTable.PrimaryKey.Any())
            {
                // For key columns Id and Code this yields ", PRIMARY KEY (Id,Code)", with each
                // name quoted.
                return ", PRIMARY KEY (" + string.Join(",",
                    dataTable.PrimaryKey.Select(p => SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(p.ColumnName))) + ")";
            }

            return "";
        }

        private static string CreateMultiPrimaryKeySql(FgcPrimaryKeyDefine pkDefine)
        {
            // A null definition or a null key list both give an empty clause, so pkDefine may be
            // omitted.
            if (pkDefine?.PrimaryKeys?.Any() == true)
            {
                // Key names are quoted, as in the DataTable overload.
                return ", PRIMARY KEY (" + string.Join(",", pkDefine.PrimaryKeys.Select(SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator)) + ")";
            }

            return "";
        }


        #endregion
    }
}
