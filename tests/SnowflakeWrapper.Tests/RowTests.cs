/*
 * Tests how row values move between .NET types and table columns: inserting dictionaries and
 * DataRows, batch inserts, reading TIME back as TimeSpan, building typed parameters and paging
 * selects. xUnit creates a new instance for each test, so the constructor rebuilds T9 every time
 * and each test starts with an empty table whose identity begins at 1.
 */
using System.Data;
using GrapeCity.Forguncy.DataBaseApi;
using GrapeCity.Forguncy.DataBaseApi.Context;
using Snowflake.Data.Client;
using Snowflake.Data.Core;
using Xunit;

namespace SnowflakeWrapper.Tests;

public class RowTests : WrapperTest
{
    private const string Table = "\"PUBLIC\".\"T9\"";

    public RowTests(ServerFixture fixture) : base(fixture)
    {
        // ID is an identity starting at 1 with step 1 and is the primary key; AT has a default so
        // that default can be read back; N and E receive null and an empty string.
        Recreate("T9", $"CREATE TABLE {Table} (\"ID\" INTEGER IDENTITY (1, 1), \"S\" varchar(20), \"I\" INTEGER, \"D\" NUMBER(10,2), " +
            "\"B\" BOOLEAN, \"TS\" TIMESTAMP_NTZ, \"AT\" TIME DEFAULT '08:30:00', \"N\" varchar(10), \"E\" varchar(10), PRIMARY KEY (\"ID\"))");
    }

    private static Dictionary<string, object> Values(object i) => new Dictionary<string, object>
    {
        ["S"] = "abc", ["I"] = i, ["D"] = 12.5m, ["B"] = true, ["TS"] = new DateTime(2024, 1, 2, 3, 4, 5),
        ["AT"] = new TimeSpan(13, 5, 30), ["N"] = null, ["E"] = ""
    };

    [Fact]
    public async Task InsertRowAsyncStoresEachKindOfValue()
    {
        await Wrapper.InsertRowAsync("PUBLIC", "T9", Values(7), null);
        await Wrapper.InsertRowAsync("PUBLIC", "T9", Values(8), null);
        // After two inserts the identity has handed out 1 and 2, so LastInsertId is 2.
        Assert.Equal(2, Wrapper.LastInsertId);
        // AT is cast to text so the stored time is compared as a plain string.
        var row = Wrapper.FillData($"SELECT \"S\", \"I\", \"D\", \"B\", \"TS\", \"AT\"::text AS \"AT\", \"N\", \"E\" FROM {Table} WHERE \"ID\" = 2").Rows[0];
        Assert.Equal(new object[] { "abc", 8L, 12.50m, true, new DateTime(2024, 1, 2, 3, 4, 5), "13:05:30", DBNull.Value, DBNull.Value }, row.ItemArray);
    }

    [Fact]
    public async Task InsertedDataRowIsReadBack()
    {
        var table = Wrapper.GetTableDefine("PUBLIC", "T9");
        var row = table.NewRow();
        row["S"] = "x";
        row["I"] = 5L;
        // The returned row includes the ID the server assigned, 1 on the empty table.
        var inserted = await Wrapper.InsertRowAsync(row, "PUBLIC", true, null, null);
        Assert.Equal((1L, "x", 5L), ((long)inserted["ID"], (string)inserted["S"], (long)inserted["I"]));
    }

    [Fact]
    public async Task InsertRowsIsAllOrNothing()
    {
        // A null result means success; on failure the error message comes back as a string.
        Assert.Null(await Wrapper.InsertRows("PUBLIC", "T9", new List<Dictionary<string, object>> { Values(1), Values(2) }, null));
        Assert.Equal(2L, Scalar($"SELECT count(*) FROM {Table}"));
        // The second row cannot convert I, and the count staying at 2 shows that the batch's valid
        // first row was not kept either.
        var error = await Wrapper.InsertRows("PUBLIC", "T9", new List<Dictionary<string, object>> { Values(3), Values("not a number") }, null);
        Assert.Contains("invalid input syntax", error);
        Assert.Equal(2L, Scalar($"SELECT count(*) FROM {Table}"));
    }

    [Fact]
    public async Task TimeValuesAreReadAsTimeSpan()
    {
        await Wrapper.InsertRowAsync("PUBLIC", "T9", Values(1), null);
        Assert.Equal(new TimeSpan(13, 5, 30), Wrapper.GetTableData("PUBLIC", "T9").Rows[0]["AT"]);
        var define = Wrapper.GetTableDefine("PUBLIC", "T9").Columns["AT"];
        // The default value reads back as its SQL literal, quotes included.
        Assert.Equal((typeof(TimeSpan), "'08:30:00'"), (define.DataType, define.ExtendedProperties["LinkedDBColumnDefaultValue"]));
        var column = new DataColumn("AT", typeof(TimeSpan)) { AllowDBNull = false };
        // An unparsable value becomes null for a column that forbids nulls, and DBNull when nulls
        // are allowed.
        Assert.Null(Wrapper.ConvertColumnValueWhenFillTableData(column, "not a time"));
        column.AllowDBNull = true;
        Assert.Equal(DBNull.Value, Wrapper.ConvertColumnValueWhenFillTableData(column, "not a time"));
    }

    [Fact]
    public void CreateDBDbParameterTypesFromTheColumn()
    {
        var stamp = (SnowflakeDbParameter)Wrapper.CreateDBDbParameter("p0", new DateTime(2024, 5, 6, 7, 8, 9), new ColumnInfo { DataType = "TIMESTAMP_NTZ(9)" });
        // The string "true" on a bool column is converted to the boolean true, as the next assert
        // checks.
        var flag = (SnowflakeDbParameter)Wrapper.CreateDBDbParameter("p1", "true", new ColumnInfo { DataType = "bool" });
        var time = (SnowflakeDbParameter)Wrapper.CreateDBDbParameter("p2", new TimeSpan(1, 2, 3), new ColumnInfo { DataType = "TIME(9)" });
        var nullFlag = (SnowflakeDbParameter)Wrapper.CreateDBDbParameter("p3", DBNull.Value, new ColumnInfo { DataType = "bool" });
        Assert.Equal((SFDataType.TIMESTAMP_NTZ, SFDataType.BOOLEAN, true), (stamp.SFDataType, flag.SFDataType, flag.Value));
        // A TimeSpan does not get the TIME type, and a DBNull bool is not typed BOOLEAN; the
        // insert below still stores all three typed values correctly.
        Assert.NotEqual(SFDataType.TIME, time.SFDataType);
        Assert.NotEqual(SFDataType.BOOLEAN, nullFlag.SFDataType);
        using var command = Wrapper.CreateCommand();
        command.CommandText = $"INSERT INTO {Table} (\"TS\", \"B\", \"AT\", \"I\") VALUES (:p0, :p1, :p2, 1)";
        command.Parameters.AddRange(new[] { stamp, flag, time });
        command.ExecuteNonQuery();
        var row = Wrapper.FillData($"SELECT \"TS\", \"B\", \"AT\"::text FROM {Table}").Rows[0];
        Assert.Equal(new object[] { new DateTime(2024, 5, 6, 7, 8, 9), true, "01:02:03" }, row.ItemArray);
    }

    [Fact]
    public async Task PagedSelectReturnsThePage()
    {
        for (var i = 1; i <= 5; i++)
        {
            await Wrapper.InsertRowAsync("PUBLIC", "T9", new Dictionary<string, object> { ["I"] = i }, null);
        }
        var context = new SqlStringBuilderContext();
        // The builder is only constructed for its effect on the context, which BuildSelectSql then
        // relies on to write limit and offset.
        new SnowflakeSqlStringBuilder(context);
        // A new select object is made for each build so the three builds share no state.
        FgcSqlSelectStrings Select() => new FgcSqlSelectStrings { OriginalSelectString = $"\"I\" FROM {Table}", OrderByString = "order by \"I\"" };
        var sql = context.BuildSelectSql(Select(), new TopSqlConditionBase { TopCount = 2 }, new OffsetSqlCondition { Offset = 1 });
        Assert.EndsWith("order by \"I\" limit 2 offset 1", sql);
        // Skipping one of the values 1 to 5 and taking two leaves 2 and 3.
        Assert.Equal(new object[] { 2L, 3L }, Wrapper.FillData(sql).Rows.Cast<DataRow>().Select(r => r[0]));
        Assert.Equal(3, Wrapper.FillData(context.BuildSelectSql(Select(), new TopSqlConditionBase { TopCount = 3 }, null)).Rows.Count);
        // Without a top count no limit is written and all five rows come back, so the offset has
        // no effect here.
        var all = context.BuildSelectSql(Select(), null, new OffsetSqlCondition { Offset = 1 });
        Assert.DoesNotContain("limit", all);
        Assert.Equal(5, Wrapper.FillData(all).Rows.Count);
    }
}
