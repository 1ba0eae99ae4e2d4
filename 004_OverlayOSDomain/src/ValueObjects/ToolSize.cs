namespace OverlayOS.Domain.ValueObjects;

/// <summary>
/// The size of a tool window, in pixels.
/// </summary>
public sealed record ToolSize
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ToolSize"/> class.
    /// </summary>
    public ToolSize(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("Size must be positive.");
        }

        Width = width;
        Height = height;
    }

    /// <summary>Gets the width.</summary>
    public int Width { get; private init; }

    /// <summary>Gets the height.</summary>
    public int Height { get; private init; }
}
