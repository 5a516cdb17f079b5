using System;

namespace RdsDataStudio.Core.Models;

/// <summary>
/// A named query kept per connection; AppStore sets UpdatedAt on each save.
/// </summary>
public sealed class SavedQuery
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConnectionId { get; set; }
    public string Name { get; set; } = "";
    public string Sql { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
