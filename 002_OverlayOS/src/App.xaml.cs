/*
 * Starts and stops the WPF tray application. OnStartup sets up logging, clears pending deletions,
 * registers global exception handlers, builds the tray icon and shell window, and loads and
 * restores tools, with each step recorded as a StartupTimer checkpoint. It then starts a health
 * check and an update check in the background, so neither delays startup. Tray menu callbacks go
 * to the Show methods, which create the shell if needed and navigate it. Exiting goes through
 * ExitApp, which saves tool states before Shutdown, and OnExit then releases monitors, the tray
 * icon and logging.
 */
using OverlayOS.Infrastructure.Data;
using OverlayOS.Logging;
using OverlayOS.Services;
using OverlayOS.ViewModels;
using OverlayOS.Observability;
using OverlayOS.Performance;
using Serilog;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace OverlayOS;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Owned here: disposed and set to null in OnExit.
    /// </summary>
    private TrayIconManager? _trayIconManager;
    /// <summary>
    /// Null until InitializeShell runs. The Show methods go through EnsureShellExists, so they work
    /// even if it is still null.
    /// </summary>
    private ShellWindow? _shellWindow;
    private HealthService? _healthService;
    /// <summary>
    /// Started at the end of OnStartup, then stopped and disposed in OnExit.
    /// </summary>
    private UiResponsivenessMonitor? _uiMonitor;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        StartupTimer.Instance.BeginPhase("Initialization");

        // Logging comes first so that failures in the next steps, such as pending deletions, can
        // be logged.
        LogBootstrapper.Initialize();
        StartupTimer.Instance.Checkpoint("LoggingInitialized");

        CleanupPendingDeletions();
        StartupTimer.Instance.Checkpoint("PendingDeletionsProcessed");

        // Uses the informational version first, then the assembly version, then "unknown", so
        // appVersion is never null.
        var appVersion = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "unknown";

        TelemetryEventSource.Log.AppStarted(appVersion);

        // startupScope.Complete is reached only if every step before it returns normally. The
        // using block still disposes the scope either way.
        using var startupScope = OperationLogger.Begin("AppStartup", ("Version", appVersion));

        RegisterGlobalExceptionHandlers();
        StartupTimer.Instance.Checkpoint("ExceptionHandlersRegistered");

        StartupTimer.Instance.BeginPhase("UI");
        InitializeTrayIcon();
        StartupTimer.Instance.Checkpoint("TrayIconInitialized");

        InitializeShell();
        StartupTimer.Instance.Checkpoint("ShellInitialized");

        StartupTimer.Instance.BeginPhase("Data");
        LoadInstalledTools();
        StartupTimer.Instance.Checkpoint("InstalledToolsLoaded");

        // Must run after InitializeShell, which registers the ToolWindowService this restore looks
        // up.
        RestoreToolsOnStartup();
        StartupTimer.Instance.Checkpoint("ToolsRestored");

        RunStartupHealthCheck();
        StartupTimer.Instance.Checkpoint("HealthCheckStarted");

        // Runs after InitializeShell because it reads the shell's DataContext. If there is no
        // shell view model, the check is skipped.
        CheckForAppUpdate();

        _uiMonitor = new UiResponsivenessMonitor();
        _uiMonitor.Start();

        MemoryMonitor.Instance.TakeSnapshot("AppStarted");

        StartupTimer.Instance.Complete();

        startupScope.Complete();
    }

    private void RunStartupHealthCheck()
    {
        _healthService = new HealthService();
        // Runs without being awaited, and the lambda has no catch. An exception faults the
        // discarded task, which the UnobservedTaskException handler registered earlier logs once
        // the task is collected.
        _ = Task.Run(async () =>
        {
            var report = await _healthService.CheckHealthAsync();
            TelemetryEventSource.Log.HealthCheckCompleted(report.OverallStatus.ToString());

            foreach (var result in report.Results)
            {
                // Healthy results send no event of their own. Only Unhealthy and Degraded ones are
                // reported, by name.
                if (result.Status == OverlayOS.Observability.HealthStatus.Unhealthy)
                    TelemetryEventSource.Log.HealthUnhealthy(result.Name);
                else if (result.Status == OverlayOS.Observability.HealthStatus.Degraded)
                    TelemetryEventSource.Log.HealthDegraded(result.Name);
            }

        });
    }

    private void CheckForAppUpdate()
    {
        // Read here, on the UI thread: DataContext can't be read from a pool thread.
        var shell = _shellWindow?.DataContext as ShellViewModel;
        _ = Task.Run(async () =>
        {
            try
            {
                // The five-second delay keeps the update check out of the startup path. Failures
                // from the delay or the check end up as a warning log only.
                await Task.Delay(TimeSpan.FromSeconds(5));

                if (shell is not null)
                {
                    await shell.CheckForUpdateAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Background app update check failed");
            }
        });
    }

    private static void LoadInstalledTools()
    {
        try
        {
            // Blocks the UI thread until loading finishes. Running on the thread pool with
            // ConfigureAwait(false) keeps the continuations off the blocked dispatcher, so
            // GetResult cannot deadlock waiting for it.
            Task.Run(async () => await ServiceLocator.Instance.LoadInstalledToolsAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Startup continues after a failure, with whatever tools were loaded.
            Log.Error(ex, "Failed to load installed tools during startup");
        }
    }

    private static void CleanupPendingDeletions()
    {
        try
        {
            ServiceLocator.Instance.PendingDeletionService.ProcessPendingDeletions();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to process pending deletions during startup");
        }
    }

    private void RestoreToolsOnStartup()
    {
        // Invoke is synchronous. Called from OnStartup on the UI thread, the body runs inline
        // before the next checkpoint.
        Dispatcher.Invoke(() =>
        {
            using var scope = CorrelationContext.BeginScope("restore-tools-startup");
            // Requires InitializeShell to have run first. The restore runs through the service
            // registered there, the one every page was handed.
            // The Settings page's "Restore tools on startup" toggle is honoured here.
            if (ServiceLocator.ToolWindowService is ToolWindowService toolWindowService && SettingsViewModel.Instance.RestoreToolsOnStartup)
                toolWindowService.RestoreTools();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        TelemetryEventSource.Log.AppShutdown();

        MemoryMonitor.Instance.TakeSnapshot("AppShutdown");
        // The snapshot is taken before the monitors and tray icon are disposed, so it reflects the
        // running app.
        MemoryMonitor.Instance.CheckForLeaks(100);

        _uiMonitor?.Stop();
        _uiMonitor?.Dispose();

        _trayIconManager?.Dispose();
        _trayIconManager = null;

        // Logging shuts down last so every earlier shutdown step can still log.
        LogBootstrapper.Shutdown();
        base.OnExit(e);
    }

    private void ShowHome()
    {
        // Marshals onto the UI thread, so tray callbacks can call this from any thread. The view
        // model's route and the window's nav selection are both set to "Home" so they stay in
        // step.
        Dispatcher.Invoke(() =>
        {
            using var scope = CorrelationContext.BeginScope("open-home");
            EnsureShellExists();
            if (_shellWindow is null) return;
            if (_shellWindow.DataContext is ShellViewModel vm)
                vm.NavigateTo("Home");
            _shellWindow.SelectNav("Home");
            _shellWindow.Show();
            _shellWindow.Activate();
        });
    }

    private void ShowLibrary()
    {
        Dispatcher.Invoke(() =>
        {
            using var scope = CorrelationContext.BeginScope("open-library");
            EnsureShellExists();
            if (_shellWindow is null) return;
            if (_shellWindow.DataContext is ShellViewModel vm)
                vm.NavigateTo("Library");
            _shellWindow.SelectNav("Library");
            _shellWindow.Show();
            _shellWindow.Activate();
        });
    }

    private void ShowStore()
    {
        Dispatcher.Invoke(() =>
        {
            using var scope = CorrelationContext.BeginScope("open-store");
            EnsureShellExists();
            if (_shellWindow is null) return;
            if (_shellWindow.DataContext is ShellViewModel vm)
                vm.NavigateTo("Marketplace");
            _shellWindow.SelectNav("Marketplace");
            _shellWindow.Show();
            _shellWindow.Activate();
        });
    }

    private void EnsureShellExists()
    {
        if (_shellWindow is not null)
            return;

        // Re-runs the full shell setup, including the data layer, and registers a new
        // ToolWindowService in place of any earlier one.
        InitializeShell();
    }

    /// <summary>
    /// Saves the open tools' states while their windows are still open, then shuts down. Shutdown
    /// closes every window before OnExit runs.
    /// </summary>
    internal void ExitApp()
    {
        if (ServiceLocator.ToolWindowService is ToolWindowService tws)
            tws.SaveAllToolStates();
        Shutdown();
    }

    private void InitializeTrayIcon()
    {
        // Each menu entry is a lambda, so the tray holds callbacks into this App instance rather
        // than direct window references.
        _trayIconManager = new TrayIconManager(
            onHomeClicked: () => ShowHome(),
            onLibraryClicked: () => ShowLibrary(),
            onStoreClicked: () => ShowStore(),
            onExitClicked: () => ExitApp());

        _trayIconManager.Initialize();
    }

    private void InitializeShell()
    {
        // The data layer is initialized before any view model or repository needs the database.
        InitializeDataLayer();
        var appLifecycleService = new AppLifecycleService(this);
        var userNotificationService = new ToastNotificationService(Dispatcher);
        var diagnosticsExportService = new DiagnosticsExportService();
        var appUpdateService = ServiceLocator.Instance.AppUpdateService;
        var shellViewModel = new ShellViewModel(diagnosticsExportService, userNotificationService, appUpdateService);

        _shellWindow = new ShellWindow
        {
            DataContext = shellViewModel
        };
        // Connects the window's toast host to the same notification service the view models
        // receive, so their toasts appear in this window.
        _shellWindow.BindToastHost(userNotificationService);

        var shellWindowService = new ShellWindowService(_shellWindow);
        var toolWindowService = new ToolWindowService(shellWindowService);
        // This is the registration that RestoreToolsOnStartup and ExitApp find through
        // ServiceLocator.ToolWindowService.
        ServiceLocator.RegisterToolWindowService(toolWindowService);
        // Factories are passed as lambdas, so each view model is built only when the shell calls
        // its factory. All of them share the single toolWindowService and userNotificationService
        // created above.
        shellViewModel.RegisterFactories(
            () => new LauncherViewModel(toolWindowService, appLifecycleService, userNotificationService),
            () => new ToolLibraryViewModel(toolWindowService, userNotificationService, ServiceLocator.Instance.ToolPackageUninstaller,ServiceLocator.Instance.WorkshopSyncService),
            () => new ToolWorkshopViewModel(
                ServiceLocator.Instance.ToolCatalogRepository,
                ServiceLocator.Instance.WorkshopSyncService,
                ServiceLocator.Instance.ToolPackageInstaller,
                ServiceLocator.Instance.ToolPackageUninstaller,
                toolWindowService,
                userNotificationService),
            () => new TaskManagerViewModel(new ToolTaskManagerService(toolWindowService), userNotificationService),
            () => new WallpaperViewModel());
        shellViewModel.NavigateHome();
        // Sets the shell as the application's main window.
        MainWindow = _shellWindow;
    }

    private static void InitializeDataLayer()
    {
        var factory = new SqliteDbContextFactory();
        var bootstrapper = new DataBootstrapper(factory);
        bootstrapper.Initialize();
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Marking the exception handled keeps the app running after a UI-thread error. The user
        // gets a toast asking them to restart.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            TelemetryEventSource.Log.UnhandledException(args.Exception.Message);
            var notificationService = new OverlayOS.Services.ToastNotificationService(Dispatcher);
            notificationService.Show("Something went wrong. Please restart the app.", OverlayOS.Services.ToastType.Error);
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Non-Exception objects are ignored. This handler only logs, writes a crash report and
            // cannot stop the process from terminating.
            if (args.ExceptionObject is Exception ex)
            {
                Log.Fatal(ex, "Unhandled non-UI exception");
                TelemetryEventSource.Log.UnhandledException(ex.Message);
                new ErrorHandling.CrashReportService().CaptureCrashReport(ErrorHandling.AppError.Critical(ex, "The app stopped unexpectedly."));
            }
        };

        // SetObserved marks the task exception as observed once it has been logged and reported.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            TelemetryEventSource.Log.UnhandledException(args.Exception.Message);
            args.SetObserved();
        };
    }
}
