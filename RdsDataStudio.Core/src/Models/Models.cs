namespace RdsDataStudio.Core.Models;

// Plain data types shared by the whole app.

public sealed class ConnectionConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New Connection";
    public string Region { get; set; } = "eu-west-1";
    public string ClusterArn { get; set; } = "";
    public string SecretArn { get; set; } = "";
    public string Database { get; set; } = "";
    public string AccessKeyId { get; set; } = "";
    public string ColorName { get; set; } = "gray";
    /// <summary>
    /// All five fields must be non-empty; the secret key is checked separately through
    /// AwsSecretCredentials.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrEmpty(Region) && !string.IsNullOrEmpty(ClusterArn) &&
        !string.IsNullOrEmpty(SecretArn) && !string.IsNullOrEmpty(Database) && !string.IsNullOrEmpty(AccessKeyId);
}

// The secret access key for a connection. Kept apart from ConnectionConfig,
// so it is never written to the connections JSON file.
public sealed class AwsSecretCredentials
{
    public string SecretAccessKey { get; set; } = "";
    public string? SessionToken { get; set; } // optional, for STS session creds
    /// <summary>
    /// Only the secret key decides emptiness; a token without a key still counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(SecretAccessKey);
}

public sealed class DbTable
{
    public string Id => $"{Schema}.{Name}";
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = ""; // BASE TABLE | VIEW
    /// <summary>
    /// The match ignores case and accepts any kind containing VIEW.
    /// </summary>
    public bool IsView => Kind.ToUpperInvariant().Contains("VIEW");
    /// <summary>
    /// Each part is double-quoted so mixed-case or reserved names can be used in SQL; quotes inside
    /// the names are not escaped.
    /// </summary>
    public string QualifiedName => $"\"{Schema}\".\"{Name}\"";
}

public sealed class DbColumn
{
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "";
    public bool IsNullable { get; init; }
    public string? DefaultValue { get; init; }
    public int Ordinal { get; init; }
    /// <summary>
    /// Settable unlike the other members, so the primary-key flag can be changed after the column
    /// is built.
    /// </summary>
    public bool IsPrimaryKey { get; set; }
}

public sealed class DbFunction
{
    public string Id => $"{Schema}.{Name}";
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ReturnType { get; init; }
}
