/*
 * Holds connections, saved queries, history and drafts in memory, loading each once from its own
 * JSON file in the data directory when the store is built. Every method that changes a collection
 * then rewrites that collection's whole file through a temporary file. Credentials go to the
 * injected store and are memoised in a per-instance dictionary keyed by connection id. Deleting a
 * connection removes its cache entry, stored credentials and draft in one call.
 */
using RdsDataStudio.Core.Models;
using System.Text.Json;

namespace RdsDataStudio.Core.Services;

// All local persistence for the app: connections, saved queries, query
// history, and per-connection editor drafts, stored as JSON under the data
// directory. Credentials go through ICredentialStore and are never written
// to these files.
public sealed class AppStore
{
    private readonly string _dir;
    private readonly ICredentialStore _credentials;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Kept in memory only and holds only non-null results, so an id with nothing stored is asked
    /// of the store again on each LoadCredentials call.
    /// </summary>
    private readonly Dictionary<Guid, AwsSecretCredentials> _credentialCache = new();

    public List<ConnectionConfig> Connections { get; private set; } = new();
    public List<SavedQuery> SavedQueries { get; private set; } = new();
    public List<QueryHistoryItem> History { get; private set; } = new();
    public Dictionary<Guid, string> Drafts { get; private set; } = new(); // connectionId -> last editor text
    /// <summary>
    /// AddHistory trims to this count after each insert.
    /// </summary>
    public int MaxHistory { get; init; } = 300;

    public AppStore(string dataDirectory, ICredentialStore credentialStore)
    {
        _dir = dataDirectory;
        _credentials = credentialStore;
        Directory.CreateDirectory(_dir);
        // Load runs before the constructor returns, so every collection already reflects disk. A
        // missing or unreadable file gives an empty collection.
        Load();
    }

    private string PathFor(string name) => Path.Combine(_dir, name);

    private void Load()
    {
        Connections = Read<List<ConnectionConfig>>("connections.json") ?? new();
        SavedQueries = Read<List<SavedQuery>>("queries.json") ?? new();
        History = Read<List<QueryHistoryItem>>("history.json") ?? new();
        Drafts = Read<Dictionary<Guid, string>>("drafts.json") ?? new();
    }

    private T? Read<T>(string file)
    {
        var path = PathFor(file);
        // For these reference types default is null, which Load turns into an empty collection
        // through ??. A file holding JSON null ends the same way.
        if (!File.Exists(path)) return default;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), _json); }
        catch { return default; } // corrupt file -> start fresh rather than crash
    }

    private void Write(string file, object value)
    {
        var path = PathFor(file);
        // The full JSON is written to a side file before the move, so an interrupted write leaves
        // the earlier file in place instead of a half-written one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, _json));
        File.Move(tmp, path, overwrite: true);
    }

    public void SaveConnections() => Write("connections.json", Connections);
    public void SaveSavedQueries() => Write("queries.json", SavedQueries);
    public void SaveHistory() => Write("history.json", History);
    public void SaveDrafts() => Write("drafts.json", Drafts);

    // ── Connections ──────────────────────────────────────────────

    public void UpsertConnection(ConnectionConfig config)
    {
        // Matches by Id. An existing entry is replaced by the passed instance, otherwise the
        // config is appended, and then the whole list is saved.
        var i = Connections.FindIndex(c => c.Id == config.Id);
        if (i >= 0) Connections[i] = config; else Connections.Add(config);
        SaveConnections();
    }

    public void DeleteConnection(Guid id)
    {
        Connections.RemoveAll(c => c.Id == id);
        _credentialCache.Remove(id);
        // A failure in the credential store is swallowed, so the connection is still removed and
        // both files are still saved.
        try { _credentials.Delete(id); } catch { }
        Drafts.Remove(id);
        SaveConnections();
        SaveDrafts();
    }

    // ── Credentials ──────────────────────────────────────────────
    // LoadCredentials results are memoised so each stored item is read at
    // most once per app run; SaveCredentials writes the new value straight
    // through the cache.

    public void SaveCredentials(Guid connectionId, AwsSecretCredentials creds)
    {
        _credentials.Save(connectionId, creds);
        // The cache is set only after Save returns. If Save throws, the cache keeps its old value.
        _credentialCache[connectionId] = creds;
    }

    public AwsSecretCredentials? LoadCredentials(Guid connectionId)
    {
        // A cache hit returns the same instance that was stored, so all callers share one object
        // per connection.
        if (_credentialCache.TryGetValue(connectionId, out var cached)) return cached;
        var fetched = _credentials.Load(connectionId);
        if (fetched is not null) _credentialCache[connectionId] = fetched;
        return fetched;
    }

    // Loads the credentials of every connection not yet in the cache.
    public void PrimeCredentialCache()
    {
        foreach (var connection in Connections)
        {
            if (_credentialCache.ContainsKey(connection.Id)) continue;
            // Skipping cached ids avoids repeat reads. Ids with no stored credentials stay out of
            // the cache.
            var creds = _credentials.Load(connection.Id);
            if (creds is not null) _credentialCache[connection.Id] = creds;
        }
    }

    // ── Saved queries ────────────────────────────────────────────

    public void UpsertSavedQuery(SavedQuery query)
    {
        // Stamped before saving, so SavedQueriesFor lists the most recently upserted query first.
        query.UpdatedAt = DateTimeOffset.UtcNow;
        var i = SavedQueries.FindIndex(q => q.Id == query.Id);
        if (i >= 0) SavedQueries[i] = query; else SavedQueries.Add(query);
        SaveSavedQueries();
    }

    public void DeleteSavedQuery(Guid id)
    {
        SavedQueries.RemoveAll(q => q.Id == id);
        SaveSavedQueries();
    }

    public IReadOnlyList<SavedQuery> SavedQueriesFor(Guid connectionId)
        => SavedQueries.Where(q => q.ConnectionId == connectionId).OrderByDescending(q => q.UpdatedAt).ToList();

    // ── History ──────────────────────────────────────────────────

    public void AddHistory(QueryHistoryItem item)
    {
        History.Insert(0, item);
        // Example: with MaxHistory 300, the 301st insert leaves 301 items. Take keeps the first
        // 300 and drops the oldest, which sits at the end. This swaps in a new list, so any
        // reference to the old History list stops tracking changes.
        if (History.Count > MaxHistory) History = History.Take(MaxHistory).ToList();
        SaveHistory();
    }

    public void ClearHistory()
    {
        History.Clear();
        SaveHistory();
    }

    public IReadOnlyList<QueryHistoryItem> HistoryFor(Guid connectionId)
        => History.Where(h => h.ConnectionId == connectionId).ToList();

    // ── Drafts ───────────────────────────────────────────────────

    public string DraftFor(Guid connectionId) => Drafts.TryGetValue(connectionId, out var s) ? s : "";

    public void SetDraft(Guid connectionId, string sql)
    {
        // Each draft change rewrites drafts.json in full.
        Drafts[connectionId] = sql;
        SaveDrafts();
    }
}
