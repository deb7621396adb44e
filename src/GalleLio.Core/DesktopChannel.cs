/*
 * Opens the encrypted channel of a desktop session through the relay, for both roles. The host
 * goes online under its device identity, waits for "paired", authenticates as TLS server with the
 * identity's certificate and challenges the technician for the permanent password or asks the
 * person at the computer. The technician resolves the device, joins it by ID, accepts only the
 * certificate with the expected fingerprint and answers the challenge. Both end with a Wire.
 */
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalleLio.Core;

public static class DesktopChannel
{
    static async Task<Stream> PairAsync(WebSocket socket, CancellationToken ct)
    {
        try { await RelayConnection.ExpectAsync(socket, "paired", ct); }
        catch { socket.Dispose(); throw; }
        return WebSocketStream.Create(socket, WebSocketMessageType.Binary, ownsWebSocket: true);
    }

    /// <summary>
    /// The host's TLS stream. SslStream's server side on Windows cannot use the identity's ephemeral
    /// key, so it serves with a copy whose key is not ephemeral, disposed with the session.
    /// </summary>
    sealed class HostStream(Stream inner, X509Certificate2 identity) : SslStream(inner)
    {
        public readonly X509Certificate2 Certificate = Copy(identity);

        static X509Certificate2 Copy(X509Certificate2 identity)
        {
            var pkcs = identity.Export(X509ContentType.Pkcs12);
            try { return X509CertificateLoader.LoadPkcs12(pkcs, null); } finally { CryptographicOperations.ZeroMemory(pkcs); }
        }

        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) Certificate.Dispose(); }
    }

    /// <summary>
    /// Waits for one technician and authorizes it. Returns null when the authorization was
    /// refused; the channel is then closed. consent asks the person at the computer, with who asks.
    /// </summary>
    public static async Task<Wire?> HostAsync(DeviceIdentity identity, PasswordCredential? credential, PasswordAttemptGate gate,
        Func<string, CancellationToken, Task<bool>> consent, CancellationToken ct, Uri? endpoint = null)
    {
        var socket = await RelayConnection.OpenAsync("host", Guid.NewGuid().ToString("N"), Security.NewSecret(), ct, endpoint, identity);
        var ssl = new HostStream(await PairAsync(socket, ct), identity.Certificate);
        var wire = new Wire(ssl, ct);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = ssl.Certificate }, ct);
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            await wire.SendAsync(new Packet("auth_challenge", credential?.Salt, null, nonce) { Code = credential?.Iterations ?? 0 }, ct);
            var answer = await wire.ReadAsync(ct);
            string? refusal = answer.Kind switch
            {
                // The gate counts every password try, right or wrong, before the proof is checked.
                "auth_password" when !gate.Allow(DateTimeOffset.UtcNow) => "Muitas tentativas. Aguarde um minuto.",
                "auth_password" => credential is not null && UnattendedPassword.Verify(credential, nonce, Security.Fingerprint(identity.Certificate), answer.Text!)
                    ? null : "Senha incorreta.",
                "auth_consent" => await consent(answer.Text ?? "Técnico", ct) ? null : "Acesso recusado no computador.",
                _ => "Autorização inválida.",
            };
            if (refusal is null) { await wire.SendAsync(new Packet("auth_ok"), ct); return wire; }
            await wire.SendAsync(new Packet("auth_denied", refusal), ct);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Security.Authentication.AuthenticationException or System.Text.Json.JsonException) { }
        wire.Dispose();
        return null;
    }

    /// <summary>
    /// Joins a computer by its ID. trust sees the fingerprint the relay resolved and throws to
    /// refuse it; with password null, the person at the computer is asked on behalf of who. The
    /// technician's account token and licence lease, when given, go to the relay.
    /// </summary>
    public static async Task<Wire> JoinAsync(string deviceId, string? password, string who, Action<string>? trust, CancellationToken ct, Uri? endpoint = null,
        string? accountToken = null, string? licenseLease = null)
    {
        var online = await RelayConnection.ResolveAsync(deviceId, ct, endpoint);
        trust?.Invoke(online.Fingerprint);
        var ssl = new SslStream(await PairAsync(await RelayConnection.OpenByIdAsync(deviceId, online.SessionId, ct, endpoint, accountToken, licenseLease, online.Fingerprint), ct));
        var wire = new Wire(ssl, ct);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "GalleLio",
                RemoteCertificateValidationCallback = (_, certificate, _, _) => Security.MatchFingerprint(certificate, online.Fingerprint),
            }, ct);
            var challenge = await wire.ReadAsync(ct);
            if (challenge.Kind != "auth_challenge") throw new InvalidDataException("Autorização inválida.");
            await wire.SendAsync(password is null ? new Packet("auth_consent", who)
                : new Packet("auth_password", UnattendedPassword.Proof(password, challenge.Text ?? throw new IOException("Este computador não tem senha de acesso."), challenge.Code, challenge.Name!, online.Fingerprint)), ct);
            var result = await wire.ReadAsync(ct);
            if (result.Kind != "auth_ok") throw new UnauthorizedAccessException(result.Text ?? "Acesso recusado.");
            return wire;
        }
        catch { wire.Dispose(); throw; }
    }
}
