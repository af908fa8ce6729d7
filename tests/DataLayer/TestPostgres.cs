using Npgsql;

namespace Backend.Tests.DataLayer;

/// <summary>The PostgreSQL server that .ci/run starts and names in TEST_PG_CONNECTION.</summary>
static class TestPostgres
{
    public static string ConnectionString(string database = "postgres") =>
        new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_PG_CONNECTION")
            ?? throw new InvalidOperationException("TEST_PG_CONNECTION is not set: bash .ci/run starts PostgreSQL and sets it."))
        { Database = database }.ConnectionString;

    public static string NewDatabase() => TestPostgres.ConnectionString("t_" + Guid.NewGuid().ToString("N"));
}
