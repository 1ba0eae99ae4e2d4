/*
 * Lets code written against the Microsoft.Extensions.Logging ILogger<T> write through the global
 * Serilog logger, tagged with T as the source context. The logger is captured at construction, so
 * an instance created before Log.Logger is configured keeps the logger that was current at that
 * time.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace OverlayOS.Logging;

internal sealed class SerilogLoggerAdapter<T> : ILogger<T>
{
    private readonly Serilog.ILogger _logger;

    public SerilogLoggerAdapter()
    {
        _logger = Serilog.Log.ForContext<T>();
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }

    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
    {
        // Maps Trace to Verbose and Critical to Fatal, and the other levels by name; None and
        // unknown levels report disabled, so Log writes nothing for them.
        return logLevel switch
        {
            Microsoft.Extensions.Logging.LogLevel.Trace => _logger.IsEnabled(LogEventLevel.Verbose),
            Microsoft.Extensions.Logging.LogLevel.Debug => _logger.IsEnabled(LogEventLevel.Debug),
            Microsoft.Extensions.Logging.LogLevel.Information => _logger.IsEnabled(LogEventLevel.Information),
            Microsoft.Extensions.Logging.LogLevel.Warning => _logger.IsEnabled(LogEventLevel.Warning),
            Microsoft.Extensions.Logging.LogLevel.Error => _logger.IsEnabled(LogEventLevel.Error),
            Microsoft.Extensions.Logging.LogLevel.Critical => _logger.IsEnabled(LogEventLevel.Fatal),
            _ => false
        };
    }

    public void Log<TState>(
        Microsoft.Extensions.Logging.LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        // The caller's formatter turns the state into finished text before it reaches Serilog, so
        // structured state values arrive inside the message rather than as separate properties.
        var message = formatter(state, exception);

        switch (logLevel)
        {
            case Microsoft.Extensions.Logging.LogLevel.Trace:
                _logger.Verbose(exception, message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Debug:
                _logger.Debug(exception, message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Information:
                _logger.Information(exception, message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Warning:
                _logger.Warning(exception, message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Error:
                _logger.Error(exception, message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Critical:
                _logger.Fatal(exception, message);
                break;
        }
    }
}
