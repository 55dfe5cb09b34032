using System;
using System.Collections.Generic;

namespace UsbAirClient.Models;

/// <summary>
/// Server health status.
/// </summary>
public enum ServerStatus
{
    /// <summary>Scanning for devices</summary>
    Discovering,
    /// <summary>Reachable — actively sharing</summary>
    Online,
    /// <summary>Not available — cannot reach this server</summary>
    Offline
}

/// <summary>
/// A remote USB/IP server and its devices. Status starts as Discovering, the first enum member and
/// its default value.
/// </summary>
public class UsbIpServer
{
    /// <summary>Server's hostname as reported by mDNS or manual entry.</summary>
    public string Hostname { get; set; } = string.Empty;

    /// <summary>Server's IP address.</summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>Network MAC address as reported by the server (e.g. "00-11-22-33-44-55").</summary>
    public string Mac { get; set; } = string.Empty;

    /// <summary>Current health status.</summary>
    public ServerStatus Status { get; set; }

    /// <summary>
    /// The port the server daemon listens on (default: 3240).
    /// </summary>
    public int Port { get; set; } = 3240;

    /// <summary>Friendly name reported by the server — shown instead of hostname.</summary>
    public string FriendlyName { get; set; } = string.Empty;

    /// <summary>USB devices discovered on this remote server.</summary>
    public List<UsbDevice> Devices { get; set; } = new();

    /// <summary>
    /// A non-empty FriendlyName wins. Otherwise Hostname is shown, and it can itself be empty.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(FriendlyName) ? Hostname : FriendlyName;
    public bool IsManual { get; set; }  // true if this is a user-added manual/hotspot entry (not from mDNS)

    /// <summary>Timestamp of last successful communication.</summary>
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;

    /// <summary>Device information discovered for this server.</summary>
    public ushort DiscoveredVid { get; set; }
    /// <summary>
    /// The Discovered* fields describe a single device and are kept apart from the Devices list.
    /// </summary>
    public ushort DiscoveredPid { get; set; }
    /// <summary>
    /// IsPrinter reads only this field, never the classes in Devices.
    /// </summary>
    public byte DiscoveredClass { get; set; }
    public bool DiscoveredBusy { get; set; }

    /// <summary>True if the discovered device is a printer.</summary>
    public bool IsPrinter => DiscoveredClass == 0x07;

    /// <summary>Whether the server currently has a device to share.</summary>
    public bool HasDevice { get; set; }
}
