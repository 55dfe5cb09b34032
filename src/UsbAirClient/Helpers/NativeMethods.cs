/*
 * Declares the Win32 constants, structs and P/Invoke signatures that NativeTrayIcon uses to put an
 * icon in the notification area, load or extract icon handles, and show a popup menu at the
 * cursor. The tray follows one sequence: NIM_ADD once, NIM_MODIFY for each icon or tooltip change,
 * and NIM_DELETE on dispose, each call passing the same NOTIFYICONDATA by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbAirClient.Helpers;

/// <summary>
/// Win32 constants, structs and P/Invoke declarations used by the tray icon.
/// </summary>
internal static class NativeMethods
{
    public const int WM_USER = 0x0400;
    /// <summary>
    /// This value sits in the WM_USER range, which is reserved for a window's private messages, so
    /// the shell's tray callback cannot clash with a system message; NativeTrayIcon reads the mouse
    /// message from the low word of lParam.
    /// </summary>
    public const int WM_TRAYICON = WM_USER + 1;      // 0x0401 — callback message
    public const int WM_COMMAND = 0x0111;             // context menu selection (WPARAM = command ID)
    public const int WM_LBUTTONDBLCLK = 0x0203;       // double-click on tray icon
    public const int WM_RBUTTONUP = 0x0205;           // right-click

    // Shell callback messages
    public const int NIN_BALLOONSHOW = 0x0402;

    // NOTIFYICONDATA flags
    public const uint NIF_MESSAGE = 0x00000001;
    /// <summary>
    /// uFlags tells the shell which NOTIFYICONDATA fields to read; NativeTrayIcon adds NIF_ICON
    /// only once it has an icon handle to set.
    /// </summary>
    public const uint NIF_ICON = 0x00000002;
    public const uint NIF_TIP = 0x00000004;

    // Shell_NotifyIcon action
    public const uint NIM_ADD = 0x00000000;
    public const uint NIM_MODIFY = 0x00000001;
    public const uint NIM_DELETE = 0x00000002;

    // Menu flags
    public const uint MF_STRING = 0x00000000;
    public const uint MF_SEPARATOR = 0x00000800;
    public const uint MF_GRAYED = 0x00000001;
    /// <summary>
    /// With TPM_RETURNCMD, TrackPopupMenu returns the chosen item's ID (101 to 103 in the tray
    /// menu) instead of posting WM_COMMAND, and it returns 0 when the menu is dismissed.
    /// </summary>
    public const uint TPM_RETURNCMD = 0x00000100;
    public const uint TPM_RIGHTBUTTON = 0x0002;

    // LoadImage
    public const uint IMAGE_ICON = 1;
    public const uint LR_LOADFROMFILE = 0x00000010;
    public const uint LR_DEFAULTSIZE = 0x00000040;
    public const uint LR_SHARED = 0x00008000;

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIcon", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA pnid);

    [DllImport("user32.dll", EntryPoint = "LoadImage")]
    public static extern nint LoadImage(nint hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

    [DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconEx(string lpszFile, int nIconIndex, nint[] phiconLarge, nint[] phiconSmall, uint nIcons);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    public static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenu", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(nint hMenu, uint uFlags, nint uIDNewItem, string lpNewItem);

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    public static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenu")]
    public static extern int TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hWnd, nint prcRect);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// Field order and fixed string sizes must match the shell's structure, because cbSize comes
    /// from Marshal.SizeOf and the shell reads each field at its offset; szTip holds 128 UTF-16
    /// characters including the terminator, which is why SetTooltip cuts text to 127.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    public struct POINT
    {
        public int x;
        public int y;
    }
}
