/*
 * Keeps a correlation id in an AsyncLocal so it flows across awaits in the current async flow, and
 * mirrors it as a CorrelationId log property. BeginScope swaps the id in, defaulting to a new
 * 32-hex-digit Guid, and disposing the Scope restores the previous id, so nested scopes should be
 * disposed innermost first.
 */
using Serilog.Context;

namespace OverlayOS.Logging;

public static class CorrelationContext
{
    private static readonly AsyncLocal<string?> CurrentId = new();

    public static string? Current => CurrentId.Value;

    public static IDisposable BeginScope(string? correlationId = null)
    {
        var id = correlationId ?? Guid.NewGuid().ToString("N");
        var previous = CurrentId.Value;
        CurrentId.Value = id;

        var logScope = LogContext.PushProperty("CorrelationId", id);
        return new Scope(previous, logScope);
    }

    private sealed class Scope : IDisposable
    {
        private readonly string? _previous;
        private readonly IDisposable _logScope;

        public Scope(string? previous, IDisposable logScope)
        {
            _previous = previous;
            _logScope = logScope;
        }

        public void Dispose()
        {
            _logScope.Dispose();
            CurrentId.Value = _previous;
        }
    }
}
