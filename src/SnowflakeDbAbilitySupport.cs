/*
 * Reports that Snowflake supports none of these schema abilities: inserting columns, row-version
 * columns, changing uniqueness or default values, and unique columns; no column type is rejected
 * as invalid.
 */
using GrapeCity.Forguncy.DataBaseApi;
using System.Collections;

namespace SnowflakeWrapper;

public class SnowflakeDbAbilitySupport : DbAbilitySupport
{
    public override bool IsSupportInsertColumn => false;

    public override bool IsSupportRowVersionColumn => false;

    public override bool IsSupportChangeColumnUnique => false;

    public override bool IsColumnSupportChangeDefaultValue(string columnType, object defaultValue, Hashtable props)
    {
        return false;
    }

    public override bool IsColumnSupportUnique(string columnType, Hashtable props)
    {
        return false;
    }

    public override bool IsInvalidDataColumnType(string columnType)
    {
        return false;
    }
}
