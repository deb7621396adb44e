/*
 * The Core's network calls against the relay and licensing stand-in.
 */
using System.Net.WebSockets;

namespace GalleLio.Core.Tests;

[Collection("relay")]
public sealed class RelayTests(RelayFixture relay)
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own 30-second token.
    /// </summary>
    readonly CancellationToken limit = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task The_clock_follows_the_relay_date()
    {
        try
        {
            // A skew of −1 hour shifts the clock the code sees, so the test expects the measured
            // offset near +60 minutes and ServerNow within 3 seconds of real UTC.
            RelayConnection.TestClockSkew = TimeSpan.FromHours(-1);
            await RelayConnection.SyncClockAsync(relay.Endpoint, limit, force: true);
            Assert.InRange(RelayConnection.ClockOffset.TotalMinutes, 59, 61);
            Assert.InRange((RelayConnection.ServerNow() - DateTimeOffset.UtcNow).TotalSeconds, -3, 3);
        }
        finally { RelayConnection.TestClockSkew = TimeSpan.Zero; RelayConnection.ResetClock(); }
    }

    /// <summary>
    /// Sends one message each way; the 16-byte buffer holds both, and "olá" is 4 bytes in UTF-8 but
    /// decodes back to 3 characters.
    /// </summary>
    async Task CrossAsync(WebSocket left, WebSocket right)
    {
        var buffer = new byte[16];
        await left.SendAsync("oi"u8.ToArray(), WebSocketMessageType.Binary, true, limit);
        Assert.Equal(2, (await right.ReceiveAsync(buffer, limit)).Count);
        await right.SendAsync("olá"u8.ToArray(), WebSocketMessageType.Binary, true, limit);
        Assert.Equal("olá", System.Text.Encoding.UTF8.GetString(buffer, 0, (await left.ReceiveAsync(buffer, limit)).Count));
    }

    [Fact]
    public async Task A_host_with_its_identity_is_resolved_and_joined_by_id()
    {
        using var scratch = new Scratch();
        using var identity = DeviceIdentity.LoadOrCreate(Path.Combine(scratch.Root, "id.json"), data => data.ToArray(), data => data.ToArray());
        var session = Guid.NewGuid().ToString("N");
        using var host = await RelayConnection.OpenAsync("host", session, Security.NewSecret(), limit, relay.Endpoint, identity);
        // Resolved by DisplayId here and opened by Id below, so the test covers both forms of the
        // device number.
        var online = await RelayConnection.ResolveAsync(identity.DisplayId, limit, relay.Endpoint);
        Assert.Equal((session, Security.Fingerprint(identity.Certificate)), (online.SessionId, online.Fingerprint));
        using var technician = await RelayConnection.OpenByIdAsync(identity.Id, online.SessionId, limit, relay.Endpoint, targetFingerprint: online.Fingerprint);
        // Both sides must receive "paired" before data is crossed.
        await RelayConnection.ExpectAsync(host, "paired", limit);
        await RelayConnection.ExpectAsync(technician, "paired", limit);
        await CrossAsync(technician, host);
        // Once paired, the host no longer resolves, so the same device is not handed to a second
        // technician.
        await Assert.ThrowsAsync<IOException>(() => RelayConnection.ResolveAsync(identity.Id, limit, relay.Endpoint));
    }

    [Fact]
    public async Task A_host_and_a_join_meet_by_code()
    {
        // Pairing by code: both sides use the same session id and secret and no identity.
        var (id, secret) = (Guid.NewGuid().ToString("N"), Security.NewSecret());
        using var host = await RelayConnection.OpenAsync("host", id, secret, limit, relay.Endpoint);
        using var join = await RelayConnection.OpenAsync("join", id, secret, limit, relay.Endpoint);
        await RelayConnection.ExpectAsync(host, "paired", limit);
        await RelayConnection.ExpectAsync(join, "paired", limit);
        await CrossAsync(host, join);
    }

    [Fact]
    public async Task The_relay_refuses_unknown_devices_wrong_fingerprints_and_other_servers()
    {
        // An unknown device fails to resolve with IOException, and opening it by id fails with
        // WebSocketException.
        await Assert.ThrowsAsync<IOException>(() => RelayConnection.ResolveAsync("999 999 999 999", limit, relay.Endpoint));
        await Assert.ThrowsAsync<WebSocketException>(() => RelayConnection.OpenByIdAsync("999999999999", Guid.NewGuid().ToString("N"), limit, relay.Endpoint));
        using var scratch = new Scratch();
        using var identity = DeviceIdentity.LoadOrCreate(Path.Combine(scratch.Root, "id.json"), data => data.ToArray(), data => data.ToArray());
        var session = Guid.NewGuid().ToString("N");
        using var host = await RelayConnection.OpenAsync("host", session, Security.NewSecret(), limit, relay.Endpoint, identity);
        // A fingerprint other than the host's certificate makes the open fail, and the next line
        // shows the host is still listed afterwards.
        await Assert.ThrowsAsync<WebSocketException>(() => RelayConnection.OpenByIdAsync(identity.Id, session, limit, relay.Endpoint, targetFingerprint: new string('0', 64)));
        Assert.Equal(session, (await RelayConnection.ResolveAsync(identity.Id, limit, relay.Endpoint)).SessionId);
        // An endpoint on another server is refused with ArgumentException by OpenAsync and with
        // InvalidDataException by LicensingApi.Base.
        await Assert.ThrowsAsync<ArgumentException>(() => RelayConnection.OpenAsync("host", session, Security.NewSecret(), limit, new Uri("ws://192.0.2.1/relay")));
        Assert.Throws<InvalidDataException>(() => LicensingApi.Base(new Uri("ws://192.0.2.1/relay")));
    }

    [Fact]
    public async Task Accounts_register_log_in_resume_and_forget_on_an_unpaid_plan()
    {
        var email = Guid.NewGuid().ToString("N") + "@exemplo.test";
        var registered = await LicensingApi.Register("Ana", email, "11", "senha-longa", "m1", relay.Endpoint);
        Assert.Equal("free", registered.Profile.Plan);
        // A free plan may not customize the logo at the server time returned with the profile.
        Assert.False(PaidFeatures.CanCustomizeLogo(registered.Profile, registered.Profile.ServerTime));
        var error = await Assert.ThrowsAsync<LicensingException>(() => LicensingApi.Login(email, "errada-123", "m1", relay.Endpoint));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
        // remember: true is what yields the refresh token; Forget revokes it, so the later Resume
        // with it fails.
        var login = await LicensingApi.Login(email, "senha-longa", "m1", relay.Endpoint, remember: true);
        Assert.Equal(email, (await LicensingApi.Resume(login.RefreshToken!, "m1", relay.Endpoint)).Profile.Email);
        Assert.True(await LicensingApi.Forget(login.RefreshToken!, "m1", relay.Endpoint));
        await Assert.ThrowsAsync<LicensingException>(() => LicensingApi.Resume(login.RefreshToken!, "m1", relay.Endpoint));
        await Assert.ThrowsAsync<LicensingException>(() => LicensingApi.Acquire(login.Token, "m1", "alvo", relay.Endpoint));
        await Assert.ThrowsAsync<LicensingException>(() => LicensingApi.Validate("lease", "alvo", relay.Endpoint));
        await Assert.ThrowsAsync<LicensingException>(() => LicensingApi.Install("m1", relay.Endpoint));
    }
}
