/*
 * Each test gets its own empty temporary data directory, removed when the instance is disposed.
 * All stores that a test opens share one in-memory credential store, so a store reopened from disk
 * still finds the keys saved earlier. Two tests build AppStore themselves: one to set MaxHistory,
 * one to give it a credential store whose Delete throws.
 */
using RdsDataStudio.Core.Models;
using RdsDataStudio.Core.Services;
using RdsDataStudio.Example;

namespace RdsDataStudio.Core.Tests;

// Jobs 1 to 5 through AppStore, each checked again on a store reopened from the same directory.
public sealed class AppStoreTests : IDisposable
{
    /// <summary>
    /// A new instance is built for each test, so each test's Guid names a different directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rdsds-tests-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryCredentialStore _keys = new();

    /// <summary>
    /// A fresh store over the same directory and the same _keys, as when the app is launched again.
    /// </summary>
    private AppStore Open() => new(_dir, _keys);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Connections_AreAddedEditedAndDeleted()
    {
        var store = Open();
        var prod = new ConnectionConfig { Name = "prod" };
        var dev = new ConnectionConfig { Name = "dev" };
        store.UpsertConnection(prod);
        store.UpsertConnection(dev);
        // This has the same Id as prod, so it replaces prod rather than adding a third entry;
        // after dev is deleted, exactly one entry remains, carrying the new name and colour.
        store.UpsertConnection(new ConnectionConfig { Id = prod.Id, Name = "production", ColorName = "red" });
        store.DeleteConnection(dev.Id);

        var kept = Assert.Single(Open().Connections);
        Assert.Equal((prod.Id, "production", "red"), (kept.Id, kept.Name, kept.ColorName));
    }

    [Fact]
    public void Credentials_GoThroughTheStoreAndCache_NeverIntoJson_AndAreDeletedWithTheConnection()
    {
        var store = Open();
        var connection = new ConnectionConfig();
        store.UpsertConnection(connection);
        var secret = new AwsSecretCredentials { SecretAccessKey = "secret-key-1", SessionToken = "session-token-1" };
        store.SaveCredentials(connection.Id, secret);

        var launched = Open();
        launched.PrimeCredentialCache();
        // The key is removed from the credential store directly, so the successful load below can
        // only come from the cache primed at start.
        _keys.Delete(connection.Id);
        Assert.Equal("session-token-1", launched.LoadCredentials(connection.Id)?.SessionToken);
        Assert.DoesNotContain(Directory.GetFiles(_dir).Select(File.ReadAllText), text => text.Contains("secret-key-1") || text.Contains("session-token-1"));

        // Saved again because the key was removed from _keys above; the delete then has something
        // to clear in both the credential store and the cache.
        store.SaveCredentials(connection.Id, secret);
        store.DeleteConnection(connection.Id);
        Assert.Null(_keys.Load(connection.Id));
        Assert.Null(store.LoadCredentials(connection.Id));
    }

    [Fact]
    public void SavedQueries_AreListedPerConnectionNewestEditedFirst_AndDeleted()
    {
        var store = Open();
        var connectionId = Guid.NewGuid();
        var first = new SavedQuery { ConnectionId = connectionId, Name = "first", Sql = "SELECT 1" };
        var second = new SavedQuery { ConnectionId = connectionId, Name = "second", Sql = "SELECT 2" };
        store.UpsertSavedQuery(first);
        store.UpsertSavedQuery(second);
        store.UpsertSavedQuery(new SavedQuery { ConnectionId = Guid.NewGuid(), Name = "elsewhere" });
        // Saving first again gives it the newest UpdatedAt, so it is listed ahead of second, and
        // the query on another connection is left out.
        first.Sql = "SELECT 11";
        store.UpsertSavedQuery(first);

        Assert.Equal(new[] { "first", "second" }, Open().SavedQueriesFor(connectionId).Select(q => q.Name));
        store.DeleteSavedQuery(first.Id);
        Assert.Equal("second", Assert.Single(Open().SavedQueriesFor(connectionId)).Name);
    }

    [Fact]
    public void History_IsNewestFirst_CappedAtMaxHistory_ListedPerConnection_AndCleared()
    {
        // Newest first, the adds give 4, 3, 2, 1. The cap of 3 drops SELECT 1, and filtering by
        // connectionId drops SELECT 4, which leaves SELECT 3 then SELECT 2. The reopened stores
        // read the file this store wrote.
        var store = new AppStore(_dir, _keys) { MaxHistory = 3 };
        var connectionId = Guid.NewGuid();
        foreach (var n in new[] { 1, 2, 3 })
            store.AddHistory(new QueryHistoryItem { Sql = $"SELECT {n}", ConnectionId = connectionId, Succeeded = true });
        store.AddHistory(new QueryHistoryItem { Sql = "SELECT 4", ConnectionId = Guid.NewGuid() });

        Assert.Equal(3, Open().History.Count);
        Assert.Equal(new[] { "SELECT 3", "SELECT 2" }, Open().HistoryFor(connectionId).Select(h => h.Sql));
        store.ClearHistory();
        Assert.Empty(Open().History);
    }

    [Fact]
    public void Drafts_AreKeptPerConnection()
    {
        var store = Open();
        var a = Guid.NewGuid();
        store.SetDraft(a, "SELECT 1");
        store.SetDraft(Guid.NewGuid(), "SELECT 2");
        store.SetDraft(a, "SELECT 3");

        Assert.Equal("SELECT 3", Open().DraftFor(a));
        // A connection with no draft gives an empty string, not null.
        Assert.Equal("", Open().DraftFor(Guid.NewGuid()));
    }

    [Fact]
    public void DamagedJsonFile_LoadsAsEmpty_AndIsOverwrittenOnSave()
    {
        Directory.CreateDirectory(_dir);
        // A cut-off JSON array; the store must open on it without throwing.
        File.WriteAllText(Path.Combine(_dir, "connections.json"), "[{\"id\": ");
        var store = Open();
        Assert.Empty(store.Connections);

        store.UpsertConnection(new ConnectionConfig { Name = "fresh" });
        Assert.Equal("fresh", Assert.Single(Open().Connections).Name);
    }

    [Fact]
    public void DeleteConnection_GoesOnWhenTheCredentialStoreThrows()
    {
        // Delete throws on this credential store, yet the connection and its draft must still be
        // gone on reopening.
        var store = new AppStore(_dir, new FailingCredentialStore());
        var connection = new ConnectionConfig();
        store.UpsertConnection(connection);
        store.SetDraft(connection.Id, "SELECT 1");

        store.DeleteConnection(connection.Id);

        var reopened = new AppStore(_dir, new FailingCredentialStore());
        Assert.Empty(reopened.Connections);
        Assert.Equal("", reopened.DraftFor(connection.Id));
    }

    private sealed class FailingCredentialStore : ICredentialStore
    {
        public void Save(Guid connectionId, AwsSecretCredentials credentials) { }
        public AwsSecretCredentials? Load(Guid connectionId) => null;
        public void Delete(Guid connectionId) => throw new IOException("credential store is locked");
    }
}
