using RdsDataStudio.Core.Models;
using RdsDataStudio.Core.Services;

namespace RdsDataStudio.Example;

/// <summary>
/// Keeps credentials in memory for one run; the app hands AppStore its WindowsCredentialStore
/// (DPAPI), which needs Windows.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    private readonly Dictionary<Guid, AwsSecretCredentials> _items = new();

    public void Save(Guid connectionId, AwsSecretCredentials credentials) => _items[connectionId] = credentials;
    public AwsSecretCredentials? Load(Guid connectionId) => _items.GetValueOrDefault(connectionId);
    public void Delete(Guid connectionId) => _items.Remove(connectionId);
}
