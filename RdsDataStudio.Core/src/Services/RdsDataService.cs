/*
 * Wraps one RDS Data API client, built from a connection's config and its secret key, and runs SQL
 * against the configured cluster, secret and database. ExecuteAsync normalises a statement. It
 * wraps read statements in a LIMIT/OFFSET subquery that asks for one extra row, then maps the
 * response into a QueryPage. The schema listing methods run fixed information_schema queries
 * through RawRowsAsync and build model objects by column position. Both execution paths turn any
 * exception into an RdsDataException whose text comes from Describe. Fields become CellValues
 * through MapField, with arrays rendered as bracketed text.
 */
using Amazon;
using Amazon.RDSDataService;
using Amazon.RDSDataService.Model;
using Amazon.Runtime;
using RdsDataStudio.Core.Models;
using System.Text;

namespace RdsDataStudio.Core.Services;

// Thin typed wrapper over the RDS Data API (AmazonRDSDataServiceClient).
// Failed AWS calls surface as RdsDataException with a user-facing message;
// raw AWS error codes never reach the UI directly.
//
// Result sets are capped by the Data API at 1 MB per call, so ExecuteAsync
// uses LIMIT/OFFSET pagination with a one-row look-ahead to know whether
// more pages exist.
public sealed class RdsDataException : Exception
{
    public RdsDataException(string message) : base(message) { }
}

public sealed class RdsDataService : IDisposable
{
    public const int MaxRowsPerCall = 1_000;

    private readonly ConnectionConfig _config;
    private readonly AmazonRDSDataServiceClient _client;

    public RdsDataService(ConnectionConfig config, AwsSecretCredentials credentials)
    {
        _config = config;
        try
        {
            // The access key id comes from the config, while the secret and token come from the
            // separate credentials object. A null or empty token selects plain key-pair
            // credentials, and any other token selects session credentials.
            AWSCredentials awsCredentials = string.IsNullOrEmpty(credentials.SessionToken)
                ? new BasicAWSCredentials(config.AccessKeyId, credentials.SecretAccessKey)
                : new SessionAWSCredentials(config.AccessKeyId, credentials.SecretAccessKey, credentials.SessionToken);
            // Any exception raised while building the credentials, the region or the client is
            // rewrapped below, so callers deal with a single exception type.
            var region = RegionEndpoint.GetBySystemName(config.Region);
            _client = new AmazonRDSDataServiceClient(awsCredentials, region);
        }
        catch (Exception ex)
        {
            throw new RdsDataException("Couldn't initialise AWS client: " + ex.Message);
        }
    }

    // ── Query execution ──────────────────────────────────────────

    // Server-side LIMIT/OFFSET pagination. Only read statements are wrapped
    // as a subquery; everything else runs as written.
    public async Task<QueryPage> ExecuteAsync(string sql, int page, int pageSize, CancellationToken ct = default)
    {
        var normalized = Normalize(sql);
        // Input that is only whitespace and semicolons, such as " ; ; ", normalises to empty and
        // is rejected before any network call.
        if (normalized.Length == 0) throw new RdsDataException("Enter a SQL statement to run.");

        bool paginate = IsReadQuery(normalized);
        string wrapped;
        if (paginate)
        {
            // Pages are zero-based. For page 2 with pageSize 50 this gives OFFSET 100 and LIMIT
            // 51.
            int offset = page * pageSize;
            // The extra row in LIMIT is the look-ahead. It is never shown and only tells whether
            // another page exists.
            wrapped = $"SELECT * FROM ({normalized}) AS _rdsds_page LIMIT {pageSize + 1} OFFSET {offset}";
        }
        else wrapped = normalized;

        ExecuteStatementResponse response;
        try
        {
            response = await _client.ExecuteStatementAsync(new ExecuteStatementRequest
            {
                Database = _config.Database,
                IncludeResultMetadata = true,
                ResourceArn = _config.ClusterArn,
                SecretArn = _config.SecretArn,
                Sql = wrapped
            }, ct);
        }
        catch (Exception ex) { throw new RdsDataException(Describe(ex)); }

        // Result metadata was requested, so labels and type names come back. Null metadata yields
        // an empty column list.
        var columns = MapColumns(response.ColumnMetadata);
        var records = response.Records ?? new List<List<Field>>();

        bool hasMore = false;
        // Example: pageSize 50 and 51 records returned, so hasMore becomes true and the 51st
        // record is dropped. With 50 or fewer records, hasMore stays false. Unwrapped statements
        // never set it.
        if (paginate && records.Count > pageSize)
        {
            hasMore = true;
            records = records.Take(pageSize).ToList();
        }

        var rows = records.Select(r => new QueryRow(r.Select(MapField).ToList())).ToList();
        return new QueryPage
        {
            Result = new QueryResult(columns, rows),
            Page = page,
            PageSize = pageSize,
            HasMore = hasMore,
            IsPaginated = paginate,
            NumberOfRecordsUpdated = response.NumberOfRecordsUpdated ?? 0
        };
    }

    // ── Connectivity ─────────────────────────────────────────────

    public async Task TestConnectionAsync(CancellationToken ct = default)
        => await RawRowsAsync("SELECT 1", ct);

    // ── Schema introspection ─────────────────────────────────────

    public async Task<List<DbTable>> ListTablesAsync(CancellationToken ct = default)
    {
        // System schemas are excluded, and rows come back ordered by schema, then name.
        var rows = await RawRowsAsync(
            "SELECT table_schema, table_name, table_type\n" +
            "FROM information_schema.tables\n" +
            "WHERE table_schema NOT IN ('pg_catalog', 'information_schema')\n" +
            "ORDER BY table_schema, table_name", ct);
        var tables = new List<DbTable>();
        foreach (var r in rows)
        {
            // Short rows are skipped instead of being indexed past their end. Null strings become
            // empty.
            if (r.Count < 3) continue;
            tables.Add(new DbTable { Schema = r[0].StringValue ?? "", Name = r[1].StringValue ?? "", Kind = r[2].StringValue ?? "" });
        }
        return tables;
    }

    public async Task<List<DbFunction>> ListFunctionsAsync(CancellationToken ct = default)
    {
        var rows = await RawRowsAsync(
            "SELECT routine_schema, routine_name, data_type\n" +
            "FROM information_schema.routines\n" +
            "WHERE routine_schema NOT IN ('pg_catalog', 'information_schema')\n" +
            "ORDER BY routine_schema, routine_name", ct);
        var fns = new List<DbFunction>();
        foreach (var r in rows)
        {
            if (r.Count < 2) continue;
            // ReturnType stays null when the third cell is absent or its string value is null.
            fns.Add(new DbFunction { Schema = r[0].StringValue ?? "", Name = r[1].StringValue ?? "", ReturnType = r.Count > 2 ? r[2].StringValue : null });
        }
        return fns;
    }

    public async Task<List<DbColumn>> DescribeColumnsAsync(string schema, string table, CancellationToken ct = default)
    {
        // Escape doubles single quotes, so the names can be placed inside the quoted literals
        // below.
        string s = Escape(schema), t = Escape(table);
        var columnRows = await RawRowsAsync(
            "SELECT column_name, data_type, is_nullable, column_default, ordinal_position\n" +
            "FROM information_schema.columns\n" +
            $"WHERE table_schema = '{s}' AND table_name = '{t}'\n" +
            "ORDER BY ordinal_position", ct);

        // Primary key columns come from a second query that joins constraints to their key columns
        // by constraint name and schema, keeping only PRIMARY KEY constraints.
        var pkSql =
            "SELECT kcu.column_name\n" +
            "FROM information_schema.table_constraints tc\n" +
            "JOIN information_schema.key_column_usage kcu\n" +
            "  ON tc.constraint_name = kcu.constraint_name\n" +
            " AND tc.table_schema = kcu.table_schema\n" +
            "WHERE tc.constraint_type = 'PRIMARY KEY'\n" +
            $"  AND tc.table_schema = '{s}' AND tc.table_name = '{t}'";
        var pkRows = await RawRowsAsync(pkSql, ct);
        // A name set lets each column test its primary key status directly. Rows with a null name
        // are left out.
        var pk = pkRows.Where(r => r.Count > 0 && r[0].StringValue != null).Select(r => r[0].StringValue!).ToHashSet();

        var cols = new List<DbColumn>();
        foreach (var r in columnRows)
        {
            if (r.Count < 5) continue;
            var name = r[0].StringValue ?? "";
            // The ordinal is parsed from the cell's DisplayText. A failed parse leaves ord at 0.
            int.TryParse(r[4].DisplayText, out int ord);
            cols.Add(new DbColumn
            {
                Name = name,
                DataType = r[1].StringValue ?? "",
                IsNullable = (r[2].StringValue ?? "YES").ToUpperInvariant() == "YES",
                DefaultValue = r[3].StringValue,
                Ordinal = ord,
                IsPrimaryKey = pk.Contains(name)
            });
        }
        return cols;
    }

    // Raw (unpaginated) execution used by schema introspection — these are
    // small metadata queries that fit in one call.
    private async Task<List<List<CellValue>>> RawRowsAsync(string sql, CancellationToken ct)
    {
        ExecuteStatementResponse response;
        try
        {
            // Metadata is not requested, because every caller reads cells by position.
            response = await _client.ExecuteStatementAsync(new ExecuteStatementRequest
            {
                Database = _config.Database,
                IncludeResultMetadata = false,
                ResourceArn = _config.ClusterArn,
                SecretArn = _config.SecretArn,
                Sql = sql
            }, ct);
        }
        catch (Exception ex) { throw new RdsDataException(Describe(ex)); }

        // Null Records gives an empty list.
        return (response.Records ?? new List<List<Field>>())
            .Select(r => r.Select(MapField).ToList()).ToList();
    }

    // ── Value encoding ───────────────────────────────────────────

    // Escape a string for embedding in a SQL string literal.
    public static string Escape(string value) => value.Replace("'", "''");

    // Strip trailing semicolons so appended LIMIT/OFFSET clauses stay valid.
    public static string Normalize(string sql)
    {
        // Example: "SELECT 1 ; ;" trims to "SELECT 1 ;" and then to "SELECT 1", repeating until no
        // semicolon ends the string.
        var s = sql.Trim();
        while (s.EndsWith(';')) s = s[..^1].Trim();
        return s;
    }

    // Whether a statement is read-only and should be wrapped for pagination.
    public static bool IsReadQuery(string statement)
    {
        // Only the leading keyword is checked, ignoring case. "EXPLAIN SELECT 1" starts with none
        // of these words, so it runs unwrapped.
        var s = statement.TrimStart().ToLowerInvariant();
        return s.StartsWith("select") || s.StartsWith("with") || s.StartsWith("values") || s.StartsWith("table");
    }

    // ── Result mapping ───────────────────────────────────────────

    private static List<QueryColumn> MapColumns(List<ColumnMetadata>? metadata)
    {
        if (metadata is null) return new();
        return metadata.Select((m, i) =>
        {
            // The label is preferred over the name. When both are empty the column is named by its
            // 1-based position, so the third column becomes column_3.
            var label = !string.IsNullOrEmpty(m.Label) ? m.Label! :
                        !string.IsNullOrEmpty(m.Name) ? m.Name! : $"column_{i + 1}";
            return new QueryColumn(label, m.TypeName);
        }).ToList();
    }

    private static CellValue MapField(Field field)
    {
        // Checks run in a fixed order with IsNull first. A field with no recognised value also
        // maps to Null.
        if (field.IsNull == true) return CellValue.Null;
        if (field.BooleanValue is bool b) return CellValue.Bool(b);
        if (field.LongValue is long l) return CellValue.Int(l);
        if (field.DoubleValue is double d) return CellValue.Double(d);
        if (field.StringValue is string s) return CellValue.String(s);
        // ToArray copies the stream's entire contents whatever its current position.
        if (field.BlobValue is MemoryStream ms)
            return CellValue.Blob(ms.ToArray());
        if (field.ArrayValue is ArrayValue arr) return CellValue.Other(DescribeArray(arr));
        return CellValue.Null;
    }

    private static string DescribeArray(ArrayValue array)
    {
        // Only the first non-empty element list is printed. An empty array gives "[]", and nested
        // arrays recurse, for example "[[1, 2], [3]]".
        var parts = new StringBuilder("[");
        if (array.StringValues?.Any() == true) parts.Append(string.Join(", ", array.StringValues));
        else if (array.LongValues?.Any() == true) parts.Append(string.Join(", ", array.LongValues));
        else if (array.DoubleValues?.Any() == true) parts.Append(string.Join(", ", array.DoubleValues));
        else if (array.BooleanValues?.Any() == true) parts.Append(string.Join(", ", array.BooleanValues));
        else if (array.ArrayValues?.Any() == true) parts.Append(string.Join(", ", array.ArrayValues.Select(DescribeArray)));
        parts.Append(']');
        return parts.ToString();
    }

    // ── AWS error mapping ────────────────────────────────────────

    public static string Describe(Exception error)
    {
        if (error is AmazonRDSDataServiceException aws)
        {
            // The error code picks the prefix text. The AWS message is appended, and some codes
            // fall back to a default hint when the message is empty.
            var code = aws.ErrorCode ?? "";
            var msg = aws.Message ?? "";
            // For codes not listed, any code containing "Throttl" gets a retry hint. Otherwise the
            // message is used, then the code, then generic text.
            return code switch
            {
                "BadRequestException" => "SQL / request error: " + (msg.Length > 0 ? msg : "the statement was rejected by the database."),
                "AccessDeniedException" => "Access denied: " + (msg.Length > 0 ? msg : "the IAM identity lacks rds-data permissions."),
                "ForbiddenException" => "Forbidden: " + (msg.Length > 0 ? msg : "credentials are invalid or the Data API is not accessible."),
                "HttpEndpointNotEnabledException" => "The RDS Data API (HTTP endpoint) is not enabled on this cluster. " + msg,
                "DatabaseUnavailableException" => "Database unavailable — the cluster may be paused or resuming. " + msg,
                "DatabaseErrorException" => "Database error: " + msg,
                "SecretsErrorException" => "Secrets Manager error: " + (msg.Length > 0 ? msg : "check the secret ARN and its permissions."),
                "StatementTimeoutException" => "Statement timed out: " + msg,
                "NotFoundException" => "Not found: " + (msg.Length > 0 ? msg : "check the cluster ARN, secret ARN, or transaction id."),
                _ => code.Contains("Throttl", StringComparison.OrdinalIgnoreCase)
                        ? "Request throttled by AWS — reduce the rate and retry. (" + code + ")"
                        : msg.Length > 0 ? msg : (code.Length > 0 ? code : "AWS request failed."),
            };
        }
        // Exceptions from outside the Data API, including cancellation, pass through with their
        // own message.
        return error.Message;
    }

    public void Dispose()
    {
        // The client belongs to this instance, so the service can't be used after disposal.
        _client.Dispose();
    }
}
