/*
 * Opens community tool windows, tracks the open ones in memory by tool key (ignoring case), and
 * mirrors each one as a ToolInstance row in the SQLite database so it can be reopened at the next
 * startup. A launch loads the tool's entry DLL through ToolLoader, then either lets the tool build
 * its own window or wraps it in a CommunityToolWindow, and hands the window to TrackToolWindow.
 * TrackToolWindow writes a new row, saves moves and resizes with a 500 ms debounce, and deletes
 * the row when the window closes. RestoreTools reads the visible rows of the default layout and
 * reopens them at their saved pixel bounds without writing new rows. SaveAllToolStates must run
 * before shutdown closes the windows: it writes the final bounds synchronously and sets the flag
 * that stops the close handlers from deleting rows.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OverlayOS.Configuration;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

using OverlayOS.Infrastructure.Data;
using OverlayOS.Infrastructure.Repositories;
using OverlayOS.Tools;
using Microsoft.EntityFrameworkCore;

namespace OverlayOS.Services
{
    /// <summary>
    /// The window map and the Id map are plain dictionaries. Window event handlers and dispatcher
    /// callbacks change them, while timer callbacks on pool threads touch only the concurrent timer
    /// map.
    /// </summary>
    public sealed class ToolWindowService : IToolWindowService
    {
        /// <summary>
        /// Starts true and is flipped only by ToggleToolVisibility, which shows or hides every
        /// tracked window to match the new value.
        /// </summary>
        private bool _areToolsVisible;

        // Set once the states are saved for exit, so the windows shutdown closes keep their rows.
        private bool _isExiting;

        // Track running tool windows by tool key
        private readonly Dictionary<string, Window> _runningTools;

        // Map tool key → DB instance Id for position save/restore
        private readonly Dictionary<string, Guid> _toolInstanceIds;

        // Debounce timers for position saves — max one DB write per 500ms per tool. Concurrent,
        // because each timer removes its own entry from a pool thread.
        private readonly ConcurrentDictionary<string, Timer> _savePendingTimers;

        private IShellWindowService ShellWindowService { get; }

        /// <summary>
        /// Raised only through OnToolRemoved, which is called from outside this class.
        /// </summary>
        public event EventHandler<string>? ToolRemoved;
        /// <summary>
        /// Raised from TrackToolWindow after the window is in the running map but before Show, so
        /// handlers already see IsToolRunning return true.
        /// </summary>
        public event EventHandler<string>? ToolLaunched;
        /// <summary>
        /// Raised after the running entry, the instance Id and any pending timer are removed, so
        /// handlers see IsToolRunning return false.
        /// </summary>
        public event EventHandler<string>? ToolClosed;   // fires when tool window closes

        // Raise the ToolRemoved event
        public void OnToolRemoved(string toolKey) => ToolRemoved?.Invoke(this, toolKey);

        /// <summary>
        /// Every map uses an ordinal ignore-case comparer, so "Clock" and "clock" refer to the same
        /// running window, instance Id and timer.
        /// </summary>
        public ToolWindowService(IShellWindowService shellWindowService)
        {
            ShellWindowService = shellWindowService;
            _areToolsVisible = true;
            _runningTools = new Dictionary<string, Window>(StringComparer.OrdinalIgnoreCase);
            _toolInstanceIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            _savePendingTimers = new ConcurrentDictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
        }

        public bool AreToolsVisible => _areToolsVisible;

        /// <summary>
        /// Counts only tracked windows. A tool whose DLL is still loading is not counted, because
        /// the entry is added only in TrackToolWindow.
        /// </summary>
        public bool IsToolRunning(string toolKey) => _runningTools.ContainsKey(toolKey);

        /// <summary>
        /// Fire-and-forget: returns before any window opens. The inner method catches and logs its
        /// own errors, so the discarded task does not fault.
        /// </summary>
        public void RestoreTools()
        {
            _ = RestoreToolsInternalAsync();
        }

        /// <summary>
        /// Reads the default layout's visible rows and reopens them one at a time. Each row is
        /// checked against its Tool record, its saved restore data and the files on disk, and any
        /// row that fails a check is skipped with a warning.
        /// </summary>
        private async Task RestoreToolsInternalAsync()
        {
            try
            {
                // Ensure DB schema exists before querying
                await Task.Run(() =>
                {
                    using var migCtx = CreateDbContext();
                    // Creates the schema when the SQLite file has none, so the queries below do
                    // not fail on a first run.
                    migCtx.Database.EnsureCreated();
                });

                using var context = CreateDbContext();
                await context.Database.EnsureCreatedAsync();

                // Find default layout
                var defaultLayout = await context.Layouts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(l => l.IsDefault);

                // With no default layout nothing has been persisted yet. EnsureDefaultLayoutAsync
                // creates the layout the first time a tool is launched.
                if (defaultLayout == null)
                {
                    Log.Information("No default layout found, nothing to restore");
                    return;
                }

                // Get tool instances marked as visible
                var toolInstanceRepo = new ToolInstanceRepository(context);
                var allInstances = await toolInstanceRepo.GetByLayoutAsync(defaultLayout.Id);
                // Only rows flagged visible are reopened. Every row written by
                // PersistToolInstanceAsync sets the flag to true.
                var visible = allInstances.Where(i => i.IsVisible).ToList();

                Log.Information("Found {Count} tool instances to restore", visible.Count);

                if (visible.Count == 0)
                    return;

                // Load Tool records for instances
                var toolIds = visible.Select(i => i.ToolId).ToList();
                // Fetches all needed Tool records in one query. The dictionary keyed by Id lets an
                // instance whose tool row is gone be skipped below.
                var toolLookup = await context.Tools
                    .AsNoTracking()
                    .Where(t => toolIds.Contains(t.Id))
                    .ToDictionaryAsync(t => t.Id);

                foreach (var instance in visible)
                {
                    // Each instance has its own try, so one broken tool does not stop the others
                    // from restoring.
                    try
                    {
                        if (!toolLookup.TryGetValue(instance.ToolId, out var tool))
                        {
                            Log.Warning("Tool record not found for instance {InstanceId}", instance.Id);
                            continue;
                        }

                        // SettingsJson holds the ToolRestoreData written at launch and updated by
                        // position saves. Without an install path there is nothing to relaunch.
                        var restoreData = ToolRestoreData.Deserialize(instance.SettingsJson);
                        if (restoreData == null || string.IsNullOrEmpty(restoreData.InstallPath))
                        {
                            Log.Warning("No restore data for tool {ToolKey}, skipping", tool.Key);
                            continue;
                        }

                        if (!Directory.Exists(restoreData.InstallPath))
                        {
                            Log.Warning("Install path missing for tool {ToolKey}: {Path}", tool.Key, restoreData.InstallPath);
                            continue;
                        }

                        // Checks the same combined path that ShowCommunityTool checks before it
                        // loads.
                        if (!File.Exists(Path.Combine(restoreData.InstallPath, restoreData.EntryFile)))
                        {
                            Log.Warning("Entry DLL missing for tool {ToolKey}: {Dll}", tool.Key, restoreData.EntryFile);
                            continue;
                        }

                        Log.Information("Restoring tool {ToolKey} at ({Left},{Top})",
                            tool.Key, restoreData.PixelLeft, restoreData.PixelTop);

                        // The Id is mapped before the window is tracked. Because skipPersistCreate
                        // is set, the first debounced move or resize save updates this existing
                        // row and no duplicate row is inserted.
                        _toolInstanceIds[tool.Key] = instance.Id;
                        // Awaited inside the loop, so windows open in the order the rows were
                        // returned.
                        await RestoreSingleToolAsync(tool.Key, restoreData.DisplayName,
                            restoreData.InstallPath, restoreData.EntryFile,
                            restoreData.PixelLeft, restoreData.PixelTop,
                            restoreData.PixelWidth, restoreData.PixelHeight);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to restore tool instance {InstanceId}", instance.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error restoring tools");
            }
        }

        /// <summary>
        /// Actually loads and positions a previously-saved tool window
        /// without writing a new DB record (skipPersistCreate = true).
        /// </summary>
        private async Task RestoreSingleToolAsync(
            string toolKey, string displayName, string installPath, string entryFile,
            double left, double top, double width, double height)
        {
            // A tool that is already open is left as it is, which keeps the running map at one
            // window per key.
            if (_runningTools.ContainsKey(toolKey))
                return;

            // The DLL is loaded on a pool thread. Window creation below must happen on the UI
            // thread, so it goes through the dispatcher.
            var loadResult = await Task.Run(() =>
            {
                var toolLoader = new ToolLoader();
                return toolLoader.LoadTool(installPath, entryFile);
            });

            if (!loadResult.Success)
            {
                Log.Warning("Failed to load tool {ToolKey} for restore: {Error}",
                    toolKey, loadResult.ErrorMessage);
                return;
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var tool = loadResult.Tool;

                // A tool with its own window gets its saved bounds before Show. A saved width or
                // height of 0 or less keeps the tool's own size; for example, width 0 leaves
                // whatever width CreateWindow set.
                if (tool.HasOwnWindow)
                {
                    tool.OnInitialize();
                    var toolWindow = tool.CreateWindow();
                    if (toolWindow != null)
                    {
                        toolWindow.Left = left;
                        toolWindow.Top = top;
                        if (width > 0)  toolWindow.Width = width;
                        if (height > 0) toolWindow.Height = height;
                        TrackToolWindow(toolKey, toolWindow, installPath, entryFile, displayName, skipPersistCreate: true);
                        toolWindow.Show();
                    }
                    return;
                }

                // The CommunityToolWindow gets a fresh Guid rather than the database instance Id.
                // The instance Id is kept only in _toolInstanceIds.
                var initParams = new ToolWindowInit(Guid.NewGuid(), left, top, width, height, false);

                var window = new CommunityToolWindow(toolKey, displayName, installPath, entryFile, initParams);
                TrackToolWindow(toolKey, window, installPath, entryFile, displayName, skipPersistCreate: true);
                window.Show();
            });
        }

        /// <summary>
        /// Flips the flag first and then applies it on the UI thread. Invoke blocks until every
        /// tracked window has been shown or hidden.
        /// </summary>
        public void ToggleToolVisibility()
        {
            _areToolsVisible = !_areToolsVisible;

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Acts on the running tool windows this service tracks, whatever window type the
                // tool made. Other windows are left as they are.
                foreach (var window in _runningTools.Values)
                {
                    if (_areToolsVisible)
                        window.Show();
                    else
                        window.Hide();
                }
            });
        }

        /// <summary>
        /// Synchronous launch that catches every error, logs it and shows a message box, so nothing
        /// is thrown to the caller. It loads the DLL on the calling thread.
        /// </summary>
        public void ShowCommunityTool(string toolKey, string displayName,
            string installPath, string entryFile,
            int defaultWidth = 400, int defaultHeight = 300)
        {
            try
            {
                // Prevent opening the same tool twice
                if (_runningTools.TryGetValue(toolKey, out var existing))
                {
                    Log.Information("Tool {ToolKey} is already running — activating existing window", toolKey);
                    existing.Activate();
                    if (existing.WindowState == WindowState.Minimized)
                        existing.WindowState = WindowState.Normal;
                    return;
                }

                Log.Information("Showing community tool: {ToolKey} from {InstallPath}", toolKey, installPath);

                var dllPath = Path.Combine(installPath, entryFile);
                // Checking the file first gives a clear "not found" message before ToolLoader is
                // involved.
                if (!File.Exists(dllPath))
                {
                    throw new FileNotFoundException($"Tool DLL not found: {entryFile}");
                }

                var toolLoader = new ToolLoader();
                var loadResult = toolLoader.LoadTool(installPath, entryFile);

                if (!loadResult.Success)
                {
                    throw new InvalidOperationException(loadResult.ErrorMessage ?? "Failed to load tool");
                }

                var tool = loadResult.Tool;

                // If CreateWindow returns null, this branch falls through and the tool is shown in
                // a CommunityToolWindow instead.
                if (tool.HasOwnWindow)
                {
                    tool.OnInitialize();
                    var toolWindow = tool.CreateWindow();
                    if (toolWindow != null)
                    {
                        // Center the window on the primary screen
                        var screenWidth = SystemParameters.PrimaryScreenWidth;
                        var screenHeight = SystemParameters.PrimaryScreenHeight;
                        // Centers using the size the tool gave its window. For example, on a
                        // 1920-wide screen a 400-wide window gets Left (1920 - 400) / 2 = 760.
                        toolWindow.Left = (screenWidth - toolWindow.Width) / 2;
                        toolWindow.Top = (screenHeight - toolWindow.Height) / 2;

                        TrackToolWindow(toolKey, toolWindow, installPath, entryFile, displayName);
                        toolWindow.Show();
                        Log.Information("Community tool {ToolKey} displayed using its own window", toolKey);
                        return;
                    }
                }

                var toolId = Guid.NewGuid();
                var sw = SystemParameters.PrimaryScreenWidth;
                var sh = SystemParameters.PrimaryScreenHeight;
                // With the defaults on a 1920x1080 primary screen: left = (1920 - 400) / 2 = 760
                // and top = (1080 - 300) / 2 = 390.
                var left = (sw - defaultWidth) / 2;
                var top = (sh - defaultHeight) / 2;

                var initParams = new ToolWindowInit(toolId, left, top, defaultWidth, defaultHeight, false);

                var window = new CommunityToolWindow(toolKey, displayName, installPath, entryFile, initParams);
                TrackToolWindow(toolKey, window, installPath, entryFile, displayName);
                window.Show();

                Log.Information("Community tool {ToolKey} displayed successfully", toolKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to show community tool: {ToolKey}", toolKey);
                MessageBox.Show($"Failed to display tool: {ex.Message}", "Tool Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Async launch. It throws FileNotFoundException or InvalidOperationException to the caller
        /// instead of showing a message box, and it loads the DLL on a pool thread.
        /// </summary>
        public async Task ShowCommunityToolAsync(string toolKey, string displayName,
            string installPath, string entryFile,
            int defaultWidth = 400, int defaultHeight = 300)
        {
            // Prevent opening the same tool twice
            if (_runningTools.TryGetValue(toolKey, out var existing))
            {
                Log.Information("Tool {ToolKey} is already running — activating existing window", toolKey);
                existing.Activate();
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                return;
            }

            Log.Information("Loading community tool async: {ToolKey} from {InstallPath}", toolKey, installPath);

            var dllPath = Path.Combine(installPath, entryFile);
            if (!File.Exists(dllPath))
            {
                throw new FileNotFoundException($"Tool DLL not found: {entryFile}");
            }

            var loadResult = await Task.Run(() =>
            {
                var toolLoader = new ToolLoader();
                return toolLoader.LoadTool(installPath, entryFile);
            });

            if (!loadResult.Success)
            {
                throw new InvalidOperationException(loadResult.ErrorMessage ?? "Failed to load tool");
            }

            var tool = loadResult.Tool;

            if (tool.HasOwnWindow)
            {
                // OnInitialize runs on a pool thread. The code after the await builds and shows
                // WPF windows, so it relies on resuming on the caller's UI context.
                await Task.Run(() => tool.OnInitialize());
                var toolWindow = tool.CreateWindow();
                if (toolWindow != null)
                {
                    // Center on the primary screen
                    var screenWidth = SystemParameters.PrimaryScreenWidth;
                    var screenHeight = SystemParameters.PrimaryScreenHeight;
                    toolWindow.Left = (screenWidth - toolWindow.Width) / 2;
                    toolWindow.Top = (screenHeight - toolWindow.Height) / 2;

                    TrackToolWindow(toolKey, toolWindow, installPath, entryFile, displayName);
                    toolWindow.Show();
                    Log.Information("Tool {ToolKey} displayed via its own window", toolKey);
                }
                // Unlike the synchronous path, a null window from CreateWindow ends here and
                // nothing is shown.
                return;
            }

            var toolId = Guid.NewGuid();
            var screenWidth2 = SystemParameters.PrimaryScreenWidth;
            var screenHeight2 = SystemParameters.PrimaryScreenHeight;
            var left = (screenWidth2 - defaultWidth) / 2;
            var top = (screenHeight2 - defaultHeight) / 2;

            var initParams = new ToolWindowInit(toolId, left, top, defaultWidth, defaultHeight, false);

            var window = new CommunityToolWindow(toolKey, displayName, installPath, entryFile, initParams);
            TrackToolWindow(toolKey, window, installPath, entryFile, displayName);
            window.Show();

            Log.Information("Tool {ToolKey} displayed via CommunityToolWindow", toolKey);
        }

        /// <summary>
        /// The flag is set first, so the Closed handlers that run during shutdown and any persist
        /// callback still pending do not delete rows. Saves are synchronous because fire-and-forget
        /// tasks may not finish before the process ends.
        /// </summary>
        public void SaveAllToolStates()
        {
            _isExiting = true;
            try
            {
                // Flush latest position + size for every running tool before shutdown
                foreach (var (toolKey, window) in _runningTools)
                {
                    // A tool whose row insert has not finished has no Id yet and is skipped. Its
                    // row keeps the bounds captured at launch.
                    if (_toolInstanceIds.TryGetValue(toolKey, out var instanceId))
                    {
                        SaveToolPositionSync(instanceId, window);
                    }
                }
                Log.Information("Saved state for {Count} running tools", _runningTools.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save tool states on shutdown");
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while windows close and the live map changes.
        /// </summary>
        public IReadOnlyDictionary<string, Window> GetRunningToolWindows()
        {
            return new Dictionary<string, Window>(_runningTools, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers a shown-to-be window as running and wires its persistence. With
        /// skipPersistCreate false, a new row is inserted in the background. Move, resize and close
        /// handlers stay attached for the window's lifetime.
        /// </summary>
        private void TrackToolWindow(string toolKey, Window window,
            string installPath, string entryFile, string displayName,
            bool skipPersistCreate = false)
        {
            _runningTools[toolKey] = window;
            ToolLaunched?.Invoke(this, toolKey);

            if (!skipPersistCreate)
                PersistToolInstanceAsync(toolKey, window, installPath, entryFile, displayName);

            // Save position on every move (debounced, no waiting for exit)
            window.LocationChanged += (_, _) => DebouncedSavePosition(toolKey, window);
            // Save size on every resize (debounced)
            window.SizeChanged += (_, _) => DebouncedSavePosition(toolKey, window);

            // Clean up when the window closes
            window.Closed += (_, _) =>
            {
                // Closing a tool deletes its row from the database. The windows closed by exit keep
                // theirs, so the tools open at exit are reopened at startup.
                _runningTools.Remove(toolKey);

                // When the insert has not finished there is no Id to remove here.
                // PersistToolInstanceAsync then sees the window gone and deletes the row itself.
                if (_toolInstanceIds.TryGetValue(toolKey, out var instanceId))
                {
                    _toolInstanceIds.Remove(toolKey);
                    if (!_isExiting)
                        DeleteToolInstanceAsync(instanceId);
                }

                // Cancel any pending timer
                if (_savePendingTimers.TryGetValue(toolKey, out var pending))
                {
                    // Disposing stops a pending save that has not fired yet from writing bounds
                    // for a row that is being deleted.
                    pending.Dispose();
                    _savePendingTimers.TryRemove(toolKey, out _);
                }

                ToolClosed?.Invoke(this, toolKey);
                Log.Information("Tool window closed: {ToolKey}", toolKey);
            };
        }

        /// <summary>
        /// Debounced position/size save — fires 500ms after the last change per tool.
        /// </summary>
        private void DebouncedSavePosition(string toolKey, Window window)
        {
            // Before the row exists, moves are not saved. The insert already carries the bounds
            // read when the window was tracked.
            if (!_toolInstanceIds.TryGetValue(toolKey, out var instanceId))
                return;

            // Capture values on UI thread before timer fires
            var left = window.Left;
            var top = window.Top;
            // ActualWidth and ActualHeight are the rendered size, which is what restore needs to
            // reproduce what the user saw.
            var width = window.ActualWidth;
            var height = window.ActualHeight;

            // Cancel any pending callback for this tool
            if (_savePendingTimers.TryGetValue(toolKey, out var existingTimer))
            {
                existingTimer.Dispose();
            }

            // The variable is declared null first so the callback can refer to its own timer. With
            // moves at 0, 200 and 400 ms, each one disposes the previous timer, so only the last
            // fires, at 900 ms, giving one write.
            Timer? timer = null;
            timer = new Timer(_ =>
            {
                // Removes only this timer's own entry, so a newer timer set meanwhile stays.
                _savePendingTimers.TryRemove(new KeyValuePair<string, Timer>(toolKey, timer!));
                // Runs on a timer thread with the values captured above, because Window properties
                // cannot be read off the UI thread.
                UpdateToolPositionAsync(instanceId, left, top, width, height);
            }, null, 500, Timeout.Infinite);
            // Overwrites the entry of the timer disposed above, so the map holds at most one live
            // timer per key.
            _savePendingTimers[toolKey] = timer;
        }

        /// <summary>
        /// Inserts the row in the background and returns at once. Bounds are read here on the UI
        /// thread. Before Show, ActualWidth is 0, so the set Width is used; for example,
        /// ActualWidth 0 and Width 400 stores 400.
        /// </summary>
        private void PersistToolInstanceAsync(string toolKey, Window window,
            string installPath, string entryFile, string displayName)
        {
            var left   = window.Left;
            var top    = window.Top;
            var width  = window.ActualWidth  > 0 ? window.ActualWidth  : window.Width;
            var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

            _ = Task.Run(async () =>
            {
                try
                {
                    using var context = CreateDbContext();

                    // The layout and Tool rows are created on demand, so the instance row always
                    // has both to reference.
                    var layout = await EnsureDefaultLayoutAsync(context);
                    var toolEntity = await EnsureToolRecordAsync(context, toolKey);

                    var restoreData = new ToolRestoreData
                    {
                        InstallPath  = installPath,
                        EntryFile    = entryFile,
                        DisplayName  = displayName,
                        PixelLeft    = left,
                        PixelTop     = top,
                        PixelWidth   = width,
                        PixelHeight  = height
                    };

                    // Integer bounds are truncated, and size is clamped to at least 1; for
                    // example, 399.7 becomes 399 and 0 becomes 1. The JSON keeps the unrounded
                    // doubles that restore uses.
                    var toolInstance = new ToolInstance(
                        Guid.NewGuid(), toolEntity.Id, layout.Id,
                        new ToolPosition((int)left, (int)top),
                        new ToolSize(Math.Max(1, (int)width), Math.Max(1, (int)height)),
                        new ToolInstanceOptions
                        {
                            IsVisible    = true,
                            SettingsJson = restoreData.Serialize()
                        });

                    await context.ToolInstances.AddAsync(toolInstance);
                    await context.SaveChangesAsync();

                    // The Id is handed over on the UI thread, which owns the maps. A window closed
                    // while its row was written had no Id to delete, so the row goes here instead.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // ReferenceEquals makes sure the Id goes to the same window that was
                        // launched, not to a later window reopened under the same key.
                        if (_runningTools.TryGetValue(toolKey, out var open) && ReferenceEquals(open, window))
                            _toolInstanceIds[toolKey] = toolInstance.Id;
                        else if (!_isExiting)
                            DeleteToolInstanceAsync(toolInstance.Id);
                    });
                    Log.Debug("Persisted tool instance {InstanceId} for {ToolKey}", toolInstance.Id, toolKey);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to persist tool instance for {ToolKey}", toolKey);
                }
            });
        }

        /// <summary>
        /// Loads the row by Id and rewrites both the typed bounds and the pixel values in
        /// SettingsJson. A row already deleted is ignored.
        /// </summary>
        private static void UpdateToolPositionAsync(Guid instanceId, double left, double top,
            double width, double height)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var context = CreateDbContext();
                    var instance = await context.ToolInstances.FindAsync(instanceId);
                    if (instance == null) return;

                    instance.MoveTo(new ToolPosition((int)left, (int)top));
                    instance.Resize(new ToolSize(Math.Max(1, (int)width), Math.Max(1, (int)height)));

                    // If the JSON cannot be read, a fresh ToolRestoreData holds only the bounds
                    // and no install path, so restore would skip that row.
                    var restoreData = ToolRestoreData.Deserialize(instance.SettingsJson) ?? new ToolRestoreData();
                    restoreData.PixelLeft   = left;
                    restoreData.PixelTop    = top;
                    restoreData.PixelWidth  = width;
                    restoreData.PixelHeight = height;
                    instance.UpdateSettings(restoreData.Serialize());

                    await context.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to update tool position for instance {InstanceId}", instanceId);
                }
            });
        }

        /// <summary>
        /// Deletes in the background and logs any failure. A missing row counts as already deleted.
        /// </summary>
        private static void DeleteToolInstanceAsync(Guid instanceId)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var context = CreateDbContext();
                    var instance = await context.ToolInstances.FindAsync(instanceId);
                    if (instance != null)
                    {
                        context.ToolInstances.Remove(instance);
                        await context.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete tool instance {InstanceId}", instanceId);
                }
            });
        }

        /// <summary>
        /// Blocks the caller and reads the window's properties directly, so it has to run on the UI
        /// thread. SaveAllToolStates calls it for that reason.
        /// </summary>
        private static void SaveToolPositionSync(Guid instanceId, Window window)
        {
            try
            {
                using var context = CreateDbContext();
                var instance = context.ToolInstances.Find(instanceId);
                if (instance == null) return;

                instance.MoveTo(new ToolPosition((int)window.Left, (int)window.Top));
                instance.Resize(new ToolSize(Math.Max(1, (int)window.ActualWidth), Math.Max(1, (int)window.ActualHeight)));

                var restoreData = ToolRestoreData.Deserialize(instance.SettingsJson) ?? new ToolRestoreData();
                restoreData.PixelLeft   = window.Left;
                restoreData.PixelTop    = window.Top;
                restoreData.PixelWidth  = window.ActualWidth;
                restoreData.PixelHeight = window.ActualHeight;
                instance.UpdateSettings(restoreData.Serialize());

                context.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to save tool position for instance {InstanceId}", instanceId);
            }
        }

        /// <summary>
        /// The new layout is saved at once, so its Id exists in the database before an instance row
        /// refers to it.
        /// </summary>
        private static async Task<Layout> EnsureDefaultLayoutAsync(AppDbContext context)
        {
            var layout = await context.Layouts.FirstOrDefaultAsync(l => l.IsDefault);
            if (layout != null) return layout;

            layout = new Layout(Guid.NewGuid(), "Default", isDefault: true);
            await context.Layouts.AddAsync(layout);
            await context.SaveChangesAsync();
            return layout;
        }

        /// <summary>
        /// Looks up the tool by its key. When none is found, it creates one with the key passed as
        /// both of the name arguments and saves it straight away.
        /// </summary>
        private static async Task<Tool> EnsureToolRecordAsync(AppDbContext context, string toolKey)
        {
            var tool = await context.Tools.FirstOrDefaultAsync(t => t.Key == toolKey);
            if (tool != null) return tool;

            tool = new Tool(Guid.NewGuid(), toolKey, toolKey, isInstalled: true);
            await context.Tools.AddAsync(tool);
            await context.SaveChangesAsync();
            return tool;
        }

        /// <summary>
        /// Every call builds a new context on the configured SQLite connection string. Each
        /// background task owns and disposes its own context, since a DbContext must not be shared
        /// across threads.
        /// </summary>
        private static AppDbContext CreateDbContext()
        {
            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
            optionsBuilder.UseSqlite(AppConfig.Current.ConnectionString);
            return new AppDbContext(optionsBuilder.Options);
        }
    }
}
