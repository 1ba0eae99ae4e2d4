using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace OverlayOS.Helpers;

/// <summary>
/// MediaElement that displays animated images (GIF, APNG) or videos (MP4, WebM, etc.).
/// Uses WPF's native MediaElement which supports all video formats supported by Windows Media Foundation.
/// </summary>
public class AnimatedImage : MediaElement
{
    /// <summary>
    /// Dependency property for GIF source.
    /// </summary>
    public static readonly DependencyProperty GifSourceProperty =
        DependencyProperty.Register(
            nameof(GifSource),
            typeof(string),
            typeof(AnimatedImage),
            new PropertyMetadata(null, OnGifSourceChanged));

    /// <summary>
    /// Dependency property for video playback enabled state.
    /// Set to false to preload widget without playing (for drag-out widget container).
    /// </summary>
    public static readonly DependencyProperty EnableVideoPlaybackProperty =
        DependencyProperty.Register(
            nameof(EnableVideoPlayback),
            typeof(bool),
            typeof(AnimatedImage),
            new PropertyMetadata(false, OnEnableVideoPlaybackChanged));

    /// <summary>
    /// Gets or sets the GIF/APNG source URL.
    /// </summary>
    public string GifSource
    {
        get => (string)GetValue(GifSourceProperty);
        set => SetValue(GifSourceProperty, value);
    }

    /// <summary>
    /// Gets or sets whether video should play automatically.
    /// When false, widget is preloaded but paused (for drag-out widget container).
    /// </summary>
    public bool EnableVideoPlayback
    {
        get => (bool)GetValue(EnableVideoPlaybackProperty);
        set => SetValue(EnableVideoPlaybackProperty, value);
    }

    private bool _isLoaded;
    private string? _pendingPath; // Store path if loaded before control is ready
    private string? _currentPath;

    public AnimatedImage()
    {
        // Manual behaviors mean nothing plays when the element loads and nothing stops when it
        // unloads. Playback is driven only by the Play, Pause and Stop calls in this class.
        LoadedBehavior = MediaState.Manual;
        UnloadedBehavior = MediaState.Manual;
        // With scrubbing on, a paused element still renders the frame at Position, so preloaded
        // media shows a frame instead of staying blank.
        ScrubbingEnabled = true;
        IsMuted = true;
        Stretch = Stretch.Uniform;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        MediaEnded += OnMediaEnded;
        MediaFailed += OnMediaFailed;
        MediaOpened += OnMediaOpened;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        // Process pending path when control is ready
        if (!string.IsNullOrEmpty(_pendingPath))
        {
            // Copied to a local because the queued lambda runs after _pendingPath is cleared
            // below.
            var pendingPath = _pendingPath;
            // Background priority lets higher-priority dispatcher work queued during loading run
            // before the load. A source changed or cleared in the meantime has loaded itself.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (pendingPath == GifSource)
                    LoadMedia(pendingPath);
            }), System.Windows.Threading.DispatcherPriority.Background);
            _pendingPath = null;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = false;
        // Cleared together with Source so that re-adding the control with the same path reopens it
        // instead of hitting the same-path shortcut in LoadMedia.
        _currentPath = null;
        // Release media resources to avoid COM errors
        try
        {
            Stop();
            Close();
            Source = null;
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Loop GIF animation (restart from beginning)
        try
        {
            // MediaEnded leaves Position at the end, so it is rewound before Play. Otherwise Play
            // would not restart the loop.
            Position = TimeSpan.Zero;
            Play();
        }
        catch
        {
            // Ignore playback errors
        }
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        var error = e.ErrorException?.Message;
        var source = Source?.ToString();
        
        // Don't retry - just clear the source to prevent COM state corruption
        Source = null;
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Play animation after media is opened (it will loop via MediaEnded)
        // URL media stays paused
        var sourceStr = Source?.ToString() ?? "";
        // http and https sources are always paused on open, whatever EnableVideoPlayback says.
        // Only local files may start here, though UpdatePlaybackState can still play a URL later.
        if (sourceStr.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            sourceStr.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // URL media - don't play
            try
            {
                Pause();
            }
            catch (Exception ex)
            {
                // Clear source on error to prevent COM state corruption
                Source = null;
            }
            return;
        }

        try
        {
            // Respect EnableVideoPlayback setting
            if (EnableVideoPlayback)
            {
                Play();
            }
            else
            {
                // Preloaded but paused
                Pause();
            }
        }
        catch (Exception ex)
        {
            // Clear source on error to prevent COM state corruption
            Source = null;
        }
    }

    /// <summary>
    /// Every change reloads. A null or empty value stops and clears the element.
    /// </summary>
    private static void OnGifSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedImage image)
        {
            image.LoadMedia(e.NewValue as string);
        }
    }

    private static void OnEnableVideoPlaybackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedImage image && e.NewValue is bool enabled)
        {
            image.UpdatePlaybackState(enabled);
        }
    }

    /// <summary>
    /// Updates playback state based on EnableVideoPlayback setting.
    /// Used when re-adding widgets to drag-out container (preload without playback).
    /// </summary>
    private void UpdatePlaybackState(bool enabled)
    {
        try
        {
            // Nothing is open yet. OnMediaOpened reads EnableVideoPlayback again when the media
            // arrives.
            if (Source == null)
            {
                return;
            }

            // Playback starts only while the control is loaded. Otherwise, even with enabled true,
            // the media is paused and rewound so the next play begins at the first frame.
            if (enabled && _isLoaded)
            {
                Play();
            }
            else
            {
                Pause();
                Position = TimeSpan.Zero;
            }
        }
        catch
        {
            // Ignore playback control errors
        }
    }

    private void LoadMedia(string? path)
    {
        try
        {
            // Don't reload if same path
            if (path == _currentPath && Source != null)
            {
                return;
            }

            // Stop current media before loading new one
            Stop();
            Close();
            
            // Clear source first
            Source = null;
            _currentPath = null;
            // A path still waiting for Loaded is dropped too, so it can't outlive a newer source.
            _pendingPath = null;

            // A null or empty path leaves the element stopped and empty.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Check if it's an online URL
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Store as pending so it loads after control is ready
                if (!_isLoaded)
                {
                    // URLs are not checked for existence. They are only queued until Loaded. Only
                    // the most recent pending path is kept.
                    _pendingPath = path;
                    return;
                }
                
                // Control is loaded, mark as current
                _currentPath = path;
                
                // Source is set on a later dispatcher turn at Loaded priority. Until then Source
                // stays null, and a load that a newer path, a clear or Unloaded replaced is dropped.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (_currentPath != path) return;
                        Source = new Uri(path, UriKind.Absolute);
                        // In Manual mode a new Source opens only once Play or Pause asks for it.
                        Pause();
                    }
                    catch (Exception ex)
                    {
                        // Ignore invalid URLs
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
                
                return;
            }

            // Check if file exists
            if (!File.Exists(path))
            {
                return;
            }

            // If control is not loaded yet, ignore and retry when loaded
            if (!_isLoaded)
            {
                // Store path to load later when ready
                _pendingPath = path;
                return;
            }

            _currentPath = path;

            // Defer media load to next dispatcher cycle to ensure COM objects are ready. A load that
            // a newer path, a clear or Unloaded replaced in the meantime is dropped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_currentPath != path) return;
                    // UriKind.Absolute needs a rooted path. A relative path throws here and is
                    // swallowed, leaving Source null.
                    var uri = new Uri(path, UriKind.Absolute);
                    Source = uri;
                    // Pause asks for the open. MediaOpened then plays if EnableVideoPlayback is true
                    // and otherwise leaves the widget preloaded but paused.
                    Pause();
                }
                catch (Exception ex)
                {
                    // Ignore load errors
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            Source = null;
        }
    }
}
