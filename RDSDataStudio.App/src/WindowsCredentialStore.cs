/*
 * Keeps each connection's AWS credentials in one file per connection id, serialized to JSON and
 * DPAPI-encrypted for the current Windows user with fixed entropy. Load returns null for a missing
 * or unreadable file, and Delete ignores errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RdsDataStudio.Core.Models;

namespace RDSDataStudio.App;

/// <summary>
/// <see cref="RdsDataStudio.Core.Services.ICredentialStore"/> for the WinUI host: credentials are
/// DPAPI-encrypted (per-user scope) at rest under the app data dir.
/// </summary>
public sealed class WindowsCredentialStore : RdsDataStudio.Core.Services.ICredentialStore
{
    /// <summary>
    /// Changing these bytes makes every previously saved file fail to unprotect, so Load returns
    /// null for it.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RDSDataStudio.secrets.v1");
    private readonly string _dir;

    public WindowsCredentialStore(string dataDirectory)
    {
        _dir = Path.Combine(dataDirectory, "secrets");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens.
    /// </summary>
    private string PathFor(Guid connectionId) => Path.Combine(_dir, connectionId.ToString("N") + ".bin");

    public void Save(Guid connectionId, AwsSecretCredentials credentials)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(credentials);
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        // WriteAllBytes replaces any existing file for this id.
        File.WriteAllBytes(PathFor(connectionId), protectedBytes);
    }

    public AwsSecretCredentials? Load(Guid connectionId)
    {
        var path = PathFor(connectionId);
        if (!File.Exists(path)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AwsSecretCredentials>(plain);
        }
        catch
        {
            // Corrupt or foreign-protected blob: treat as not configured.
            return null;
        }
    }

    public void Delete(Guid connectionId)
    {
        try { File.Delete(PathFor(connectionId)); } catch { /* already gone is fine */ }
    }
}
