/*
 * Turns mDNS answers for the _airusb._tcp service into UsbIpServer objects. The constructor wires
 * both handlers before Start runs, so each network interface the multicast service reports
 * triggers a fresh query for the service type. Each instance found in the replies is read from its
 * SRV, A and TXT records and raised through ServerDiscovered with status Online. Start must be
 * called once before anything is found, and Dispose tears down discovery before stopping the
 * multicast service.
 */
using Makaretu.Dns;
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

/// <summary>
/// Finds hubs that advertise _airusb._tcp over mDNS (SRV → USB/IP port, A record, TXT mac=).
/// </summary>
public sealed class MdnsDiscoveryService : IDisposable
{
    public const string ServiceType = "_airusb._tcp";

    private readonly MulticastService _mdns = new();
    private readonly ServiceDiscovery _discovery;

    public event EventHandler<UsbIpServer>? ServerDiscovered;

    public MdnsDiscoveryService()
    {
        _discovery = new ServiceDiscovery(_mdns);
        _mdns.NetworkInterfaceDiscovered += (_, e) =>
        {
            foreach (var nic in e.NetworkInterfaces)
                AppLog.Info($"[mDNS] Querying {ServiceType} on {nic.Name}");
            _discovery.QueryServiceInstances(ServiceType);
        };
        _discovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
    }

    public void Start() => _mdns.Start();

    private void OnServiceInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        // SRV, A and TXT records can come in either the answer or the additional section of a
        // reply, so both sections are searched as one list.
        var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
        var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == e.ServiceInstanceName);
        if (srv == null)
        {
            AppLog.Info($"[mDNS] {e.ServiceInstanceName} has no SRV record — skipped");
            return;
        }

        // The A record is matched to the SRV target host, not to the instance name. With no A
        // record present IpAddress stays empty, and ReconnectService then falls back to the
        // hostname.
        var address = records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target)?.Address;
        // [4..] drops the four-character prefix, so a TXT string mac=AA:BB:CC:DD:EE:FF yields
        // AA:BB:CC:DD:EE:FF. The prefix match ignores case.
        var mac = records.OfType<TXTRecord>()
            .Where(r => r.Name == e.ServiceInstanceName)
            .SelectMany(r => r.Strings)
            .FirstOrDefault(s => s.StartsWith("mac=", StringComparison.OrdinalIgnoreCase))?[4..];

        // The trailing root dot is trimmed, so a target of hub.local. becomes hub.local. The
        // friendly name is the instance's first label, e.g. Kitchen for
        // Kitchen._airusb._tcp.local.
        var server = new UsbIpServer
        {
            Hostname = srv.Target.ToString().TrimEnd('.'),
            IpAddress = address?.ToString() ?? string.Empty,
            Port = srv.Port,
            Mac = mac ?? string.Empty,
            FriendlyName = e.ServiceInstanceName.Labels[0],
            Status = ServerStatus.Online,
        };
        AppLog.Info($"[mDNS] Found {server.FriendlyName} at {server.IpAddress}:{server.Port} ({server.Hostname})");
        ServerDiscovered?.Invoke(this, server);
    }

    public void Dispose()
    {
        _discovery.Dispose();
        _mdns.Stop();
        _mdns.Dispose();
    }
}
