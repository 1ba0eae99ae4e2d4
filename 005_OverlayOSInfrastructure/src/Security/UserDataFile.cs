/*
 * Reads and writes one JSON-serialized value per file name under the local application data
 * folder, with the path fixed at construction. Load never creates the file, and a read failure is
 * logged and gives a new T. Save creates the folder when needed and overwrites the whole file.
 */
using System.Text.Json;

namespace OverlayOS.Infrastructure.Security;

/// <summary>
/// A JSON file under %LocalAppData%/OverlayOS holding one value; a missing or unreadable file
/// reads as the default.
/// </summary>
internal sealed class UserDataFile<T>(string fileName) where T : new()
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OverlayOS", fileName);

    public T Load()
    {
        try
        {
            // A file holding the JSON literal null also gives a new T.
            return File.Exists(Path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path)) ?? new T() : new T();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "Could not read {Path}", Path);
            return new T();
        }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(value, Options));
    }
}
