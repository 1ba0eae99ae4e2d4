/*
 * Logs one named unit of work from start to finish. Construction opens a correlation scope, pushes
 * an Operation log property and writes a start entry, and the instance carries the caller's extra
 * properties onto every message. The first call to Complete or either Fail records the outcome
 * with elapsed milliseconds, and later calls are ignored. Dispose warns if none of them ran, then
 * closes the two scopes.
 */
using System.Diagnostics;
using Serilog;
using Serilog.Context;

namespace OverlayOS.Logging;

public sealed class OperationLogger : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _operationName;
    private readonly Stopwatch _stopwatch;
    private readonly IDisposable _correlationScope;
    private readonly IDisposable _operationScope;
    private bool _completed;
    private bool _disposed;

    public static OperationLogger Begin(string operationName, params (string Key, object Value)[] properties)
    {
        return new OperationLogger(operationName, properties);
    }

    /// <summary>
    /// Reuses a given correlation id, for example one carried over from a caller, instead of
    /// generating a new one as Begin does.
    /// </summary>
    public static OperationLogger BeginWithCorrelation(string operationName, string correlationId, params (string Key, object Value)[] properties)
    {
        return new OperationLogger(operationName, properties, correlationId);
    }

    private OperationLogger(string operationName, (string Key, object Value)[] properties, string? correlationId = null)
    {
        _operationName = operationName;
        _stopwatch = Stopwatch.StartNew();
        _correlationScope = CorrelationContext.BeginScope(correlationId);
        _operationScope = LogContext.PushProperty("Operation", operationName);

        _logger = Log.ForContext("OperationName", operationName);
        // Each pair becomes a context property on this instance's logger, so a pair such as
        // ("ToolId", id) appears on every entry it writes.
        foreach (var (key, value) in properties)
        {
            _logger = _logger.ForContext(key, value);
        }

        _logger.Information("Operation {OperationName} started", operationName);
    }

    public static string? CurrentCorrelationId => CorrelationContext.Current;

    public TimeSpan Elapsed => _stopwatch.Elapsed;

    public void Info(string messageTemplate, params object[] propertyValues)
    {
        _logger.Information(messageTemplate, propertyValues);
    }

    public void Warn(string messageTemplate, params object[] propertyValues)
    {
        _logger.Warning(messageTemplate, propertyValues);
    }

    public void Error(Exception ex, string messageTemplate, params object[] propertyValues)
    {
        _logger.Error(ex, messageTemplate, propertyValues);
    }

    public void Complete(string? message = null)
    {
        if (_completed) return;
        _completed = true;

        _stopwatch.Stop();
        var duration = _stopwatch.ElapsedMilliseconds;

        if (message != null)
        {
            _logger.Information("Operation {OperationName} completed in {DurationMs}ms: {Message}",
                _operationName, duration, message);
        }
        else
        {
            _logger.Information("Operation {OperationName} completed in {DurationMs}ms",
                _operationName, duration);
        }

        // Only successful completions reach the event source: an operation that takes 620 ms emits
        // OperationCompleted and also SlowOperation, since 620 exceeds 500.
        TelemetryEventSource.Log.OperationCompleted(_operationName, duration);

        if (duration > 500)
        {
            TelemetryEventSource.Log.SlowOperation(_operationName, duration);
        }
    }

    public void Fail(Exception ex)
    {
        if (_completed) return;
        _completed = true;

        _stopwatch.Stop();
        _logger.Error(ex, "Operation {OperationName} failed after {DurationMs}ms",
            _operationName, _stopwatch.ElapsedMilliseconds);
    }

    public void Fail(string error)
    {
        if (_completed) return;
        _completed = true;

        _stopwatch.Stop();
        _logger.Error("Operation {OperationName} failed after {DurationMs}ms: {Error}",
            _operationName, _stopwatch.ElapsedMilliseconds, error);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Reached when the caller disposes without calling Complete or Fail, for example when an
        // exception leaves the using block before either one runs.
        if (!_completed)
        {
            _stopwatch.Stop();
            _logger.Warning("Operation {OperationName} disposed without completion after {DurationMs}ms",
                _operationName, _stopwatch.ElapsedMilliseconds);
        }

        // Closed in the reverse order of opening, so the log context and the correlation id unwind
        // to the state they had before this operation.
        _operationScope.Dispose();
        _correlationScope.Dispose();
    }
}
