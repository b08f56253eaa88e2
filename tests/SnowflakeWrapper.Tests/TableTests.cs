/*
 * Covers the schema side of the wrapper against a live server. It reads table definitions into
 * DataTables with column types and extended properties, lists tables and checks that they exist,
 * and creates, renames and deletes them. It also edits columns one change at a time and tests the
 * static helpers that build type, constraint and quoted-name strings. Tests recreate their own
 * tables first so they can run in any order, and they check results through GetTableDefine so each
 * change is seen as the server reports it.
 */
using System.Data;
using GrapeCity.Forguncy.DataBaseApi;
using SnowflakeWrapper.SqlBuilder;
using Xunit;

namespace SnowflakeWrapper.Tests;

public class TableTests : WrapperTest
{
    public TableTests(ServerFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void GetTableDefineReadsTheSchema()
    {
        // ID is an identity with seed 10 and step 2, NAME is required, CODE is unique and QTY
        // defaults to 5, giving each asserted property a distinct value.
        Recreate("T3", "CREATE TABLE \"PUBLIC\".\"T3\" (\"ID\" INTEGER IDENTITY (10, 2), \"NAME\" varchar(20) NOT NULL, \"CODE\" varchar(10) unique, " +
            "\"QTY\" INTEGER DEFAULT 5, \"AT\" TIME, \"TS\" TIMESTAMP_NTZ, PRIMARY KEY (\"ID\"))");
        var columns = Wrapper.GetTableDefine("PUBLIC", "T3").Columns;
        // The DataTable's primary key is built from the ID column.
        Assert.Equal(new[] { columns["ID"] }, columns[0].Table.PrimaryKey);
        Assert.Equal((true, 10L, 2L), (columns["ID"].AutoIncrement, columns["ID"].AutoIncrementSeed, columns["ID"].AutoIncrementStep));
        Assert.Equal((false, true), (columns["NAME"].AllowDBNull, columns["CODE"].AllowDBNull));
        Assert.Equal("true", columns["CODE"].ExtendedProperties["ForguncyUnique"]);
        // A column that is not unique has no ForguncyUnique entry at all, rather than "false".
        Assert.Null(columns["NAME"].ExtendedProperties["ForguncyUnique"]);
        // A numeric default reads back as a long; the string default in ColumnsAreEdited reads
        // back as the quoted literal.
        Assert.Equal(5L, columns["QTY"].DefaultValue);
        Assert.Equal(("VARCHAR", 20), (columns["NAME"].ExtendedProperties["LinkedDBColumnType"], columns["NAME"].ExtendedProperties["LinkedDBColumnCharLength"]));
        Assert.Equal((typeof(TimeSpan), "TIME"), (columns["AT"].DataType, columns["AT"].ExtendedProperties["LinkedDBColumnType"]));
        Assert.Equal(typeof(DateTime), columns["TS"].ExtendedProperties["ForguncyDataType"]);
        // GetSqlDataTypes takes the table before the schema, the reverse of GetTableDefine; rows
        // come in column order with base type names such as NUMBER.
        var types = Wrapper.GetSqlDataTypes("T3", "PUBLIC").Rows.Cast<DataRow>().Select(r => $"{r["COLUMN_NAME"]}:{r["DATA_TYPE"]}");
        Assert.Equal("ID:NUMBER NAME:VARCHAR CODE:VARCHAR QTY:NUMBER AT:TIME TS:TIMESTAMP_NTZ", string.Join(" ", types));
        // A missing table raises FgcDbException rather than returning an empty definition.
        Assert.Throws<FgcDbException>(() => Wrapper.GetTableDefine("PUBLIC", "NO_SUCH_TABLE"));
    }

    [Fact]
    public void TablesAreListed()
    {
        Recreate("T4", "CREATE TABLE \"PUBLIC\".\"T4\" (\"A\" INTEGER)");
        Assert.Contains(Wrapper.GetDBAllTableInfo("PUBLIC"), t => t.Name == "T4" && t.Schema == "PUBLIC");
        Assert.Contains(Wrapper.GetDBAllTableInfo(), t => t.Name == "T4");
        Assert.Single(Wrapper.GetDBAllTableInfo("PUBLIC", "T4"));
        // A null schema still finds the table.
        Assert.True(Wrapper.IsTableExist(null, "T4"));
        Assert.False(Wrapper.IsTableExist("PUBLIC", "NO_SUCH_TABLE"));
        Assert.Equal("PUBLIC", Wrapper.GetDefaultTableSchema());
    }

    [Fact]
    public void TablesAreCreatedRenamedAndDeleted()
    {
        Recreate("T5A");
        Recreate("T5B");
        Recreate("T5C");
        var table = new DataTable("T5A");
        table.Columns.Add("ID", typeof(string));
        table.Columns.Add("N", typeof(decimal));
        // AutoCreateID adds an auto-increment key column; because ID is already taken, it is named
        // ID1 and placed first.
        Wrapper.CreateTable("PUBLIC", table, new FgcCreateTableOptions { AutoCreateID = true });
        var created = Wrapper.GetTableDefine("PUBLIC", "T5A");
        Assert.Equal("ID1 ID N", string.Join(" ", created.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        Assert.Equal("ID1", created.PrimaryKey.Single().ColumnName);
        Assert.True(created.Columns["ID1"].AutoIncrement);

        // Without options, no primary key is created.
        Wrapper.CreateTable("PUBLIC", new DataTable("T5C") { Columns = { { "S", typeof(string) } } });
        Assert.Empty(Wrapper.GetTableDefine("PUBLIC", "T5C").PrimaryKey);

        Wrapper.RenameTable("PUBLIC", "T5A", "T5B");
        Assert.False(Wrapper.IsTableExist("PUBLIC", "T5A"));
        Assert.True(Wrapper.IsTableExist("PUBLIC", "T5B"));
        Wrapper.DeleteTable("PUBLIC", "T5B");
        Assert.False(Wrapper.IsTableExist("PUBLIC", "T5B"));
    }

    [Fact]
    public async Task ColumnsAreEdited()
    {
        Recreate("T6", "CREATE TABLE \"PUBLIC\".\"T6\" (\"A\" varchar(20) DEFAULT 'x', \"B\" INTEGER)");
        DataColumnCollection Columns() => Wrapper.GetTableDefine("PUBLIC", "T6").Columns;

        Wrapper.AddColumn("PUBLIC", "T6", new DataColumn("C", typeof(bool)) { AllowDBNull = false });
        // Although position 0 is asked for, the column is added at the end, as the order check
        // below shows.
        Wrapper.InsertColumn("PUBLIC", "T6", new DataColumn("D", typeof(TimeSpan)), 0);
        Assert.Equal("A B C D", string.Join(" ", Columns().Cast<DataColumn>().Select(c => c.ColumnName)));
        // C reads back as nullable even though its DataColumn forbids nulls.
        Assert.True(Columns()["C"].AllowDBNull);
        Assert.Equal(typeof(TimeSpan), Columns()["D"].DataType);

        Wrapper.ChangeColumnName("PUBLIC", "T6", "C", "E");
        Wrapper.ChangeColumnLength("PUBLIC", "T6", "A", "50");
        // A double column maps to FLOAT.
        Wrapper.ChangeColumnType("PUBLIC", "T6", "B", typeof(double));
        Wrapper.DeleteColumn("PUBLIC", "T6", "D");
        var columns = Columns();
        Assert.Equal("A B E", string.Join(" ", columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        Assert.Equal(50, columns["A"].ExtendedProperties["LinkedDBColumnCharLength"]);
        Assert.Equal("FLOAT", columns["B"].ExtendedProperties["LinkedDBColumnType"]);

        Assert.Equal("'x'", Columns()["A"].DefaultValue);
        // Passing null as the new default removes it, so DefaultValue reads DBNull.
        Wrapper.UpdateColumn("PUBLIC", "T6", "A", ColumnUpdateType.Default, null);
        Assert.Equal(DBNull.Value, Columns()["A"].DefaultValue);
        Wrapper.UpdateColumn("PUBLIC", "T6", "B", ColumnUpdateType.Unique, true);
        Assert.Equal("true", Columns()["B"].ExtendedProperties["ForguncyUnique"]);
        Wrapper.UpdateColumn("PUBLIC", "T6", "B", ColumnUpdateType.Unique, false);
        Assert.Null(Columns()["B"].ExtendedProperties["ForguncyUnique"]);
        Wrapper.UpdateColumn("PUBLIC", "T6", "E", ColumnUpdateType.NotNull, true);
        Assert.False(Columns()["E"].AllowDBNull);
        Wrapper.UpdateColumn("PUBLIC", "T6", "E", ColumnUpdateType.NotNull, false);
        Assert.True(Columns()["E"].AllowDBNull);

        // A byte[] column maps to BINARY, and the bytes, including 255, read back unchanged.
        Wrapper.AddColumn("PUBLIC", "T6", new DataColumn("F", typeof(byte[])));
        await Wrapper.InsertRowAsync("PUBLIC", "T6", new Dictionary<string, object> { ["F"] = new byte[] { 1, 255 } }, null);
        Assert.Equal("BINARY", Columns()["F"].ExtendedProperties["LinkedDBColumnType"]);
        Assert.Equal(new byte[] { 1, 255 }, (byte[])Scalar("SELECT \"F\" FROM \"PUBLIC\".\"T6\""));
    }

    [Fact]
    public void PrimaryKeyConstraintIsNamed()
    {
        Recreate("T7", "CREATE TABLE \"PUBLIC\".\"T7\" (\"A\" INTEGER, CONSTRAINT \"PK_T7\" PRIMARY KEY (\"A\"))");
        Recreate("T7B", "CREATE TABLE \"PUBLIC\".\"T7B\" (\"A\" INTEGER unique)");
        // The named constraint is reported by name; a table with only a unique column has no
        // primary key constraint.
        Assert.Equal(new[] { "PK_T7" }, Wrapper.GetPrimaryKeyConstrainNameOnTable("PUBLIC", "T7"));
        Assert.Empty(Wrapper.GetPrimaryKeyConstrainNameOnTable("PUBLIC", "T7B"));
    }

    [Fact]
    public void AddColumnTypeKeepsTheNativeType()
    {
        var table = new DataTable { Columns = { { "S", typeof(string) }, { "L", typeof(string) }, { "T", typeof(DateTime) } } };
        var defines = new List<DataTableColumnDefine>
        {
            new DataTableColumnDefine { Name = "S", DataType = "TEXT" },
            new DataTableColumnDefine { Name = "L", DataType = "TEXT" },
            new DataTableColumnDefine { Name = "T", DataType = "TIME" }
        };
        // S has a native entry, VARCHAR(10), reported by base name; L has none and keeps TEXT; the
        // TIME define makes T a TimeSpan column even though it was created as DateTime.
        table.AddColumnType(defines, new List<DataTableColumnDefineOnTable> { new DataTableColumnDefineOnTable { Name = "S", Type = "VARCHAR(10)" } });
        Assert.Equal("VARCHAR", table.Columns["S"].ExtendedProperties["LinkedDBColumnType"]);
        Assert.Equal("TEXT", table.Columns["L"].ExtendedProperties["LinkedDBColumnType"]);
        Assert.Equal(typeof(TimeSpan), table.Columns["T"].DataType);
    }

    [Fact]
    public void GetColumnTypeStringChoosesTheLength()
    {
        string TypeOf(int maxLength) => AlterTableColumnSqlBuilder.GetColumnTypeString(new DataColumn("S", typeof(string)) { MaxLength = maxLength });
        // Unset length (-1) gives varchar(500), lengths up to 500 are kept, and anything longer
        // becomes TEXT.
        Assert.Equal(("varchar(500)", "varchar(200)", "varchar(500)", "TEXT"), (TypeOf(-1), TypeOf(200), TypeOf(500), TypeOf(501)));
        // A native type and length in the extended properties override the length rules.
        var native = new DataColumn("S", typeof(string)) { ExtendedProperties = { ["LinkedDBColumnType"] = "VARCHAR", ["LinkedDBColumnCharLength"] = 30 } };
        Assert.Equal("VARCHAR(30)", AlterTableColumnSqlBuilder.GetColumnTypeString(native));
    }

    [Fact]
    public void GetConstraintWritesEachPart()
    {
        var table = new DataTable();
        var key = table.Columns.Add("K", typeof(int));
        key.AutoIncrement = true;
        key.AutoIncrementSeed = 3;
        key.AutoIncrementStep = 4;
        key.AllowDBNull = false;
        table.PrimaryKey = new[] { key };
        var unique = table.Columns.Add("U", typeof(int));
        unique.Unique = true;
        unique.DefaultValue = 7;
        // The key column gets NOT NULL and IDENTITY with its seed and step, and the primary key is
        // not repeated; the unique column gets DEFAULT and then a lowercase unique.
        Assert.Equal(" NOT NULL IDENTITY (3, 4) ", AlterTableColumnSqlBuilder.GetColumnConstraint(key));
        Assert.Equal(" DEFAULT 7 unique", AlterTableColumnSqlBuilder.GetColumnConstraint(unique));
    }

    [Fact]
    public void GetWrapperFullNameQuotes()
    {
        var utilities = SnowflakeDBUtilities.Instance;
        // Embedded quotes are doubled; without a schema a single quoted name is returned; an
        // already-quoted full name is returned unchanged, ignoring the schema; an empty name gives
        // an empty string.
        Assert.Equal("\"S\".\"a\"\"b\"", utilities.GetWrapperFullName("a\"b", "S"));
        Assert.Equal("\"T\"", utilities.GetWrapperFullName("T"));
        Assert.Equal("\"X\".\"T\"", utilities.GetWrapperFullName("\"X\".\"T\"", "S"));
        Assert.Equal("", utilities.GetWrapperFullName("", "S"));
    }
}
