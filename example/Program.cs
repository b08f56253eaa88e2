// The host's part: opens the plug-in on the connection string given as argument, prints the
// databases and the tables of PUBLIC, and disposes it.
Environment.SetEnvironmentVariable("SNOWFLAKE_DISABLE_PLATFORM_DETECTION", "true");

using (var wrapper = new SnowflakeWrapper.SnowflakeWrapper(args[0]))
{
    Console.WriteLine("Databases: " + string.Join(", ", wrapper.EnumerateDataSchemas()));
    Console.WriteLine("Tables of PUBLIC: " + string.Join(", ", wrapper.GetDBAllTableInfo("PUBLIC").Select(t => t.Name)));
}
