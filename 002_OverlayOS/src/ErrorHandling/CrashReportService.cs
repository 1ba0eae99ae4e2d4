/*
 * Turns an AppError into a CrashReport with runtime and app version details, writes it as indented
 * JSON to a per-user crashes folder, and later reads or deletes those files. The constructor fixes
 * the folder for all three operations. Reading and cleanup select files by the "crash-*.json"
 * pattern and by file write time, not by the Timestamp stored inside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using OverlayOS.Logging;
using Serilog;
using Serilog.Context;

namespace OverlayOS.ErrorHandling;

/// <summary>
/// A serializable crash report record.
/// </summary>
public sealed class CrashReport
{
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset Timestamp { get; set; }
    public string? CorrelationId { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string ClrVersion { get; set; } = string.Empty;
    public bool Is64BitProcess { get; set; }
    public string? StackTrace { get; set; }
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
}

/// <summary>
/// Persists crash reports to disk in JSON format and provides access to recent crash reports.
/// </summary>
public sealed class CrashReportService : ICrashReportService
{
    /// <summary>
    /// Used only for writing; GetRecentCrashReports reads with default options, which still match
    /// because both sides keep the PascalCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _crashReportDir;
    private readonly ILogger _logger;

    public CrashReportService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _crashReportDir = Path.Combine(localAppData, "OverlayOS", "crashes");
        // CreateDirectory does nothing if the folder exists, so CaptureCrashReport can write
        // without checking; an IO failure here throws out of the constructor.
        Directory.CreateDirectory(_crashReportDir);
        _logger = Serilog.Log.ForContext<CrashReportService>();
    }

    /// <summary>
    /// A failed serialize or write is caught and only logged, and the intended path is returned
    /// either way, so the result does not prove the file exists. The exception fields stay null for
    /// errors made without an exception.
    /// </summary>
    public string CaptureCrashReport(AppError appError)
    {
        // Build crash report
        var report = new CrashReport
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Timestamp = appError.Timestamp,
            CorrelationId = appError.CorrelationId,
            ErrorCode = appError.Code,
            UserMessage = appError.UserMessage,
            Severity = appError.Severity.ToString(),
            AppVersion = GetAppVersion(),
            OsVersion = Environment.OSVersion.ToString(),
            ClrVersion = Environment.Version.ToString(),
            Is64BitProcess = Environment.Is64BitProcess,
            StackTrace = SanitizeStackTrace(appError.Exception?.StackTrace),
            ExceptionType = appError.Exception?.GetType().FullName,
            ExceptionMessage = appError.Exception?.Message
        };

        // Id is the first 8 hex characters of a GUID in "N" form, so two reports in the same
        // second differ by that suffix; the time part uses the timestamp's own offset.
        var fileName = $"crash-{report.Timestamp:yyyyMMdd-HHmmss}-{report.Id}.json";
        var filePath = Path.Combine(_crashReportDir, fileName);

        try
        {
            var json = JsonSerializer.Serialize(report, JsonOptions);
            File.WriteAllText(filePath, json);
            _logger.Information("Crash report saved: {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save crash report");
        }

        return filePath;
    }

    public IReadOnlyList<CrashReport> GetRecentCrashReports(int days = 7)
    {
        // With the default of 7, files last written more than seven days ago are skipped; a
        // negative value puts the cutoff in the future and yields an empty list.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var results = new List<CrashReport>();

        if (!Directory.Exists(_crashReportDir))
        {
            return results;
        }

        foreach (var file in Directory.GetFiles(_crashReportDir, "crash-*.json"))
        {
            try
            {
                var fileInfo = new FileInfo(file);
                // Goes by the file's write time, so a file touched later counts as recent even if
                // its stored Timestamp is old.
                if (fileInfo.LastWriteTimeUtc < cutoff)
                {
                    continue;
                }

                var json = File.ReadAllText(file);
                var report = JsonSerializer.Deserialize<CrashReport>(json);
                if (report != null)
                {
                    results.Add(report);
                }
            }
            catch
            {
                // Skip files we can't parse
            }
        }

        return results.OrderByDescending(r => r.Timestamp).ToList();
    }

    public void CleanupOldReports(int retainDays = 30)
    {
        var cutoff = DateTime.UtcNow.AddDays(-retainDays);

        if (!Directory.Exists(_crashReportDir))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(_crashReportDir, "crash-*.json"))
        {
            try
            {
                var fileInfo = new FileInfo(file);
                // With the default of 30, a file last written 31 days ago is removed; a file that
                // can't be deleted is skipped by the empty catch.
                if (fileInfo.LastWriteTimeUtc < cutoff)
                {
                    File.Delete(file);
                    _logger.Debug("Deleted old crash report: {File}", file);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }

    private static string GetAppVersion()
    {
        var attr = Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as AssemblyInformationalVersionAttribute;
        return attr?.InformationalVersion ?? "unknown";
    }

    private static string? SanitizeStackTrace(string? stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace))
        {
            return null;
        }

        // Remove potentially sensitive paths (user directories)
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Every occurrence of the profile path becomes "[USER]"; the match is ordinal and
        // case-sensitive, so a differently cased path stays as is.
        return stackTrace.Replace(userProfile, "[USER]");
    }
}
