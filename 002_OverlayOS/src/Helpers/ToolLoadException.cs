namespace OverlayOS.Helpers;

/// <summary>
/// Exception thrown when a tool fails to load.
/// </summary>
public class ToolLoadException : Exception
{
    /// <summary>
    /// Inserted verbatim into the user-facing text built by UserMessages.FromException.
    /// </summary>
    public string ToolKey { get; }

    public ToolLoadException(string toolKey, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ToolKey = toolKey;
    }
}
