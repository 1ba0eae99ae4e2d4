/*
 * Keeps a string-to-string map in a JSON file, with keys in plain text and each value stored as a
 * DPAPI-protected Base64 string. Every call reloads the whole file under a per-instance lock, and
 * changes write it back.
 */
using System.Runtime.Versioning;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Security;

/// <summary>
/// Values protected with DPAPI, kept in %LocalAppData%/OverlayOS/secure-storage.json.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SecureStorageService : ISecureStorage
{
    private readonly IDataProtectionService _protection = new DpapiDataProtectionService();
    private readonly UserDataFile<Dictionary<string, string>> _file = new("secure-storage.json");
    private readonly object _lock = new();

    public void Set(string key, string value)
    {
        lock (_lock)
        {
            var values = _file.Load();
            values[key] = _protection.ProtectString(value);
            _file.Save(values);
        }
    }

    public bool TryGet(string key, out string? value)
    {
        lock (_lock)
        {
            // An absent key gives null and false. A stored value that cannot be decoded throws
            // from UnprotectString rather than returning false.
            value = _file.Load().TryGetValue(key, out var stored) ? _protection.UnprotectString(stored) : null;
            return value is not null;
        }
    }

    public void Remove(string key)
    {
        lock (_lock)
        {
            var values = _file.Load();
            // The file is rewritten only when the key existed.
            if (values.Remove(key))
            {
                _file.Save(values);
            }
        }
    }
}
