/*
 * Stand-in for the relay and licensing server: not the real service. HEAD / gives the clock, the
 * WebSocket /relay pairs a waiting host with the side that joins it (by internet code, or by
 * device ID, session ID and certificate fingerprint for a host that proved its device identity),
 * says "paired" to both and forwards binary messages until either side closes. GET /devices/{id}
 * tells who is waiting. Accounts live in memory on an unpaid plan; every licence and trial call is
 * refused. Updates are served from a folder named by the Updates setting, when given.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalleLio.Core;

namespace GalleLio.Stubs;

public static class RelayApp
{
    /// <summary>
    /// A host waiting for its partner; the side that joins takes it out of the registry. It is
    /// registered before its upgrade is answered, so Socket completes once that is done.
    /// </summary>
    sealed class Waiting(string sessionId, string? fingerprint)
    {
        public readonly TaskCompletionSource<WebSocket> Socket = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly string SessionId = sessionId;
        public readonly string? Fingerprint = fingerprint;
        public readonly TaskCompletionSource<WebSocket> Partner = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    sealed record Account(string Id, string Name, string Email, string Phone, byte[] Salt, byte[] Hash);

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var devices = new ConcurrentDictionary<string, Waiting>();
        var codes = new ConcurrentDictionary<(string, string), Waiting>();
        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var remembered = new ConcurrentDictionary<string, string>();
        app.UseWebSockets();

        app.MapMethods("/", ["HEAD"], () => Results.Ok());

        app.MapGet("/devices/{id}", (string id) =>
            devices.TryGetValue(id, out var host) ? Results.Json(new { sessionId = host.SessionId, fingerprint = host.Fingerprint }) : Results.NotFound());

        app.Map("/relay", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            string Header(string name) => context.Request.Headers["X-FENTEDOR-" + name].ToString();
            string role = Header("Role"), id = Header("Id"), token = Header("Token"), device = Header("Device");
            if (!RelayConnection.IsId(id)) { context.Response.StatusCode = 400; return; }
            if (role == "host")
            {
                string? fingerprint = null;
                if (device.Length > 0)
                {
                    fingerprint = Prove(device, id, token, Header("Certificate"), Header("Stamp"), Header("Proof"));
                    if (fingerprint is null) { context.Response.StatusCode = 403; return; }
                }
                var host = new Waiting(id, fingerprint);
                // Registered first: a join sent as soon as the host's upgrade is answered finds it.
                if (fingerprint is not null) devices[device] = host; else codes[(id, token)] = host;
                var accepted = await context.WebSockets.AcceptWebSocketAsync();
                host.Socket.SetResult(accepted);
                var first = new byte[65536];
                var receive = accepted.ReceiveAsync(first.AsMemory(), context.RequestAborted).AsTask();
                await Task.WhenAny(receive, host.Partner.Task);
                // A host that leaves before anyone joins is taken out, unless a joiner took it first.
                if (!host.Partner.Task.IsCompleted &&
                    (fingerprint is not null ? devices.TryRemove(new(device, host)) : codes.TryRemove(new((id, token), host))))
                    return;
                await ForwardAsync(accepted, await host.Partner.Task, receive, first, context.RequestAborted);
                return;
            }
            Waiting? waiting = null;
            if (role == "join" && codes.TryGetValue((id, token), out var coded) && codes.TryRemove(new((id, token), coded))) waiting = coded;
            if (role == "join-id" && devices.TryGetValue(device, out var online) && online.SessionId == id &&
                (Header("Target").Length == 0 || string.Equals(Header("Target"), online.Fingerprint, StringComparison.OrdinalIgnoreCase)) &&
                devices.TryRemove(new(device, online))) waiting = online;
            if (waiting is null) { context.Response.StatusCode = 404; return; }
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var partner = await waiting.Socket.Task;
            var paired = Encoding.UTF8.GetBytes("paired");
            await partner.SendAsync(paired, WebSocketMessageType.Text, true, context.RequestAborted);
            await socket.SendAsync(paired, WebSocketMessageType.Text, true, context.RequestAborted);
            waiting.Partner.SetResult(socket);
            var buffer = new byte[65536];
            await ForwardAsync(socket, partner, socket.ReceiveAsync(buffer.AsMemory(), context.RequestAborted).AsTask(), buffer, context.RequestAborted);
        });

        static Account? Find(ConcurrentDictionary<string, Account> accounts, string email, string password) =>
            accounts.TryGetValue(email, out var account) && CryptographicOperations.FixedTimeEquals(account.Hash, Hash(password, account.Salt)) ? account : null;
        LoginResult Session(Account account, bool remember)
        {
            string? secret = null;
            if (remember) remembered[secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32))] = account.Email;
            var profile = new AccountProfile(account.Id, account.Name, account.Email, account.Phone, "free", null, false, false, 1, DateTimeOffset.UtcNow);
            return new LoginResult(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), profile, secret);
        }
        app.MapPost("/api/account/register", (RegisterBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name) || !body.Email.Contains('@') || body.Password.Length < 8)
                return Results.Text("Preencha nome, e-mail e uma senha de 8 caracteres ou mais.", statusCode: 400);
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account(Guid.NewGuid().ToString("N"), body.Name.Trim(), body.Email.Trim(), body.Phone, salt, Hash(body.Password, salt));
            return accounts.TryAdd(account.Email, account) ? Results.Json(Session(account, body.Remember)) : Results.Text("E-mail já cadastrado.", statusCode: 409);
        });
        app.MapPost("/api/account/login", (LoginBody body) =>
            Find(accounts, body.Email, body.Password) is { } account ? Results.Json(Session(account, body.Remember)) : Results.Text("E-mail ou senha incorretos.", statusCode: 401));
        app.MapPost("/api/account/resume", (SecretBody body) =>
            remembered.TryGetValue(body.Secret, out var email) && accounts.TryGetValue(email, out var account)
                ? Results.Json(Session(account, false) with { RefreshToken = body.Secret }) : Results.Text("Entre novamente.", statusCode: 401));
        app.MapPost("/api/account/forget", (SecretBody body) => Results.Json(remembered.TryRemove(body.Secret, out _)));
        // Installers come from an optional folder (setting Updates) holding latest.json, an UpdateInfo, and the files.
        var updates = app.Configuration["Updates"];
        app.MapGet("/api/update/latest", () => updates is not null && File.Exists(Path.Combine(updates, "latest.json"))
            ? Results.Text(File.ReadAllText(Path.Combine(updates, "latest.json")), "application/json") : Results.Text("Nenhuma atualização disponível.", statusCode: 404));
        app.MapGet("/api/update/{file}", (string file) => updates is not null && Path.GetFileName(file) == file && File.Exists(Path.Combine(updates, file))
            ? Results.File(Path.GetFullPath(Path.Combine(updates, file))) : Results.NotFound());
        // Licences and trials are never granted by a stand-in.
        app.MapPost("/api/install", () => Results.Text("Licença indisponível neste servidor substituto.", statusCode: 403));
        app.MapPost("/api/license/{step}", (string step) => Results.Text("Licença indisponível neste servidor substituto.", statusCode: 403));
        return app;
    }

    sealed record RegisterBody(string Name, string Email, string Phone, string Password, string Machine, bool Remember);
    sealed record LoginBody(string Email, string Password, string Machine, bool ReplaceDevice, bool Remember);
    sealed record SecretBody(string Secret, string Machine);

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Checks a host's device proof: an RSA-PSS signature by the certificate over the proof
    /// message, stamped within five minutes. Gives the certificate's fingerprint, or null.
    /// </summary>
    static string? Prove(string device, string sessionId, string token, string certificate, string stamp, string proof)
    {
        try
        {
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            using var key = cert.GetRSAPublicKey();
            var seconds = long.Parse(stamp.Split(':')[0]);
            if (key is null || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300 || DeviceIdentity.NormalizeId(device) != device) return null;
            return key.VerifyData(Encoding.UTF8.GetBytes(DeviceIdentity.ProofMessage(device, sessionId, token, stamp)), Convert.FromBase64String(proof),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss) ? Security.Fingerprint(cert) : null;
        }
        catch (Exception error) when (error is FormatException or CryptographicException or InvalidDataException) { return null; }
    }

    /// <summary>Copies every message from one socket to the other until the first one closes.</summary>
    static async Task ForwardAsync(WebSocket from, WebSocket to, Task<ValueWebSocketReceiveResult> receive, byte[] buffer, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var result = await receive;
                if (result.MessageType == WebSocketMessageType.Close) break;
                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, ct);
                receive = from.ReceiveAsync(buffer.AsMemory(), ct).AsTask();
            }
            await to.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException) { to.Abort(); }
    }
}
