/*
 * Records one executed SQL statement: when it ran, whether it succeeded, and its row count or
 * error message.
 */
using System;

namespace RdsDataStudio.Core.Models;

public sealed class QueryHistoryItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Sql { get; set; } = "";
    public DateTimeOffset RanAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Nullable, so an entry can exist without a connection.
    /// </summary>
    public Guid? ConnectionId { get; set; }
    public bool Succeeded { get; set; }
    public int? RowCount { get; set; }
    public string? ErrorMessage { get; set; }
}
