using CommunityToolkit.Mvvm.ComponentModel;

namespace UsbAirClient.Models;

/// <summary>
/// Device status as reported by the usbip-win2 driver.
/// </summary>
public enum DeviceStatus
{
    /// <summary>Device available on this port</summary>
    Available = 0,
    /// <summary>Device is currently being used by a client</summary>
    Attached = 1,
    /// <summary>Device is busy (another app is using it)</summary>
    Busy = 2,
    /// <summary>Device error state</summary>
    Error = 3,
    /// <summary>Status cannot be determined</summary>
    Unknown = 4
}

/// <summary>
/// One USB device exported by a remote server. BusId is the key used for attach and detach.
/// </summary>
public class UsbDevice
{
    /// <summary>
    /// USB bus ID (e.g. "2-3") — used as the identifier for attach/detach.
    /// </summary>
    public string BusId { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable device name from usbip-win2.
    /// </summary>
    public string Name { get; set; } = "Unknown Device";

    /// <summary>
    /// Whether this device should be automatically attached when found.
    /// Default is true.
    /// </summary>
    public bool AutoAttach { get; set; } = true;

    /// <summary>
    /// Current device status.
    /// </summary>
    public DeviceStatus Status { get; set; } = DeviceStatus.Available;

    /// <summary>
    /// USB Vendor ID (e.g. 0x1234).
    /// </summary>
    public ushort VendorId { get; set; }

    /// <summary>
    /// USB Product ID (e.g. 0x5678).
    /// </summary>
    public ushort ProductId { get; set; }

    //Device USB path from usbip-win2 — must be passed back when attaching

    public string Path { get; set; } = string.Empty;

    //USB Device Class code (e.g. 0x07=Printer, 0x03=HID, 0x08=Storage).
    //Reported by the server during scan — reveals what the device actually is.

    public byte DeviceClass { get; set; }

    // ── Smart device-type detection (client-side fallback) ──

    /// <summary>USB Interface Class (bInterfaceClass). 0xFF (255) = vendor-specific, needs further detection.</summary>
    public byte InterfaceClass { get; set; }

    // The actual device class — use DeviceClass if it's a specific class,
    // otherwise fall back to InterfaceClass (useful for vendor-specific 0xFF and
    // master-class 0x00 devices like printers).
    public byte EffectiveClass
    {
        // Example: DeviceClass 0x00 with InterfaceClass 0x07 gives 0x07 (printer). DeviceClass
        // 0x03 gives 0x03 whatever InterfaceClass says.
        get
        {
            // 0x00 = "device class is defined at the interface level",
            // 0xFF = vendor-specific. Both mean we need to look at InterfaceClass.
            if (DeviceClass == 0x00 || DeviceClass == 0xFF)
                return InterfaceClass;
            return DeviceClass;
        }
    }

    // Device icon emoji based on EffectiveClass
    public string DeviceIcon
    {
        get
        {
            // Keep these cases in step with ClassDisplayName. Hub (0x09) shares the generic plug
            // icon used for any unlisted class.
            return EffectiveClass switch
            {
                0x07 => "\U0001F5A8\uFE0F",     // printer
                0x03 => "\U0001F5B1\uFE0F",      // HID — mouse/keyboard
                0x08 => "\U0001F4BE",            // mass storage
                0x06 => "\U0001F4F7",            // imaging (camera)
                0x01 => "\U0001F50A",            // audio
                0x0E => "\U0001F4F9",            // video
                0x02 => "\U0001F310",            // CDC (modem/serial)
                0x09 => "\U0001F50C",            // hub
                0x0B => "\U0001F4B3",            // smart card / reader
                0x0A => "\U0001F4E1",            // CDC-Data
                0xE0 => "\U0001F4F6",            // wireless
                0xEF => "\U0001F517",            // misc — composite
                _ => "\U0001F50C",              // generic USB port icon
            };
        }
    }

    // Human-readable class name
    public string ClassDisplayName
    {
        get
        {
            // This is keyed by the same EffectiveClass as DeviceIcon. Unlisted classes, including
            // 0x00 and 0xFF left after the fallback, show "USB Device".
            return EffectiveClass switch
            {
                0x07 => "Printer",
                0x03 => "Input Device",
                0x08 => "USB Storage",
                0x06 => "Camera",
                0x01 => "Audio Device",
                0x0E => "Video Device",
                0x02 => "Network Adapter",
                0x09 => "USB Hub",
                0x0B => "Smart Card",
                0x0A => "Data Interface",
                0xE0 => "Wireless Device",
                0xEF => "Composite Device",
                _ => "USB Device",
            };
        }
    }

    // Hex VID:PID pair for display
    public string VidPidDisplay => $"{VendorId:X4}:{ProductId:X4}";

    // Vendor and product names, when known.
    public string VendorName { get; set; } = string.Empty;
    /// <summary>
    /// Both names stay empty unless something sets them, and DisplayName then falls back to the
    /// class label.
    /// </summary>
    public string ProductName { get; set; } = string.Empty;

    public string DisplayName
    {
        get
        {
            // Example: ProductName empty, VendorName "V", EffectiveClass 0x07 gives "V Printer".
            // With both names empty it gives "Printer".
            if (!string.IsNullOrEmpty(ProductName)) return ProductName;
            if (!string.IsNullOrEmpty(VendorName)) return $"{VendorName} {ClassDisplayName}";
            return ClassDisplayName;
        }
    }

    // ── Error state ──
    /// <summary>Whether the device is in a fatal error state.</summary>
    public bool IsFatalError { get; set; }

    // ── Port tracking ──
    /// <summary>The driver port index this device is attached to (null if not attached).</summary>
    public int? AttachedPort { get; set; }

    // ── Manual detach tracking ──
    /// <summary>Whether the device was manually detached by the user (prevents auto-reattach).</summary>
    public bool IsManuallyDisabled { get; set; }
}
