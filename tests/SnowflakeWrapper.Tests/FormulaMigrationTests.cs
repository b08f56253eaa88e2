/*
 * Exercises the SQL the wrapper generates: the formula translator that turns function and
 * aggregation names into SQL fragments, the migration builder that emits ALTER, CREATE and DROP
 * statements, and the ability flags. Translator output is compared as text and also run against a
 * seeded table. A chain of migration statements is executed in order and read back through
 * GetTableDefine, which ties the generated SQL to what the server stores.
 */
using System.Collections;
using System.Data;
using GrapeCity.Forguncy.DataBaseApi;
using GrapeCity.Forguncy.DataBaseApi.Context;
using GrapeCity.Forguncy.ServerApi;
using SnowflakeWrapper.SqlBuilder;
using Xunit;

namespace SnowflakeWrapper.Tests;

public class FormulaMigrationTests : WrapperTest
{
    public FormulaMigrationTests(ServerFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void FormulasTranslateToRunnableSql()
    {
        // Only row 'a' has a date, for the date functions to read; all six rows feed the LIST
        // aggregation and the row-count check.
        Recreate("T15", "CREATE TABLE \"PUBLIC\".\"T15\" (\"D\" TIMESTAMP_NTZ, \"S\" varchar(5))",
            "INSERT INTO \"PUBLIC\".\"T15\" VALUES ('2024-05-17 10:00:00', 'a'), (NULL, 'b'), (NULL, 'c'), (NULL, 'd'), (NULL, 'e'), (NULL, 'f')");
        var context = new SqlTranslatorContext();
        ((IDataBaseWrapper)Wrapper).SqlTranslatorContext = context;
        var translator = Wrapper.GetTranslator();
        Assert.NotNull(translator);
        Assert.Equal(("1", "0"), (context.TrueSQLString, context.FalseSQLString));
        // The formula's ATAN2(x, y) is emitted with its arguments swapped, and LOG10 becomes
        // two-argument LOG with base 10.
        Assert.Equal("ATAN2(0,1)", translator.TranslateFunction("ATAN2", "1", "0"));
        Assert.Equal("LOG(10,100)", translator.TranslateFunction("LOG10", "100"));

        var columns = new[]
        {
            translator.TranslateFunction("YEAR", "\"D\""), translator.TranslateFunction("QUARTER", "\"D\""),
            translator.TranslateFunction("MONTH", "\"D\""), translator.TranslateFunction("DAY", "\"D\""),
            translator.TranslateFunction("CONCATENATE", "\"S\"", "'-'", "\"S\""), translator.TranslateFunction("CONCATENATE", "\"S\"", "NULL"),
            translator.TranslateFunction("ATAN2", "1", "0"), translator.TranslateFunction("LOG10", "100")
        };
        var row = Wrapper.FillData($"SELECT {string.Join(", ", columns)} FROM \"PUBLIC\".\"T15\" WHERE \"S\" = 'a'").Rows[0];
        // Decimals are rounded so that LOG's result compares equal to 2. Expected values: 2024,
        // quarter 2, month 5, day 17, "a-a", "a" because concatenating NULL drops it, and
        // ATAN2(0,1) = 0.
        Assert.Equal(new object[] { 2024L, 2L, 5L, 17L, "a-a", "a", 0d, 2m }, row.ItemArray.Select(v => v is decimal d ? decimal.Round(d) : v));
        // The three rows with S <= 'c' are joined with commas as "a,b,c".
        Assert.Equal("a,b,c", Scalar($"SELECT {translator.TranslateAggregation("LIST", "\"S\"")} FROM \"PUBLIC\".\"T15\" WHERE \"S\" <= 'c'"));
        // The test-formula query returns five of the table's six rows, so it does not read the
        // whole table.
        Assert.Equal(5, Wrapper.FillData(Wrapper.GetTestFormulaSql("\"t\".\"S\"", "PUBLIC", "T15", "t")).Rows.Count);
    }

    [Fact]
    public void MigrateColumnSqlKeepsTheUniqueOrder()
    {
        var builder = new MigrateSqlBuilder();
        var plain = new FgcColumnDefine { Name = "A", DBType = "varchar(10)" };
        var unique = new FgcColumnDefine { Name = "B", DBType = "varchar(20)", Require = true, IsUnique = true };
        // Moving to a unique column: rename first, then type, then NOT NULL, and ADD UNIQUE last,
        // so the constraint is made on the final name and type.
        Assert.Equal(new[]
        {
            "ALTER TABLE \"S\".\"T\" RENAME COLUMN \"A\" TO \"B\"",
            "ALTER TABLE \"S\".\"T\" ALTER COLUMN \"B\" varchar(20)",
            "ALTER TABLE \"S\".\"T\" ALTER COLUMN \"B\" SET NOT NULL",
            "ALTER TABLE \"S\".\"T\" ADD UNIQUE (\"B\")"
        }, builder.GetMigrateColumnSql("S", "T", plain, unique));
        // Moving back: DROP UNIQUE comes first, while the column is still named B, before the
        // rename and the type and nullability changes.
        Assert.Equal(new[]
        {
            "ALTER TABLE \"S\".\"T\" DROP UNIQUE (\"B\")",
            "ALTER TABLE \"S\".\"T\" RENAME COLUMN \"B\" TO \"A\"",
            "ALTER TABLE \"S\".\"T\" ALTER COLUMN \"A\" varchar(10)",
            "ALTER TABLE \"S\".\"T\" ALTER COLUMN \"A\" DROP NOT NULL"
        }, builder.GetMigrateColumnSql("S", "T", unique, plain));
        // Identical old and new definitions produce no statements.
        Assert.Empty(builder.GetMigrateColumnSql("S", "T", plain, plain));
    }

    [Fact]
    public void MigratePrimaryKeyAndObjectSql()
    {
        var builder = new MigrateSqlBuilder();
        var keyA = new FgcPrimaryKeyDefine { PrimaryKeys = { "A" } };
        var keyB = new FgcPrimaryKeyDefine { PrimaryKeys = { "B" } };
        // A change of key columns drops the whole primary key and then adds the new one; equal
        // keys produce nothing from either method.
        Assert.Equal(new[] { "ALTER TABLE \"S\".\"T\" DROP PRIMARY KEY" }, builder.GetDropPrimaryKeysSql("S", "T", keyA, keyB));
        Assert.Equal(new[] { "ALTER TABLE \"S\".\"T\" ADD PRIMARY KEY(\"B\")" }, builder.GetAddPrimaryKeysSql("S", "T", keyA, keyB));
        Assert.Empty(builder.GetDropPrimaryKeysSql("S", "T", keyA, keyA).Concat(builder.GetAddPrimaryKeysSql("S", "T", keyA, keyA)));
        // With the same view name, the old view is dropped before the new one is created; with a
        // new name, the new view is created first and the old one dropped after.
        Assert.Equal(new[] { "DROP VIEW IF EXISTS \"S\".\"V\"", "CREATE VIEW \"S\".\"V\" AS SELECT 1" }, builder.GetMigrateViewSql("S", "V", "V", "SELECT 1"));
        Assert.Equal(new[] { "CREATE VIEW \"S\".\"W\" AS SELECT 1", "DROP VIEW IF EXISTS \"S\".\"V\"" }, builder.GetMigrateViewSql("S", "V", "W", "SELECT 1"));
        // The procedure text gets a CREATE OR REPLACE prefix; schema and old name do not appear in
        // it.
        Assert.Equal(new[] { "CREATE OR REPLACE PROCEDURE P() RETURNS INT" }, builder.GetMigrateStoredProcedureSql("S", "O", "P", "PROCEDURE P() RETURNS INT"));

        // Removes leftovers from earlier runs, dropping the view before the tables it reads.
        Wrapper.DeleteView("PUBLIC", "V17");
        Recreate("T17");
        Recreate("T17B");
        var columns = new List<FgcColumnDefine>
        {
            new FgcColumnDefine { Name = "Id", DBType = "INTEGER", Require = true, AutoIncrement = true, AutoIncrementSeed = 1, AutoIncrementStep = 1 },
            new FgcColumnDefine { Name = "NAME", DBType = "varchar(30)", IsUnique = true }
        };
        var oldKey = new FgcPrimaryKeyDefine { PrimaryKeys = { "Id" } };
        var newKey = new FgcPrimaryKeyDefine { PrimaryKeys = { "Id", "At" } };
        // Order matters: column At must exist before the key includes it, and the old key is
        // dropped before the composite key is added.
        var sqls = builder.GetCreateTableSql("PUBLIC", "T17", columns, oldKey)
            .Concat(builder.GetRenameTableSql("PUBLIC", "T17", "T17B"))
            .Concat(builder.GetCreateColumnSql("PUBLIC", "T17B", new FgcColumnDefine { Name = "At", DBType = "TIME" }))
            .Concat(builder.GetDropPrimaryKeysSql("PUBLIC", "T17B", oldKey, newKey))
            .Concat(builder.GetAddPrimaryKeysSql("PUBLIC", "T17B", oldKey, newKey))
            .Concat(builder.GetMigrateColumnSql("PUBLIC", "T17B", columns[1], new FgcColumnDefine { Name = "NAME", DBType = "varchar(40)", Require = true, IsUnique = true }))
            .Concat(builder.GetCreateViewSql("PUBLIC", "V17", "SELECT \"NAME\", \"At\" FROM \"PUBLIC\".\"T17B\""));
        foreach (var sql in sqls)
        {
            Wrapper.ExecuteNonQueryCommand(sql);
        }
        var table = Wrapper.GetTableDefine("PUBLIC", "T17B");
        Assert.Equal("Id NAME At", string.Join(" ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        Assert.Equal("Id At", string.Join(" ", table.PrimaryKey.Select(c => c.ColumnName)));
        // NAME was widened to 40, made required and kept unique; the unique flag reads back as the
        // string "true".
        Assert.Equal((40, false, "true"), (table.Columns["NAME"].ExtendedProperties["LinkedDBColumnCharLength"], table.Columns["NAME"].AllowDBNull, table.Columns["NAME"].ExtendedProperties["ForguncyUnique"]));
        Assert.True(Wrapper.IsViewExist("PUBLIC", "V17"));
    }

    [Fact]
    public void AbilitiesAreNotSupported()
    {
        var abilities = new SnowflakeDbAbilitySupport();
        // Every flag and check is false for this backend.
        Assert.False(abilities.IsSupportInsertColumn || abilities.IsSupportRowVersionColumn || abilities.IsSupportChangeColumnUnique
            || abilities.IsColumnSupportChangeDefaultValue("TEXT", "x", new Hashtable()) || abilities.IsColumnSupportUnique("TEXT", new Hashtable())
            || abilities.IsInvalidDataColumnType("TEXT"));
    }
}
