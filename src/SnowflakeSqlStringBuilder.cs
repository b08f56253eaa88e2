/*
 * Connects Snowflake paging and SELECT assembly to the shared SQL builder. The constructor
 * replaces the context's top-string and select-combining hooks. The limit clause from
 * BuildTopString is then appended at the very end of the statement that CombineSelectString
 * builds.
 */
using ForguncyDataAccess;
using GrapeCity.Forguncy.DataBaseApi.Context;
using System.Collections.Generic;
using System.Data.Common;

namespace SnowflakeWrapper;

public class SnowflakeSqlStringBuilder : SqlStringBuilderBase
{
    private ISqlStringBuilderContext _context;

    public SnowflakeSqlStringBuilder(ISqlStringBuilderContext context) : base(context)
    {
        _context = context;
        _context.BuildTopString = BuildTopString;
        _context.CombineSelectString = CombineSelectString;
    }

    protected string BuildTopString(TopSqlConditionBase topCondition, OffsetSqlCondition offsetCondition, List<DbParameter> parameterList)
    {
        // With no top condition no clause is produced, even when an offset condition is present.
        if (topCondition == null)
        {
            return null;
        }

        if (offsetCondition != null)
        {
            // For example, top 20 with offset 40 gives "limit 20 offset 40".
            return $"limit {topCondition.TopCount} offset {offsetCondition.Offset}";
        }
        else
        {
            return $"limit {topCondition.TopCount} ";
        }
    }

    protected string CombineSelectString(FgcSqlSelectStrings selectStrings)
    {
        if (string.IsNullOrEmpty(selectStrings.TopString))
        {
            selectStrings.TopString = "";
        }

        // Segments are joined with single spaces in the order select, where, group by, order by
        // and limit, so empty parts leave only extra whitespace.
        return $"select {selectStrings.OriginalSelectString} {selectStrings.WhereString} {selectStrings.GroupByString} {selectStrings.OrderByString} {selectStrings.TopString}";
    }
}
