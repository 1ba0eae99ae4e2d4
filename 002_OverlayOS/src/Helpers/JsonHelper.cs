using System.Text.Json;
using System.Text.Json.Serialization;

namespace OverlayOS.Helpers;

/// <summary>
/// Provides consistent JSON serialization and deserialization with standard options.
/// </summary>
public static class JsonHelper
{
    /// <summary>
    /// One shared options instance. System.Text.Json makes it read-only after first use, so it must
    /// not be changed afterwards.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Serializes an object to JSON string with standard options.
    /// </summary>
    /// <typeparam name="T">The type of object to serialize.</typeparam>
    /// <param name="obj">The object to serialize.</param>
    /// <returns>JSON string representation.</returns>
    public static string Serialize<T>(T obj)
    {
        return JsonSerializer.Serialize(obj, _options);
    }

    /// <summary>
    /// Deserializes a JSON string to an object with standard options.
    /// </summary>
    /// <typeparam name="T">The type to deserialize to.</typeparam>
    /// <param name="json">The JSON string to deserialize.</param>
    /// <returns>The deserialized object or null if deserialization fails or json is empty.</returns>
    public static T? Deserialize<T>(string json)
    {
        // Null, empty or whitespace input returns default without calling the serializer.
        if (string.IsNullOrWhiteSpace(json))
            return default;

        try
        {
            return JsonSerializer.Deserialize<T>(json, _options);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
