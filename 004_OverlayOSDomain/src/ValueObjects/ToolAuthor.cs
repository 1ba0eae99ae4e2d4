namespace OverlayOS.Domain.ValueObjects;

/// <summary>
/// The author of a tool package.
/// </summary>
public sealed record ToolAuthor
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ToolAuthor"/> class.
    /// </summary>
    public ToolAuthor(string name, string? url = null, string? email = null)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Unknown" : name.Trim();
        Url = url;
        Email = email;
    }

    /// <summary>Gets the author's name.</summary>
    public string Name { get; private init; }

    /// <summary>Gets the author's web address.</summary>
    public string? Url { get; private init; }

    /// <summary>Gets the author's e-mail address.</summary>
    public string? Email { get; private init; }

    /// <summary>Gets the author used when a package names none.</summary>
    public static ToolAuthor Unknown { get; } = new("Unknown");

    /// <summary>Gets the author of the tools shipped with the app.</summary>
    public static ToolAuthor BuiltIn { get; } = new("OverlayOS");
}
