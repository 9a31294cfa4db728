/*
 * Runs a minimal HTTP server over a raw TcpListener so paired remote devices can read deck state,
 * read and replace a shared script, and send deck commands through the CommandRouter. Start opens
 * the listener on every interface at the platform's port and launches an accept loop that is not
 * awaited. Each accepted connection gets its own task, which reads one request, routes it, writes
 * one response and closes the connection. POST /api/pair hands out a token, and every route
 * checked after it requires a bearer token the router accepts. Stop cancels the shared token and
 * stops the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using CydaRo.DJConnector.Windows.Models;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace CydaRo.DJConnector.Windows.Services;

public sealed class RemoteServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly DjPlatform _platform;
    private readonly CommandRouter _router;
    private TcpListener? _listener;
    private CancellationTokenSource? _cancellation;

    public RemoteServer(DjPlatform platform, CommandRouter router)
    {
        _platform = platform;
        _router = router;
    }

    public event Action<string>? StatusChanged;
    /// <summary>
    /// Recomputed on every read, so it follows network changes; when no interface qualifies it
    /// falls back to the loopback address.
    /// </summary>
    public string RemoteUrl => $"http://{PreferredLocalIpv4Address() ?? "127.0.0.1"}:{ProductInfo.Port(_platform)}";

    public void Start()
    {
        // Calling Start again while a listener exists does nothing.
        if (_listener is not null) return;
        try
        {
            _listener = new TcpListener(IPAddress.Any, ProductInfo.Port(_platform));
            // The backlog allows up to 32 pending connections before new ones are refused.
            _listener.Start(32);
            _cancellation = new CancellationTokenSource();
            // The task is discarded, so failures inside the loop surface only through
            // StatusChanged.
            _ = AcceptLoopAsync(_cancellation.Token);
            StatusChanged?.Invoke("Remote server ready. Allow access on private networks if Windows asks.");
        }
        catch (Exception exception)
        {
            // The failed listener is let go, so a later Start tries again.
            _listener?.Stop();
            _listener = null;
            StatusChanged?.Invoke("Remote server could not start: " + exception.Message);
        }
    }

    public void Stop()
    {
        // Cancelling first lets the pending accept and any in-flight client reads end with
        // OperationCanceledException. Stopping the listener also breaks an accept that is still
        // waiting.
        _cancellation?.Cancel();
        _listener?.Stop();
        _listener = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        // The listener is checked as well because Stop clears it.
        while (!cancellationToken.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(cancellationToken);
                // Not awaited, so the loop goes straight back to accepting while this client is
                // served, and several clients can run at once.
                _ = HandleClientAsync(client, cancellationToken);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception exception) { StatusChanged?.Invoke("Remote connection issue: " + exception.Message); }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        // The client is disposed after a single response, so the server never keeps a connection
        // alive.
        using (client)
        {
            // Turning off Nagle sends the small response right away.
            client.NoDelay = true;
            try
            {
                var request = await ReadRequestAsync(client.GetStream(), cancellationToken);
                // A null request covers a peer that closed early, headers that never ended, a
                // malformed request line and an out-of-range Content-Length.
                var response = request is null ? HttpResponse.Json(400, new { success = false, message = "Bad request." }) : await RouteAsync(request, cancellationToken);
                await client.GetStream().WriteAsync(response.Encode(), cancellationToken);
            }
            catch (Exception exception) { StatusChanged?.Invoke("Remote request failed: " + exception.Message); }
        }
    }

    private async Task<HttpResponse> RouteAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        // The root route needs no token.
        if (request.Method == "GET" && request.Path == "/")
            return HttpResponse.Json(200, new
            {
                success = true,
                message = "CydaRo DJ Connector",
                platform = ProductInfo.PlatformName(_platform),
                status = "Use the CydaRo DJ Remote iPhone or iPad app to pair and control this connector. Browser controls are intentionally unavailable."
            });

        if (request.Method == "POST" && request.Path == "/api/pair")
        {
            var value = request.ReadJson<PairRequest>();
            // A missing code is passed to the router as an empty string. A null token from the
            // router becomes 403.
            var token = value is null ? null : _router.Pair(value.Code ?? "");
            return token is null
                ? HttpResponse.Json(403, new { success = false, message = "That pairing code is not correct." })
                : HttpResponse.Json(200, new { success = true, token, leftState = _router.ExpectedState(DeckSide.Left), rightState = _router.ExpectedState(DeckSide.Right), leftVolume = _router.ExpectedVolume(DeckSide.Left), rightVolume = _router.ExpectedVolume(DeckSide.Right), scriptRevision = _router.WeddingScriptSnapshot().Revision, message = "Paired with the " + ProductInfo.PlatformName(_platform) + " connector." });
        }

        // Every route below needs authorization, so an unauthorized caller gets 401 even for a
        // path that does not exist.
        if (!_router.IsAuthorized(request.BearerToken))
            return HttpResponse.Json(401, new { success = false, message = "Pair this device with the Windows companion first." });

        if (request.Method == "GET" && request.Path == "/api/status")
            return HttpResponse.Json(200, new { success = true, leftState = _router.ExpectedState(DeckSide.Left), rightState = _router.ExpectedState(DeckSide.Right), leftVolume = _router.ExpectedVolume(DeckSide.Left), rightVolume = _router.ExpectedVolume(DeckSide.Right), pairedDevices = _router.PairedDeviceCount, scriptRevision = _router.WeddingScriptSnapshot().Revision, connectorStatus = _platform == DjPlatform.VirtualDj ? "VirtualDJ native bridge" : ProductInfo.MidiDeviceName(_platform) });

        if (request.Method == "GET" && request.Path == "/api/script")
        {
            var snapshot = _router.WeddingScriptSnapshot();
            return HttpResponse.Json(200, new { success = true, script = snapshot.Text, revision = snapshot.Revision });
        }

        if (request.Method == "POST" && request.Path == "/api/script")
        {
            // The size is checked on the raw body bytes before any JSON is parsed.
            if (request.Body.Length > 200000)
                return HttpResponse.Json(400, new { success = false, message = "The wedding script is too large." });
            var value = request.ReadJson<ScriptRequest>();
            if (value?.Script is null) return HttpResponse.Json(400, new { success = false, message = "The wedding script could not be saved." });
            var revision = _router.UpdateWeddingScript(value.Script);
            return HttpResponse.Json(200, new { success = true, revision, message = "Wedding script sent to paired devices." });
        }

        if (request.Method == "POST" && request.Path == "/api/command")
        {
            var value = request.ReadJson<CommandRequest>();
            if (value is null || !Enum.TryParse(value.Deck, true, out DeckSide side))
                return HttpResponse.Json(400, new { success = false, message = "Unknown command." });
            // "volume" is matched case-insensitively before the other commands, and a missing
            // Percent is sent as 0. Unrecognised names, and a null result from the router, end as
            // 400.
            var result = value.Command?.Equals("volume", StringComparison.OrdinalIgnoreCase) == true
                ? await _router.HandleVolumeAsync(value.Percent.GetValueOrDefault(), side, cancellationToken)
                : TryCommand(value.Command, out var command) ? await _router.HandleAsync(command, side, cancellationToken) : null;
            return result is null ? HttpResponse.Json(400, new { success = false, message = "Unknown command." }) : HttpResponse.Json(200, result);
        }
        return HttpResponse.Json(404, new { success = false, message = "Not found." });
    }

    private static bool TryCommand(string? value, out RemoteCommand command)
    {
        // Null or unmapped names fall through to the -1 sentinel.
        command = value?.ToLowerInvariant() switch
        {
            "play" => RemoteCommand.Play,
            "pause" => RemoteCommand.Pause,
            "advance" => RemoteCommand.Advance,
            "play-next" => RemoteCommand.PlayNext,
            "stop" => RemoteCommand.Stop,
            _ => (RemoteCommand)(-1)
        };
        // Returns false for the sentinel, provided RemoteCommand has no member with the value -1.
        return Enum.IsDefined(command);
    }

    private static async Task<HttpRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        var headerEnd = -1;
        // Reads in 8 KB chunks until the blank line ending the headers appears. The cap is checked
        // before each read, so the buffer can grow past 262144 by up to one chunk.
        while (memory.Length < 262144)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (count <= 0) return null;
            memory.Write(buffer, 0, count);
            // GetBuffer can hold spare capacity, so the search is limited to Length bytes. The
            // whole buffer is searched again after each read, which catches a terminator split
            // across two chunks.
            headerEnd = memory.GetBuffer().AsSpan(0, (int)memory.Length).IndexOf("\r\n\r\n"u8);
            if (headerEnd >= 0) break;
        }
        if (headerEnd < 0) return null;
        // This copy may already hold part or all of the body, since it arrived with the headers.
        var bytes = memory.ToArray();
        var lines = System.Text.Encoding.UTF8.GetString(bytes, 0, headerEnd).Split("\r\n");
        // For "POST /api/pair HTTP/1.1", the first element is the method and the second is the
        // target. The version is ignored.
        var first = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (first.Length < 2) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf(':');
            // Lines with no colon, or with a colon first, are skipped. A repeated header name
            // keeps its last value.
            if (separator > 0) headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }
        // A missing or non-numeric Content-Length is treated as 0, giving an empty body.
        var length = headers.TryGetValue("Content-Length", out var rawLength) && int.TryParse(rawLength, out var parsed) ? parsed : 0;
        if (length < 0 || length > 200000) return null;
        // The 4 skips the CRLFCRLF.
        var bodyStart = headerEnd + 4;
        // With headerEnd 100, bodyStart is 104. If 150 bytes have arrived and the length is 80,
        // only 46 body bytes are present, so reading continues.
        while (bytes.Length - bodyStart < length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (count <= 0) return null;
            memory.Write(buffer, 0, count);
            bytes = memory.ToArray();
        }
        // Bytes past the declared length are dropped.
        var body = bytes.AsSpan(bodyStart, length).ToArray();
        // The query string is removed, so "/api/status?x=1" routes as "/api/status".
        var path = first[1].Split('?', 2)[0];
        // The method is uppercased so that "get" still matches the routes.
        return new HttpRequest(first[0].ToUpperInvariant(), path, headers, body);
    }

    private sealed record PairRequest(string? Code);
    private sealed record ScriptRequest(string? Script);
    private sealed record CommandRequest(string? Command, string? Deck, int? Percent);

    /// <summary>
    /// Takes IPv4 addresses on up, non-loopback interfaces and puts Wi-Fi first. OrderBy is stable,
    /// so other interfaces keep their enumeration order. With no match, the default tuple's null
    /// Address gives null.
    /// </summary>
    private static string? PreferredLocalIpv4Address() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses.Select(address => (Interface: item, Address: address.Address)))
            .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(item.Address))
            .OrderBy(item => item.Interface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 ? 1 : 0)
            .FirstOrDefault().Address?.ToString();

    /// <summary>
    /// Dispose only calls Stop, so calling it more than once is harmless.
    /// </summary>
    public void Dispose() => Stop();
}
