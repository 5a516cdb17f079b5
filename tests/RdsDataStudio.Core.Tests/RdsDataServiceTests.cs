/*
 * TestDatabase is an xUnit class fixture. It is created once: InitializeAsync is awaited before
 * the first test in RdsDataServiceTests, and DisposeAsync after the last. All tests therefore
 * share one database, and each test opens and disposes its own service over it. The tests cover
 * unpaged and paged runs, cell mapping, schema listing, error wording and the static helpers.
 */
using System.Globalization;
using Amazon.RDSDataService;
using RdsDataStudio.Core.Models;
using RdsDataStudio.Core.Services;

namespace RdsDataStudio.Core.Tests;

// A database of its own on the local PostgreSQL that RDSDATA_POSTGRES names, reached through the
// Data API stand-in; dropped after the tests.
public sealed class TestDatabase : IAsyncLifetime
{
    /// <summary>
    /// The N format gives 32 lower-case hex digits with no hyphens, so the name works unquoted in
    /// CREATE and DROP DATABASE.
    /// </summary>
    public string Name { get; } = "rdsds_tests_" + Guid.NewGuid().ToString("N");

    public RdsDataService Open(string? database = null) => new(
        new ConnectionConfig
        {
            ClusterArn = "arn:aws:rds:eu-west-1:000000000000:cluster:tests",
            SecretArn = "arn:aws:secretsmanager:eu-west-1:000000000000:secret:tests",
            Database = database ?? Name,
            AccessKeyId = "tests",
        },
        new AwsSecretCredentials { SecretAccessKey = "tests" });

    public async Task InitializeAsync()
    {
        // A database can't be created from a connection to itself, so this runs against
        // "postgres".
        using var server = Open("postgres");
        await server.ExecuteAsync($"CREATE DATABASE {Name}", 0, 1);
    }

    public async Task DisposeAsync()
    {
        using var server = Open("postgres");
        // WITH (FORCE) ends sessions still connected to the database, which would otherwise block
        // the drop.
        await server.ExecuteAsync($"DROP DATABASE {Name} WITH (FORCE)", 0, 1);
    }
}

// Jobs 6 to 9 through RdsDataService, then the rules that running SQL rests on.
public sealed class RdsDataServiceTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _database;

    public RdsDataServiceTests(TestDatabase database) => _database = database;

    /// <summary>
    /// Flattens the cells row by row: two one-column rows holding 1 and 2 give { "1", "2" }.
    /// </summary>
    private static string[] Texts(QueryPage page) => page.Result.Rows.SelectMany(r => r.Cells).Select(c => c.DisplayText).ToArray();

    [Fact]
    public async Task ExecuteAsync_RunsOtherStatementsOnceUnpaged_AndMapsCells()
    {
        using var service = _database.Open();
        await service.ExecuteAsync("CREATE TABLE job6 (id int PRIMARY KEY)", 0, 10);
        // Page 3 is asked for, yet the INSERT runs once, unpaged, and reports the 2 rows it
        // changed.
        var insert = await service.ExecuteAsync("INSERT INTO job6 VALUES (1), (2);", 3, 10);
        Assert.Equal((false, false, 2L), (insert.IsPaginated, insert.HasMore, insert.NumberOfRecordsUpdated));
        Assert.Equal(new[] { "2" }, Texts(await service.ExecuteAsync("SELECT count(*) FROM job6", 0, 10)));
        // SHOW runs the same unpaged way and still returns its row.
        Assert.Equal(new[] { "on" }, Texts(await service.ExecuteAsync("SHOW standard_conforming_strings;", 0, 10)));

        var page = await service.ExecuteAsync(
            "SELECT true AS b, 42 AS i, 1.5::float8 AS d, 'x' AS s, NULL AS n, '\\x0102'::bytea AS blob, ARRAY[1, 2] AS arr, 1.50::numeric AS num", 0, 10);
        Assert.Equal(new[] { "b", "i", "d", "s", "n", "blob", "arr", "num" }, page.Result.Columns.Select(c => c.Name));
        var cells = Assert.Single(page.Result.Rows).Cells;
        Assert.Equal(new[] { CellKind.Bool, CellKind.Int, CellKind.Double, CellKind.String, CellKind.Null, CellKind.Blob, CellKind.Other, CellKind.String },
            cells.Select(c => c.Kind));
        // The array maps to Other, shown as "[1, 2]". The numeric value comes back as text,
        // keeping its trailing zero. Bytea shows only its length.
        Assert.Equal(new[] { "true", "42", "1.5", "x", "NULL", "<2 bytes>", "[1, 2]", "1.50" }, cells.Select(c => c.DisplayText));
    }

    [Fact]
    public async Task ExecuteAsync_HasMoreExactlyWhenAnotherRowExists()
    {
        using var service = _database.Open();
        // Four rows at two per page. Page 0 holds 1 and 2 with HasMore true; page 1 holds 3 and 4
        // with HasMore false, because no fifth row exists even though the page is full.
        var first = await service.ExecuteAsync("SELECT generate_series(1, 4) AS n;", 0, 2);
        var last = await service.ExecuteAsync("SELECT generate_series(1, 4) AS n;", 1, 2);

        Assert.Equal((true, true), (first.IsPaginated, first.HasMore));
        Assert.Equal(new[] { "1", "2" }, Texts(first));
        Assert.False(last.HasMore);
        Assert.Equal(new[] { "3", "4" }, Texts(last));
    }

    [Fact]
    public async Task TestConnectionAsync_ReachesTheDatabase()
    {
        using var service = _database.Open();
        await service.TestConnectionAsync();
    }

    [Fact]
    public async Task Schema_ListsTablesViewsFunctions_AndColumnsWithPrimaryKeys()
    {
        using var service = _database.Open();
        await service.ExecuteAsync("CREATE TABLE \"Job8\" (id int, code text, name text NOT NULL DEFAULT 'x', PRIMARY KEY (id, code))", 0, 1);
        await service.ExecuteAsync("CREATE VIEW job8_view AS SELECT id FROM \"Job8\"", 0, 1);
        await service.ExecuteAsync("CREATE FUNCTION job8_answer() RETURNS int LANGUAGE sql AS 'SELECT 42'", 0, 1);

        var tables = await service.ListTablesAsync();
        Assert.Contains(tables, t => t.Id == "public.Job8" && !t.IsView);
        Assert.Contains(tables, t => t.Id == "public.job8_view" && t.IsView);
        Assert.Contains(await service.ListFunctionsAsync(), f => f.Id == "public.job8_answer" && f.ReturnType == "integer");

        var columns = await service.DescribeColumnsAsync("public", "Job8");
        // The quoted name keeps its capital, both key columns count as primary key, and ordinals
        // run from 1 in table order.
        Assert.Equal(new[] { ("id", true, 1), ("code", true, 2), ("name", false, 3) }, columns.Select(c => (c.Name, c.IsPrimaryKey, c.Ordinal)));
        // The default comes back as PostgreSQL stores it, cast included.
        Assert.Equal((false, "'x'::text"), (columns[2].IsNullable, columns[2].DefaultValue));
    }

    [Fact]
    public async Task FailedCalls_SurfaceAsRdsDataException_WithTheDescribedMessage()
    {
        using var service = _database.Open();
        var error = await Assert.ThrowsAsync<RdsDataException>(() => service.ExecuteAsync("SELECT * FROM missing_table", 0, 10));
        // The fixed prefix is followed by the database's own message text.
        Assert.Equal("SQL / request error: relation \"missing_table\" does not exist", error.Message);

        using var nowhere = _database.Open("missing_database");
        // Opening a missing database raises a PostgreSQL error, so it gets the same prefix as a
        // bad statement.
        error = await Assert.ThrowsAsync<RdsDataException>(() => nowhere.TestConnectionAsync());
        Assert.Equal("SQL / request error: database \"missing_database\" does not exist", error.Message);
    }

    [Fact]
    public async Task EmptySql_IsRejectedBeforeAnyCall()
    {
        using var nowhere = _database.Open("missing_database");
        // Only whitespace and semicolons, so the statement is empty and is rejected before the
        // missing database is ever reached.
        var error = await Assert.ThrowsAsync<RdsDataException>(() => nowhere.ExecuteAsync(" ;\n ; ", 0, 10));
        Assert.Equal("Enter a SQL statement to run.", error.Message);
    }

    [Fact]
    public void Normalize_DropsTrailingSemicolons_AndIsReadQuery_MatchesReadKeywords()
    {
        // Surrounding whitespace and trailing semicolons go, but the semicolon inside the literal
        // stays.
        Assert.Equal("SELECT ';'", RdsDataService.Normalize("  SELECT ';' ; ;\n"));
        Assert.True(RdsDataService.IsReadQuery("  WITH t AS (SELECT 1) SELECT * FROM t"));
        Assert.True(RdsDataService.IsReadQuery("VALUES (1)"));
        Assert.False(RdsDataService.IsReadQuery("INSERT INTO t SELECT 1"));
    }

    [Fact]
    public void Describe_MapsDataApiErrorCodes()
    {
        static string Describe(string code, string message) => RdsDataService.Describe(new AmazonRDSDataServiceException(message, null!, code));

        // An empty BadRequestException message gives the generic sentence. Throttling replaces its
        // message with advice plus the code. An unknown code with no message gives the bare code,
        // and a non-AWS exception gives its own message.
        Assert.Equal("SQL / request error: the statement was rejected by the database.", Describe("BadRequestException", ""));
        Assert.StartsWith("Database unavailable", Describe("DatabaseUnavailableException", "paused"));
        Assert.Equal("Request throttled by AWS — reduce the rate and retry. (ThrottlingException)", Describe("ThrottlingException", "slow down"));
        Assert.Equal("NewKindOfException", Describe("NewKindOfException", ""));
        Assert.Equal("cancelled", RdsDataService.Describe(new OperationCanceledException("cancelled")));
    }

    [Fact]
    public void CellValue_DisplayTextAndStringValue()
    {
        // German culture would write 1.5 as "1,5", so the asserts show the cell text ignores the
        // current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Assert.Equal(("NULL", null), (CellValue.Null.DisplayText, CellValue.Null.StringValue));
        // A string "NULL" keeps StringValue "NULL", while the null cell's StringValue is null, so
        // the two stay distinct though both display NULL.
        Assert.Equal(("NULL", "NULL"), (CellValue.String("NULL").DisplayText, CellValue.String("NULL").StringValue));
        Assert.Equal(("1.5", "1.5"), (CellValue.Double(1.5).DisplayText, CellValue.Double(1.5).StringValue));
        Assert.Equal("<16 bytes>", CellValue.Blob(new byte[16]).StringValue);
    }
}
