/*
 * Checks the wrapper's connection lifecycle against a live server from the shared fixture: opening
 * and closing a session, refusing a bad password, listing databases, binding parameters and
 * honouring transactions. Tests use the base class's Wrapper, Scalar and Recreate helpers. Where a
 * test must watch the server from outside the session under test, it opens a second wrapper.
 */
using System.Data;
using Snowflake.Data.Client;
using Snowflake.Data.Core;
using SnowflakeWrapper.SqlBuilder;
using Xunit;

namespace SnowflakeWrapper.Tests;

public class ConnectionTests : WrapperTest
{
    public ConnectionTests(ServerFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void ConnectOpensASessionThatDisposeCloses()
    {
        // A separate wrapper is used so that disposing it leaves the shared Wrapper open for the
        // Scalar polling below.
        var other = new SnowflakeWrapper(Fixture.ConnectionString());
        Assert.Equal("snowtest", other.CreateConnectionStringBuilder(Fixture.ConnectionString())["db"]);
        // Records this session's server process id, so its disappearance from the activity view
        // after Dispose shows the session really ended.
        var backend = other.FillData("SELECT pg_backend_pid()").Rows[0][0];
        other.Dispose();
        // Session teardown on the server can lag behind Dispose, so the count is polled for up to
        // 5000 ms rather than checked once.
        Assert.True(SpinWait.SpinUntil(() => (long)Scalar($"SELECT count(*) FROM pg_stat_activity WHERE pid = {backend}") == 0, 5000));
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        Assert.Throws<SnowflakeDbException>(() => new SnowflakeWrapper(Fixture.ConnectionString("wrong")));
    }

    [Fact]
    public void EnumerateDataSchemasListsTheDatabases()
    {
        Assert.Contains("snowtest", Wrapper.EnumerateDataSchemas());
    }

    [Fact]
    public async Task ExecuteSqlAsyncBindsTypedParameters()
    {
        var types = SnowflakeDBUtilities.Instance.GetExecuteSqlParamTypes();
        var stamp = new DateTime(2024, 1, 2, 3, 4, 5);
        // Each entry maps a parameter name to a value and an optional type code taken from
        // GetExecuteSqlParamTypes; "u" passes null to show that an untyped value still binds.
        var parameters = new Dictionary<string, (object, int?)>
        {
            ["name"] = ("snow", types["TEXT"]),
            ["n"] = (41, types["FIXED"]),
            ["b"] = (true, types["BOOLEAN"]),
            ["t"] = (stamp, types["TIMESTAMP_NTZ"]),
            ["u"] = ("untyped", null)
        };
        var result = (DataTable)await Wrapper.ExecuteSqlAsync("SELECT UPPER(:name) AS s, :n + 1 AS n, NOT :b AS b, :t + interval '1 day' AS t, :u AS u", parameters, 30);
        var row = result.Rows[0];
        // Worked expectations: "snow" upper-cased, 41 + 1 read back as long 42, NOT true gives
        // false, and the stamp plus one day; result columns are read by upper-case names.
        Assert.Equal(("SNOW", 42L, false, stamp.AddDays(1), "untyped"), ((string)row["S"], (long)row["N"], (bool)row["B"], (DateTime)row["T"], (string)row["U"]));
    }

    [Fact]
    public async Task ExecuteSqlAsyncReportsTheDatabaseError()
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Wrapper.ExecuteSqlAsync("SELECT * FROM \"NO_SUCH_TABLE\"", new Dictionary<string, (object, int?)>(), 30));
        Assert.Contains("does not exist", error.Message);
    }

    [Fact]
    public void RollbackDiscardsAndCommitKeepsRows()
    {
        Recreate("TX", "CREATE TABLE \"PUBLIC\".\"TX\" (\"V\" INTEGER)");
        Wrapper.BeginTransaction();
        Wrapper.ExecuteNonQueryCommand("INSERT INTO \"PUBLIC\".\"TX\" VALUES (1)");
        Wrapper.RollbackTransaction();
        Assert.Equal(0L, Scalar("SELECT count(*) FROM \"PUBLIC\".\"TX\""));
        Wrapper.BeginTransaction();
        Wrapper.ExecuteNonQueryCommand("INSERT INTO \"PUBLIC\".\"TX\" VALUES (2)");
        Wrapper.CommitTransaction();
        // A fresh session sees only committed data, so reading 2 there shows the commit reached
        // the server and the rolled-back 1 did not.
        using var other = new SnowflakeWrapper(Fixture.ConnectionString());
        Assert.Equal(2L, other.FillData("SELECT \"V\" FROM \"PUBLIC\".\"TX\"").Rows[0][0]);
    }
}
