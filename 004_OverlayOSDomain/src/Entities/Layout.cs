namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a named arrangement of tool instances.
/// </summary>
public class Layout
{
    /// <summary>
    /// Gets the unique identifier.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the layout name.
    /// </summary>
    public string Name { get; private set; } = null!;

    /// <summary>
    /// Gets whether this is the default layout.
    /// </summary>
    public bool IsDefault { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private Layout()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Layout"/> class.
    /// </summary>
    public Layout(Guid id, string name, bool isDefault)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Layout name is required.", nameof(name));
        }

        Id = id;
        Name = name.Trim();
        IsDefault = isDefault;
    }
}
