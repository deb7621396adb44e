/*
 * Drives a FileStore from incoming packets: file_begin opens a transfer, file_chunk appends data,
 * and file_end verifies and saves the file. Any failure reports file_error and resets the
 * receiver. Cancel marks an id so that the next packet carrying it ends the transfer. Each state
 * change is pushed through notify, and the completed callback is awaited before the sender is told
 * file_done.
 */
namespace GalleLio.Core;

public sealed class FileReceiver(FileStore files, Wire wire, CancellationToken ct, Action<Packet> notify, Func<string, Task> completed)
{
    /// <summary>
    /// id holds the transfer being received, or null when idle. Chunks and ends that arrive with no
    /// id are ignored.
    /// </summary>
    bool failed; long lastProgress; string? id;
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> cancelled = new();

    public void Cancel(string target) => cancelled[target] = 0;

    private void Row(string state) => notify(new Packet("transfer", state, null, files.CurrentName, files.Expected, null, files.Received, 0, 2, false, id));

    public async Task<bool> HandleAsync(Packet packet)
    {
        if (string.IsNullOrWhiteSpace(packet.Id) || packet.Id.Length > 128) throw new InvalidDataException("ID de transferência inválido.");
        if (!failed && packet.Id != null && cancelled.ContainsKey(packet.Id))
        {
            // id is cleared, briefly set again so the Cancelado row carries it, then cleared once
            // more.
            var cancelledId = packet.Id; Reset(); id = cancelledId; Row("Cancelado"); id = null;
            if (packet.Kind != "file_end") await wire.SendAsync(new Packet("file_cancel", packet.Id), ct);
            Reset(); return true;
        }
        try
        {
            if (packet.Kind == "file_begin")
            {
                if (failed || files.CurrentName != null)
                {
                    // The refused file's id stands only for its row; the active transfer keeps its own.
                    var active = id; failed = true; id = packet.Id; Row("Ocupado"); await wire.SendAsync(new Packet("file_error", packet.Id ?? "", null, "Outro arquivo em andamento."), ct); id = active; return true;
                }
                id = packet.Id; files.Begin(packet.Name ?? "", packet.Size); lastProgress = Environment.TickCount64; Row("Aguardando aceite");
            }
            else if (packet.Kind == "file_chunk")
            {
                if (id == null) return true;
                // Progress rows are limited to one per 250 ms. For example, chunks at 100, 200 and
                // 300 ms after begin produce a row only at 300.
                files.Chunk(packet.Data); var now = Environment.TickCount64; if (now - lastProgress >= 250) { lastProgress = now; Row("Transferindo"); }
            }
            else if (packet.Kind == "file_end")
            {
                if (id != null)
                {
                    var saved = files.End(packet.Hash ?? ""); var path = files.Existing(saved);
                    await completed(path); await wire.SendAsync(new Packet("file_done", id, null, saved, new FileInfo(path).Length), ct); Row("Concluído");
                }
                Reset();
            }
            else if (id != null) files.Chunk(null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught. Other errors are sent to the peer, except IO errors
            // during an active transfer, which only produce the local Falhou row.
            failed = true; if (id == null || ex is not IOException) await wire.SendAsync(new Packet("file_error", id ?? "", null, ex.Message), ct); Row("Falhou"); Reset();
        }
        return true;
    }
    private void Reset() { if (id != null) cancelled.TryRemove(id, out _); files.Abort(); failed = false; id = null; }
}
