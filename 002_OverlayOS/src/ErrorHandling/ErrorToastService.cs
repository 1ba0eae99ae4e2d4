/*
 * Shows one error toast at a time as a borderless, topmost window near the bottom-right of the
 * work area, colored by severity and closed by a click or a timer. Public calls run on the
 * application dispatcher through a blocking Invoke and do nothing when Application.Current is
 * null. ShowToast closes any earlier toast before building the next. The window and timer fields
 * share one lock, and only CloseToast clears them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Serilog;
using Serilog.Context;

namespace OverlayOS.ErrorHandling;

/// <summary>
/// Shows transient toast notifications for application errors (non-modal, auto-hide).
/// </summary>
public sealed class ErrorToastService : IErrorToastService
{
    private readonly object _lock = new();
    private Window? _toastWindow;
    private System.Windows.Threading.DispatcherTimer? _autoHideTimer;

    /// <summary>
    /// Shows a toast notification for the given error, auto-hiding after a duration based on severity.
    /// </summary>
    public void ShowError(AppError appError)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() => ShowToast(appError));
    }

    /// <summary>
    /// Shows a toast notification with custom message and severity.
    /// </summary>
    public void ShowError(string message, ErrorSeverity severity = ErrorSeverity.Error)
    {
        // Built directly rather than through AppError's factories, so no correlation id is set and
        // nothing is logged or recorded; only the toast is shown.
        var error = new AppError
        {
            Code = "TOAST",
            UserMessage = message,
            Severity = severity,
            IsRecoverable = true
        };
        ShowError(error);
    }

    /// <summary>
    /// Hides the current toast if visible.
    /// </summary>
    public void Hide()
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(CloseToast);
    }

    private void ShowToast(AppError error)
    {
        lock (_lock)
        {
            // The lock is already held here; C# locks are reentrant, so this nested acquire
            // succeeds and the previous window and timer are gone before new ones replace them.
            CloseToast();

            var (bgBrush, fgBrush, icon) = GetColorsAndIcon(error.Severity);

            // Build simple toast layout
            var grid = new Grid { Margin = new Thickness(16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconText = new TextBlock
            {
                Text = icon,
                FontSize = 20,
                Foreground = fgBrush,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(iconText, 0);

            // MaxWidth wraps long messages at 350 units, so SizeToContent makes the window taller
            // rather than wider.
            var messageText = new TextBlock
            {
                Text = error.UserMessage,
                FontSize = 14,
                Foreground = fgBrush,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 350,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(messageText, 1);

            grid.Children.Add(iconText);
            grid.Children.Add(messageText);

            var border = new Border
            {
                Background = bgBrush,
                CornerRadius = new CornerRadius(8),
                Child = grid,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Opacity = 0.3
                }
            };

            // AllowsTransparency requires WindowStyle.None, and the transparent background lets
            // the rounded border and its shadow show over what lies beneath.
            _toastWindow = new Window
            {
                Content = border,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize
            };

            // Position bottom-right at window load
            _toastWindow.Loaded += (_, _) =>
            {
                // Set in Loaded because ActualWidth and ActualHeight are only known once layout
                // has sized the window; e.g. a work area with its right edge at 1920 and a
                // 400-wide toast gives Left = 1920 - 400 - 20 = 1500.
                var screenRect = SystemParameters.WorkArea;
                _toastWindow.Left = screenRect.Right - _toastWindow.ActualWidth - 20;
                _toastWindow.Top = screenRect.Bottom - _toastWindow.ActualHeight - 20;
            };

            // Click to dismiss
            _toastWindow.MouseLeftButtonDown += (_, _) => CloseToast();

            _toastWindow.Show();

            // Auto-hide based on severity
            var hideDuration = error.Severity switch
            {
                ErrorSeverity.Critical => TimeSpan.FromSeconds(10),
                ErrorSeverity.Error => TimeSpan.FromSeconds(6),
                _ => TimeSpan.FromSeconds(4)
            };

            // Critical toasts stay 10 seconds, Error 6, and Info and Warning get the 4-second
            // default. A DispatcherTimer ticks on the UI thread, where the window lives.
            _autoHideTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = hideDuration
            };

            _autoHideTimer.Tick += (_, _) => CloseToast();
            _autoHideTimer.Start();
        }
    }

    /// <summary>
    /// A second call with nothing shown does nothing because both fields are null-checked. Stopping
    /// the timer first keeps a stale tick from closing a later toast.
    /// </summary>
    private void CloseToast()
    {
        lock (_lock)
        {
            _autoHideTimer?.Stop();
            _autoHideTimer = null;
            _toastWindow?.Close();
            _toastWindow = null;
        }
    }

    private static (SolidColorBrush bgBrush, SolidColorBrush fgBrush, string icon) GetColorsAndIcon(ErrorSeverity severity)
    {
        // Error and any value without its own arm share the default red and cross; each call makes
        // a new background brush, while the foreground is always the shared white brush.
        return severity switch
        {
            ErrorSeverity.Info => (
                new SolidColorBrush(Color.FromRgb(33, 150, 243)),  // Blue
                System.Windows.Media.Brushes.White,
                "ℹ️"
            ),
            ErrorSeverity.Warning => (
                new SolidColorBrush(Color.FromRgb(255, 152, 0)),   // Orange
                System.Windows.Media.Brushes.White,
                "⚠️"
            ),
            ErrorSeverity.Critical => (
                new SolidColorBrush(Color.FromRgb(211, 47, 47)),   // Dark Red
                System.Windows.Media.Brushes.White,
                "🔴"
            ),
            _ => (
                new SolidColorBrush(Color.FromRgb(244, 67, 54)),   // Red
                System.Windows.Media.Brushes.White,
                "❌"
            )
        };
    }
}
