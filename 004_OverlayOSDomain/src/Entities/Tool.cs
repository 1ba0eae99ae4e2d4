namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a tool type that tool instances refer to.
/// </summary>
public class Tool
{
    /// <summary>
    /// Gets the unique identifier.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the tool key.
    /// </summary>
    public string Key { get; private set; } = null!;

    /// <summary>
    /// Gets the display name.
    /// </summary>
    public string Name { get; private set; } = null!;

    /// <summary>
    /// Gets whether the tool is installed.
    /// </summary>
    public bool IsInstalled { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private Tool()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tool"/> class.
    /// </summary>
    public Tool(Guid id, string key, string name, bool isInstalled)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Tool key is required.", nameof(key));
        }

        Id = id;
        Key = key;
        Name = string.IsNullOrWhiteSpace(name) ? key : name;
        IsInstalled = isInstalled;
    }
}
