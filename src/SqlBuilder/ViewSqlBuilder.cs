/*
 * Builds Snowflake view statements with schema-qualified view names. Migration returns two
 * statements whose order depends on whether the name changed: an unchanged name drops the view and
 * then creates it, because plain CREATE VIEW fails when the view exists, while a new name creates
 * the new view first and drops the old one afterwards.
 */
using GrapeCity.Forguncy.DataBaseApi;

namespace SnowflakeWrapper.SqlBuilder
{
    public class ViewSqlBuilder
    {
        public static string GetCreateViewSql(string tableSchema, string viewName, string sqlBody)
        {
            return $"CREATE VIEW {SnowflakeDBUtilities.Instance.GetWrapperFullName(viewName, tableSchema)} " +
                   $"AS {sqlBody}";
        }

        public static string GetDropViewSql(string tableSchema, string viewName)
        {
            return $"DROP VIEW IF EXISTS {SnowflakeDBUtilities.Instance.GetWrapperFullName(viewName, tableSchema)}";
        }

        public static IEnumerable<string> GetMigrateViewSql(string tableSchema, string oldViewName, string newViewName, string newSqlBody)
        {
            // The comparison is exact and case-sensitive, so "V" and "v" take the create-then-drop
            // path.
            if (oldViewName == newViewName)
            {
                yield return GetDropViewSql(tableSchema, oldViewName);
                yield return GetCreateViewSql(tableSchema, newViewName, newSqlBody);
            }
            else
            {
                yield return GetCreateViewSql(tableSchema, newViewName, newSqlBody);
                yield return GetDropViewSql(tableSchema, oldViewName);
            }
        }
    }
}
