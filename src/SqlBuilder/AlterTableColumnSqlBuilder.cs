/*
 * Builds Snowflake ALTER TABLE statements as plain strings for adding, renaming, dropping and
 * changing columns. Each method quotes the table through
 * SnowflakeDBUtilities.Instance.GetWrapperFullName and the column through
 * GetObjectNameWithSeparator, so names are passed in unquoted and come out double-quoted. Column
 * descriptions come either from an ADO.NET DataColumn, whose SQL type GetColumnTypeString derives,
 * or from an FgcColumnDefine, whose DBType text is used as given. Both paths meet in
 * GetConstraint, which builds the NOT NULL, IDENTITY, DEFAULT and unique tail. GetMigrateColumnSql
 * compares two FgcColumnDefine values and yields statements whose order matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ForguncyCoreUtilities;
using GrapeCity.Forguncy.DataBaseApi;

namespace SnowflakeWrapper.SqlBuilder
{
    public class AlterTableColumnSqlBuilder
    {
        public const string AlterTablePrefix = "ALTER TABLE";
        /// <summary>
        /// 列最大长度
        /// </summary>
        public const int DefaultMaxColumnLength = 500;
        /// <summary>
        /// 加列
        /// </summary>
        /// <param name="tableSchema"></param>
        /// <param name="tableName"></param>
        /// <param name="dataColumn"></param>
        /// <returns></returns>
        public static string GetAddColumnSql(string tableSchema, string tableName, DataColumn dataColumn)
        {
            // An empty constraint still leaves a trailing space after the type. Example: a
            // nullable string column "Name" with MaxLength -1, no default, and nothing from
            // GetColumnDBType, in schema "S" table "T", gives ALTER TABLE "S"."T" ADD COLUMN
            // "Name" varchar(500) followed by a space.
            string columnConstraint = GetColumnConstraint(dataColumn);

            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            string columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(dataColumn.ColumnName);

            string sql = $"{AlterTablePrefix} {tableName} ADD COLUMN {columnName} {GetColumnTypeString(dataColumn)} {columnConstraint}";

            return sql;
        }
        public static string GetAddColumnSql(string tableSchema, string tableName, FgcColumnDefine columnDefine)
        {
            string columnConstraint = GetColumnConstraint(columnDefine);

            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            string columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnDefine.Name);

            // DBType is pasted in verbatim, so it must already be a complete Snowflake type text
            // such as "varchar(100)".
            string sql = $"{AlterTablePrefix} {tableName} ADD COLUMN {columnName} {columnDefine.DBType} {columnConstraint}";

            return sql;
        }
        /// <summary>
        /// 重命名列
        /// </summary>
        /// <param name="tableSchema"></param>
        /// <param name="tableName"></param>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public static string GetRenameColumnSql(string tableSchema, string tableName, string oldName, string newName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            oldName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(oldName);
            newName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(newName);

            string sql = $"{AlterTablePrefix} {tableName} RENAME COLUMN {oldName} TO {newName}";
            return sql;
        }
        /// <summary>
        /// 删除列
        /// </summary>
        /// <param name="tableSchema"></param>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static string GetDropColumnSql(string tableSchema, string tableName, string columnName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnName);

            string sql = $"{AlterTablePrefix} {tableName} DROP COLUMN {columnName}";
            return sql;
        }

        /// <summary>
        /// 额外迁移列
        /// </summary>
        /// <param name="oldColumnDefine"></param>
        /// <param name="newColumnDefine"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetMigrateColumnSql(string tableSchema, string tableName, FgcColumnDefine oldColumnDefine,
            FgcColumnDefine newColumnDefine)
        {
            // The body runs lazily, only when the caller enumerates the result, and each yield is
            // one statement to run in the order given. diff is tested as a set of flags, so one
            // call can yield up to five statements.
            ColumnPropertyType diff = oldColumnDefine.PropertyDiff(newColumnDefine);

            // The unique constraint is dropped first and by the old name, because the column keeps
            // that name until the rename below runs.
            if (diff.HasFlag(ColumnPropertyType.IsUnique) && oldColumnDefine.IsUnique)
            {
                yield return GetColumnDropUniqueSql(tableSchema, tableName, oldColumnDefine.Name);
            }

            // Example: an old column "A" that is unique and a new column "B" that is not gives
            // DROP UNIQUE ("A") and then RENAME COLUMN "A" TO "B".
            if (diff.HasFlag(ColumnPropertyType.Name))
            {
                yield return GetRenameColumnSql(tableSchema, tableName, oldColumnDefine.Name, newColumnDefine.Name);
            }
            if (diff.HasFlag(ColumnPropertyType.DBType) || diff.HasFlag(ColumnPropertyType.Require) ||
                 diff.HasFlag(ColumnPropertyType.MaxLength))
            {
                // From here on the new name is used, which exists only because the rename was
                // yielded first.
                var tableNameFull = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
                var columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(newColumnDefine.Name);
                // This statement is emitted even when only Require or MaxLength changed. It
                // restates the new DBType after ALTER COLUMN without a TYPE keyword, unlike
                // GetAlterColumnTypeSql.
                yield return $"{AlterTablePrefix} {tableNameFull} ALTER COLUMN {columnName} {newColumnDefine.DBType}";
                if (diff.HasFlag(ColumnPropertyType.Require))
                {
                    // Requiredness changes in a statement of its own, only when it changed.
                    yield return newColumnDefine.Require
                        ? GetColumnSetNotNullSql(tableSchema, tableName, newColumnDefine.Name)
                        : GetColumnDropNotNullSql(tableSchema, tableName, newColumnDefine.Name);
                }
            }

            if (diff.HasFlag(ColumnPropertyType.IsUnique) && newColumnDefine.IsUnique)
            {
                // Adding uniqueness comes last, after the rename, so it names the column by its
                // new name.
                yield return GetColumnAddUniqueSql(tableSchema, tableName, newColumnDefine.Name);
            }
        }

        public static string GetColumnDropDefaultValueSql(string tableSchema, string tableName, string columnName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnName);

            return
                $"{AlterTablePrefix} {tableName} ALTER COLUMN {columnName} DROP DEFAULT";
        }
        public static string GetColumnDropUniqueSql(string tableSchema, string tableName, string columnName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnName);

            return
                $"{AlterTablePrefix} {tableName} DROP UNIQUE ({columnName})";
        }
        public static string GetColumnAddUniqueSql(string tableSchema, string tableName, string columnName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnName);

            return
                $"{AlterTablePrefix} {tableName} ADD UNIQUE ({columnName})";
        }
        public static string GetColumnSetNotNullSql(string tableSchema, string tableName, string columnName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnName);

            return
                $"{AlterTablePrefix} {tableName} ALTER COLUMN {columnName} SET NOT NULL";
        }
        public static string GetColumnDropNotNullSql(string tableSchema, string tableName, string columnName)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(columnName);

            return
                $"{AlterTablePrefix} {tableName} ALTER COLUMN {columnName} DROP NOT NULL";
        }

        public static string GetAlterColumnTypeSql(string tableSchema, string tableName, DataColumn dataColumn)
        {
            tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, tableSchema);
            string columnName = SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(dataColumn.ColumnName);

            string sql =
                $"{AlterTablePrefix} {tableName} ALTER COLUMN {columnName} TYPE {GetColumnTypeString(dataColumn)}";
            return sql;
        }

        public static string GetColumnConstraint(DataColumn dataColumn)
        {
            // A column counts as a primary key only when it belongs to a table whose PrimaryKey
            // array contains it. A detached column gives false through the null checks.
            return GetConstraint(!dataColumn.AllowDBNull, dataColumn.DefaultValue, dataColumn.AutoIncrement,
                dataColumn.AutoIncrementSeed, dataColumn.AutoIncrementStep, dataColumn.Unique,
                dataColumn.Table?.PrimaryKey?.Contains(dataColumn) == true);
        }

        public static string GetColumnConstraint(FgcColumnDefine column)
        {
            return GetConstraint(column.Require, column.DefaultValue, column.AutoIncrement, column.AutoIncrementSeed,
                column.AutoIncrementStep, column.IsUnique, column.IsPrimaryKey);
        }

        private static string GetConstraint(bool required, object defaultValue, bool autoIncrement,
            long autoIncrementSeed = 0, long autoIncrementStep = 1, bool isUnique = false, bool isPrimaryKey = false)
        {
            // The placeholders fill in the order NOT NULL, IDENTITY, DEFAULT, and " unique" is
            // appended as literal text after them.
            string format = "{0}{1}{2}";
            string requireSql = "";
            string incrementSql = "";
            string defaultSql = "";
            if (required)
            {
                requireSql = " NOT NULL";
            }
            if (autoIncrement)
            {
                // Seed 1 and step 1 give " IDENTITY (1, 1) ", which carries its own trailing
                // space.
                incrementSql = $" IDENTITY ({autoIncrementSeed}, {autoIncrementStep}) ";
            }

            // DBNull.Value, the usual DataColumn.DefaultValue, prints as an empty string and so
            // adds no DEFAULT clause. Otherwise the value's text goes in as is, without quoting: a
            // default of 0 gives " DEFAULT 0".
            if (!string.IsNullOrEmpty(defaultValue?.ToString()))
            {
                defaultSql = " DEFAULT " + defaultValue.ToString();
            }

            // Uniqueness is written only for columns that are not primary keys. A column that is
            // required, not identity, has default 0 and is unique gives " NOT NULL DEFAULT 0
            // unique".
            if (isUnique && !isPrimaryKey)
            {
                format += " unique";
            }

            return string.Format(format, requireSql, incrementSql, defaultSql);
        }
        public static string GetColumnTypeString(DataColumn column)
        {
            // A non-empty type from GetColumnDBType takes precedence over every mapping below; the
            // .NET DataType is mapped only when that text is empty.
            string columnDataType = column.GetColumnDBType();
            if (!ForguncyCoreUtilities.ObjectExtenstion.IsEmpty(columnDataType))
            {
                return columnDataType;
            }
            // The integer and decimal checks run before the switch, so types they accept never
            // reach it; decimal-like types map to DOUBLE.
            if (column.DataType.IsInteger())
            {
                return "INTEGER";
            }
            if (column.DataType.IsDecimal())
            {
                return "DOUBLE";
            }

            // The keys are lowercased CLR type names: typeof(string) gives "string",
            // typeof(TimeSpan) gives "timespan", and typeof(byte[]) gives "byte[]".
            switch (column.DataType.Name.ToLower())
            {
                case "bigint":
                    return "BIGINT";
                case "numeric":
                    return "NUMERIC";
                case "string":
                    // A MaxLength of -1 (the DataColumn default) or 0 gives varchar(500). Lengths
                    // from 1 to 500 are kept, e.g. 200 gives varchar(200), and 501 and above give
                    // TEXT.
                    if (column.MaxLength <= 0)
                    {
                        return $"varchar({DefaultMaxColumnLength})";
                    }
                    else if (column.MaxLength > DefaultMaxColumnLength)
                    {
                        return "TEXT";
                    }

                    return $"varchar({column.MaxLength})";
                case "timespan":
                case "interval":
                    return "TIME";
                case "datetime":
                case "timestamp":
                    return "TIMESTAMP_NTZ";
                case "boolean":
                case "bool":
                    return "BOOLEAN";
                case "byte[]":
                    return "BINARY";
            }

            // Any type not matched above falls back to varchar(500).
            return $"varchar({DefaultMaxColumnLength})";
        }
    }
}
