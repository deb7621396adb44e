/*
 * Opens WebSocket connections to the relay and keeps an estimate of the relay's clock. OpenAsync
 * sends the role, a 32-hex-digit ID and a token derived from the ID and the secret as request
 * headers. For a host with a device identity, it first syncs the clock and then adds a certificate
 * and a signed, timestamped proof. The offset and the time of the last sync are static fields
 * shared by every call and written with Interlocked. SyncClockAsync, ResetClock and OpenAsync's
 * failure path write them, and ServerNow reads them. ResolveAsync asks the relay over HTTP for a
 * device's session ID and fingerprint, which OpenByIdAsync takes.
 */
using System.ComponentModel;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace GalleLio.Core;

/// Abertura de sessão pelo relé.
public static class RelayConnection
{
    public static readonly Uri Endpoint = new("wss://connect.example/relay");
    public const string CodePrefix = "MGI1:";

    // Diferença entre o relógio do relé e o deste host, em ms, e o instante
    // (TickCount64) da última sincronização bem-sucedida.
    private static long clockOffsetMs, clockSyncedAt;

    /// <summary>
    /// True only for exactly 32 characters, each one 0-9, a-f or A-F. For null, the length is null,
    /// which is not 32, so the result is false.
    /// </summary>
    public static bool IsId(string? id) => id?.Length == 32 && id.ToCharArray().All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    public static async Task<ClientWebSocket> OpenAsync(string role, string id, string secret, CancellationToken ct, Uri? endpoint = null, DeviceIdentity? identity = null, string? accountToken = null, string? licenseLease = null, string? targetFingerprint = null)
    {
        // Only the roles host and join are accepted here; OpenByIdAsync sends its own role,
        // join-id.
        if (role is not ("host" or "join") || !IsId(id) || !Security.CheckSecret(secret, secret)) throw new ArgumentException("Código de internet inválido.");
        var uri = endpoint ?? Endpoint;
        if (uri != Endpoint && !(uri.IsLoopback && uri.Scheme == "ws")) throw new ArgumentException("Servidor de conexão não autorizado.");
        var socket = new ClientWebSocket();
        // Sem keepalive, o NAT pode descartar o mapeamento silenciosamente.
        socket.Options.KeepAliveInterval = socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
        socket.Options.SetRequestHeader("X-FENTEDOR-Role", role);
        socket.Options.SetRequestHeader("X-FENTEDOR-Id", id);
        // The token is the uppercase hex SHA-256 of a fixed prefix, the ID and the secret, cut to
        // the first 40 of its 64 characters, so no header carries the secret itself.
        var token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("GalleLio relay v1|" + id + "|" + secret)))[..40];
        socket.Options.SetRequestHeader("X-FENTEDOR-Token", token);
        // Identity headers are added only for the host role; a join call ignores the identity
        // argument.
        if (identity is not null && role == "host")
        {
            await SyncClockAsync(uri, ct); // barato após a primeira vez
            // The stamp is the relay-adjusted Unix time in seconds plus a GUID written as 32 hex
            // digits. Because the stamp is part of the signed message, two proofs made in the same
            // second still differ.
            var stamp = $"{ServerNow().ToUnixTimeSeconds()}:{Guid.NewGuid():N}";
            socket.Options.SetRequestHeader("X-FENTEDOR-Device", identity.Id);
            socket.Options.SetRequestHeader("X-FENTEDOR-Certificate", Convert.ToBase64String(identity.Certificate.RawData));
            socket.Options.SetRequestHeader("X-FENTEDOR-Stamp", stamp);
            // The signature covers the device ID, the session ID, the token and the stamp
            // together.
            socket.Options.SetRequestHeader("X-FENTEDOR-Proof", identity.Sign(DeviceIdentity.ProofMessage(identity.Id, id, token, stamp)));
        }
        if (accountToken is not null) socket.Options.SetRequestHeader("Authorization", "Bearer " + accountToken);
        if (licenseLease is not null) socket.Options.SetRequestHeader("X-FENTEDOR-License", licenseLease);
        if (targetFingerprint is not null) socket.Options.SetRequestHeader("X-FENTEDOR-Target", targetFingerprint);
        try { await socket.ConnectAsync(uri, ct); return socket; }
        catch
        {
            // A socket that fails to connect is never returned to the caller, so it is disposed
            // here before the exception is rethrown.
            socket.Dispose();
            // A falha pode vir de relógio errado: a próxima tentativa
            // sincroniza de novo em vez de usar o cache.
            if (role == "host") Interlocked.Exchange(ref clockSyncedAt, 0);
            throw;
        }
    }

    /// <summary>
    /// Positive when the relay's clock is ahead of this host's.
    /// </summary>
    public static TimeSpan ClockOffset => TimeSpan.FromMilliseconds(Interlocked.Read(ref clockOffsetMs));

    /// Deslocamento de teste do relógio local.
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TimeSpan TestClockSkew { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Every local time reading goes through here, so TestClockSkew shifts both the sync
    /// measurement and ServerNow.
    /// </summary>
    private static DateTimeOffset LocalNow => DateTimeOffset.UtcNow + TestClockSkew;

    /// <summary>
    /// After a reset, ServerNow falls back to the local clock until the next successful sync.
    /// </summary>
    public static void ResetClock()
    {
        Interlocked.Exchange(ref clockOffsetMs, 0);
        Interlocked.Exchange(ref clockSyncedAt, 0);
    }

    /// Agora segundo o relógio do relé: relógio local corrigido pelo offset
    /// aprendido.
    public static DateTimeOffset ServerNow()
    {
        return LocalNow + ClockOffset;
    }

    /// Observa a data do relé e remove a metade do tempo de ida e volta.
    /// Uma sincronização bem-sucedida vale 30 min, a menos que se force.
    public static async Task SyncClockAsync(Uri relay, CancellationToken ct, bool force = false)
    {
        var now = Environment.TickCount64;
        var synced = Interlocked.Read(ref clockSyncedAt);
        // A sync is reused for 30 minutes, which is 1,800,000 ms of TickCount64, a count that does
        // not follow wall-clock changes. Zero means never synced, and unchecked keeps the
        // subtraction from throwing in a checked build.
        if (!force && synced != 0 && unchecked(now - synced) < 30L * 60_000) return;
        try
        {
            // The WebSocket address becomes its HTTP counterpart at the root path (wss becomes
            // https, ws becomes http), and a HEAD request fetches only the headers.
            var u = new UriBuilder(relay) { Scheme = relay.Scheme == "wss" ? "https" : "http", Path = "/", Query = "" }.Uri;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var req = new HttpRequestMessage(HttpMethod.Head, u);
            var sentAt = LocalNow;
            using var resp = await http.SendAsync(req, ct);
            var receivedAt = LocalNow;
            if (resp.Headers.Date is not { } remote) return; // sem data não sincroniza nem cacheia
            // For example, a request sent at 12:00:00.000 and answered at 12:00:00.400 gives a
            // local midpoint of 12:00:00.200.
            var serverAt = sentAt + (receivedAt - sentAt) / 2; // metade do tempo de ida e volta
            // The Date header carries whole seconds, so 500 ms is added. A Date of 12:00:02 then
            // gives 12:00:02.500 minus 12:00:00.200, or 2300 ms, which is stored; a result of 1200
            // ms would be stored as 0.
            var adjusted = (remote.AddMilliseconds(500) - serverAt).TotalMilliseconds; // média de meio segundo pelo truncamento da data
            Interlocked.Exchange(ref clockOffsetMs, Math.Abs(adjusted) < 1500 ? 0 : (long)adjusted); // desvios abaixo de 1,5s são ignorados
            // The sync time is taken after the response arrives, so the 30-minute window starts
            // from then.
            Interlocked.Exchange(ref clockSyncedAt, Environment.TickCount64);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            // Relé inalcançável: mantém o offset já aprendido.
            return;
        }
    }

    /// Sessão de uso único e fingerprint do dispositivo com a ID pedida,
    /// resolvidos pelo relé.
    public sealed record OnlineDevice(string SessionId, string Fingerprint);

    public static async Task<OnlineDevice> ResolveAsync(string deviceId, CancellationToken ct, Uri? endpoint = null)
    {
        // The ID is normalised before it is placed in the request path /devices/{id}.
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        var relay = endpoint ?? Endpoint;
        if (relay != Endpoint && !(relay.IsLoopback && relay.Scheme == "ws")) throw new ArgumentException("Servidor não autorizado.");
        var url = new UriBuilder(relay) { Scheme = relay.Scheme == "wss" ? "https" : "http", Path = "/devices/" + deviceId, Query = "" }.Uri;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.GetAsync(url, ct);
        // Every non-success status produces the same offline-or-busy error.
        if (!response.IsSuccessStatusCode) throw new IOException("Computador offline, ocupado ou com acesso desativado. Peça ao cliente para disponibilizar acesso.");
        var result = System.Text.Json.JsonSerializer.Deserialize<OnlineDevice>(await response.Content.ReadAsStringAsync(ct), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // The reply is rejected unless the session ID is a valid 32-hex ID and the fingerprint is
        // exactly 64 characters long.
        if (result is null || !IsId(result.SessionId) || result.Fingerprint.Length != 64) throw new IOException("Identidade remota inválida.");
        return result;
    }

    public static async Task<ClientWebSocket> OpenByIdAsync(string deviceId, string sessionId, CancellationToken ct, Uri? endpoint = null, string? accountToken = null, string? licenseLease = null, string? targetFingerprint = null)
    {
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        var relay = endpoint ?? Endpoint;
        // Unlike OpenAsync, no secret or token is sent; the session ID and the device ID identify
        // the target.
        if (!IsId(sessionId) || (relay != Endpoint && !(relay.IsLoopback && relay.Scheme == "ws"))) throw new ArgumentException("Servidor ou sessão inválido.");
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
        socket.Options.SetRequestHeader("X-FENTEDOR-Role", "join-id");
        socket.Options.SetRequestHeader("X-FENTEDOR-Id", sessionId);
        socket.Options.SetRequestHeader("X-FENTEDOR-Device", deviceId);
        if (accountToken is not null) socket.Options.SetRequestHeader("Authorization", "Bearer " + accountToken);
        if (licenseLease is not null) socket.Options.SetRequestHeader("X-FENTEDOR-License", licenseLease);
        if (targetFingerprint is not null) socket.Options.SetRequestHeader("X-FENTEDOR-Target", targetFingerprint);
        // As in OpenAsync, a socket that fails to connect is disposed before the exception is
        // rethrown.
        try { await socket.ConnectAsync(relay, ct); return socket; }
        catch { socket.Dispose(); throw; }
    }

    public static async Task ExpectAsync(WebSocket socket, string expected, CancellationToken ct)
    {
        // Only one receive is made, into 128 bytes. A longer message arrives with EndOfMessage
        // false and is rejected, as are binary frames, close frames and any text that is not
        // exactly equal to expected.
        var buffer = new byte[128];
        var received = await socket.ReceiveAsync(buffer.AsMemory(), ct);
        if (received.MessageType != WebSocketMessageType.Text || !received.EndOfMessage || Encoding.UTF8.GetString(buffer, 0, received.Count) != expected)
            throw new IOException("Servidor indisponível ou código ocupado. Disponibilize o acesso novamente.");
    }
}
