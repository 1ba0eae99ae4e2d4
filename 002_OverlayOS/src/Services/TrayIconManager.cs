/*
 * Owns a Windows Forms tray icon for a WPF app. Initialize creates the visible icon and a context
 * menu whose Home, Tool Library, Tool Store and Exit items, plus a double-click on the icon,
 * invoke the four callbacks given to the constructor. The image comes from an embedded WPF
 * resource and falls back to the system application icon if it cannot be loaded. Hide only makes
 * the icon invisible; Dispose hides and releases the icon and its menu, after which Initialize
 * throws.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using DrawingIcon = System.Drawing.Icon;
using Forms = System.Windows.Forms;

namespace OverlayOS.Services;

public sealed class TrayIconManager : ITrayIconManager, IDisposable
{
    private static readonly Uri TrayIconUri = new("pack://application:,,,/Assets/overlayos.ico");
    private readonly Action _onExitClicked;
    private readonly Action _onHomeClicked;
    private readonly Action _onLibraryClicked;
    private readonly Action _onStoreClicked;
    private bool _isDisposed;
    private Forms.NotifyIcon? _trayIcon;

    public TrayIconManager(
        Action onHomeClicked,
        Action onLibraryClicked,
        Action onStoreClicked,
        Action onExitClicked)
    {
        // All four callbacks are rejected when null here, so the menu handlers can invoke them
        // without checks.
        _onHomeClicked = onHomeClicked ?? throw new ArgumentNullException(nameof(onHomeClicked));
        _onLibraryClicked = onLibraryClicked ?? throw new ArgumentNullException(nameof(onLibraryClicked));
        _onStoreClicked = onStoreClicked ?? throw new ArgumentNullException(nameof(onStoreClicked));
        _onExitClicked = onExitClicked ?? throw new ArgumentNullException(nameof(onExitClicked));
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        if (_trayIcon is not null)
        {
            // The icon is hidden before it is disposed.
            _trayIcon.Visible = false;
            // The icon does not own its menu, so the menu and its items are disposed here.
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _isDisposed = true;
    }

    public void Hide()
    {
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
        }
    }

    public void Initialize()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = LoadCustomIcon(),
            Visible = true,
            Text = "OverlayOS - Desktop Tools"
        };

        // Double-click shows window
        _trayIcon.DoubleClick += (_, _) => _onHomeClicked();

        // Create context menu
        var contextMenu = new Forms.ContextMenuStrip();
        // Double-clicking the icon and the Home item share the same _onHomeClicked callback.
        var homeItem = new Forms.ToolStripMenuItem("Home");
        homeItem.Click += (_, _) => _onHomeClicked();
        contextMenu.Items.Add(homeItem);

        var libraryItem = new Forms.ToolStripMenuItem("Tool Library");
        libraryItem.Click += (_, _) => _onLibraryClicked();
        contextMenu.Items.Add(libraryItem);

        var storeItem = new Forms.ToolStripMenuItem("Tool Store");
        storeItem.Click += (_, _) => _onStoreClicked();
        contextMenu.Items.Add(storeItem);

        // The separator sets Exit apart from the navigation items.
        contextMenu.Items.Add(new Forms.ToolStripSeparator());

        var exitItem = new Forms.ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => _onExitClicked();
        contextMenu.Items.Add(exitItem);

        _trayIcon.ContextMenuStrip = contextMenu;
    }

    private static DrawingIcon LoadCustomIcon()
    {
        try
        {
            // Try to load from WPF resources (pack:// URI)
            var streamInfo = System.Windows.Application.GetResourceStream(TrayIconUri);
            // A null result or a null stream skips to the default icon, as does any exception
            // thrown by the lookup.
            if (streamInfo?.Stream is Stream stream)
            {
                return new DrawingIcon(stream);
            }
        }
        catch
        {
            // Fall through to default icon
        }

        // Reached whenever the embedded icon could not be used, so the tray icon always gets an
        // image.
        return System.Drawing.SystemIcons.Application;
    }
}
