/*
 * Turns schema migration requests into Snowflake SQL statements, each method returning a lazy
 * sequence of strings. Most methods hand off to TableSqlBuilder, AlterTableColumnSqlBuilder or
 * ViewSqlBuilder, and primary key changes are built here. Both key methods yield nothing when the
 * old and new key definitions match by PropertyEquals. The add method never drops the existing
 * key, so a changed key relies on the drop statements running before the add statements.
 */
using GrapeCity.Forguncy.DataBaseApi;

namespace SnowflakeWrapper.SqlBuilder
{
    public class MigrateSqlBuilder : IMigrateSqlBuilderBase
    {
        public IEnumerable<string> GetCreateTableSql(string destSchema, string tableName, List<FgcColumnDefine> columnDefines, FgcPrimaryKeyDefine pkDefine)
        {
            // Because of yield return, the statement is built only when the caller enumerates the
            // sequence.
            yield return TableSqlBuilder.GetCreateTableSql(destSchema, tableName, columnDefines, pkDefine);
        }

        public IEnumerable<string> GetRenameTableSql(string destSchema, string oldTableName, string newTableName)
        {
            yield return TableSqlBuilder.GetRenameTableSql(destSchema, oldTableName, newTableName);
        }

        public IEnumerable<string> GetCreateColumnSql(string destSchema, string tableName, FgcColumnDefine columnDefine)
        {
            yield return AlterTableColumnSqlBuilder.GetAddColumnSql(destSchema, tableName, columnDefine);
        }

        public IEnumerable<string> GetMigrateColumnSql(string destSchema, string tableName, FgcColumnDefine oldColumnDefine, FgcColumnDefine newColumnDefine)
        {
            // The column builder already returns a sequence, so it is passed through as is rather
            // than yielded.
            return AlterTableColumnSqlBuilder.GetMigrateColumnSql(destSchema, tableName, oldColumnDefine, newColumnDefine);
        }

        public IEnumerable<string> GetAddPrimaryKeysSql(string destSchema, string tableName, FgcPrimaryKeyDefine oldPrimaryKey, FgcPrimaryKeyDefine newPrimaryKey)
        {
            // Matching definitions give an empty sequence; for example, old keys (Id) and new keys
            // (Id) produce no statement.
            if (oldPrimaryKey.PropertyEquals(newPrimaryKey)) yield break;
            // An empty new key list yields nothing here, so removing every key is done only by the
            // drop method.
            if (newPrimaryKey.PrimaryKeys.Any())
            {
                // The parameter is reused to hold the schema-qualified table name used in the
                // statement.
                tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, destSchema);
                // Key column names are quoted like the table name.
                yield return $"ALTER TABLE {tableName} ADD PRIMARY KEY({string.Join(",", newPrimaryKey.PrimaryKeys.Select(SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator))})";
            }
        }

        public IEnumerable<string> GetDropPrimaryKeysSql(string destSchema, string tableName, FgcPrimaryKeyDefine oldPrimaryKey, FgcPrimaryKeyDefine newPrimaryKey)
        {
            if (oldPrimaryKey.PropertyEquals(newPrimaryKey)) yield break;
            // The drop is only issued when the old definition had keys; going from no key to a key
            // yields nothing here.
            if (oldPrimaryKey.PrimaryKeys.Any())
            {
                tableName = SnowflakeDBUtilities.Instance.GetWrapperFullName(tableName, destSchema);
                // DROP PRIMARY KEY names no columns or constraint, so the old key list is checked
                // but not written into the SQL.
                yield return $"ALTER TABLE {tableName} DROP PRIMARY KEY";
            }
        }

        public IEnumerable<string> GetCreateViewSql(string destSchema, string viewName, string createSql)
        {
            yield return ViewSqlBuilder.GetCreateViewSql(destSchema, viewName, createSql);
        }

        public IEnumerable<string> GetMigrateViewSql(string destSchema, string oldViewName, string newViewName, string createSql)
        {
            return ViewSqlBuilder.GetMigrateViewSql(destSchema, oldViewName, newViewName, createSql);
        }

        public IEnumerable<string> GetCreateStoredProcedureSql(string destSchema, string storedProcedureName, string createDefinition)
        {
            // The definition text is prefixed as is, so it must start with the object kind, e.g.
            // "PROCEDURE p() ..." becomes "CREATE OR REPLACE PROCEDURE p() ..."; the schema and
            // name arguments are not used.
            yield return $"CREATE OR REPLACE " + createDefinition;
        }

        public IEnumerable<string> GetMigrateStoredProcedureSql(string destSchema, string oldStoredProcedureName, string newStoredProcedureName, string createDefinition)
        {
            // Migration reuses the create path, so OR REPLACE overwrites an existing procedure of
            // that definition, and no statement refers to the old name.
            return GetCreateStoredProcedureSql(destSchema, newStoredProcedureName, createDefinition);
        }
    }
}
