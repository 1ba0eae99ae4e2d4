/*
 * Hosts one community tool in a borderless overlay window. Once the window is loaded, the tool
 * assembly is loaded off the UI thread through ToolLoader and initialized on the thread pool, and
 * its view is placed in toolContentHost, with the loading and error overlays switched along the
 * way. The tool instance and its load context are shared state, torn down in the same order on
 * closing and on refresh: dispose the tool, detach its view, then unload the collectible context.
 * Refresh then runs the whole load again.
 */
using System.Windows;
using Serilog;
using OverlayOS.Tools.Contracts;

namespace OverlayOS.Tools;

public partial class CommunityToolWindow : ToolWindowBase
{
    private readonly string _toolKey;
    private readonly string _installPath;
    private readonly string _entryDll;
    private readonly ToolLoader _loader;

    /// <summary>
    /// Both are set only after a successful load and reset to null on close or refresh, so null
    /// here means nothing is loaded.
    /// </summary>
    private ITool? _toolInstance;
    private System.Runtime.Loader.AssemblyLoadContext? _loadContext;

    public string DisplayName { get; }
    public string InstallPath => _installPath;
    public override string ToolKey => _toolKey;

    private readonly ILogger _logger = Serilog.Log.ForContext<CommunityToolWindow>();

    public CommunityToolWindow(string toolKey, string displayName, string installPath, string entryDll,
        ToolWindowInit init)
    {
        _toolKey = toolKey;
        DisplayName = displayName;
        _installPath = installPath;
        _entryDll = entryDll;
        _loader = new ToolLoader();

        InitializeComponent();
        // Makes bindings in the XAML, such as DisplayName, resolve against this window.
        DataContext = this;

        Left = init.Left;
        Top = init.Top;
        Width = init.Width;
        Height = init.Height;

        // Loading starts only after the window has loaded, and LoadToolAsync catches its own
        // exceptions and shows them in the error overlay.
        Loaded += async (s, e) => await LoadToolAsync();
        Closing += OnWindowClosing;
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            _logger.Debug("Closing tool window {ToolKey}, unloading assemblies", _toolKey);
            _toolInstance?.OnDispose();
            _toolInstance = null;

            // Clear the host content BEFORE unloading the assembly context.
            toolContentHost.Child = null;

            // Collecting twice around the finalizer wait also reclaims objects released only by
            // finalizers, which drops references into the tool assembly before the context is
            // unloaded.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // Unload applies only to collectible contexts, and a failure here is logged while
            // closing carries on.
            if (_loadContext != null && _loadContext.IsCollectible)
            {
                try
                {
                    _loadContext.Unload();
                    _logger.Debug("Successfully unloaded AssemblyLoadContext for {ToolKey}", _toolKey);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to unload AssemblyLoadContext for {ToolKey}", _toolKey);
                }
            }

            _loadContext = null;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error disposing tool {ToolKey}", _toolKey);
        }
    }

    private async Task LoadToolAsync()
    {
        try
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            ErrorOverlay.Visibility = Visibility.Collapsed;

            _logger.Information("Loading tool {ToolKey} from {InstallPath}/{EntryDll}",
                _toolKey, _installPath, _entryDll);

            // Disk and reflection work runs on the thread pool so the UI thread is not blocked,
            // and the await resumes on the UI thread.
            var loadResult = await Task.Run(() => _loader.LoadTool(_installPath, _entryDll));

            if (!loadResult.Success)
            {
                ShowError(loadResult.ErrorMessage ?? "Unknown error loading tool");
                return;
            }

            _toolInstance = loadResult.Tool;
            _loadContext = loadResult.LoadContext;

            // Initialize the tool
            await Task.Run(() => _toolInstance!.OnInitialize());
            _logger.Debug("tool {ToolKey} initialized", _toolInstance!.ToolKey);

            // GetView runs on the UI thread after the await, unlike OnInitialize above.
            var view = _toolInstance!.GetView();
            if (view == null)
            {
                ShowError("tool returned null view");
                return;
            }

            toolContentHost.Child = view;
            LoadingOverlay.Visibility = Visibility.Collapsed;

            _logger.Information("tool {ToolKey} displayed successfully", _toolKey);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load tool {ToolKey}", _toolKey);
            ShowError($"Failed to load tool: {ex.Message}");
        }
    }

    private void ShowError(string message)
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        ErrorOverlay.Visibility = Visibility.Visible;
        ErrorMessage.Text = message;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            toolContentHost.Child = null;
            _toolInstance?.OnDispose();
            _toolInstance = null;
            // The reload makes a new context, so the old one is unloaded as closing does.
            if (_loadContext != null && _loadContext.IsCollectible)
                _loadContext.Unload();
            _loadContext = null;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error disposing tool during refresh");
        }

        await LoadToolAsync();
    }
}
