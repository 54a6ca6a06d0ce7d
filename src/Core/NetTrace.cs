/*
 * Records voice attempts in memory and renders them, with a passive snapshot of the machine's
 * network, as the JSON for the voice report. Each attempt ("take") is found or created by id on
 * first mention, so KeyUp, Answered, Pasted, Failed and Begin may arrive in any order. Begin
 * returns a Request that the caller stamps with HeadersArrived, NewConnection and then Finish or
 * Fail. All attempt and request state is shared under one lock, which Report takes to copy it out.
 * The clock and the network reader are injectable, and default to UTC now and a live read of
 * adapters and proxy settings.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NorneVik.Core;

/// <summary>
/// Connection forensics for the network layer. <see cref="Shared"/> keeps
/// the last 20 voice *attempts* and renders them for the voice report.
/// Nothing here may influence behaviour.
/// </summary>
public sealed class NetTrace
{
    /// <summary>
    /// The attempt a request belongs to. Carried by AsyncLocal so a request
    /// issued under one attempt cannot be filed under the next.
    /// </summary>
    public sealed record Tag(string Take, string Leg, int? Index = null);

    /// <summary>
    /// An AsyncLocal value flows into work started after it is set, so each request reads the tag
    /// of the attempt that launched it.
    /// </summary>
    private static readonly AsyncLocal<Tag?> CurrentTag = new();

    public static Tag? Current => CurrentTag.Value;

    public static async Task<T> Tagged<T>(Tag tag, Func<Task<T>> body)
    {
        // A value set inside an async method stays in that method's execution context and is not
        // visible to the caller after it returns, so the tag ends with the body.
        CurrentTag.Value = tag;
        return await body();
    }

    private static NetTrace? _shared;

    /// <summary>
    /// Under a race more than one instance may be built, but only one is ever published and
    /// returned.
    /// </summary>
    public static NetTrace Shared => LazyInitializer.EnsureInitialized(
        ref _shared, () => new NetTrace());

    /// <summary>Attempts kept.</summary>
    public const int Keep = 20;

    /// <summary>
    /// Per-attempt request cap; past it the oldest request of the attempt
    /// is dropped.
    /// </summary>
    public const int RequestsPerTake = 60;

    // A trace that changes the request it measures is worse than no trace.
    private readonly object _lock = new();
    private readonly List<Take> _takes = new();
    private (DateTime At, string Reason)? _lastReset;
    /// <summary>
    /// The clock stamps every time in attempts and requests.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly Func<JsonObject> _network;

    public NetTrace(Func<DateTime>? now = null, Func<JsonObject>? network = null)
    {
        // With the default clock times are UTC, so Iso does not shift them.
        _now = now ?? (() => DateTime.UtcNow);
        _network = network ?? MachineNetwork;
    }

    /// <summary>
    /// Every recorder goes through WithTake, so an attempt that has not been seen before is created
    /// by whichever call names it first.
    /// </summary>
    public void KeyUp(string take) => WithTake(take, t => t.KeyUp = _now());

    public void Answered(string take, bool streamed, bool rescueWon) => WithTake(take, t =>
    {
        t.Text = _now();
        t.Streamed = streamed;
        t.RescueWon = rescueWon;
    });

    public void Pasted(string take) => WithTake(take, t => t.Pasted = _now());

    public void Failed(string take, Exception error) => WithTake(take, t =>
    {
        t.Text = _now();
        t.Error = Describe(error);
    });

    /// <summary>
    /// Records the most recent connection reset and its reason, so the
    /// report can show it alongside the attempts.
    /// </summary>
    public void NoteReset(string reason)
    {
        // Only the latest reset is kept, and each call replaces the previous one.
        lock (_lock) _lastReset = (_now(), reason);
    }

    public Request Begin(Tag tag, NetLane lane, long bytes)
    {
        // The request is built outside the lock, and its Start is stamped here from the owner's
        // clock.
        var request = new Request(this, tag.Leg, LaneName(lane), tag.Index, bytes);
        WithTake(tag.Take, t =>
        {
            t.Requests.Add(request);
            // The cap is a sliding window: the 61st request of an attempt drops the first one, so
            // the attempt always keeps the newest 60.
            if (t.Requests.Count > RequestsPerTake) t.Requests.RemoveAt(0);
        });
        return request;
    }

    private void WithTake(string id, Action<Take> change)
    {
        lock (_lock)
        {
            // LastOrDefault searches newest first, and one id holds at most one entry while it is
            // kept.
            var take = _takes.LastOrDefault(t => t.Id == id);
            if (take == null)
            {
                take = new Take(id);
                _takes.Add(take);
                // A late call for an attempt that was already evicted creates a fresh entry at the
                // end, which can evict the oldest one kept.
                if (_takes.Count > Keep) _takes.RemoveAt(0);
            }
            change(take);
        }
    }

    /// <summary>The request option key under which a traced request is carried.</summary>
    public static readonly HttpRequestOptionsKey<Request> RequestKey = new("NorneVik.NetTrace");

    /// <summary>Which long-lived scope a lane's connection belongs to.</summary>
    public static string LaneName(NetLane lane) => lane switch
    {
        NetLane.Slices => "slices",
        NetLane.Fresh => "fresh",
        _ => "api",
    };

    /// <summary>The wire tokens h2/h3, else http/1.x.</summary>
    public static string Protocol(Version version) => version.Major switch
    {
        2 => "h2",
        3 => "h3",
        _ => $"http/{version.Major}.{version.Minor}",
    };

    /// <summary>
    /// Class and detail that locate the *local* fault line, never the
    /// request's own text. The inner socket error is what turns "the
    /// connection failed" into something a reader can place.
    /// </summary>
    public static string Describe(Exception error)
    {
        switch (error)
        {
            case ServerException se when se.Reason is { } reason:
                // The reason-bearing case must come before the bare one, because the bare case
                // would match it as well.
                return $"ServerException {se.Kind}/{UnavailableReasonInfo.Wire(reason)}";
            case ServerException se:
                return $"ServerException {se.Kind}";
            case HttpRequestException { InnerException: SocketException inner } he:
                // With a socket error inside, the output looks like "HttpRequestException
                // ConnectionError/ConnectionRefused".
                return $"HttpRequestException {he.HttpRequestError}/{inner.SocketErrorCode}";
            case HttpRequestException he:
                return $"HttpRequestException {he.HttpRequestError}";
            default:
                return error.GetType().Name;
        }
    }

    /// <summary>The document for the voice report's network section.</summary>
    public JsonObject Report()
    {
        // The network is read outside the lock, so slow adapter or registry reads never hold up
        // request stamping.
        var network = SafeNetwork();
        lock (_lock)
        {
            var report = new JsonObject { ["network"] = network };
            if (_lastReset is var (at, reason))
                report["last_reset"] = new JsonObject { ["at"] = Iso(at), ["reason"] = reason };
            var takes = new JsonArray();
            // Walks the list backwards so the newest attempt is listed first.
            for (var i = _takes.Count - 1; i >= 0; i--) takes.Add(Row(_takes[i]));
            report["takes"] = takes;
            return report;
        }
    }

    private JsonObject Row(Take take)
    {
        // Every offset in this attempt is measured back from its release.
        var zero = take.KeyUp ?? take.Requests.FirstOrDefault()?.Start ?? _now();
        // The millisecond cast truncates, so a first byte 1500.7 ms after key-up reads 1500, and
        // an event stamped before zero comes out negative.
        int? Ms(DateTime? at) => at is { } value ? (int)(value - zero).TotalMilliseconds : null;

        var o = new JsonObject { ["key_up"] = Iso(zero) };
        Put(o, "text_ms", Ms(take.Text));
        Put(o, "paste_ms", Ms(take.Pasted));
        Put(o, "streamed", take.Streamed);
        // A rescue counts as started if any request carries the "batch" leg, whether or not it
        // finished.
        o["rescue_started"] = take.Requests.Any(r => r.Leg == "batch");
        Put(o, "rescue_won", take.RescueWon);
        // "fresh" is the session name LaneName gives NetLane.Fresh.
        o["fresh_used"] = take.Requests.Any(r => r.Session == "fresh");
        Put(o, "error", take.Error);

        var requests = new JsonArray();
        foreach (var r in take.Requests)
        {
            var row = new JsonObject
            {
                ["leg"] = r.Leg,
                ["session"] = r.Session,
                ["bytes"] = r.Bytes,
                ["start_ms"] = Ms(r.Start),
            };
            Put(row, "index", r.Index);
            Put(row, "first_byte_ms", Ms(r.FirstByte));
            Put(row, "end_ms", Ms(r.End));
            Put(row, "status", r.Status);
            Put(row, "error", r.Error);
            Put(row, "reused", r.Reused);
            Put(row, "proto", r.Proto);
            Put(row, "cf_ray", r.CfRay);
            Put(row, "server_timing", r.ServerTiming);
            requests.Add(row);
        }
        o["requests"] = requests;
        return o;
    }

    /// <summary>
    /// The fields are mutated only inside WithTake's lock and read in Report under the same lock.
    /// </summary>
    private sealed class Take(string id)
    {
        public readonly string Id = id;
        public DateTime? KeyUp, Text, Pasted;
        public readonly List<Request> Requests = new();
        public bool? Streamed, RescueWon;
        public string? Error;
    }

    /// <summary>
    /// Each stamp takes the owner's lock, because HTTP callbacks may run on other threads while
    /// Report reads the same fields.
    /// </summary>
    public sealed class Request
    {
        private readonly NetTrace _owner;
        internal readonly string Leg, Session;
        internal readonly int? Index;
        internal readonly long Bytes;
        internal readonly DateTime Start;
        internal DateTime? FirstByte, End;
        internal int? Status;
        internal string? Error, Proto, CfRay, ServerTiming;
        internal bool? Reused;

        internal Request(NetTrace owner, string leg, string session, int? index, long bytes)
        {
            _owner = owner;
            Leg = leg;
            Session = session;
            Index = index;
            Bytes = bytes;
            Start = owner._now();
        }

        public void HeadersArrived(HttpResponseMessage response)
        {
            lock (_owner._lock)
            {
                // Only the first header arrival is stamped, so a later call does not move first
                // byte.
                FirstByte ??= _owner._now();
                Proto = Protocol(response.Version);
                // Reused is assumed true unless NewConnection already set it false, and a later
                // NewConnection still overrides it.
                Reused ??= true;
            }
        }

        public void NewConnection()
        {
            lock (_owner._lock) Reused = false;
        }

        public void Finish(HttpResponseMessage response)
        {
            lock (_owner._lock)
            {
                // Finish and Fail both overwrite End, so whichever is called last decides the end
                // time.
                End = _owner._now();
                Status = (int)response.StatusCode;
                CfRay = Header(response, "cf-ray");
                ServerTiming = Header(response, "Server-Timing");
            }
        }

        public void Fail(string error)
        {
            lock (_owner._lock)
            {
                End = _owner._now();
                Error = error;
            }
        }

        private static string? Header(HttpResponseMessage response, string name) =>
            response.Headers.TryGetValues(name, out var values) ? string.Join(", ", values) : null;
    }

    /// <summary>
    /// Matched as lowercase substrings of an adapter's description plus its name.
    /// </summary>
    private static readonly string[] VpnWords =
        ["vpn", "wireguard", "wintun", "tap-windows", "openvpn", "tailscale",
         "zerotier", "nordlynx", "anyconnect", "fortinet", "globalprotect"];

    private JsonObject SafeNetwork()
    {
        // Any failure reading the network becomes {"error": TypeName}, so the report is still
        // produced.
        try { return _network(); }
        catch (Exception e) { return new JsonObject { ["error"] = e.GetType().Name }; }
    }

    /// <summary>
    /// The local posture at report time. Passive reads only — adapter
    /// *roles* and *names*, the system proxy, the tunnel adapters' *names*.
    /// Never probes the link, and the resolver is never named.
    /// </summary>
    private static JsonObject MachineNetwork()
    {
        // Only adapters that are up and are not loopback count.
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToArray();
        var unicast = up.SelectMany(n =>
        {
            // An adapter whose IP properties cannot be read adds no addresses and does not fail
            // the snapshot.
            try { return n.GetIPProperties().UnicastAddresses.Select(a => a.Address); }
            catch (NetworkInformationException) { return Array.Empty<IPAddress>(); }
        }).ToArray();

        // The names are de-duplicated and sorted ordinally, so the list is stable between reports.
        var names = up.Where(IsTunnel).Select(n => n.Name).Distinct()
                      .OrderBy(n => n, StringComparer.Ordinal).ToArray();
        var o = new JsonObject
        {
            ["status"] = NetworkInterface.GetIsNetworkAvailable() ? "satisfied" : "unsatisfied",
            ["interfaces"] = new JsonArray(up.Select(n => (JsonNode)$"{InterfaceType(n)}:{n.Name}").Distinct().ToArray()),
            ["ipv4"] = unicast.Any(a => a.AddressFamily == AddressFamily.InterNetwork),
            ["ipv6"] = unicast.Any(a => a.AddressFamily == AddressFamily.InterNetworkV6
                                        && !a.IsIPv6LinkLocal && !a.IsIPv6Teredo),
            ["vpn_likely"] = names.Length > 0,
            ["vpn_interfaces"] = new JsonArray(names.Select(t => (JsonNode)t).ToArray()),
        };
        // The key is left out when the proxy settings key does not exist.
        if (SystemProxy() is { } proxy) o["proxy"] = proxy;
        return o;
    }

    private static string InterfaceType(NetworkInterface n) => n.NetworkInterfaceType switch
    {
        NetworkInterfaceType.Wireless80211 => "wifi",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or
        NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or
        NetworkInterfaceType.GigabitEthernet => "wired",
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
        NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => "tunnel",
        _ => "other",
    };

    private static bool IsTunnel(NetworkInterface n)
    {
        // PPP links count as tunnels outright, before any name matching.
        if (n.NetworkInterfaceType == NetworkInterfaceType.Ppp) return true;
        var text = (n.Description + " " + n.Name).ToLowerInvariant();
        // Teredo and ISATAP adapters are excluded before the word match.
        if (text.Contains("teredo") || text.Contains("isatap")) return false;
        return VpnWords.Any(text.Contains);
    }

    /// <summary>
    /// The current user's system proxy. A ProxyServer list with `=` names
    /// the schemes it covers; pac reports whether a configuration script is set.
    /// </summary>
    private static JsonObject? SystemProxy()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        if (key == null) return null;
        // ProxyEnable counts only when it reads as an int equal to 1.
        var enabled = key.GetValue("ProxyEnable") is int value && value == 1;
        var server = (key.GetValue("ProxyServer") as string ?? "").ToLowerInvariant();
        // With "http=p:80;https=p:443" both http and https are true and socks is false. With a
        // bare "p:80" there is no "=", so http and https are both true.
        var hasScheme = server.Contains('=');
        return new JsonObject
        {
            ["http"] = enabled && (!hasScheme || server.Contains("http=")),
            ["https"] = enabled && (!hasScheme || server.Contains("https=")),
            ["socks"] = enabled && server.Contains("socks="),
            ["pac"] = !string.IsNullOrWhiteSpace(key.GetValue("AutoConfigURL") as string),
        };
    }

    private static void Put<T>(JsonObject o, string key, T value)
    {
        // Null values are skipped, so a missing field is absent from the JSON rather than written
        // as null.
        if (value != null) o[key] = JsonValue.Create(value);
    }

    /// <summary>
    /// Output is to whole seconds in UTC. A DateTime of unspecified kind is treated as local by
    /// ToUniversalTime.
    /// </summary>
    private static string Iso(DateTime at) => at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
