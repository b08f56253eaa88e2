using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SnowflakeWrapper.Tests;

/// <summary>
/// Starts the Snowflake service replacement in-process on a free loopback port, against
/// PostgreSQL on this machine (PGHOST / PGPORT, default 127.0.0.1:5432).
/// </summary>
public class ServerFixture : IDisposable
{
    private readonly SnowflakeServer.Server _server;

    public ServerFixture()
    {
        Environment.SetEnvironmentVariable("SNOWFLAKE_DISABLE_PLATFORM_DETECTION", "true");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = new SnowflakeServer.Server(Port, Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1",
            int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"));
        _server.Start();
    }

    public int Port { get; }

    public string ConnectionString(string password = "snowpw") =>
        $"account=test;host=127.0.0.1;port={Port};scheme=http;user=snow;password={password};db=snowtest;schema=PUBLIC;poolingEnabled=false";

    public void Dispose() => _server.Dispose();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// One SnowflakeWrapper per test, with a table name of the test's own.
/// </summary>
[Collection("server")]
public abstract class WrapperTest : IDisposable
{
    protected readonly ServerFixture Fixture;
    protected readonly SnowflakeWrapper Wrapper;

    protected WrapperTest(ServerFixture fixture)
    {
        Fixture = fixture;
        Wrapper = new SnowflakeWrapper(fixture.ConnectionString());
    }

    /// <summary>
    /// Drops the table and runs the given Snowflake SQL, e.g. its CREATE TABLE.
    /// </summary>
    protected void Recreate(string table, params string[] sqls)
    {
        Wrapper.ExecuteNonQueryCommand($"DROP TABLE IF EXISTS \"PUBLIC\".\"{table}\"");
        foreach (var sql in sqls)
        {
            Wrapper.ExecuteNonQueryCommand(sql);
        }
    }

    protected object Scalar(string sql) => Wrapper.FillData(sql).Rows[0][0];

    public void Dispose() => Wrapper.Dispose();
}
