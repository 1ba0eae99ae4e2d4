/*
 * Maps exceptions to short user-facing strings by type, refining SQLite errors by error code and
 * argument errors by parameter name, and can append a correlation reference to any message.
 * FromException is the entry point, and the two private helpers serve only its SQLite and
 * ArgumentException arms.
 */
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using OverlayOS.Infrastructure.Resilience;

namespace OverlayOS.Helpers;

/// <summary>
/// Provides user-friendly error message constants for consistent UI feedback.
/// </summary>
public static class UserMessages
{
    public const string GenericError = "An unexpected error occurred. Please try again.";
    public const string NetworkError = "Unable to connect. Please check your internet connection.";
    public const string DatabaseError = "Failed to save changes. Please try again.";
    public const string FileNotFound = "The requested file could not be found.";
    public const string AccessDenied = "Access denied. You may not have permission for this operation.";
    public const string Timeout = "The operation timed out. Please try again.";
    public const string Cancelled = "Operation was cancelled.";

    /// <summary>
    /// Returns a user-friendly message for well-known exception types.
    /// </summary>
    /// <param name="ex">The exception to convert.</param>
    /// <returns>A user-friendly error message, or a generic message for unknown exceptions.</returns>
    public static string FromException(Exception ex)
    {
        // Arms are tried from top to bottom, and the first type match wins. FileNotFoundException
        // and DirectoryNotFoundException derive from IOException, so they must stay above its arm,
        // and DbUpdateConcurrencyException must stay above DbUpdateException. Subclasses such as
        // TaskCanceledException or ArgumentNullException fall into their base arms. The
        // IOException arm looks for the exact lowercase phrase "being used" in the message.
        return ex switch
        {
            HttpRequestException => NetworkError,
            TimeoutException => Timeout,
            OperationCanceledException => Cancelled,
            FileNotFoundException => FileNotFound,
            DirectoryNotFoundException => "The requested folder could not be found.",
            UnauthorizedAccessException => AccessDenied,
            IOException ioEx => ioEx.Message.Contains("being used")
                ? "The file is in use by another program. Please close it and try again."
                : "A file operation failed. Please try again.",
            DbUpdateConcurrencyException => "The data was modified by another process. Please refresh and try again.",
            SqliteException dbEx => GetSqliteMessage(dbEx),
            DbUpdateException => DatabaseError,
            ToolLoadException loadEx => "Tool '" + loadEx.ToolKey + "' failed to load. It may be corrupted or incompatible.",
            ToolExecutionException execEx => "Tool '" + execEx.ToolKey + "' encountered an error and has been stopped.",
            SecurityException => "This operation is not allowed for security reasons.",
            CryptographicException => "Failed to access secure storage. Your credentials may need to be re-entered.",
            CircuitBreakerOpenException => "Service is temporarily unavailable. Please try again later.",
            ArgumentException argEx => GetValidationMessage(argEx),
            FormatException => "The input format is invalid. Please check your entry.",
            _ => GenericError
        };
    }

    /// <summary>
    /// Appends a correlation reference to a message.
    /// </summary>
    public static string WithCorrelationId(string message, string correlationId)
    {
        // E.g. GenericError with id "a1b2" becomes the message, a blank line, then "Reference:
        // a1b2".
        return message + "\n\nReference: " + correlationId;
    }

    private static string GetSqliteMessage(SqliteException ex)
    {
        // Any other code falls back to the general DatabaseError text.
        return ex.SqliteErrorCode switch
        {
            5 => "Database is busy. Please try again.",    // SQLITE_BUSY
            6 => "Database is locked. Please try again.",  // SQLITE_LOCKED
            13 => "Disk is full. Please free up space.",   // SQLITE_FULL
            19 => "This item already exists.",             // SQLITE_CONSTRAINT
            _ => DatabaseError
        };
    }

    private static string GetValidationMessage(ArgumentException ex)
    {
        var paramName = ex.ParamName;
        // ParamName is empty when the exception was thrown without one, e.g. a bare new
        // ArgumentException(message). A name such as "email" yields "The value for 'email' is
        // invalid. Please check and try again."
        if (string.IsNullOrEmpty(paramName))
        {
            return "Please check your input and try again.";
        }

        return "The value for '" + paramName + "' is invalid. Please check and try again.";
    }
}
