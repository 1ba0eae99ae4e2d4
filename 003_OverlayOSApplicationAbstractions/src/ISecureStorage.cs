namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for secure storage operations.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Stores a value securely.
    /// </summary>
    void Set(string key, string value);

    /// <summary>
    /// Retrieves a value securely.
    /// </summary>
    bool TryGet(string key, out string? value);

    /// <summary>
    /// Removes a stored value.
    /// </summary>
    void Remove(string key);
}
