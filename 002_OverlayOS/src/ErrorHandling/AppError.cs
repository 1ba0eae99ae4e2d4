using OverlayOS.Logging;

namespace OverlayOS.ErrorHandling;

/// <summary>
/// Represents a significant application error that the UI should be aware of.
/// </summary>
public sealed class AppError
{
    /// <summary>
    /// The severity level of the error.
    /// </summary>
    public ErrorSeverity Severity { get; init; } = ErrorSeverity.Error;

    /// <summary>
    /// A user-friendly description of what went wrong.
    /// </summary>
    public required string UserMessage { get; init; }

    /// <summary>
    /// Technical details about the error for logging and debugging.
    /// </summary>
    public string? TechnicalDetails { get; init; }

    /// <summary>
    /// The original exception, if applicable.
    /// </summary>
    public Exception? Exception { get; init; }

    /// <summary>
    /// When the error occurred.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// A correlation ID for tracking this error across logs.
    /// </summary>
    public string? CorrelationId { get; init; }

    /// <summary>
    /// Application-specific error code for categorization.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Whether the error is likely recoverable by the user (e.g., retry).
    /// </summary>
    public bool IsRecoverable { get; init; }

    /// <summary>
    /// A suggested action for the user to resolve the issue.
    /// </summary>
    public string? RecoveryAction { get; init; }

    /// <summary>
    /// Creates an AppError from an exception with a user-friendly message.
    /// </summary>
    public static AppError FromException(Exception ex, string userMessage, string code = "ERR_GENERAL")
    {
        // Severity keeps its default of Error. CorrelationId is read from the ambient context when
        // this runs, not where the exception was thrown.
        return new AppError
        {
            Code = code,
            UserMessage = userMessage,
            TechnicalDetails = ex.ToString(),
            Exception = ex,
            CorrelationId = CorrelationContext.Current,
            IsRecoverable = IsLikelyRecoverable(ex)
        };
    }

    /// <summary>
    /// Creates a simple user error without an exception.
    /// </summary>
    public static AppError UserError(string message, string code = "ERR_USER")
    {
        // User errors carry no exception or technical details, are always Warning severity and are
        // always marked recoverable.
        return new AppError
        {
            Code = code,
            UserMessage = message,
            Severity = ErrorSeverity.Warning,
            IsRecoverable = true,
            CorrelationId = CorrelationContext.Current
        };
    }

    /// <summary>
    /// Creates a critical error that should be shown prominently.
    /// </summary>
    public static AppError Critical(Exception ex, string userMessage)
    {
        // A critical error is never recoverable, whatever the exception type, and always uses code
        // ERR_CRITICAL.
        return new AppError
        {
            Code = "ERR_CRITICAL",
            UserMessage = userMessage,
            TechnicalDetails = ex.ToString(),
            Exception = ex,
            Severity = ErrorSeverity.Critical,
            IsRecoverable = false,
            CorrelationId = CorrelationContext.Current
        };
    }

    /// <summary>
    /// Only the outer exception type is checked. A wrapper whose inner exception is one of these
    /// three still counts as recoverable.
    /// </summary>
    private static bool IsLikelyRecoverable(Exception ex)
    {
        return ex is not OutOfMemoryException and
               not StackOverflowException and
               not AccessViolationException;
    }
}
