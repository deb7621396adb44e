/*
 * Example: with the relay stand-in running, brings a host online over the stand-in devices, joins
 * it by ID with its password as a technician, and prints what arrives.
 * GALLELIO_RELAY=ws://127.0.0.1:5080/relay dotnet run --project examples/Session
 */
using GalleLio.Core;
using GalleLio.Stubs;

// The relay address comes from GALLELIO_RELAY and otherwise defaults to a relay on this machine.
var relay = new Uri(Environment.GetEnvironmentVariable("GALLELIO_RELAY") ?? "ws://127.0.0.1:5080/relay");
var folder = Directory.CreateTempSubdirectory("gallelio-exemplo-").FullName;
// One 60-second token bounds every wait below, so a stalled step ends the example instead of
// hanging it.
using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
const string password = "Exemplo-Senha-42";
using var identity = DeviceIdentity.LoadOrCreate(Path.Combine(folder, "identidade.json"), data => data.ToArray(), data => data.ToArray());
var hostClipboard = new MemoryClipboardAgent { Content = new ClipboardContent("Olá do computador remoto") };
// Continuations run asynchronously, so the main flow resuming after the input does not run inside
// the host's input callback.
var inputs = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);

var host = Task.Run(async () =>
{
    // The consent callback always refuses, so only the password can authorize; a refusal makes
    // HostAsync return null, which becomes this exception.
    var wire = await DesktopChannel.HostAsync(identity, UnattendedPassword.Create(password), new PasswordAttemptGate(),
        (_, _) => Task.FromResult(false), stop.Token, relay) ?? throw new IOException("Técnico recusado.");
    await DesktopHost.RunAsync(wire, new GeneratedScreen(), new ToneAudio(), hostClipboard,
        packet => { inputs.TrySetResult(packet); return Task.CompletedTask; }, Path.Combine(folder, "host"), stop.Token);
});
// Polls every 50 ms until the relay resolves the host's ID; once the host task has ended, the
// IOException propagates instead.
while (true)
{
    try { await RelayConnection.ResolveAsync(identity.Id, stop.Token, relay); break; }
    catch (IOException) when (!host.IsCompleted) { await Task.Delay(50, stop.Token); }
}
Console.WriteLine($"Host online: ID {identity.DisplayId}");

// The trust callback only prints the fingerprint's first 16 characters and never throws, so the
// resolved identity is not refused.
using var wire = await DesktopChannel.JoinAsync(identity.Id, password, "Exemplo", fingerprint => Console.WriteLine($"Identidade: {fingerprint[..16]}…"), stop.Token, relay);
Console.WriteLine("Senha aceita.");
using var clipboard = new ClipboardSession(wire, new MemoryClipboardAgent(), new OutgoingTransfers(stop.Token), Path.Combine(folder, "tecnico"), stop.Token, _ => { });
var file = Path.Combine(folder, "leia-me.txt");
File.WriteAllText(file, "Arquivo enviado pelo técnico.");
int updates = 0; bool sound = false, done = false;
// The reader starts before PullAsync because the clipboard reply reaches the session only through
// HandleAsync in this loop.
var reading = Task.Run(async () =>
{
    while (updates < 3 || !sound || !done)
    {
        var packet = await wire.ReadAsync(stop.Token);
        if (packet.Kind == "screen" && updates < 3)
        {
            var update = ScreenUpdate.Parse(packet.Data!);
            Console.WriteLine($"Tela #{update.Sequence}: {update.FrameWidth}x{update.FrameHeight}, {update.Rects.Length} bloco(s) {string.Join(",", update.Rects.Select(r => r.Codec).Distinct())}");
            updates++;
        }
        // Every screen packet is acknowledged, even after three, because the host sends at most
        // two unacknowledged updates.
        if (packet.Kind == "screen") await wire.SendAsync(new Packet(ScreenUpdate.AckKind), stop.Token);
        else if (packet.Kind == "audio" && !sound) { sound = true; Console.WriteLine($"Som: {BitConverter.ToInt32(packet.Data!)} Hz, {(packet.Data!.Length - 4) / 2} amostras"); }
        else if (packet.Kind == "file_done") { done = true; Console.WriteLine($"file_done: {packet.Name} ({packet.Size} bytes)"); }
        else await clipboard.HandleAsync(packet);
    }
});
await wire.SendAsync(new Packet("input_move", null, null, null, 0, null, 0.5, 0.5, 0, false, "stub"), stop.Token);
var input = await inputs.Task.WaitAsync(stop.Token);
Console.WriteLine($"Entrada no host: {input.Kind} ({input.X}, {input.Y})");
Console.WriteLine($"Área de transferência remota: {(await clipboard.PullAsync()).Text}");
await FileStore.SendFileAsync(wire, file, stop.Token, null, "file", Guid.NewGuid().ToString("N"));
await reading;
// Closing the wire ends the host's read loop, so awaiting the host task can complete.
wire.Dispose();
await host;
Directory.Delete(folder, true);
