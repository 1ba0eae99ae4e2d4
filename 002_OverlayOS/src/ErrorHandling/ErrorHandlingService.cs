using System.Collections.Concurrent;
using Serilog;
using OverlayOS.Logging;

namespace OverlayOS.ErrorHandling;

/// <summary>
/// Centralized error handling service for consistent error processing across the application.
/// </summary>
public sealed class ErrorHandlingService : IErrorHandlingService
{
    private readonly ILogger _logger;
    /// <summary>
    /// A concurrent queue so errors can be recorded from any thread. It holds at most
    /// _maxRecentErrors items once trimming completes.
    /// </summary>
    private readonly ConcurrentQueue<AppError> _recentErrors;
    private readonly int _maxRecentErrors;

    // Logging message template constants
    private const string LogFormat = "Error {Code}: {Message} [CorrelationId: {CorrelationId}]";

    /// <summary>
    /// Passing 0 keeps nothing: each added error is removed again right away.
    /// </summary>
    public ErrorHandlingService(int maxRecentErrors = 50)
    {
        _logger = Log.ForContext<ErrorHandlingService>();
        _recentErrors = new ConcurrentQueue<AppError>();
        _maxRecentErrors = maxRecentErrors;
    }

    /// <summary>
    /// Event raised when an error should be displayed to the user.
    /// </summary>
    public event EventHandler<AppError>? ErrorOccurred;

    /// <summary>
    /// Handles an exception and creates an AppError with appropriate logging.
    /// </summary>
    public AppError HandleException(Exception ex, string userMessage, string code = "ERR_GENERAL")
    {
        var error = AppError.FromException(ex, userMessage, code);
        ProcessError(error);
        return error;
    }

    /// <summary>
    /// Handles a user-triggered error (non-exception).
    /// </summary>
    public AppError HandleUserError(string message, string code = "ERR_USER")
    {
        var error = AppError.UserError(message, code);
        ProcessError(error);
        return error;
    }

    /// <summary>
    /// Handles a critical error that should be shown prominently.
    /// </summary>
    public AppError HandleCritical(Exception ex, string userMessage)
    {
        var error = AppError.Critical(ex, userMessage);
        ProcessError(error);
        // Critical errors are also written to the telemetry event source, after logging, storing
        // and notifying listeners.
        TelemetryEventSource.Log.UnhandledException($"CRITICAL: {ex.Message}");
        return error;
    }

    /// <summary>
    /// Gets recent errors for debugging or error reporting.
    /// </summary>
    public IReadOnlyList<AppError> GetRecentErrors() => _recentErrors.ToArray();

    /// <summary>
    /// Gets the last error that occurred.
    /// </summary>
    public AppError? GetLastError() => _recentErrors.LastOrDefault();

    /// <summary>
    /// Clears all recent errors.
    /// </summary>
    public void ClearErrors()
    {
        // Drains one item at a time. Errors added concurrently during the drain may or may not
        // survive.
        while (_recentErrors.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Order: log by severity, store, trim, then raise ErrorOccurred synchronously on the caller's
    /// thread. A throwing handler propagates to the Handle* caller after the error is already
    /// stored.
    /// </summary>
    private void ProcessError(AppError error)
    {
        // A severity not listed here is not logged but is still stored and raised.
        switch (error.Severity)
        {
            case ErrorSeverity.Info:
                _logger.Information(LogFormat, error.Code, error.UserMessage, error.CorrelationId);
                break;
            case ErrorSeverity.Warning:
                _logger.Warning(LogFormat, error.Code, error.UserMessage, error.CorrelationId);
                break;
            case ErrorSeverity.Error:
                if (error.Exception != null)
                {
                    _logger.Error(error.Exception, LogFormat, error.Code, error.UserMessage, error.CorrelationId);
                }
                else
                {
                    _logger.Error(LogFormat, error.Code, error.UserMessage, error.CorrelationId);
                }
                break;
            case ErrorSeverity.Critical:
                _logger.Fatal(error.Exception, "CRITICAL Error {Code}: {Message} [CorrelationId: {CorrelationId}]",
                    error.Code, error.UserMessage, error.CorrelationId);
                break;
        }

        // Store for later analysis
        _recentErrors.Enqueue(error);
        // The oldest errors are dropped first. With a cap of 50, adding the 51st removes the
        // first. Concurrent writers can briefly push the count over the cap.
        while (_recentErrors.Count > _maxRecentErrors)
        {
            _recentErrors.TryDequeue(out _);
        }

        // Notify listeners
        ErrorOccurred?.Invoke(this, error);
    }
}
