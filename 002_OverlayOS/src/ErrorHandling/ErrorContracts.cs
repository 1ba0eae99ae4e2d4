namespace OverlayOS.ErrorHandling;

/// <summary>
/// How serious an application error is.
/// </summary>
public enum ErrorSeverity
{
    /// <summary>Information the user may want to know.</summary>
    Info,

    /// <summary>Something went wrong but the app goes on as normal.</summary>
    Warning,

    /// <summary>An operation failed.</summary>
    Error,

    /// <summary>The app may not be able to go on.</summary>
    Critical
}

/// <summary>
/// Writes crash reports to disk and reads recent ones back.
/// </summary>
public interface ICrashReportService
{
    /// <summary>Writes a report for the error and returns its path.</summary>
    string CaptureCrashReport(AppError appError);

    /// <summary>Gets the reports written in the last <paramref name="days"/> days, newest first.</summary>
    IReadOnlyList<CrashReport> GetRecentCrashReports(int days = 7);

    /// <summary>Deletes reports older than <paramref name="retainDays"/> days.</summary>
    void CleanupOldReports(int retainDays = 30);
}

/// <summary>
/// Logs, keeps and announces application errors.
/// </summary>
public interface IErrorHandlingService
{
    /// <summary>Raised when an error should be shown to the user.</summary>
    event EventHandler<AppError>? ErrorOccurred;

    /// <summary>Handles an exception.</summary>
    AppError HandleException(Exception ex, string userMessage, string code = "ERR_GENERAL");

    /// <summary>Handles an error the user caused.</summary>
    AppError HandleUserError(string message, string code = "ERR_USER");

    /// <summary>Handles a critical error.</summary>
    AppError HandleCritical(Exception ex, string userMessage);

    /// <summary>Gets the recent errors.</summary>
    IReadOnlyList<AppError> GetRecentErrors();

    /// <summary>Gets the last error.</summary>
    AppError? GetLastError();

    /// <summary>Clears the recent errors.</summary>
    void ClearErrors();
}

/// <summary>
/// Shows errors as toasts.
/// </summary>
public interface IErrorToastService
{
    /// <summary>Shows a toast for the error.</summary>
    void ShowError(AppError appError);

    /// <summary>Shows a toast with a message and severity.</summary>
    void ShowError(string message, ErrorSeverity severity = ErrorSeverity.Error);

    /// <summary>Hides the current toast.</summary>
    void Hide();
}
