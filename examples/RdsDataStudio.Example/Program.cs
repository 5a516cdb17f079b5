using RdsDataStudio.Core.Models;
using RdsDataStudio.Core.Services;
using RdsDataStudio.Example;

// Does with the core what the app does: a saved connection and its credentials, a connection
// test, the tables and views, one run paged through to the end, and the run kept in the history.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: RdsDataStudio.Example <data-dir> <database> \"<sql>\"");
    return 2;
}
var (dataDir, database, sql) = (args[0], args[1], args[2]);

var store = new AppStore(dataDir, new MemoryCredentialStore());
var connection = store.Connections.FirstOrDefault();
if (connection is null)
{
    // The stand-in reads only the database; the ARNs are placeholders.
    connection = new ConnectionConfig
    {
        Name = database,
        ClusterArn = "arn:aws:rds:eu-west-1:000000000000:cluster:example",
        SecretArn = "arn:aws:secretsmanager:eu-west-1:000000000000:secret:example",
        Database = database,
        AccessKeyId = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") ?? "example",
    };
    store.UpsertConnection(connection);
}
if (store.LoadCredentials(connection.Id) is not { IsEmpty: false })
    store.SaveCredentials(connection.Id, new AwsSecretCredentials
    {
        SecretAccessKey = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") ?? "example",
        SessionToken = Environment.GetEnvironmentVariable("AWS_SESSION_TOKEN"),
    });
var credentials = store.LoadCredentials(connection.Id)!;

try
{
    using var service = new RdsDataService(connection, credentials);
    await service.TestConnectionAsync();
    Console.WriteLine($"Connected to {connection.Name}. Tables and views:");
    foreach (var table in await service.ListTablesAsync())
        Console.WriteLine($"  {table.Id} ({table.Kind})");

    var item = new QueryHistoryItem { Sql = sql, ConnectionId = connection.Id };
    try
    {
        item.RowCount = await RunAsync(service, sql);
        item.Succeeded = true;
    }
    catch (RdsDataException ex)
    {
        item.ErrorMessage = ex.Message;
        Console.WriteLine(ex.Message);
    }
    store.AddHistory(item);
    Console.WriteLine($"History: {store.History.Count} item(s)");
    return item.Succeeded ? 0 : 1;
}
catch (RdsDataException ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}

// Prints every page of the rows a statement returns, or the rows it changed where it returns none;
// returns the row count.
static async Task<int> RunAsync(RdsDataService service, string sql)
{
    int rows = 0;
    for (int page = 0; ; page++)
    {
        var result = await service.ExecuteAsync(sql, page, 100);
        if (!result.IsPaginated && result.Result.Columns.Count == 0)
        {
            Console.WriteLine($"{result.NumberOfRecordsUpdated} row(s) changed");
            return (int)result.NumberOfRecordsUpdated;
        }
        if (page == 0) Console.WriteLine(string.Join(" | ", result.Result.Columns.Select(c => c.Name)));
        foreach (var row in result.Result.Rows)
            Console.WriteLine(string.Join(" | ", row.Cells.Select(c => c.DisplayText)));
        rows += result.Result.Rows.Count;
        if (!result.HasMore) return rows;
    }
}
