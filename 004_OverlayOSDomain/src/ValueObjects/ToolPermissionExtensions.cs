/*
 * Maps ToolPermission values to user-facing text and to a PermissionRiskLevel. GetDisplayName and
 * GetDescription have an arm for each named single value plus None and All. Any other value, such
 * as a combination other than All, falls to the default arm: the enum's own ToString, or "Unknown
 * permission." GetRiskLevel splits a combination into its named flags and keeps the highest level
 * that SingleRisk gives any of them.
 */
namespace OverlayOS.Domain.ValueObjects;

/// <summary>
/// Display text and risk levels for <see cref="ToolPermission"/> values.
/// </summary>
public static class ToolPermissionExtensions
{
    /// <summary>
    /// Gets a short name for a single permission.
    /// </summary>
    public static string GetDisplayName(this ToolPermission permission) => permission switch
    {
        ToolPermission.None => "No permissions",
        ToolPermission.Network => "Internet access",
        ToolPermission.FileSystemRead => "Read files",
        ToolPermission.FileSystemWrite => "Write files",
        ToolPermission.Clipboard => "Clipboard",
        ToolPermission.Notifications => "Notifications",
        ToolPermission.Microphone => "Microphone",
        ToolPermission.Camera => "Camera",
        ToolPermission.Location => "Location",
        ToolPermission.ProcessInfo => "Process information",
        ToolPermission.Startup => "Startup programs",
        ToolPermission.Calendar => "Calendar",
        ToolPermission.Contacts => "Contacts",
        ToolPermission.ExecutePrograms => "Run programs",
        ToolPermission.Audio => "Audio devices",
        ToolPermission.SystemSettings => "System settings",
        ToolPermission.All => "All permissions",
        _ => permission.ToString()
    };

    /// <summary>
    /// Gets a sentence telling the user what a single permission allows.
    /// </summary>
    public static string GetDescription(this ToolPermission permission) => permission switch
    {
        ToolPermission.None => "The tool needs no special access.",
        ToolPermission.Network => "Send and receive data over the internet.",
        ToolPermission.FileSystemRead => "Read files on your computer.",
        ToolPermission.FileSystemWrite => "Create, change and delete files on your computer.",
        ToolPermission.Clipboard => "Read and change the clipboard.",
        ToolPermission.Notifications => "Show notifications.",
        ToolPermission.Microphone => "Record sound from your microphone.",
        ToolPermission.Camera => "Take pictures and video with your camera.",
        ToolPermission.Location => "Know where you are.",
        ToolPermission.ProcessInfo => "See which programs are running.",
        ToolPermission.Startup => "Change which programs start with Windows.",
        ToolPermission.Calendar => "Read your calendar.",
        ToolPermission.Contacts => "Read your contacts.",
        ToolPermission.ExecutePrograms => "Start other programs.",
        ToolPermission.Audio => "Use your audio devices.",
        ToolPermission.SystemSettings => "Change system settings.",
        ToolPermission.All => "Full access to your computer.",
        _ => "Unknown permission."
    };

    /// <summary>
    /// Gets the risk of a permission; for a combination, the highest risk among its flags.
    /// </summary>
    public static PermissionRiskLevel GetRiskLevel(this ToolPermission permission)
    {
        if (permission == ToolPermission.None)
        {
            return PermissionRiskLevel.None;
        }

        // Any bit outside All marks a value this code does not know, so it reports Unknown instead
        // of scoring part of it. A named flag left out of All would also end up here.
        if ((permission & ~ToolPermission.All) != 0)
        {
            return PermissionRiskLevel.Unknown;
        }

        var highest = PermissionRiskLevel.None;
        // None is skipped because HasFlag(None) is true for every value, and SingleRisk would send
        // it to Critical through the default arm. All is skipped for the same default-arm reason.
        foreach (var flag in Enum.GetValues<ToolPermission>())
        {
            if (flag != ToolPermission.None && flag != ToolPermission.All && permission.HasFlag(flag))
            {
                // The comparison uses the levels' underlying numbers. Example: Network |
                // FileSystemRead gives Low and then Medium, so the result is Medium; adding Camera
                // raises it to High.
                var risk = SingleRisk(flag);
                highest = risk > highest ? risk : highest;
            }
        }

        return highest;
    }

    /// <summary>
    /// Every flag without an arm here, such as Startup, ExecutePrograms or SystemSettings, scores
    /// Critical.
    /// </summary>
    private static PermissionRiskLevel SingleRisk(ToolPermission flag) => flag switch
    {
        ToolPermission.Network or ToolPermission.Clipboard or ToolPermission.Audio => PermissionRiskLevel.Low,
        ToolPermission.FileSystemRead or ToolPermission.FileSystemWrite or ToolPermission.Notifications
            or ToolPermission.Calendar or ToolPermission.Contacts => PermissionRiskLevel.Medium,
        ToolPermission.Camera or ToolPermission.Microphone or ToolPermission.ProcessInfo
            or ToolPermission.Location => PermissionRiskLevel.High,
        _ => PermissionRiskLevel.Critical
    };
}
