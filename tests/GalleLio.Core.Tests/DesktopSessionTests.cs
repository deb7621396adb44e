/*
 * Desktop sessions end to end through the relay stand-in: the channel's authorization and the
 * host loop over the stand-in devices.
 */
using GalleLio.Stubs;

namespace GalleLio.Core.Tests;

[Collection("relay")]
public sealed class DesktopSessionTests(RelayFixture relay) : IDisposable
{
    readonly Scratch scratch = new();
    /// <summary>
    /// Every await in these tests uses this token, so a stuck step fails after 60 seconds instead
    /// of hanging; Dispose cancels it, which also ends any host loop still running.
    /// </summary>
    readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
    const string Password = "Cavalo-Bateria-9";
    /// <summary>
    /// Built once from Password; the tests join with Password itself or with a string that differs
    /// from it in the last character.
    /// </summary>
    static readonly PasswordCredential Credential = UnattendedPassword.Create(Password);

    public void Dispose() { stop.Cancel(); scratch.Dispose(); }

    /// <summary>
    /// Starts hosting, then retries ResolveAsync every 20 ms until it stops throwing IOException,
    /// taken here as the relay listing the identity; the returned host task yields a Wire once a
    /// technician is accepted, and the denial tests expect null.
    /// </summary>
    async Task<(DeviceIdentity Identity, Task<Wire?> Host)> OnlineAsync(PasswordAttemptGate gate, Func<string, CancellationToken, Task<bool>> consent)
    {
        // Both transforms return their input bytes unchanged, so the identity file in the scratch
        // folder holds exactly the bytes the identity code passes them.
        var identity = DeviceIdentity.LoadOrCreate(Path.Combine(scratch.Root, "id.json"), data => data.ToArray(), data => data.ToArray());
        var host = DesktopChannel.HostAsync(identity, Credential, gate, consent, stop.Token, relay.Endpoint);
        while (true)
        {
            try { await RelayConnection.ResolveAsync(identity.Id, stop.Token, relay.Endpoint); return (identity, host); }
            catch (IOException) { await Task.Delay(20, stop.Token); }
        }
    }

    /// <summary>
    /// Consent callback that always says no, so in the tests that pass it a technician can only get
    /// in with the password.
    /// </summary>
    static Task<bool> Refuse(string who, CancellationToken ct) => Task.FromResult(false);

    [Fact]
    public async Task A_technician_with_the_password_sees_the_screen_moves_the_pointer_and_sends_a_file()
    {
        var (identity, hosting) = await OnlineAsync(new PasswordAttemptGate(), Refuse);
        string? trusted = null;
        // The callback records the fingerprint the technician is shown, and the next line checks
        // that it is the host certificate's.
        using var technician = await DesktopChannel.JoinAsync(identity.DisplayId, Password, "Técnico", fingerprint => trusted = fingerprint, stop.Token, relay.Endpoint);
        Assert.Equal(Security.Fingerprint(identity.Certificate), trusted);
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the host's input callback.
        var inputs = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Runs the host on stub screen, audio and clipboard; TrySetResult keeps only the first
        // input packet; received files go under scratch/host.
        var session = DesktopHost.RunAsync((await hosting)!, new GeneratedScreen(), new ToneAudio(), new MemoryClipboardAgent(),
            packet => { inputs.TrySetResult(packet); return Task.CompletedTask; }, Path.Combine(scratch.Root, "host"), stop.Token);

        // Pointer position in fractions, here 0.25 across and 0.5 down, checked later against the
        // packet the host hands to the input callback.
        await technician.SendAsync(new Packet("input_move", null, null, null, 0, null, 0.25, 0.5, 0, false, "stub"));
        var file = scratch.File("leia.txt", "conteúdo");
        // Started without awaiting, because its file_done reply arrives on the same reads as
        // screen and audio; it is awaited only after the loop.
        var sending = FileStore.SendFileAsync(technician, file, stop.Token, null, "file", "f1");
        // The stub host has no tools, so this request gets back the status text asserted below.
        await technician.SendAsync(new Packet("tool", "cmd"));
        bool lossless = false, sound = false; Packet? done = null, status = null;
        // Reads until it has decoded a lossless tile, heard audio, and seen both file_done and
        // status; each screen update is answered with an ack before the next read.
        while (!lossless || !sound || done is null || status is null)
        {
            var packet = await technician.ReadAsync(stop.Token);
            if (packet.Kind == "screen")
            {
                var update = ScreenUpdate.Parse(packet.Data!);
                foreach (var rect in update.Rects.Where(r => r.Codec == ScreenCodec.LosslessBgra))
                    lossless |= LosslessTiles.Decode(rect.Data.Span, rect.Width, rect.Height).Length == rect.Width * rect.Height * 4;
                await technician.SendAsync(new Packet(ScreenUpdate.AckKind));
            }
            // Audio counts only when the packet's first four bytes, read as an Int32, equal 16000.
            sound |= packet.Kind == "audio" && BitConverter.ToInt32(packet.Data!) == 16000;
            if (packet.Kind == "file_done") done = packet;
            if (packet.Kind == "status") status = packet;
        }
        await sending;
        Assert.Equal("Ferramentas indisponíveis neste computador.", status.Text);
        var input = await inputs.Task.WaitAsync(stop.Token);
        Assert.Equal((0.25, 0.5), (input.X, input.Y));
        // The host stores the file under Recebidos using the name carried by file_done.
        Assert.Equal("conteúdo", File.ReadAllText(Path.Combine(scratch.Root, "host", "Recebidos", done.Name!)));
        // Disposing the technician closes the channel so the host session can finish and be
        // awaited.
        technician.Dispose();
        await session.WaitAsync(stop.Token);
    }

    [Fact]
    public async Task A_wrong_password_is_denied()
    {
        var (identity, hosting) = await OnlineAsync(new PasswordAttemptGate(), Refuse);
        // Joins by Id rather than DisplayId with a nearly right password; besides the error, the
        // host task must yield null.
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => DesktopChannel.JoinAsync(identity.Id, "Cavalo-Bateria-8", "Técnico", null, stop.Token, relay.Endpoint));
        Assert.Equal("Senha incorreta.", error.Message);
        Assert.Null(await hosting);
    }

    [Fact]
    public async Task The_attempt_gate_refuses_the_sixth_try_even_with_the_right_password()
    {
        var gate = new PasswordAttemptGate();
        // Five attempts spent beforehand at the current time, so the join is refused by the gate
        // even though the password is right.
        for (int i = 0; i < 5; i++) gate.Allow(DateTimeOffset.UtcNow);
        var (identity, hosting) = await OnlineAsync(gate, Refuse);
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => DesktopChannel.JoinAsync(identity.Id, Password, "Técnico", null, stop.Token, relay.Endpoint));
        Assert.Equal("Muitas tentativas. Aguarde um minuto.", error.Message);
        Assert.Null(await hosting);
    }

    [Fact]
    public async Task A_consent_refused_at_the_computer_denies_the_technician()
    {
        var asked = new TaskCompletionSource<string>();
        // The callback records the name it was asked about; the join passes no password, so the
        // host has to ask for consent.
        var (identity, hosting) = await OnlineAsync(new PasswordAttemptGate(), (who, _) => { asked.SetResult(who); return Task.FromResult(false); });
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => DesktopChannel.JoinAsync(identity.Id, null, "Ana (suporte)", null, stop.Token, relay.Endpoint));
        Assert.Equal(("Acesso recusado no computador.", "Ana (suporte)"), (error.Message, await asked.Task.WaitAsync(stop.Token)));
        Assert.Null(await hosting);
    }
}
