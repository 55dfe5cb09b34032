using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using UsbAirClient.ViewModels;

namespace UsbAirClient.Helpers;

/// <summary>
/// Native Win32 tray icon using Shell_NotifyIcon — no Forms/WinRT dependency.
/// Provides: double-click-to-show, right-click context menu, icon switching.
/// </summary>
internal sealed class NativeTrayIcon : IDisposable
{
    // Custom command IDs
    public const int CMD_OPEN = 101;
    public const int CMD_SETTINGS = 102;
    public const int CMD_EXIT = 103;

    // ── Instance state ──
    private const uint IconId = 1;

    private readonly HwndSource _hwndSource;
    private NativeMethods.NOTIFYICONDATA _nid;
    private bool _disposed;

    /// <summary>Raised when user selects a tray menu item.</summary>
    public event Action<int>? MenuCommandClicked;

    /// <summary>Raised when the tray icon is double-clicked (restore/open window).</summary>
    public event Action? DoubleClicked;

    private nint _hCurrentIcon = IntPtr.Zero;

    /// <summary>
    /// The icon is added with only message and tooltip flags; no image shows until SetIcon sets
    /// NIF_ICON.
    /// </summary>
    public NativeTrayIcon(string tooltip)
    {
        // Create a hidden message-only window to receive tray callbacks
        var hwndParams = new HwndSourceParameters("TrayMessageWindow")
        {
            WindowStyle = 0,
            ExtendedWindowStyle = 0,
            PositionX = 0,
            PositionY = 0,
            Width = 0,
            Height = 0,
            // Message-only window (HWND_MESSAGE) — hidden, receives messages only, no visual frame.
            ParentWindow = new IntPtr(-3)
        };

        // The handle must exist before NOTIFYICONDATA is built. The same hWnd and uID pair
        // identifies the icon for every later modify and delete.
        _hwndSource = new HwndSource(hwndParams);
        _hwndSource.AddHook(WndProc);

        // Build initial NOTIFYICONDATA
        _nid = new NativeMethods.NOTIFYICONDATA
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
            hWnd = _hwndSource.Handle,
            uID = IconId,
            uFlags = NativeMethods.NIF_MESSAGE | NativeMethods.NIF_TIP,
            uCallbackMessage = NativeMethods.WM_TRAYICON,
            szTip = tooltip
        };

        // Add the icon
        NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_ADD, ref _nid);
    }

    /// <summary>
    /// Update the system tray icon using an .ico file path.
    /// Uses LoadImage with LR_LOADFROMFILE for real Windows HICON handles.
    /// </summary>
    public void SetIcon(string icoFilePath)
    {
        // Requests a 16x16 image. A failed load returns zero, which SetIcon ignores, so the
        // current icon stays.
        var hIcon = NativeMethods.LoadImage(IntPtr.Zero, icoFilePath, NativeMethods.IMAGE_ICON, 16, 16,
            NativeMethods.LR_LOADFROMFILE | NativeMethods.LR_SHARED);

        SetIcon(hIcon);
    }

    /// <summary>
    /// Update the system tray icon using a raw Win32 HICON handle.
    /// </summary>
    public void SetIcon(nint hIcon)
    {
        // A zero handle changes nothing, so neither the current icon nor the flags are touched.
        if (hIcon == IntPtr.Zero) return;

        // Destroy the previous icon when it is replaced by a different one
        if (_hCurrentIcon != IntPtr.Zero && _hCurrentIcon != hIcon)
        {
            NativeMethods.DestroyIcon(_hCurrentIcon);
        }

        _hCurrentIcon = hIcon;

        _nid.hIcon = hIcon;
        // NIF_ICON stays set from here on, so later tooltip updates resend the stored handle along
        // with the text.
        _nid.uFlags |= NativeMethods.NIF_ICON;
        NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref _nid);
    }

    /// <summary>Update the tooltip text.</summary>
    public void SetTooltip(string tip)
    {
        // Keeps at most 127 characters; a 200-character tip is cut to its first 127.
        _nid.szTip = tip.Length > 127 ? tip[..127] : tip;
        _nid.uFlags |= NativeMethods.NIF_TIP;
        NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref _nid);
    }

    // ── Message loop hook ──
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_TRAYICON)
        {
            // LOWORD of lParam = mouse event type
            var mouseEvent = (int)(lParam.ToInt64() & 0xFFFF);

            if (mouseEvent == NativeMethods.WM_LBUTTONDBLCLK)
            {
                handled = true;
                DoubleClicked?.Invoke();
            }
            else if (mouseEvent == NativeMethods.WM_RBUTTONUP)
            {
                // Right-click — show context menu
                handled = true;
                ShowContextMenu(hwnd);
            }
        }

        // Always returns 0; the handled flag alone decides whether HwndSource stops processing the
        // message.
        return IntPtr.Zero;
    }

    private void ShowContextMenu(nint hwnd)
    {
        NativeMethods.POINT mousePos;
        NativeMethods.GetCursorPos(out mousePos);

        // The owner window must be in the foreground before TrackPopupMenu, otherwise clicking
        // elsewhere does not dismiss the menu.
        NativeMethods.SetForegroundWindow(hwnd);

        var menu = NativeMethods.CreatePopupMenu();

        NativeMethods.AppendMenu(menu, NativeMethods.MF_STRING, new IntPtr(CMD_OPEN), "📂  Open Air USB");
        NativeMethods.AppendMenu(menu, NativeMethods.MF_SEPARATOR, IntPtr.Zero, null!);
        NativeMethods.AppendMenu(menu, NativeMethods.MF_STRING, new IntPtr(CMD_SETTINGS), "⚙  Settings");
        NativeMethods.AppendMenu(menu, NativeMethods.MF_SEPARATOR, IntPtr.Zero, null!);
        NativeMethods.AppendMenu(menu, NativeMethods.MF_STRING, new IntPtr(CMD_EXIT), "✕  Exit");

        // TPM_RETURNCMD returns the chosen ID instead of posting WM_COMMAND. A result of 0 means
        // dismissed, so command IDs must be nonzero.
        int selected = NativeMethods.TrackPopupMenu(menu, NativeMethods.TPM_RETURNCMD | NativeMethods.TPM_RIGHTBUTTON,
            mousePos.x, mousePos.y, 0, hwnd, IntPtr.Zero);

        // The menu is destroyed before the command is raised, so a handler that exits the app does
        // not leave it alive.
        NativeMethods.DestroyMenu(menu);

        if (selected != 0)
        {
            MenuCommandClicked?.Invoke(selected);
        }
    }

    // ── IDisposable ──
    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        // Remove the tray icon
        NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_DELETE, ref _nid);

        // Destroy the last icon
        if (_hCurrentIcon != IntPtr.Zero)
        {
            NativeMethods.DestroyIcon(_hCurrentIcon);
            _hCurrentIcon = IntPtr.Zero;
        }

        // The hook is removed before the window is disposed so no tray callback reaches this
        // instance afterwards.
        _hwndSource.RemoveHook(WndProc);
        _hwndSource.Dispose();
    }
}

/// <summary>
/// Keeps the system tray icon and tooltip in sync with the view model's status.
/// Uses native Win32 Shell_NotifyIcon (no Forms dependency).
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    private readonly NativeTrayIcon _tray;
    private readonly MainWindow _mainWindow;
    private readonly MainViewModel _vm;

    public TrayIconManager(MainWindow mainWindow, MainViewModel vm)
    {
        _mainWindow = mainWindow;
        _vm = vm;
        // Dispose unsubscribes only from the view model; the tray's own events go away with the
        // tray.
        _tray = new NativeTrayIcon("Air USB");
        _tray.DoubleClicked += ShowWindow;
        _tray.MenuCommandClicked += OnMenuCommand;
        vm.TrayStatusChanged += OnTrayStatusChanged;
        // Sets the icon and tooltip immediately instead of waiting for the first status change.
        UpdateIcon();
    }

    private void OnTrayStatusChanged(object? sender, EventArgs e) => UpdateIcon();

    public void UpdateIcon()
    {
        // Use the app's own executable icon for the tray.
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exePath))
        {
            // Small icon from the executable; SetIcon destroys the previously shown handle.
            var hIcons = new nint[1];
            // Runs on every status change and extracts a fresh small icon each time; SetIcon frees
            // the one it replaces. A failed extract leaves zero, and the tooltip still updates.
            NativeMethods.ExtractIconEx(exePath, 0, null!, hIcons, 1);
            if (hIcons[0] != IntPtr.Zero)
                _tray.SetIcon(hIcons[0]);
        }
        // Tooltip reflects the current status.
        _tray.SetTooltip(_vm.GetTrayTooltip());
    }

    private void OnMenuCommand(int cmd)
    {
        switch (cmd)
        {
            case NativeTrayIcon.CMD_OPEN:
            // Settings opens the same window as Open.
            case NativeTrayIcon.CMD_SETTINGS:
                ShowWindow();
                break;
            case NativeTrayIcon.CMD_EXIT:
                ExitApp();
                break;
        }
    }

    private void ShowWindow()
    {
        // Dispatcher.Invoke runs directly when already on the UI thread, as for tray callbacks,
        // and otherwise blocks the caller until done.
        Application.Current.Dispatcher.Invoke(() => _mainWindow.ShowAboveTray());
    }

    private static void ExitApp()
    {
        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
    }

    public void Dispose()
    {
        _vm.TrayStatusChanged -= OnTrayStatusChanged;
        _tray.Dispose();
    }
}
