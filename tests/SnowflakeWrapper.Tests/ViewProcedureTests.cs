/*
 * Integration tests that drive the wrapper against the server set up by ServerFixture and cover
 * the lifecycle of views and stored procedures. The view test fills table T8 with a single row,
 * builds a view over it, and reads back its metadata and SELECT text. It then edits the view in
 * place, renames it, checks that a failing edit changes nothing, and drops it. The procedure test
 * creates ADD_NUMS through MigrateSqlBuilder and checks its listed metadata, then copies its
 * regenerated definition under a new name and runs that copy.
 */
using System.Data;
using GrapeCity.Forguncy.DataBaseApi;
using SnowflakeWrapper.SqlBuilder;
using Xunit;

namespace SnowflakeWrapper.Tests;

public class ViewProcedureTests : WrapperTest
{
    public ViewProcedureTests(ServerFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void ViewsAreCreatedEditedAndDeleted()
    {
        // Both views are dropped first so a rerun starts clean, which requires DeleteView to
        // accept views that do not exist yet.
        Wrapper.DeleteView("PUBLIC", "V8");
        Wrapper.DeleteView("PUBLIC", "V8B");
        Recreate("T8", "CREATE TABLE \"PUBLIC\".\"T8\" (\"A\" INTEGER)", "INSERT INTO \"PUBLIC\".\"T8\" VALUES (4)");
        Wrapper.CreateView("PUBLIC", "V8", "SELECT \"A\" FROM \"PUBLIC\".\"T8\"");
        Assert.True(Wrapper.IsViewExist("PUBLIC", "V8"));
        Assert.False(Wrapper.IsViewExist("PUBLIC", "V8B"));
        var info = Assert.Single(Wrapper.GetDBAllViewInfo("PUBLIC", "V8"));
        Assert.Equal(("V8", "PUBLIC"), (info.Name, info.Schema));
        Assert.StartsWith("CREATE VIEW \"PUBLIC\".\"V8\" AS SELECT", info.CreateViewSql);
        var select = Wrapper.GetViewSelectSql("PUBLIC", "V8");
        Assert.StartsWith("SELECT", select);
        // T8 holds the single value 4 and the view selects it unchanged, so the scalar is 4 as a
        // long.
        Assert.Equal(4L, Scalar(select));

        Wrapper.EditView("PUBLIC", "V8", "V8", "SELECT \"A\" * 2 AS \"A\" FROM \"PUBLIC\".\"T8\"", true);
        Assert.Equal(8L, Scalar("SELECT \"A\" FROM \"PUBLIC\".\"V8\""));
        // Changing the name while supplying a new query renames the view, so 4 * 3 gives 12 and V8
        // no longer appears in the listing below.
        Wrapper.EditView("PUBLIC", "V8", "V8B", "SELECT \"A\" * 3 AS \"A\" FROM \"PUBLIC\".\"T8\"", true);
        Assert.Equal(12L, Scalar("SELECT \"A\" FROM \"PUBLIC\".\"V8B\""));
        Assert.Equal(new[] { "V8B" }, Wrapper.GetDBAllViewInfo("PUBLIC").Select(v => v.Name).Where(n => n.StartsWith("V8")));

        Assert.ThrowsAny<Exception>(() => Wrapper.EditView("PUBLIC", "V8B", "V8B", "SELECT \"NO_SUCH\" FROM \"PUBLIC\".\"T8\"", true));
        // The failed edit left V8B intact: it still returns 12.
        Assert.Equal(12L, Scalar("SELECT \"A\" FROM \"PUBLIC\".\"V8B\""));
        Assert.False(Wrapper.IsViewExist("PUBLIC", "BB5D37EAD05143DA909EADF316BE82"));

        Wrapper.DeleteView("PUBLIC", "V8B");
        Assert.False(Wrapper.IsViewExist("PUBLIC", "V8B"));
    }

    [Fact]
    public async Task StoredProceduresAreListedRecreatedAndRun()
    {
        var definition = "PROCEDURE \"PUBLIC\".\"ADD_NUMS\"(A NUMBER, B NUMBER) RETURNS NUMBER LANGUAGE SQL AS $$ SELECT A + B $$";
        // The builder may return several statements, and they run in the order given.
        foreach (var sql in new MigrateSqlBuilder().GetCreateStoredProcedureSql("PUBLIC", "ADD_NUMS", definition))
        {
            Wrapper.ExecuteNonQueryCommand(sql);
        }
        var info = Assert.Single(Wrapper.GetStoredProcedureInfos("PUBLIC"), p => p.Name == "ADD_NUMS");
        Assert.Equal("\"PUBLIC\".\"ADD_NUMS\"", info.NameWithSchema);
        Assert.Equal("A:NUMBER B:NUMBER", string.Join(" ", info.Parameters.Select(p => $"{p.Name}:{p.DataType}")));
        Assert.Single(Wrapper.GetAllStoredProcedures("PUBLIC", "ADD_NUMS").Rows);

        var createSql = Wrapper.GetStoredProcedureCreateSql("PUBLIC", "ADD_NUMS");
        Assert.StartsWith("CREATE OR REPLACE PROCEDURE \"PUBLIC\".\"ADD_NUMS\" (A NUMBER, B NUMBER)", createSql);
        // The regenerated text starts with CREATE OR REPLACE, so swapping in the new name creates
        // a second procedure.
        Wrapper.ExecuteNonQueryCommand(createSql.Replace("ADD_NUMS", "ADD_NUMS2"));
        var result = await Wrapper.ExecuteStoredProcedureAsync("PUBLIC", "ADD_NUMS2", new List<FgcStoredProcedureParameter>
        {
            new FgcStoredProcedureParameter { Value = 2 },
            new FgcStoredProcedureParameter { Value = 3 }
        });
        var table = ((FgcStoredProcedureResult)result).Result;
        // The result column is named after the procedure, and 2 + 3 comes back as the decimal 5.
        Assert.Equal(("ADD_NUMS2", 5m), (table.Columns[0].ColumnName, Convert.ToDecimal(table.Rows[0][0])));
    }
}
