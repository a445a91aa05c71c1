/*
 * Keeps requests to the platform host working when system DNS fails. A recoverable failure
 * triggers TryRecoverAsync, which resolves the host through two DNS-over-HTTPS upstreams,
 * health-probes candidate addresses and caches a working one as a time-limited Route. While
 * recovery is enabled, RoutingHandler, the SignalR WebSocket factory and the lazily built
 * recovered handler send platform traffic to that address, and ConnectAsync re-runs
 * TryRecoverAsync once the route expires. A semaphore serialises attempts and throttles new ones
 * to one per 30 seconds unless one succeeds. While recovery is enabled, each attempt first
 * re-checks system DNS so recovery can switch itself off, and InheritTo passes the enabled state
 * to child processes through an environment variable.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections.Client;

namespace ValraLor.Networking;

internal sealed class PlatformDnsRecovery : IDisposable
{
    /// <summary>
    /// Only this host, on the default port for its scheme, is eligible for recovery; see
    /// IsPlatform.
    /// </summary>
    internal const string Host = "api.platform.example";
    /// <summary>
    /// InheritTo sets this to "1" in a child's environment, and Current reads it once at type
    /// initialisation so the child starts with recovery already enabled.
    /// </summary>
    internal const string ChildEnvironmentKey = "SELVARIO_PLATFORM_DNS_RECOVERY";
    internal static readonly PlatformDnsRecovery Current = new(
        connect: null,
        probe: null,
        inheritRecovery: Environment.GetEnvironmentVariable(ChildEnvironmentKey) == "1");

    /// <summary>
    /// A resolved platform address and the instant after which the cache no longer returns it.
    /// </summary>
    internal sealed record Route(IPAddress Address, DateTimeOffset Expires);
    /// <summary>
    /// Used only for DoH queries; its connect callback restricts it to the two resolver hosts.
    /// </summary>
    private readonly HttpClient _dns;
    private readonly TimeProvider _clock;
    private readonly Func<IPAddress, int, CancellationToken, ValueTask<Stream>> _connect;
    private readonly Func<IPAddress, Uri, CancellationToken, Task<bool>> _probe;
    private readonly Func<CancellationToken, Task<IPAddress[]>> _systemResolve;
    private readonly Lazy<HttpMessageInvoker> _recovered;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile Route? _route;
    /// <summary>
    /// Read without the gate by UsesRecovery and at the start of TryRecoverAsync, and written only
    /// while _gate is held; _route is likewise written only under the gate.
    /// </summary>
    private volatile bool _enabled;
    /// <summary>
    /// Touched only under _gate; the default value means no throttle is in force.
    /// </summary>
    private DateTimeOffset _nextAttempt;

    internal PlatformDnsRecovery(HttpClient? dns = null, TimeProvider? clock = null,
        Func<IPAddress, int, CancellationToken, ValueTask<Stream>>? connect = null,
        Func<IPAddress, Uri, CancellationToken, Task<bool>>? probe = null,
        bool inheritRecovery = false,
        Func<CancellationToken, Task<IPAddress[]>>? systemResolve = null)
    {
        // The client timeout is infinite because every DoH call is bounded by its own linked
        // cancellation tokens, and proxies and redirects are off so requests use only the pinned
        // resolver connection.
        _dns = dns ?? new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(2),
            ConnectCallback = ConnectResolverAsync
        }) { Timeout = Timeout.InfiniteTimeSpan };
        _clock = clock ?? TimeProvider.System;
        _connect = connect ?? ConnectSocketAsync;
        _probe = probe ?? ProbeAsync;
        _systemResolve = systemResolve ?? (token => Dns.GetHostAddressesAsync(Host, token));
        // Starting enabled means the first platform connection goes through TryRecoverAsync
        // without waiting for a failure.
        _enabled = inheritRecovery;
        // Built on first use; ConnectAsync chooses each socket's destination, and the 30-second
        // pooled connection lifetime makes connections reconnect periodically so a changed or
        // expired route is picked up.
        _recovered = new Lazy<HttpMessageInvoker>(() => new(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
            ConnectCallback = ConnectAsync
        }));
    }

    /// <summary>
    /// Matches only absolute URIs for the host on the scheme's default port: https on 443 passes,
    /// while https on 8443 or ws on 443 does not.
    /// </summary>
    internal static bool IsPlatform(Uri? uri) => uri is { IsAbsoluteUri: true } value
        && string.Equals(value.DnsSafeHost, Host, StringComparison.OrdinalIgnoreCase)
        && ((value.Scheme is "http" or "ws" && value.Port == 80)
            || (value.Scheme is "https" or "wss" && value.Port == 443));

    /// <summary>
    /// True only while recovery is enabled, so callers return to their normal pipeline once system
    /// DNS is restored.
    /// </summary>
    internal bool UsesRecovery(Uri? uri) => _enabled && IsPlatform(uri);

    internal HttpMessageHandler WrapHandler(HttpMessageHandler original) => new RoutingHandler(this, original);

    internal void InheritTo(ProcessStartInfo startInfo, Uri origin)
    {
        // Removing first stops a value copied from this process's own environment from reaching
        // the child when recovery is not active for origin.
        startInfo.Environment.Remove(ChildEnvironmentKey);
        if (UsesRecovery(origin)) startInfo.Environment[ChildEnvironmentKey] = "1";
    }

    internal static bool IsRecoverable(Exception error)
    {
        // An exception carrying a status code means the host was reached, so only transport
        // failures qualify.
        if (error is not HttpRequestException { StatusCode: null } request) return false;
        if (request.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ResponseEnded) return true;
        var failure = request as Exception;
        // Otherwise walks the inner-exception chain looking for a socket-level name-resolution
        // failure.
        while (failure is not null)
        {
            if (failure is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoRecovery })
                return true;
            failure = failure.InnerException;
        }
        return false;
    }

    internal async Task<HttpResponseMessage> GetLoginStateAsync(HttpClient client, Uri uri, CancellationToken cancellationToken = default)
    {
        // Bound hostname replacement and retry as one request operation.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Linked so caller cancellation still aborts; recovery's own 8-second budget runs inside
        // this limit.
        budget.CancelAfter(TimeSpan.FromSeconds(30));
        // The filter retries only the login-state path on the platform host with a recoverable
        // error, and only once; any other failure propagates unchanged.
        try { return await SendLoginStateOnceAsync(client, uri, budget.Token).ConfigureAwait(false); }
        catch (HttpRequestException error) when (IsPlatform(uri) && uri.AbsolutePath.Equals("/auth/clientloginstate", StringComparison.OrdinalIgnoreCase) && IsRecoverable(error))
        {
            // A bare throw rethrows the original failure when no route could be found.
            if (await TryRecoverAsync(uri, budget.Token).ConfigureAwait(false) is null) throw;
            // Recovery has normally set _enabled by now, so this retry reaches the cached address
            // only if the client's pipeline includes WrapHandler's RoutingHandler.
            return await SendLoginStateOnceAsync(client, uri, budget.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A new request message is built on every call because an HttpRequestMessage cannot be sent
    /// twice.
    /// </summary>
    private static async Task<HttpResponseMessage> SendLoginStateOnceAsync(HttpClient client, Uri uri, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        return await client.SendAsync(request, token).ConfigureAwait(false);
    }

    internal async Task<Route?> TryRecoverAsync(Uri origin, CancellationToken cancellationToken)
    {
        if (!IsPlatform(origin)) return null;
        // Captured before waiting on the gate, so a caller that saw recovery enabled may still
        // reuse the cache or re-check system DNS even if another caller flips _enabled meanwhile.
        var recheckSystem = _enabled;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = _clock.GetUtcNow();
            // A cache hit returns without throttling; the 1-second system-restored route is reused
            // only by callers that saw recovery enabled.
            if ((_enabled || recheckSystem) && _route is { } cached && cached.Expires > now) return cached;
            // Throttle: a caller arriving within 30 seconds of the last attempt's start gets null
            // immediately.
            if (_nextAttempt > now) return null;
            _nextAttempt = now.AddSeconds(30);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Total budget for this attempt; each step below gets a shorter linked slice inside
            // it.
            budget.CancelAfter(TimeSpan.FromSeconds(8));
            // While recovery is active, system DNS is tried first so recovery can turn itself off.
            if (recheckSystem)
            {
                try
                {
                    using var systemBudget = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                    systemBudget.CancelAfter(TimeSpan.FromSeconds(1));
                    var system = await _systemResolve(systemBudget.Token).ConfigureAwait(false);
                    // Only the first two distinct public IPv4 answers are probed, all within the
                    // shared 1-second slice.
                    foreach (var address in system.Where(IsPublicIpv4).Distinct().Take(2))
                    {
                        if (await _probe(address, origin, systemBudget.Token).ConfigureAwait(false))
                        {
                            // The route lives for only one second and recovery is disabled, so
                            // later connections go back through normal system DNS.
                            var restored = new Route(address, _clock.GetUtcNow().AddSeconds(1));
                            _route = restored; _enabled = false; _nextAttempt = default;
                            Trace.WriteLine("platform-dns-recovery: system-restored"); return restored;
                        }
                    }
                }
                catch (Exception error) when (IsExpectedFailure(error))
                {
                }
            }
            // Cleared before the DoH queries, so a failed attempt leaves no cached address behind.
            _route = null;
            var query = CreateDnsQuery(Host);
            foreach (var upstream in new[] { "dns.alidns.com", "doh.pub" })
            {
                try
                {
                    using var resolveSlice = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                    resolveSlice.CancelAfter(TimeSpan.FromSeconds(3));
                    // The wire-format query is sent by POST, and each upstream gets a 3-second
                    // slice of the 8-second budget.
                    using var request = new HttpRequestMessage(HttpMethod.Post, "https://" + upstream + "/dns-query") { Content = new ByteArrayContent(query) };
                    request.Headers.Accept.ParseAdd("application/dns-message");
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
                    using var response = await _dns.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, resolveSlice.Token).ConfigureAwait(false);
                    // A non-200 status or any other media type moves on to the next upstream.
                    if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentType?.MediaType != "application/dns-message") continue;
                    // Backdating now by the Age header shortens expiry for cached DoH replies: TTL
                    // 120 with Age 50 expires 70 seconds from now. A body over 16,384 bytes throws
                    // InvalidDataException, which the catch below absorbs.
                    var answers = ParseDnsAnswer(await ReadBytesAsync(response.Content, 16_384, resolveSlice.Token).ConfigureAwait(false), Host, _clock.GetUtcNow() - (response.Headers.Age ?? TimeSpan.Zero));
                    foreach (var candidate in answers.Take(2))
                    {
                        using var probe = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                        probe.CancelAfter(TimeSpan.FromSeconds(2));
                        try
                        {
                            // Expiry is checked after the probe because a short TTL or a large Age
                            // may lapse while probing.
                            if (await _probe(candidate.Address, origin, probe.Token).ConfigureAwait(false) && candidate.Expires > _clock.GetUtcNow())
                            {
                                // Success enables recovery and clears the throttle, so a later
                                // failure can start a new attempt immediately.
                                _route = candidate; _enabled = true; _nextAttempt = default;
                                Trace.WriteLine("platform-dns-recovery: activated"); return candidate;
                            }
                        }
                        catch (Exception error) when (IsExpectedFailure(error))
                        {
                        }
                    }
                }
                catch (Exception error) when (IsExpectedFailure(error))
                {
                }
                // Skips the remaining upstream once the 8-second budget is spent.
                if (budget.IsCancellationRequested) break;
            }
            Trace.WriteLine("platform-dns-recovery: unavailable");
            // Only the caller's own cancellation throws; exhausting the internal budget returns
            // null.
            if (cancellationToken.IsCancellationRequested) throw new TaskCanceledException("平台域名恢复已取消或超时。", null, cancellationToken);
            return null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// These failures count as a failed step and are absorbed; any other exception escapes.
    /// </summary>
    private static bool IsExpectedFailure(Exception e) => e is HttpRequestException or IOException or SocketException
        or OperationCanceledException or JsonException or InvalidDataException;

    internal static bool IsPublicIpv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        Span<byte> value = stackalloc byte[4]; address.TryWriteBytes(value, out _);
        if (value[0] is <= 0 or >= 224 or 10 or 127) return false;
        if (value[0] == 100 && value[1] is >= 64 and <= 127) return false;
        if (value[0] == 169 && value[1] == 254) return false;
        if (value[0] == 172 && value[1] is >= 16 and <= 31) return false;
        if (value[0] == 192 && value[1] is 168 or 0) return false;
        if (value[0] == 198 && (value[1] is 18 or 19 || (value[1] == 51 && value[2] == 100))) return false;
        if (value[0] == 203 && value[1] == 0 && value[2] == 113) return false;
        return true;
    }

    /// <summary>
    /// The throwaway client is pinned to the candidate address while TLS and the Host header still
    /// use origin's host name, so a certificate for another host makes the probe throw.
    /// </summary>
    private async Task<bool> ProbeAsync(IPAddress address, Uri origin, CancellationToken cancellationToken)
    {
        using var probe = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            ConnectCallback = (context, token) => _connect(address, context.DnsEndPoint.Port, token)
        }) { Timeout = Timeout.InfiniteTimeSpan };
        // Only a 200 response whose body, capped at 1,024 bytes, is a JSON object with status
        // equal to the string "ok" counts as healthy.
        using var response = await probe.GetAsync(new Uri(origin, "/healthz"), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) return false;
        using var body = await ReadJsonAsync(response.Content, 1024, cancellationToken).ConfigureAwait(false);
        return body.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("status", out var status)
               && status.ValueKind == JsonValueKind.String && status.GetString() == "ok";
    }

    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;
        // Platform connections on port 80 or 443 while recovery is on go to the recovered address;
        // if no route is found, the connection fails with HttpRequestException.
        if (UsesRecovery(context.InitialRequestMessage.RequestUri) && string.Equals(endpoint.Host, Host, StringComparison.OrdinalIgnoreCase)
            && endpoint.Port is 80 or 443)
        {
            // Usually a cache hit; after expiry this runs a full recovery attempt inside the
            // connect.
            var route = await TryRecoverAsync(context.InitialRequestMessage.RequestUri!, cancellationToken).ConfigureAwait(false)
                        ?? throw new HttpRequestException("平台备用域名解析暂不可用。");
            return await _connect(route.Address, endpoint.Port, cancellationToken).ConfigureAwait(false);
        }
        // Any other destination connects to the DnsEndPoint, which the socket resolves through
        // system DNS.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try { await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false); return new NetworkStream(socket, true); }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>
    /// The NetworkStream takes ownership of the socket on success; on failure the socket is
    /// disposed before the exception is rethrown.
    /// </summary>
    private static async ValueTask<Stream> ConnectSocketAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try { await socket.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false); return new NetworkStream(socket, true); }
        catch { socket.Dispose(); throw; }
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpContent content, int limit, CancellationToken cancellationToken)
    {
        return JsonDocument.Parse(await ReadBytesAsync(content, limit, cancellationToken).ConfigureAwait(false), new JsonDocumentOptions { MaxDepth = 8 });
    }

    /// <summary>
    /// Reads into a buffer one byte larger than limit, so filling it proves the body is too large:
    /// with limit 1,024, a 1,024-byte body returns and a 1,025-byte body throws.
    /// </summary>
    private static async Task<byte[]> ReadBytesAsync(HttpContent content, int limit, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[limit + 1]; var count = 0;
        while (count < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
            if (read == 0) return buffer.AsSpan(0, count).ToArray();
            count += read;
        }
        throw new InvalidDataException("DNS recovery response exceeds its size limit.");
    }

    /// <summary>
    /// The lazy handler is disposed only if it was created, so Dispose never builds it.
    /// </summary>
    public void Dispose() { _dns.Dispose(); if (_recovered.IsValueCreated) _recovered.Value.Dispose(); _gate.Dispose(); }

    /// <summary>
    /// Builds an A/IN query: a 12-byte header with ID 0, recursion desired and one question, then
    /// length-prefixed labels, the root byte, type 1 and class 1. For the platform host that is 12
    /// + 21 + 5 = 38 bytes.
    /// </summary>
    internal static byte[] CreateDnsQuery(string host)
    {
        var output = new List<byte>(512) { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in host.Split('.'))
        {
            // Labels must be 1 to 63 letters, digits or hyphens, so a trailing or doubled dot
            // throws.
            if (label.Length is < 1 or > 63 || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
                throw new ArgumentException("Invalid DNS query name.", nameof(host));
            output.Add((byte)label.Length); output.AddRange(Encoding.ASCII.GetBytes(label));
        }
        // Allows the header plus at most 254 bytes of labels, checked before the root byte is
        // added.
        if (output.Count > 266) throw new ArgumentException("DNS name is too long.", nameof(host));
        output.AddRange([0, 0, 1, 0, 1]);
        return output.ToArray();
    }

    /// <summary>
    /// Returns public IPv4 routes for host, or an empty list for any malformed, mismatched or
    /// unusable reply; truncation and format errors surface as InvalidDataException and are
    /// swallowed.
    /// </summary>
    internal static IReadOnlyList<Route> ParseDnsAnswer(ReadOnlySpan<byte> data, string host, DateTimeOffset now, ushort transactionId = 0)
    {
        try
        {
            if (data.Length is < 12 or > 16_384) return [];
            var offset = 0;
            // The ID must match. The mask keeps only the response bit, opcode and rcode, so 0x8180
            // passes while any error rcode fails, and exactly one question is required.
            if (ReadDnsUInt16(data, ref offset) != transactionId
                || (ReadDnsUInt16(data, ref offset) & 0xF80F) != 0x8000
                || ReadDnsUInt16(data, ref offset) != 1)
                return [];
            var answers = ReadDnsUInt16(data, ref offset);
            var authorities = ReadDnsUInt16(data, ref offset);
            var additional = ReadDnsUInt16(data, ref offset);
            // Caps the record counts and requires the echoed question to be host with type A and
            // class IN.
            if (answers > 32 || answers + authorities + additional > 128 || !string.Equals(ReadDnsName(data, ref offset), host, StringComparison.OrdinalIgnoreCase)
                || ReadDnsUInt16(data, ref offset) != 1 || ReadDnsUInt16(data, ref offset) != 1)
                return [];
            var records = new List<(string Name, string? Cname, IPAddress? Address, uint Ttl)>();
            // Every record in all three sections is parsed so that offset stays exact, but only
            // answer-section IN records of type A or CNAME are kept.
            for (var i = 0; i < answers + authorities + additional; i++)
            {
                var name = ReadDnsName(data, ref offset); var type = ReadDnsUInt16(data, ref offset); var klass = ReadDnsUInt16(data, ref offset);
                if (offset + 4 > data.Length) throw new InvalidDataException("Truncated DNS TTL.");
                var ttl = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4)); offset += 4;
                var dataLength = ReadDnsUInt16(data, ref offset); var end = offset + dataLength;
                if (end > data.Length) throw new InvalidDataException("Truncated DNS record.");
                if (i < answers && klass == 1)
                {
                    if (type == 1)
                    {
                        if (dataLength != 4) throw new InvalidDataException("Invalid DNS A record.");
                        records.Add((name, null, new IPAddress(data.Slice(offset, 4)), ttl));
                    }
                    else if (type == 5)
                    {
                        var target = ReadDnsName(data, ref offset); if (offset != end) throw new InvalidDataException("Invalid DNS alias length.");
                        records.Add((name, target, null, ttl));
                    }
                }
                // Moves to the declared record end whatever was read, so record types that are not
                // kept are skipped.
                offset = end;
            }
            // Any bytes left after the last record reject the whole reply.
            if (offset != data.Length) return [];
            // Follows a CNAME chain from host through at most 8 names and stops on a loop;
            // minimumTtl starts at 300 and drops to the smallest alias TTL.
            var current = host; var minimumTtl = 300u; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (seen.Add(current) && seen.Count <= 8)
            {
                var matching = records.Where(r => r.Name.Equals(current, StringComparison.OrdinalIgnoreCase)).ToArray();
                var aliases = matching.Where(r => r.Cname is not null).ToArray();
                if (aliases.Length == 0)
                {
                    // End of chain: keeps A records with a nonzero TTL and a public address. An
                    // alias TTL of 120 and an A TTL of 600 give an expiry of now plus 120 seconds.
                    return matching.Where(r => r.Address is not null && r.Ttl > 0 && IsPublicIpv4(r.Address))
                        .Select(r => new Route(r.Address!, now.AddSeconds(Math.Min(minimumTtl, r.Ttl))))
                        .DistinctBy(r => r.Address).ToArray();
                }
                // Several aliases, a zero-TTL alias, or an alias next to address records all end
                // the walk with no result.
                if (aliases.Length != 1 || aliases[0].Ttl == 0 || matching.Any(r => r.Address is not null)) break;
                current = aliases[0].Cname!; minimumTtl = Math.Min(minimumTtl, aliases[0].Ttl);
            }
        }
        catch (InvalidDataException)
        {
        }
        return [];
    }

    private static ushort ReadDnsUInt16(ReadOnlySpan<byte> data, ref int offset)
    {
        if (offset + 2 > data.Length) throw new InvalidDataException("Truncated DNS integer.");
        var value = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2)); offset += 2; return value;
    }

    /// <summary>
    /// Reads a possibly compressed name. offset moves past its in-place part, either after the
    /// terminator or after the first two-byte pointer. Pointers must target an earlier position,
    /// and 128 steps and 253 characters bound the work.
    /// </summary>
    private static string ReadDnsName(ReadOnlySpan<byte> data, ref int offset)
    {
        var position = offset; var jumped = false; var builder = new StringBuilder();
        for (var guard = 0; guard < 128 && position < data.Length; guard++)
        {
            var length = data[position++];
            if (length == 0)
            {
                if (!jumped) offset = position;
                return builder.ToString();
            }
            if ((length & 0xC0) == 0xC0)
            {
                if (position >= data.Length) break;
                var target = ((length & 0x3F) << 8) | data[position++];
                if (target >= position - 2) break;
                if (!jumped) offset = position;
                position = target; jumped = true; continue;
            }
            if (length > 63 || position + length > data.Length) break;
            if (builder.Length > 0) builder.Append('.');
            for (var i = 0; i < length; i++)
            {
                var c = data[position++];
                // Only printable ASCII is accepted, and a literal dot is excluded so that labels
                // cannot merge.
                if (c is < 33 or > 126 or (byte)'.') throw new InvalidDataException("Invalid DNS label.");
                builder.Append((char)c);
            }
            if (builder.Length > 253) break;
        }
        throw new InvalidDataException("Invalid or truncated DNS name.");
    }

    /// <summary>
    /// Allows only the two resolver hosts on port 443. One uses fixed addresses; the other is
    /// resolved by system DNS within 300 ms, then by plain UDP queries to two bootstrap servers if
    /// that gives no public IPv4 address.
    /// </summary>
    private static async ValueTask<Stream> ConnectResolverAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var host = context.DnsEndPoint.Host;
        if (context.DnsEndPoint.Port != 443 || host is not ("dns.alidns.com" or "doh.pub"))
            throw new HttpRequestException("Unexpected DNS resolver destination.");
        IPAddress[] addresses;
        if (host == "dns.alidns.com")
            addresses = [IPAddress.Parse("223.5.5.5"), IPAddress.Parse("223.6.6.6")];
        else
        {
            addresses = [];
            try
            {
                using var bootstrapBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
                bootstrapBudget.CancelAfter(TimeSpan.FromMilliseconds(300));
                addresses = await Dns.GetHostAddressesAsync(host, bootstrapBudget.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (IsExpectedFailure(error))
            {
            }
            if (!addresses.Any(IsPublicIpv4))
            {
                foreach (var bootstrap in new[] { "119.29.29.29", "223.5.5.5" })
                {
                    try
                    {
                        using var bootstrapBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
                        bootstrapBudget.CancelAfter(TimeSpan.FromMilliseconds(500));
                        using var udp = new UdpClient(AddressFamily.InterNetwork);
                        udp.Connect(IPAddress.Parse(bootstrap), 53);
                        var query = CreateDnsQuery(host);
                        // A random transaction ID is passed to ParseDnsAnswer, so only a reply
                        // echoing it is accepted.
                        RandomNumberGenerator.Fill(query.AsSpan(0, 2));
                        await udp.SendAsync(query.AsMemory(), bootstrapBudget.Token).ConfigureAwait(false);
                        var datagram = await udp.ReceiveAsync(bootstrapBudget.Token).ConfigureAwait(false);
                        var answers = ParseDnsAnswer(datagram.Buffer, host, DateTimeOffset.UtcNow,
                            BinaryPrimitives.ReadUInt16BigEndian(query));
                        addresses = answers.Select(a => a.Address).ToArray();
                        if (addresses.Length > 0) break;
                    }
                    catch (Exception error) when (IsExpectedFailure(error))
                    {
                    }
                    // Caller cancellation ends the loop, while a bootstrap's own 500 ms timeout
                    // only moves on to the next server.
                    token.ThrowIfCancellationRequested();
                }
            }
        }
        // Tries up to four public addresses for 750 ms each and returns the first connection that
        // succeeds.
        foreach (var address in addresses.Where(IsPublicIpv4).Distinct().Take(4))
        {
            try
            {
                using var connectSlice = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectSlice.CancelAfter(TimeSpan.FromMilliseconds(750));
                return await ConnectSocketAsync(address, 443, connectSlice.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (IsExpectedFailure(error))
            {
            }
            token.ThrowIfCancellationRequested();
        }
        throw new HttpRequestException("DNS resolver connection unavailable.");
    }

    internal void ConfigureSignalR(Uri uri, HttpConnectionOptions options)
    {
        // Takes effect only if recovery is active at configuration time; HTTP transports then use
        // RoutingHandler and WebSockets use the factory below.
        if (!UsesRecovery(uri)) return;
        options.HttpMessageHandlerFactory = WrapHandler;
        options.WebSocketFactory = async (context, cancellationToken) =>
        {
            if (!IsPlatform(context.Uri)) throw new InvalidOperationException("平台恢复连接不接受其他域名。");
            var socket = new System.Net.WebSockets.ClientWebSocket();
            try
            {
                // Replacing the default factory means headers, the bearer token and the
                // configuration callback must be applied here.
                foreach (var header in context.Options.Headers) socket.Options.SetRequestHeader(header.Key, header.Value);
                if (context.Options.AccessTokenProvider is { } token)
                {
                    var value = await token().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(value)) socket.Options.SetRequestHeader("Authorization", "Bearer " + value);
                }
                context.Options.WebSocketConfiguration?.Invoke(socket.Options);
                // Recovery may have been switched off since configuration, so this is checked
                // again; the recovered path ignores any configured proxy.
                if (UsesRecovery(context.Uri)) await socket.ConnectAsync(context.Uri, _recovered.Value, cancellationToken).ConfigureAwait(false);
                else { socket.Options.Proxy = context.Options.Proxy; await socket.ConnectAsync(context.Uri, cancellationToken).ConfigureAwait(false); }
                return (System.Net.WebSockets.WebSocket)socket;
            }
            catch { socket.Dispose(); throw; }
        };
    }

    /// <summary>
    /// Decides per request: platform URIs go to the shared recovered handler while recovery is on,
    /// and everything else goes through the wrapped pipeline.
    /// </summary>
    private sealed class RoutingHandler(PlatformDnsRecovery owner, HttpMessageHandler original) : DelegatingHandler(original)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => owner.UsesRecovery(request.RequestUri)
                ? owner._recovered.Value.SendAsync(request, cancellationToken)
                : base.SendAsync(request, cancellationToken);
    }
}
