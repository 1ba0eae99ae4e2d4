namespace OverlayOS.Services;

/// <summary>
/// Ends the app through the WPF application.
/// </summary>
public sealed class AppLifecycleService(App app) : IAppLifecycleService
{
    /// <inheritdoc />
    public void Shutdown() => app.Dispatcher.Invoke(app.ExitApp);
}
