/*
 * Sends the local clipboard to the peer and pulls the peer's clipboard back. Outgoing text or
 * files become a selection of FileOffer entries: folders are packed into a package, or in flat
 * mode expanded into their files under neutral names. The actual sending runs inside the outgoing
 * transfer queue. Pulls, manifests and offers each register a TaskCompletionSource under a fresh
 * id, send a request packet, and wait until something completes that source. Progress goes out
 * through notify, either per file or as one aggregate Group row. Dispose cancels every pending
 * wait and aborts the incoming transfer.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace GalleLio.Core;

/// <summary>
/// Clipboard is copied immediately when the source copies, while every peer has
/// a fixed PIN room open. Content stays with the peer that copied it; peers
/// only see a lightweight offer and pull exactly the content they need.
/// </summary>
public sealed partial class ClipboardSession(
    Wire wire,
    IClipboardAgent agent,
    OutgoingTransfers outgoing,
    string cache,
    CancellationToken ct,
    Action<Packet> notify) : IDisposable
{
    /// <summary>
    /// PushAsync refuses longer text outside flat mode and asks the user to send it as a file
    /// instead.
    /// </summary>
    public const int MaxTextCharacters = 1_000_000;
    private readonly Wire wire = wire;
    private readonly IClipboardAgent agent = agent;
    private readonly OutgoingTransfers outgoing = outgoing;
    private readonly string cache = cache;
    private readonly CancellationToken ct = ct;
    private readonly Action<Packet> notify = notify;
    /// <summary>
    /// Holds one pending waiter per offer id, and Ack refuses a duplicate id. Entries are removed
    /// in OfferAsync's finally block whether the wait succeeds or not.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<int>> acknowledgements = new();
    /// <summary>
    /// Only one pull may be outstanding at a time, because PullAsync refuses to start while this
    /// map holds any entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ClipboardContent>> requests = new();
    /// <summary>
    /// Maps a file id to the token source of its running send, so CancelFileAsync can stop that
    /// file alone.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> sending = new();
    private readonly ConcurrentDictionary<string, byte> cancelled = new();
    /// <summary>
    /// Ids whose rows already reached a final state; AbortIncoming skips these when it marks the
    /// rest as cancelled.
    /// </summary>
    private readonly HashSet<string> terminal = [];
    /// <summary>Source paths of a copied selection, in order.</summary>
    private readonly List<string> paths = [];
    /// <summary>
    /// offers and offerById describe the same current selection: Find resolves ids through
    /// offerById, and ClearSelection resets both together.
    /// </summary>
    private FileOffer[] offers = [];
    /// <summary>
    /// Never holds more than one entry after OfferAsync, because each call first removes every
    /// earlier offer.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> offered = new();
    /// <summary>
    /// Marks pull ids that asked for flat content; PullAsync removes the mark in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> flatPulls = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ManifestEntry[]>> manifests = new();
    private Dictionary<string, FileOffer> offerById = [];
    /// <summary>
    /// The incoming store, its id and its folder form one unit: AbortIncoming disposes the store,
    /// deletes the folder and clears all three.
    /// </summary>
    private FileStore? incoming;
    private string? incomingId;
    private string? incomingDirectory;
    private string? activeId;
    private long lastProgress;
    private bool disposed;
    private Group? sendGroup;
    private Group? receiveGroup;

    /// <summary>
    /// These values travel as the state field of a clipboard_request packet; a plain request sends
    /// null.
    /// </summary>
    public const string AutoRequest = "auto";
    public const string FlatRequest = "flat";
    /// <summary>Ask the receiving device to paste these files itself. Leaves its clipboard untouched.</summary>
    public const string RemotePasteKind = "remote_paste";
    /// <summary>
    /// Set to Environment.TickCount64 in milliseconds after each successful clipboard write, and
    /// read through Interlocked.
    /// </summary>
    long lastWriteAt;
    bool publishIncoming;
    bool pasteIncoming;
    public const string PasteMode = "paste";

    /// <summary>Aggregate progress row. Individual files stay silent in the table.</summary>
    sealed class Group(string id, string name, long total)
    {
        public readonly string Id = id;
        public readonly string Name = name;
        public readonly long Total = total;

        /// <summary>Bytes of files already finished.</summary>
        public long Done;
        /// <summary>
        /// Tick of the last row notified for this group, used for the 200 ms throttle in Row.
        /// </summary>
        public long LastRow;
    }

    TaskCompletionSource<int> Ack(string id)
    {
        // RunContinuationsAsynchronously keeps the awaiter's continuation from running inline on
        // the thread that completes the source.
        var source = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!acknowledgements.TryAdd(id, source)) throw new InvalidOperationException("Identificador duplicado.");
        return source;
    }

    /// <summary>Neutral name for pasting: some apps render drag-and-drop by extension.</summary>
    public static string FlatName(int index) => $"mg{index:D5}.dat";

    /// <summary>
    /// When a group exists, per-file states fold into one aggregate row. "Na fila" is silent, and
    /// "Concluído" adds the file's size to Done. "Verificando" reports the whole file as done: with
    /// Total 300, Done 100 and a 200-byte file, the row shows 300.
    /// </summary>
    void Row(FileOffer offer, string state, long bytes = 0, bool receive = false)
    {
        var group = receive ? receiveGroup : sendGroup;
        if (group is not null)
        {
            var activity = receive ? "Recebendo" : "Enviando";
            switch (state)
            {
                case "Na fila": return;
                case "Concluído":
                    group.Done += offer.Size;
                    bytes = 0;
                    state = activity;
                    break;
                case "Verificando":
                    // Hashing at the end is inside the bar: keep showing 100%.
                    bytes = offer.Size;
                    state = activity;
                    break;
            }

            // Throttle the visible row, not the accounting.
            if (state == activity && Environment.TickCount64 - group.LastRow < 200) return;
            group.LastRow = Environment.TickCount64;
            notify(new Packet(
                "transfer", state, null,
                group.Name, group.Total, null, group.Done + bytes, 0,
                receive ? 2 : 1, false, group.Id));
            return;
        }

        // Without a group, each file gets its own row.
        notify(new Packet(
            "transfer", state, null,
            RowName(offer.Name), offer.Size, null, bytes, 0, receive ? 2 : 1, false, offer.Id));
    }

    /// <summary>
    /// A file's name in its row. A package name ends in ".mgpasta.zip" and is shown as a folder,
    /// so "Fotos.mgpasta.zip" becomes "Fotos (pasta)".
    /// </summary>
    public static string RowName(string name) => name.EndsWith(FolderPackage.Suffix, StringComparison.OrdinalIgnoreCase)
        ? name[..^FolderPackage.Suffix.Length] + " (pasta)"
        : name;

    /// <summary>
    /// Takes the group by reference so the field is cleared afterwards. "Concluído" reports the
    /// full Total; any other state reports only the bytes in Done.
    /// </summary>
    void FinishGroup(ref Group? group, bool receive, string state = "Concluído")
    {
        if (group is null) return;
        notify(new Packet(
            "transfer", state, null,
            group.Name, group.Total, null, state == "Concluído" ? group.Total : group.Done, 0,
            receive ? 2 : 1, false, group.Id));
        group = null;
    }

    /// <summary>
    /// One folder "C:\A\Docs\" gives "Docs (pasta)". Three picked items give the first item's name
    /// followed by " e mais 2 item(ns)".
    /// </summary>
    static string Label(string[] picked) => picked.Length == 1
        ? Path.GetFileName(Path.TrimEndingDirectorySeparator(picked[0]))
            + (Directory.Exists(picked[0]) ? " (pasta)" : "")
        : $"{Path.GetFileName(Path.TrimEndingDirectorySeparator(picked[0]))} e mais {picked.Length - 1} item(ns)";

    public async Task<bool> PushAsync(ClipboardContent? content = null, string? request = null, bool publish = true, bool paste = false, bool flat = false)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ClipboardSession));
        // Reads the local clipboard only when the caller passes no content.
        content ??= await ReadClipboardAsync();
        var packages = new List<string>();
        string[]? flatNames = null; string? label = null;
        try
        {
            if (flat)
            {
                var picked = content.Files;
                if (picked is { Length: > 0 })
                {
                    var entries = await Task.Run(() => ClipboardManifest.Build(picked, ct), ct);
                    // Two picked items of one name can't both be a top-level entry of the manifest.
                    if (ClipboardManifest.TopLevel(entries).Length != picked.Length) throw new IOException("Há arquivos com o mesmo nome. Envie-os separadamente.");
                    // Maps each picked item's top-level name to its parent directory. The first
                    // backslash segment of a manifest path then finds that parent and rebuilds the
                    // absolute source path.
                    var parent = picked.ToDictionary(path => Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), path => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path))!, StringComparer.OrdinalIgnoreCase);
                    // Indexes count every manifest entry, directories included, so entries [dir,
                    // file, file] produce mg00001.dat and mg00002.dat.
                    var filesOnly = entries.Select((entry, index) => (entry, index)).Where(x => !x.entry.Directory).ToArray();
                    content = content with { Files = filesOnly.Select(x => Path.Combine(parent[x.entry.Path.Split('\\')[0]], x.entry.Path.Replace('\\', Path.DirectorySeparatorChar))).ToArray() };
                    flatNames = filesOnly.Select(x => FlatName(x.index)).ToArray();
                    label = Label(picked);
                }
            }
            // Outside flat mode, a folder is packed into the cache's "Pastas" directory. The
            // package's directory is recorded so the finally block can delete it.
            var original = flatNames is null ? content.Files : null;
            string[]? sources = flatNames is not null
                ? content.Files
                : original is { Length: > 0 }
                ? await Task.Run(() => original.Select(path =>
                {
                    if (!Directory.Exists(path)) return path;
                    var package = FolderPackage.Pack(path, Path.Combine(cache, "Pastas"), ct);
                    lock (packages) packages.Add(Path.GetDirectoryName(package)!);
                    return package;
                }).ToArray(), ct)
                : null;
            // Reusing the request id lets a reply carry the id of the pull that asked for it.
            string group = request ?? Guid.NewGuid().ToString("N");
            FileOffer[] selection = [];
            if (content.Files is { Length: > 0 } files)
            {
                // Flat mode allows up to 20000 files, because a single folder can expand into
                // many; otherwise the limit is 1024.
                if (files.Length > (flatNames is null ? 1024 : 20000)) throw new IOException("Selecione até 1024 arquivos por vez.");
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                selection = sources!.Select((path, index) =>
                {
                    // Missing files and reparse points such as symbolic links are refused, so no
                    // selection follows a link.
                    if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Arquivo indisponível ou vinculado.");
                    // Flat sources are neutral temp names: the offer carries the real name.
                    string name = flatNames?[index] ?? FileStore.ValidateName(Path.GetFileName(path));
                    // Names are compared case-insensitively, so "A.txt" and "a.txt" clash. Flat
                    // names never clash, because every index differs.
                    if (!names.Add(name)) throw new IOException("Há arquivos com o mesmo nome. Envie-os separadamente.");
                    return new FileOffer(Guid.NewGuid().ToString("N"), name, new FileInfo(path).Length);
                }).ToArray();
            }
            else if (flatNames is null && content.Text is null) throw new IOException("Copie texto ou arquivos antes de usar este botão.");
            else if (flatNames is null && content.Text!.Length > MaxTextCharacters) throw new IOException("Texto muito grande. Envie como arquivo.");
            bool delivered = false;
            // delivered is set inside the queued callback and read once RunAsync returns.
            await outgoing.RunAsync(async token =>
            {
                delivered = await SendSelectionAsync(content, sources, selection, flatNames, label, group, publish, paste, token);
            });
            return delivered;
        }
        finally
        {
            // Runs on success and on failure: it releases the clipboard snapshot and deletes every
            // packed folder.
            if (agent is IClipboardSnapshotLifetime lifetime) lifetime.ReleaseSnapshot(content);
            foreach (var directory in packages)
                try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Used for folders: preserve their structure without manufacturing a zip.</summary>
    public async Task OfferAsync(string[] paths, ManifestEntry[] entries)
    {
        string id = Guid.NewGuid().ToString("N");
        // Earlier offers are dropped, so the peer can only pull from the newest one.
        foreach (var stale in offered.Keys) offered.TryRemove(stale, out _);
        offered[id] = paths;
        var ready = Ack(id);
        // Waits up to 30 seconds for the peer's acknowledgement, and WaitAsync throws
        // TimeoutException if none arrives.
        try { await wire.SendAsync(new Packet("clipboard_offer", null, ClipboardManifest.Serialize(entries), id), ct); await ready.Task.WaitAsync(TimeSpan.FromSeconds(30), ct); }
        finally { acknowledgements.TryRemove(id, out _); }
    }

    /// <summary>
    /// Attaches the sink to the incoming events only for the duration of this pull, and always
    /// pulls flat content for the given offer.
    /// </summary>
    public async Task<ClipboardContent> PullOfferAsync(string offerId, IIncomingSink sink)
    {
        IncomingStarted += sink.Started;
        IncomingProgress += sink.Progress;
        IncomingFinished += sink.Finished;
        try { return await PullAsync(false, true, offerId); }
        finally { IncomingStarted -= sink.Started; IncomingProgress -= sink.Progress; IncomingFinished -= sink.Finished; }
    }

    public IDeferredClipboardTarget? DeferredTarget { get; set; }

    public async Task<ClipboardContent> PullAsync(bool auto = false, bool flat = false, string? offer = null)
    {
        if (requests.Count > 0) throw new IOException("Aguarde a solicitação atual.");
        string id = Guid.NewGuid().ToString("N");
        if (flat) flatPulls[id] = 0; var completion = new TaskCompletionSource<ClipboardContent>(TaskCreationOptions.RunContinuationsAsynchronously);
        requests[id] = completion;
        try
        {
            // The state field chooses the kind: flat outranks auto. The offer id travels in the
            // last field.
            await wire.SendAsync(new Packet("clipboard_request", flat ? FlatRequest : auto ? AutoRequest : null, null, id, 0, null, 0, 0, 0, false, offer), ct);
            return await completion.Task.WaitAsync(ct);
        }
        finally { requests.TryRemove(id, out _); flatPulls.TryRemove(id, out _); }
    }

    public async Task<ManifestEntry[]> ManifestAsync()
    {
        string id = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<ManifestEntry[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        manifests[id] = completion;
        // Waits up to 60 seconds for the manifest before WaitAsync throws TimeoutException.
        try { await wire.SendAsync(new Packet("clipboard_manifest", null, null, id), ct); return await completion.Task.WaitAsync(TimeSpan.FromSeconds(60), ct); }
        finally { manifests.TryRemove(id, out _); }
    }

    public event Action<string, string, long>? IncomingStarted;
    public event Action<string, long>? IncomingProgress;
    public event Action<string, string>? IncomingFinished;

    /// <summary>
    /// Stops a local send if one is running, marks the id as cancelled, and then tells the peer. An
    /// already disposed token source is ignored.
    /// </summary>
    public async Task CancelFileAsync(string id)
    {
        if (sending.TryGetValue(id, out var current))
            try { current.Cancel(); } catch (ObjectDisposedException) { }
        cancelled[id] = 0;
        await wire.SendAsync(new Packet("clipboard_cancel_file", null, null, null, 0, null, 0, 0, 0, false, id), ct);
    }

    async Task<ClipboardContent> ReadClipboardAsync()
    {
        // A missing agent becomes an IOException. Cancellation and I/O errors pass through
        // unchanged; any other failure is wrapped with a user-facing message.
        try { return await (agent ?? throw new IOException("Área de transferência indisponível.")).ReadAsync(ct); }
        catch (OperationCanceledException) { throw; } catch (IOException) { throw; }
        catch (Exception e) { throw new IOException("O Windows não conseguiu ler a cópia. Tente novamente.", e); }
    }

    public long LastWriteAt => Interlocked.Read(ref lastWriteAt);

    /// <summary>Normalize OS faults before retrying an explicit snapshot action.</summary>
    async Task ApplyClipboardAsync(Func<Task> apply)
    {
        // The write time is recorded only after apply succeeds.
        try { await apply(); Interlocked.Exchange(ref lastWriteAt, Environment.TickCount64); }
        catch (OperationCanceledException) { throw; } catch (IOException) { throw; }
        catch (Exception e) { throw new IOException("O Windows não conseguiu preparar a colagem. Tente novamente.", e); }
    }

    /// <summary>
    /// A failure to choose a destination is only reported as a status; the received files stay
    /// where they are.
    /// </summary>
    async Task DeliverAsync(IClipboardFileDestination destination, ClipboardFile[] files)
    {
        try
        {
            if (destination is ICancellableClipboardFileDestination cancellable) await cancellable.ChooseDestinationAsync(files, ct);
            else await destination.ChooseDestinationAsync(files);
        }
        catch (Exception error) { notify?.Invoke(new Packet("status", $"Destino não salvo: {error.Message}. Os arquivos recebidos foram preservados.")); }
    }

    FileOffer Find(string? id)
    {
        // Ids that are null or outside the current selection are rejected as invalid data.
        if (id is null || !offerById.TryGetValue(id, out var offer)) throw new InvalidDataException("Arquivo fora da seleção.");
        return offer;
    }

    /// <summary>
    /// Clears cancellation marks only for the offers of this selection; marks for other ids stay.
    /// </summary>
    void ClearSelection()
    {
        foreach (var offer in offers) cancelled.TryRemove(offer.Id, out _);
        offers = [];
        offerById = [];
        terminal.Clear();
        paths.Clear();
        activeId = null;
    }

    public bool FlatAllowed { get; set; }

    void AbortIncoming()
    {
        // The store is captured before any rows are notified, then disposed.
        var current = incoming;
        // A grouped transfer gets one cancelled aggregate row; otherwise every file not yet in a
        // final state gets its own.
        if (receiveGroup is not null) FinishGroup(ref receiveGroup, true, "Cancelado");
        else foreach (var offer in offers.Where(f => !terminal.Contains(f.Id))) Row(offer, "Cancelado", 0, true);
        current?.Dispose();
        incoming = null;
        // Cancel means no bytes: partial pieces die with the session folder.
        if (incomingDirectory is not null)
            try { Directory.Delete(incomingDirectory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        incomingDirectory = null;
        incomingId = null;
        ClearSelection();
    }

    /// <summary>
    /// Pending pulls, manifests and offers end with cancellation, and any later PushAsync throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        foreach (var source in acknowledgements.Values) source.TrySetCanceled();
        foreach (var source in requests.Values) source.TrySetCanceled();
        foreach (var source in manifests.Values) source.TrySetCanceled();
        AbortIncoming();
    }
}
