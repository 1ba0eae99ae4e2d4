using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OverlayOS.Services;

namespace OverlayOS.ViewModels;

/// <summary>
/// The Task Manager page: running tools and the app's memory, refreshed while the page is shown.
/// </summary>
public partial class TaskManagerViewModel : ObservableObject
{
    private readonly ToolTaskManagerService _taskManager;
    private readonly IUserNotificationService _notifications;

    public TaskManagerViewModel(ToolTaskManagerService taskManager, IUserNotificationService notifications)
    {
        _taskManager = taskManager;
        _notifications = notifications;
        _taskManager.Refreshed += (_, _) => OnPropertyChanged(nameof(TotalMemoryBytes));
    }

    /// <summary>Gets the running tools.</summary>
    public ObservableCollection<RunningToolInfo> RunningTools => _taskManager.RunningTools;

    /// <summary>Gets the app process's working set in bytes.</summary>
    public long TotalMemoryBytes => _taskManager.TotalMemoryBytes;

    /// <summary>Refreshes now and keeps refreshing (the page is shown).</summary>
    public void Start()
    {
        _taskManager.Refresh();
        _taskManager.Start();
    }

    /// <summary>Stops refreshing (the page is hidden).</summary>
    public void Stop() => _taskManager.Stop();

    [RelayCommand]
    private void EndTool(RunningToolInfo? tool)
    {
        if (tool is not null && !_taskManager.EndTool(tool))
        {
            _notifications.ShowInfo($"{tool.DisplayName} could not be ended.", "End tool");
        }
    }
}
