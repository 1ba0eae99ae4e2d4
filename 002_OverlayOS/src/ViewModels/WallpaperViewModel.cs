/*
 * Observable view model with no members beyond an empty constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OverlayOS.ViewModels;

public class WallpaperViewModel : ObservableObject
{
    public WallpaperViewModel()
    {
    }
}
