using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using OSViewer.Core.Domain;
using OSViewer.Core.Net;
using OSViewer.Core.Ports;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.Dlna;

/// <summary>
/// Finds UPnP media servers on the home network.
///
/// An M-SEARCH is sent over every usable IPv4 interface at once. Windows binds
/// the multicast group to a single interface otherwise, which would leave the
/// search dependent on whichever adapter happened to own the default route.
///
/// The replies only name a description document; that document is then fetched
/// to find the service to connect to. Discovery never touches the media itself.
/// </summary>
public sealed class DlnaDiscovery : IDlnaDiscovery
{
    /// <summary>
    /// SSDP multicast group and port. Every UPnP device listens here for searches.
    /// </summary>
    private static readonly IPEndPoint Group =
        new(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>
    /// Longer than the MX of 2 seconds, because servers may hold their reply for up to MX seconds.
    /// </summary>
    internal static readonly TimeSpan Listen = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan DescribeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// ST limits replies to MediaServer:1 devices. MX asks each device to wait a random delay of up
    /// to 2 seconds so replies do not all arrive at once.
    /// </summary>
    private const string Search =
        "M-SEARCH * HTTP/1.1\r\n" +
        "HOST: 239.255.255.250:1900\r\n" +
        "MAN: \"ssdp:discover\"\r\n" +
        "MX: 2\r\n" +
        "ST: urn:schemas-upnp-org:device:MediaServer:1\r\n\r\n";

    /// <summary>
    /// Caps on what the network can make discovery fetch: 256 KiB per description, 16 locations in
    /// total, and 4 locations from any one responder address.
    /// </summary>
    internal const long MaxDescriptionBytes = 256 * 1024;
    internal const int MaxLocations = 16;
    internal const int MaxLocationsPerDevice = 4;

    private readonly HttpClient _http;

    public DlnaDiscovery(HttpClient http) => _http = http;

    public async Task<IReadOnlyList<Source>> DiscoverAsync(CancellationToken ct = default)
    {
        var locations = await SearchAsync(ct).ConfigureAwait(false);
        var servers = await DescribeAllAsync(locations, ct).ConfigureAwait(false);
        // One server reached over several interfaces or locations keeps the same Id, so only its
        // first entry is kept. Names are lowercased before the ordinal sort, so the order ignores
        // case.
        return servers
            .DistinctBy(s => s.Id)
            .OrderBy(s => s.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ToList();
    }

    private static async Task<List<string>> SearchAsync(CancellationToken ct)
    {
        var sockets = OpenSockets();
        try
        {
            var bytes = Encoding.ASCII.GetBytes(Search);

            // Sent twice per interface: SSDP is unreliable and single datagrams
            // do get lost.
            foreach (var socket in sockets)
            {
                for (var i = 0; i < 2; i++)
                {
                    try { await socket.SendAsync(bytes, Group, ct).ConfigureAwait(false); }
                    catch (SocketException) { /* this interface is unusable for discovery */ }
                }
            }

            var collector = new LocationCollector();
            // Linked to the caller's token, so cancelling the caller also ends listening early.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(Listen);
            await Task.WhenAll(sockets.Select(s => ReceiveAsync(s, collector, deadline.Token)))
                .ConfigureAwait(false);

            // The receive loops treat cancellation as a normal stop. Without this check, a
            // cancelled caller would get partial results instead of an exception.
            ct.ThrowIfCancellationRequested();
            return collector.Locations;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no socket outlives the search.
            foreach (var socket in sockets)
                socket.Dispose();
        }
    }

    private static async Task ReceiveAsync(
        UdpClient socket, LocationCollector collector, CancellationToken deadline)
    {
        while (!deadline.IsCancellationRequested)
        {
            UdpReceiveResult result;
            // A failed receive does not end listening on this socket. Only the deadline ends it.
            try { result = await socket.ReceiveAsync(deadline).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            // Anyone on the segment can send this; oversized datagrams are dropped.
            if (result.Buffer.Length <= 2048)
            {
                // All receive tasks share one collector, which is why it locks.
                collector.Offer(result.RemoteEndPoint.Address,
                    Encoding.UTF8.GetString(result.Buffer));
            }
        }
    }

    /// <summary>One UDP socket bound to each usable IPv4 interface.</summary>
    private static List<UdpClient> OpenSockets()
    {
        var result = new List<UdpClient>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    !nic.SupportsMulticast)
                    continue;

                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork ||
                        IPAddress.IsLoopback(address.Address))
                        continue;

                    try
                    {
                        // Binding to the interface's own address sends the search out of that
                        // adapter. Port 0 gives an ephemeral port, and replies come back to it.
                        var socket = new UdpClient(new IPEndPoint(address.Address, 0));
                        // A TTL of 2 lets the search pass at most one router beyond the local
                        // segment.
                        socket.Client.SetSocketOption(
                            SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                        result.Add(socket);
                    }
                    catch (SocketException) { /* skip this address */ }
                }
            }
        }
        catch (NetworkInformationException) { /* fall through to the fallback socket */ }

        // When no interface qualifies or enumeration failed, one socket on any address still lets
        // the search go out on the default route.
        if (result.Count == 0)
            result.Add(new UdpClient(new IPEndPoint(IPAddress.Any, 0)));

        return result;
    }

    /// <summary>
    /// Collects replies only from LAN hosts that parse as HTTP(S) URLs, up to
    /// limits on the whole discovery and on each device. LOCATION values can
    /// be spoofed by any host on the segment.
    /// </summary>
    internal sealed class LocationCollector
    {
        private readonly object _lock = new();
        private readonly List<string> _locations = new();
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        private readonly Dictionary<IPAddress, int> _perResponder = new();

        public List<string> Locations
        {
            get { lock (_lock) return _locations.ToList(); }
        }

        public bool Offer(IPAddress responder, string response)
        {
            // Mapped addresses are converted so that the LAN check and the per-responder count see
            // one key per host.
            if (responder.IsIPv4MappedToIPv6) responder = responder.MapToIPv4();
            if (!HomeNetwork.IsLanDevice(responder)) return false;

            var location = Header(response, "location");
            if (location is null ||
                !Uri.TryCreate(location, UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("http" or "https"))
                return false;

            // The LOCATION host must be the responder itself or a LAN literal. This stops a reply
            // from directing the description fetch elsewhere.
            var host = HomeNetwork.HostOf(uri);
            if (!HomeNetwork.IsAddress(host, responder) &&
                !HomeNetwork.IsLanDeviceLiteral(host))
                return false;

            lock (_lock)
            {
                if (_locations.Count >= MaxLocations) return false;
                var count = _perResponder.GetValueOrDefault(responder);
                // The per-device cap is checked before _seen.Add, so a rejected location is never
                // marked as seen. A repeated location uses no quota.
                if (count >= MaxLocationsPerDevice || !_seen.Add(location)) return false;
                _perResponder[responder] = count + 1;
                _locations.Add(location);
                return true;
            }
        }
    }

    /// <summary>Reads a header value from an SSDP response.</summary>
    internal static string? Header(string response, string name)
    {
        foreach (var line in response.Split('\n'))
        {
            var l = line.Trim();
            if (l.Length > name.Length &&
                l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
            {
                return l[(name.Length + 1)..].Trim();
            }
        }
        return null;
    }

    private async Task<List<Source>> DescribeAllAsync(List<string> locations, CancellationToken ct)
    {
        // Nothing to describe, so no timer is created.
        if (locations.Count == 0) return new();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // All descriptions are fetched in parallel under one shared 5-second budget, not 5 seconds
        // each.
        deadline.CancelAfter(DescribeTimeout);

        var described = await Task.WhenAll(
            locations.Select(l => DescribeOneAsync(l, deadline.Token))).ConfigureAwait(false);

        // DescribeOneAsync turns cancellation into null, so this check restores the exception for
        // the caller.
        ct.ThrowIfCancellationRequested();
        return described.OfType<Source>().ToList();
    }

    private async Task<Source?> DescribeOneAsync(string location, CancellationToken ct)
    {
        // Any failure, including the shared deadline expiring, drops only this server.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, location);
            // Completing at headers lets the body pass through the size cap instead of being
            // buffered whole first.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var raw = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var stream = new LimitedStream(raw, MaxDescriptionBytes);

            // The XML is parsed from this bounded in-memory copy rather than from the network.
            using var body = new MemoryStream();
            await stream.CopyToAsync(body, ct).ConfigureAwait(false);
            body.Position = 0;

            return Describe(location, body);
        }
        catch (Exception) { return null; /* unreachable or malformed server */ }
    }

    /// <summary>
    /// Pulls the friendly name, device UUID and ContentDirectory endpoint out of
    /// a UPnP device description, returning null when there is no media service
    /// or the endpoint does not resolve to the device's own LAN host.
    /// </summary>
    internal static Source? Describe(string location, Stream xml)
    {
        using var reader = SafeXml.Create(xml, false);
        string? friendlyName = null, udn = null, urlBase = null;
        string? serviceType = null;
        var control = (string?)null;
        var text = new StringBuilder();

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Text is reset at each start element, so an end element sees only the text
                    // after its last child.
                    text.Clear();
                    // Reset per service, so each controlURL is matched with the serviceType of its
                    // own service.
                    if (reader.LocalName == "service") serviceType = null;
                    break;

                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    text.Append(reader.Value);
                    break;

                case XmlNodeType.EndElement:
                    var value = text.ToString().Trim();
                    switch (reader.LocalName)
                    {
                        // The first occurrence wins, so a later embedded device cannot replace the
                        // name or UDN. URLBase keeps its last value.
                        case "friendlyName": friendlyName ??= value; break;
                        case "UDN": udn ??= value; break;
                        case "URLBase": urlBase = value; break;

                        case "serviceType": serviceType = value; break;
                        case "controlURL":
                            // Only a ContentDirectory service counts. The first one found is used.
                            if (serviceType?.Contains("ContentDirectory", StringComparison.Ordinal) == true)
                                control ??= value;
                            break;
                    }
                    text.Clear();
                    break;
            }
        }

        if (control is null) return null;
        if (!Uri.TryCreate(string.IsNullOrEmpty(urlBase) ? location : urlBase, UriKind.Absolute, out var baseUri))
            return null;
        if (!Uri.TryCreate(baseUri, control, out var endpoint) ||
            endpoint.Scheme is not ("http" or "https"))
            return null;

        // URLBase, Location and the UDN come from untrusted XML, so insist the
        // endpoint is on the same LAN device as the description itself.
        var endpointHost = HomeNetwork.HostOf(endpoint);
        // If the location does not parse, locationHost is null and only a LAN literal endpoint
        // passes.
        var locationHost = Uri.TryCreate(location, UriKind.Absolute, out var locationUri)
            ? HomeNetwork.HostOf(locationUri) : null;
        if (endpointHost != locationHost && !HomeNetwork.IsLanDeviceLiteral(endpointHost))
            return null;

        // Keying on the UDN lets DiscoverAsync merge one device found at several locations. Host
        // holds the full control URL.
        return new Source
        {
            Id = Source.DiscoveredId(string.IsNullOrEmpty(udn) ? location : udn),
            Type = SourceType.Dlna,
            Name = string.IsNullOrEmpty(friendlyName) ? HomeNetwork.HostOf(baseUri) : friendlyName,
            Host = endpoint.AbsoluteUri,
        };
    }
}
