/*
 * Times the span between construction and Dispose and writes it as one Debug entry to the given
 * logger, for use in a using block; nothing appears unless that logger accepts Debug.
 */
using System.Diagnostics;
using Serilog;

namespace OverlayOS.Logging;

public sealed class PerformanceScope : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _operation;
    private readonly Stopwatch _stopwatch;

    public PerformanceScope(ILogger logger, string operation)
    {
        _logger = logger;
        _operation = operation;
        _stopwatch = Stopwatch.StartNew();
    }

    public void Dispose()
    {
        _stopwatch.Stop();
        _logger.Debug("Perf {Operation} took {ElapsedMs}ms", _operation, _stopwatch.ElapsedMilliseconds);
    }
}
