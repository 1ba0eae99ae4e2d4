using System.Text.Json;

namespace OverlayOS.Services;

/// <summary>
/// What is needed to reopen a tool window at its place, kept as JSON in ToolInstance.SettingsJson.
/// </summary>
public sealed class ToolRestoreData
{
    /// <summary>Gets or sets the tool's folder; blank when unknown.</summary>
    public string InstallPath { get; set; } = string.Empty;

    /// <summary>Gets or sets the entry DLL, relative to the folder.</summary>
    public string EntryFile { get; set; } = string.Empty;

    /// <summary>Gets or sets the display name.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Gets or sets the window's left edge.</summary>
    public double PixelLeft { get; set; }

    /// <summary>Gets or sets the window's top edge.</summary>
    public double PixelTop { get; set; }

    /// <summary>Gets or sets the window's width.</summary>
    public double PixelWidth { get; set; }

    /// <summary>Gets or sets the window's height.</summary>
    public double PixelHeight { get; set; }

    /// <summary>Writes this data as JSON.</summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Reads the data back; null for missing or unreadable JSON.</summary>
    public static ToolRestoreData? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ToolRestoreData>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
