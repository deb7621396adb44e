/*
 * The two ends of one clipboard exchange, both run by this class. SendSelectionAsync announces a
 * selection (text, offers, label and mode), streams each file through FileStore.SendFileAsync and
 * waits for the peer's acknowledgement. HandleAsync is called by the session's reader for every
 * packet: it answers requests, manifests and offers on their own tasks, stores an incoming
 * selection under a fresh folder of the cache, and on clipboard_end hands it to the pull that
 * asked for it, the clipboard or the file destination before acknowledging it.
 */
using System.Text.Json;

namespace GalleLio.Core;

public sealed partial class ClipboardSession
{
    /// <summary>Text of the incoming selection; part of the incoming unit.</summary>
    private string? incomingText;

    async Task<bool> SendSelectionAsync(ClipboardContent content, string[]? sources, FileOffer[] selection, string[]? flatNames,
        string? label, string group, bool publish, bool paste, CancellationToken token)
    {
        var done = Ack(group);
        long total = selection.Sum(offer => offer.Size);
        sendGroup = label is null ? null : new Group(group, label, total);
        try
        {
            await wire.SendAsync(new Packet("clipboard_selection", content.Text, JsonSerializer.SerializeToUtf8Bytes(selection), label, total,
                paste ? RemotePasteKind : null, 0, 0, flatNames is null ? 0 : 1, publish, group), token);
            foreach (var offer in selection) Row(offer, "Na fila");
            // A refusal from the peer completes the wait early and stops the remaining files.
            for (int index = 0; index < selection.Length && !done.Task.IsCompleted; index++)
            {
                var offer = selection[index];
                // A file cancelled by either side is skipped; the peer already knows from clipboard_cancel_file.
                if (cancelled.ContainsKey(offer.Id)) { Row(offer, "Cancelado"); continue; }
                using var file = CancellationTokenSource.CreateLinkedTokenSource(token);
                sending[offer.Id] = file;
                try
                {
                    await FileStore.SendFileAsync(wire, sources![index], file.Token, progress => Row(offer, "Enviando", (long)progress.X), "clipboard_file", offer.Id, offer.Name);
                    Row(offer, "Concluído");
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { Row(offer, "Cancelado"); }
                finally { sending.TryRemove(offer.Id, out _); }
            }
            await wire.SendAsync(new Packet("clipboard_end", null, null, null, 0, null, 0, 0, 0, false, group), token);
            bool delivered = await done.Task.WaitAsync(token) > 0;
            FinishGroup(ref sendGroup, false, delivered ? "Concluído" : "Cancelado");
            return delivered;
        }
        catch (Exception error)
        {
            FinishGroup(ref sendGroup, false, error is OperationCanceledException ? "Cancelado" : "Falhou");
            // A send cancelled here ends the peer's incoming selection too.
            if (error is OperationCanceledException)
                try { await wire.SendAsync(new Packet("clipboard_error", "Envio cancelado.", null, null, 0, null, 0, 0, 0, false, group), ct); }
                catch (Exception) { }
            throw;
        }
        finally
        {
            acknowledgements.TryRemove(group, out _);
            foreach (var offer in selection) cancelled.TryRemove(offer.Id, out _);
        }
    }

    /// <summary>
    /// Handles one received packet; false when the kind is not a clipboard kind. Work that reads
    /// the clipboard or waits on the user runs on its own task, so the reader keeps reading.
    /// </summary>
    public async Task<bool> HandleAsync(Packet packet)
    {
        switch (packet.Kind)
        {
            case "clipboard_request":
                Answer(packet.Name, async () =>
                {
                    ClipboardContent? content = null;
                    if (packet.Id is not null)
                        content = offered.TryGetValue(packet.Id, out var picked) ? new ClipboardContent(Files: picked) : throw new IOException("A cópia oferecida não está mais disponível.");
                    await PushAsync(content, packet.Name, false, false, packet.Text == FlatRequest);
                });
                break;
            case "clipboard_manifest" when packet.Data is null:
                Answer(packet.Name, async () =>
                {
                    var picked = agent is IClipboardPathSource source ? await source.ListPathsAsync(ct) : (await ReadClipboardAsync()).Files;
                    if (picked is not { Length: > 0 }) throw new IOException("Copie arquivos antes de usar este botão.");
                    var entries = await Task.Run(() => ClipboardManifest.Build(picked, ct), ct);
                    // The manifest's id becomes an offer, so the peer can pull exactly these items.
                    offered[packet.Name!] = picked;
                    await wire.SendAsync(new Packet("clipboard_manifest", null, ClipboardManifest.Serialize(entries), packet.Name), ct);
                });
                break;
            case "clipboard_manifest":
                if (packet.Name is not null && manifests.TryGetValue(packet.Name, out var manifest)) manifest.TrySetResult(ClipboardManifest.Parse(packet.Data!));
                break;
            case "clipboard_offer":
                Answer(packet.Name, async () =>
                {
                    var entries = ClipboardManifest.Parse(packet.Data ?? throw new InvalidDataException("Lista ausente."));
                    var target = DeferredTarget ?? throw new IOException("Colar sob demanda indisponível neste computador.");
                    await target.OfferAsync(entries, sink => PullOfferAsync(packet.Name!, sink),
                        () => notify(new Packet("status", "A colagem foi abandonada no computador remoto.")));
                    await wire.SendAsync(new Packet("clipboard_ack", null, null, null, 0, null, 0, 0, 1, false, packet.Name), ct);
                });
                break;
            case "clipboard_ack":
                if (packet.Id is not null && acknowledgements.TryGetValue(packet.Id, out var ack)) ack.TrySetResult(packet.Code);
                break;
            case "clipboard_error":
                Fail(packet.Id, new IOException(packet.Text ?? "Falha na área de transferência remota."));
                if (packet.Id is not null && packet.Id == incomingId) AbortIncoming();
                break;
            case "clipboard_cancel_file":
                if (packet.Id is null) break;
                if (sending.TryGetValue(packet.Id, out var current))
                    try { current.Cancel(); } catch (ObjectDisposedException) { }
                cancelled[packet.Id] = 0;
                Drop(packet.Id);
                break;
            case "clipboard_selection" or "clipboard_file_begin" or "clipboard_file_chunk" or "clipboard_file_end" or "clipboard_end":
                // A refused selection is answered under its own id, not under an older one still open.
                var id = packet.Kind == "clipboard_selection" ? packet.Id : incomingId;
                try { await ReceiveAsync(packet); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // A broken selection ends for both sides: the peer's wait fails with the reason.
                    id ??= packet.Id;
                    AbortIncoming();
                    Fail(id, error);
                    await wire.SendAsync(new Packet("clipboard_error", error.Message, null, null, 0, null, 0, 0, 0, false, id), ct);
                }
                break;
            default: return false;
        }
        return true;
    }

    /// <summary>Runs a reply on its own task and reports its failure to the waiting peer under id.</summary>
    void Answer(string? id, Func<Task> reply) => _ = Task.Run(async () =>
    {
        try { await reply(); }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            try { await wire.SendAsync(new Packet("clipboard_error", error.Message, null, null, 0, null, 0, 0, 0, false, id), ct); }
            catch (Exception) { }
        }
    });

    void Fail(string? id, Exception error)
    {
        if (id is null) return;
        if (acknowledgements.TryGetValue(id, out var ack)) ack.TrySetException(error);
        if (requests.TryGetValue(id, out var request)) request.TrySetException(error);
        if (manifests.TryGetValue(id, out var manifest)) manifest.TrySetException(error);
    }

    /// <summary>Ends a cancelled incoming file: drops its partial bytes and marks its row.</summary>
    void Drop(string id)
    {
        if (id == activeId) { incoming?.Abort(); activeId = null; }
        if (offerById.TryGetValue(id, out var offer) && terminal.Add(id))
        {
            Row(offer, "Cancelado", 0, true);
            IncomingFinished?.Invoke(offer.Name, null!);
        }
    }

    async Task ReceiveAsync(Packet packet)
    {
        if (packet.Kind == "clipboard_selection")
        {
            if (incomingId is not null) AbortIncoming();
            var id = packet.Id ?? throw new InvalidDataException("Seleção sem identificador.");
            // Flat content arrives only for a pull that asked for it, or where the caller allows it.
            if (packet.Code == 1 && !flatPulls.ContainsKey(id) && !FlatAllowed) throw new InvalidDataException("Cópia sem pastas não permitida.");
            var selection = JsonSerializer.Deserialize<FileOffer[]>(packet.Data ?? []) ?? [];
            if (selection.Length > 20000 || selection.Any(offer => offer is null || offer.Size < 0)) throw new InvalidDataException("Seleção de arquivos inválida.");
            offers = selection;
            offerById = selection.ToDictionary(offer => offer.Id);
            incomingId = id;
            incomingText = packet.Text;
            publishIncoming = packet.Pressed;
            pasteIncoming = packet.Hash == RemotePasteKind;
            if (selection.Length > 0)
            {
                incomingDirectory = Path.Combine(cache, "Recebidos", Guid.NewGuid().ToString("N"));
                // Names are unique within a selection, so they are kept as sent.
                incoming = new FileStore(incomingDirectory, preserveNames: true);
            }
            receiveGroup = packet.Name is null ? null : new Group(id, packet.Name, packet.Size);
            foreach (var offer in selection) Row(offer, "Na fila", 0, true);
            return;
        }
        if (packet.Kind == "clipboard_end") { if (packet.Id == incomingId) await FinishIncomingAsync(); return; }
        // Packets of a selection that was already aborted are dropped.
        if (incomingId is null) return;
        var file = Find(packet.Id);
        if (cancelled.ContainsKey(file.Id)) { Drop(file.Id); return; }
        var store = incoming ?? throw new InvalidDataException("Arquivo fora da seleção.");
        switch (packet.Kind)
        {
            case "clipboard_file_begin":
                if (packet.Size != file.Size || terminal.Contains(file.Id)) throw new InvalidDataException("Início de arquivo inválido.");
                store.Begin(file.Name, file.Size);
                activeId = file.Id;
                lastProgress = Environment.TickCount64;
                IncomingStarted?.Invoke(file.Name, store.TemporaryPath!, file.Size);
                Row(file, "Recebendo", 0, true);
                break;
            case "clipboard_file_chunk":
                if (file.Id != activeId) throw new InvalidDataException("Bloco fora de ordem.");
                store.Chunk(packet.Data);
                IncomingProgress?.Invoke(file.Name, store.Received);
                if (Environment.TickCount64 - lastProgress >= 250) { lastProgress = Environment.TickCount64; Row(file, "Recebendo", store.Received, true); }
                break;
            case "clipboard_file_end":
                if (file.Id != activeId) throw new InvalidDataException("Fim de arquivo fora de ordem.");
                Row(file, "Verificando", 0, true);
                var path = Path.Combine(store.DirectoryPath, store.End(packet.Hash));
                activeId = null;
                paths.Add(path);
                terminal.Add(file.Id);
                IncomingFinished?.Invoke(file.Name, path);
                Row(file, "Concluído", 0, true);
                break;
        }
    }

    /// <summary>
    /// The received selection goes to the pull that asked for it, else to the file destination
    /// (remote paste) or the clipboard (publish). The folder stays: the clipboard points into it.
    /// </summary>
    async Task FinishIncomingAsync()
    {
        foreach (var offer in offers.Where(offer => !terminal.Contains(offer.Id))) Row(offer, "Cancelado", 0, true);
        var id = incomingId!;
        var text = incomingText;
        var files = FolderPackage.ExpandAll(paths.ToArray(), ct);
        bool delivered = text is not null || files.Length > 0;
        FinishGroup(ref receiveGroup, true, delivered ? "Concluído" : "Cancelado");
        incoming?.Dispose();
        incoming = null;
        incomingDirectory = null;
        incomingId = null;
        incomingText = null;
        ClearSelection();
        var content = new ClipboardContent(text, files.Length > 0 ? files : null);
        if (requests.TryGetValue(id, out var request)) request.TrySetResult(content);
        else if (delivered && pasteIncoming && files.Length > 0 && agent is IClipboardFileDestination destination)
            _ = DeliverAsync(destination, files.Select(path => new ClipboardFile(path)).ToArray());
        else if (delivered && publishIncoming)
            await ApplyClipboardAsync(() => text is not null ? agent.SetTextAsync(text, ct) : agent.SetFilesAsync(files, ct));
        await wire.SendAsync(new Packet("clipboard_ack", null, null, null, 0, null, 0, 0, delivered ? 1 : 0, false, id), ct);
    }
}
