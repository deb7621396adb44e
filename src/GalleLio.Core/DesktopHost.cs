/*
 * The host's side of an authorized desktop session, over the devices in Definitions.cs. Screen
 * updates go out with at most two unacknowledged, sound goes out when a source is given, input
 * packets go to the caller, the clipboard and file reception answer their packets, and tools and
 * the folders of received files open through the agent when it offers IDesktopSessionActions. It runs until either
 * side closes.
 */
using System.Buffers.Binary;

namespace GalleLio.Core;

public static class DesktopHost
{
    public static async Task RunAsync(Wire wire, IScreenSource screen, IAudioSource? audio, IClipboardAgent agent,
        Func<Packet, Task> input, string cache, CancellationToken ct)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = session.Token;
        // Rows, statuses and replies leave in the order they were made.
        var notices = new OrderedInputSender(packet => wire.SendAsync(packet, token));
        void Notify(Packet packet) => _ = notices.Enqueue(packet);
        var destination = agent as IClipboardFileDestination;
        // Disposed with the session, so a transfer cut by its end leaves no partial file.
        using var received = new FileStore(Path.Combine(cache, "Recebidos"));
        var files = new FileReceiver(received, wire, token, Notify,
            path => destination?.ChooseDestinationAsync([new ClipboardFile(path)]) ?? Task.CompletedTask);
        using var clipboard = new ClipboardSession(wire, agent, new OutgoingTransfers(token), cache, token, Notify)
        { DeferredTarget = agent as IDeferredClipboardTarget };
        var encoder = new ScreenEncoder(screen);
        using var credits = new SemaphoreSlim(2, 2);
        var loops = new List<Task>
        {
            Task.Run(async () =>
            {
                byte[] reuse = [];
                while (!token.IsCancellationRequested)
                {
                    await credits.WaitAsync(token);
                    var update = encoder.Encode(screen.CaptureFrame(reuse), Environment.TickCount64, out var previous);
                    reuse = previous ?? [];
                    if (update is null) credits.Release();
                    else await wire.SendScreenAsync(update, token);
                }
            }, token),
        };
        if (audio is not null)
            loops.Add(Task.Run(async () =>
            {
                var samples = new short[4096];
                while (!token.IsCancellationRequested)
                {
                    int count = audio.Read(samples, 100);
                    if (count <= 0) continue;
                    var body = new byte[4 + count * 2];
                    BinaryPrimitives.WriteInt32LittleEndian(body, audio.SampleRate);
                    for (int i = 0; i < count; i++) BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(4 + i * 2), samples[i]);
                    await wire.SendAudioAsync(body, token);
                }
            }, token));
        // A device that fails ends the session, as a closed channel does.
        _ = Task.WhenAny(loops).ContinueWith(_ => session.Cancel(), TaskScheduler.Default);
        async Task ActAsync(Func<IDesktopSessionActions, Task> action)
        {
            try { await action(agent as IDesktopSessionActions ?? throw new IOException("Ferramentas indisponíveis neste computador.")); }
            catch (Exception error) when (!token.IsCancellationRequested) { Notify(new Packet("status", error.Message)); }
        }
        try
        {
            while (true)
            {
                var packet = await wire.ReadAsync(token);
                switch (packet.Kind)
                {
                    case ScreenUpdate.AckKind: if (credits.CurrentCount < 2) credits.Release(); break;
                    case ScreenUpdate.RefreshKind: encoder.Invalidate(); break;
                    case "input_move" or "input_button" or "input_wheel" or "input_key":
                        try { await input(packet); }
                        catch (DesktopInputException error) { Notify(new Packet("status", error.Message)); }
                        break;
                    case "file_begin" or "file_chunk" or "file_end": await files.HandleAsync(packet); break;
                    case "file_cancel" when packet.Id is not null: files.Cancel(packet.Id); await files.HandleAsync(packet); break;
                    case "tool": _ = ActAsync(actions => actions.ToolAsync(packet.Text ?? "", token)); break;
                    // The technician names a file it sent by the name in its file_done.
                    case "open_location": _ = ActAsync(actions => actions.OpenFileLocationAsync(received.Existing(packet.Text ?? ""), token)); break;
                    default: await clipboard.HandleAsync(packet); break;
                }
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException or OperationCanceledException) { }
        finally
        {
            session.Cancel();
            try { await Task.WhenAll(loops); } catch (Exception) { }
            wire.Dispose();
        }
    }
}
