using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a tool instance placed on a specific layout.
/// </summary>
public class ToolInstance
{
    /// <summary>
    /// Gets the unique identifier for this tool instance.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the reference to the tool type.
    /// </summary>
    public Guid ToolId { get; private set; }

    /// <summary>
    /// Gets the layout this instance belongs to.
    /// </summary>
    public Guid LayoutId { get; private set; }

    /// <summary>
    /// Gets the position of this tool instance.
    /// </summary>
    public ToolPosition Position { get; private set; } = null!;

    /// <summary>
    /// Gets the size of this tool instance.
    /// </summary>
    public ToolSize Size { get; private set; } = null!;

    /// <summary>
    /// Gets whether this tool is visible.
    /// </summary>
    public bool IsVisible { get; private set; }

    /// <summary>
    /// Gets whether this tool is locked (cannot be moved/resized).
    /// </summary>
    public bool IsLocked { get; private set; }

    /// <summary>
    /// Gets the instance-specific settings (JSON blob).
    /// </summary>
    public string? SettingsJson { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private ToolInstance()
    {
        // Placeholder values so a materialized entity never holds null value objects; the stored
        // position and size replace them on load.
        Position = new ToolPosition(0, 0);
        Size = new ToolSize(1, 1);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ToolInstance"/> class.
    /// </summary>
    /// <param name="id">The unique identifier.</param>
    /// <param name="toolId">The tool type identifier.</param>
    /// <param name="layoutId">The layout identifier.</param>
    /// <param name="position">The initial position.</param>
    /// <param name="size">The initial size.</param>
    /// <param name="options">Additional options.</param>
    public ToolInstance(
        Guid id,
        Guid toolId,
        Guid layoutId,
        ToolPosition position,
        ToolSize size,
        ToolInstanceOptions? options = null)
    {
        // Only the tool and layout ids are checked; an empty instance id is accepted, and position
        // and size are taken as given.
        if (toolId == Guid.Empty)
        {
            throw new ArgumentException("Tool id is required.", nameof(toolId));
        }

        if (layoutId == Guid.Empty)
        {
            throw new ArgumentException("Layout id is required.", nameof(layoutId));
        }

        // A null options object yields the ToolInstanceOptions defaults, so a new instance starts
        // visible and unlocked with no settings.
        options ??= new ToolInstanceOptions();

        Id = id;
        ToolId = toolId;
        LayoutId = layoutId;
        Position = position;
        Size = size;
        IsVisible = options.IsVisible;
        IsLocked = options.IsLocked;
        SettingsJson = options.SettingsJson;
    }

    /// <summary>
    /// Moves this tool instance to a new position.
    /// </summary>
    public void MoveTo(ToolPosition position)
    {
        // Moving is not blocked when IsLocked is true; callers that honour the lock must check it
        // before calling.
        Position = position;
    }

    /// <summary>
    /// Resizes this tool instance.
    /// </summary>
    public void Resize(ToolSize size)
    {
        // Resizing ignores IsLocked in the same way as MoveTo.
        Size = size;
    }

    /// <summary>
    /// Sets the visibility of this tool instance.
    /// </summary>
    public void SetVisible(bool isVisible)
    {
        IsVisible = isVisible;
    }

    /// <summary>
    /// Sets whether this tool is locked.
    /// </summary>
    public void SetLocked(bool isLocked)
    {
        IsLocked = isLocked;
    }

    /// <summary>
    /// Updates the instance-specific settings.
    /// </summary>
    public void UpdateSettings(string? settingsJson)
    {
        // The settings text is stored as given, and null clears it; nothing here parses or
        // validates it.
        SettingsJson = settingsJson;
    }
}

/// <summary>
/// Options for creating a ToolInstance.
/// </summary>
public class ToolInstanceOptions
{
    /// <summary>
    /// Gets whether this tool is visible.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Gets whether this tool is locked.
    /// </summary>
    public bool IsLocked { get; set; }

    /// <summary>
    /// Gets the instance-specific settings.
    /// </summary>
    public string? SettingsJson { get; set; }
}
