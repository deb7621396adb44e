/*
 * Talks to the licensing service over HTTP at the relay's address. Base turns the allowed relay
 * URI into the HTTP root, and Request sends one JSON call and maps failures to LicensingException.
 * The remaining methods only name the route and body for each step. Install, Register, Login,
 * Resume and Forget send no token. Acquire, Heartbeat and Release send the account token as a
 * bearer header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;

namespace GalleLio.Core;

public sealed record AccountProfile(
    string Id, string Name, string Email, string Phone, string Plan, DateTimeOffset? Expires,
    bool Blocked, bool Admin, int MaxSessions, DateTimeOffset ServerTime);
public sealed record LoginResult(
    string Token, AccountProfile Profile,
    string? RefreshToken = null);
public sealed record InstallStatus(DateTimeOffset Started, DateTimeOffset Expires, DateTimeOffset ServerTime);
public sealed record LicenseLease(string Id, DateTimeOffset Expires);
/// <summary>
/// Carries the HTTP status of a refused call alongside the service's message.
/// </summary>
public sealed class LicensingException(HttpStatusCode statusCode, string message) : IOException(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public static class LicensingApi
{
    public static Uri Base(Uri? relay = null)
    {
        var value = relay ?? RelayConnection.Endpoint;
        // Only the configured relay, or a plain ws address on a loopback host, is accepted.
        if (value != RelayConnection.Endpoint && (!value.IsLoopback || value.Scheme != "ws"))
            throw new InvalidDataException("Servidor não autorizado.");
        return new UriBuilder(value)
        {
            Scheme = value.Scheme == "wss" ? "https" : "http",
            Path = "/", Query = ""
        }.Uri;
    }

    public static async Task<T> Request<T>(string path, object? body, string? token = null,
        Uri? endpoint = null, CancellationToken ct = default)
    {
        // A new client is created for each call with a 15 second limit. The relative path is
        // resolved against the root from Base.
        using var http = new HttpClient { BaseAddress = Base(endpoint), Timeout = TimeSpan.FromSeconds(15) };
        // A null body makes the call a GET with no content. Any other body is sent as JSON in a
        // POST.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body != null) request.Content = JsonContent.Create(body);
        if (token != null) request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = await response.Content.ReadAsStringAsync(ct);
            // A 399 character error body becomes the message. A body of 400 characters or more is
            // replaced with a generic one.
            throw new LicensingException(response.StatusCode,
                message.Length < 400 ? message : "Serviço de licença indisponível.");
        }
        // A JSON null reply is treated as an invalid response.
        return await response.Content.ReadFromJsonAsync<T>(ct)
            ?? throw new IOException("Resposta de licença inválida.");
    }

    /// <summary>
    /// These calls take no cancellation token, so they end only with a reply or the 15 second
    /// timeout.
    /// </summary>
    public static Task<InstallStatus> Install(string machine, Uri? endpoint = null) =>
        Request<InstallStatus>("api/install", new { machine }, endpoint: endpoint);
    public static Task<LoginResult> Register(string name, string email, string phone, string password,
        string machine, Uri? endpoint = null, bool remember = false) =>
        Request<LoginResult>("api/account/register",
            new { name, email, phone, password, machine, remember }, endpoint: endpoint);
    public static Task<LoginResult> Login(string email, string password, string machine,
        Uri? endpoint = null, bool replaceDevice = false, bool remember = false) =>
        Request<LoginResult>("api/account/login",
            new { email, password, machine, replaceDevice, remember }, endpoint: endpoint);
    public static Task<LoginResult> Resume(string secret, string machine, Uri? endpoint = null) =>
        Request<LoginResult>("api/account/resume", new { secret, machine }, endpoint: endpoint);
    public static Task<bool> Forget(string secret, string machine, Uri? endpoint = null) =>
        Request<bool>("api/account/forget", new { secret, machine }, endpoint: endpoint);
    /// <summary>
    /// Acquire posts the target, and the lease id it returns is what Claim, Validate, Heartbeat and
    /// Release name later. Claim and Validate send no bearer token.
    /// </summary>
    public static Task<LicenseLease> Acquire(string token, string machine, string target,
        Uri? endpoint = null) =>
        Request<LicenseLease>("api/license/acquire", new { machine, target }, token, endpoint);
    public static Task<bool> Claim(string lease, string target, Uri? endpoint = null, CancellationToken ct = default) =>
        Request<bool>("api/license/claim", new { lease, target }, endpoint: endpoint, ct: ct);
    public static Task<bool> Validate(string lease, string target, Uri? endpoint = null,
        CancellationToken ct = default) =>
        Request<bool>("api/license/validate", new { lease, target }, endpoint: endpoint, ct: ct);
    public static Task<bool> Heartbeat(string token, string lease, Uri? endpoint = null,
        CancellationToken ct = default) =>
        Request<bool>("api/license/heartbeat", new { lease }, token, endpoint, ct);
    public static Task<bool> Release(string token, string lease, Uri? endpoint = null) =>
        Request<bool>("api/license/release", new { lease }, token, endpoint);
}
