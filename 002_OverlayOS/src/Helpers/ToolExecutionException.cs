namespace OverlayOS.Helpers;

/// <summary>
/// Exception thrown when a tool fails while running.
/// </summary>
public class ToolExecutionException : Exception
{
    /// <summary>
    /// Inserted verbatim into the user-facing text built by UserMessages.FromException.
    /// </summary>
    public string ToolKey { get; }

    public ToolExecutionException(string toolKey, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ToolKey = toolKey;
    }
}
