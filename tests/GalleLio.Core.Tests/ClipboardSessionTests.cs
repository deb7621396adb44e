/*
 * Two ClipboardSessions over one pair of Wires, each fed by its own reader as a session does.
 */
using GalleLio.Stubs;

namespace GalleLio.Core.Tests;

/// <summary>
/// Exercises ClipboardSession end to end. Each test gets a fresh loopback pair of Wires with one
/// Side on each end. A test drives one side's session, then asserts on the other side's
/// MemoryClipboardAgent and on the rows that both sessions report.
/// </summary>
public sealed class ClipboardSessionTests : IAsyncLifetime
{
    /// <summary>
    /// One end of the connection: its Wire, an in-memory clipboard, the rows its session reports,
    /// and a reader task. Outgoing, Session and Reader hold placeholders until Start runs, so Start
    /// must come before a test touches them.
    /// </summary>
    sealed class Side(Wire wire, string cache)
    {
        public readonly Wire Wire = wire;
        public readonly MemoryClipboardAgent Agent = new();
        /// <summary>
        /// Sessions add rows from whatever thread reports them, so every reader locks this list;
        /// Eventually locks both sides' lists at once.
        /// </summary>
        public readonly List<Packet> Rows = [];
        /// <summary>Sees each row as it is made, on the thread that makes it.</summary>
        public Action<Packet>? OnRow;
        public OutgoingTransfers Outgoing = null!;
        public ClipboardSession Session = null!;
        public Task Reader = Task.CompletedTask;
        public void Start(CancellationToken ct)
        {
            Outgoing = new OutgoingTransfers(ct);
            // The callback adds the row under the lock before invoking OnRow, so a hook already
            // finds its own row in Rows.
            Session = new ClipboardSession(Wire, Agent, Outgoing, cache, ct, packet => { lock (Rows) Rows.Add(packet); OnRow?.Invoke(packet); });
            // Hands packets to HandleAsync one at a time, so the next packet is read only after
            // the previous one was handled. The loop ends when the token is cancelled, either
            // between packets or inside ReadAsync.
            Reader = Task.Run(async () => { while (!ct.IsCancellationRequested) await Session.HandleAsync(await Wire.ReadAsync(ct)); });
        }
    }

    readonly Scratch scratch = new();
    /// <summary>
    /// This 60-second token bounds every wait in a test, including Eventually's polling, so a hung
    /// exchange fails rather than blocks.
    /// </summary>
    readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// technician owns the left end of the loopback and host the right; each has its own cache
    /// folder under the scratch root.
    /// </summary>
    Side technician = null!, host = null!;

    public async Task InitializeAsync()
    {
        var (left, right) = await Loopback.WiresAsync(stop.Token);
        technician = new Side(left, Path.Combine(scratch.Root, "tecnico"));
        host = new Side(right, Path.Combine(scratch.Root, "host"));
        // Both readers start only after both Sides exist. Each session writes straight to its
        // Wire, and the peer's reader delivers what it writes.
        technician.Start(stop.Token);
        host.Start(stop.Token);
    }

    /// <summary>
    /// Cancels first, so both reader loops and any polling stop before the sessions and the scratch
    /// folder are disposed.
    /// </summary>
    public Task DisposeAsync() { stop.Cancel(); technician.Session.Dispose(); host.Session.Dispose(); scratch.Dispose(); return Task.CompletedTask; }

    async Task Eventually(Func<bool> check)
    {
        // Polls every 5 ms and runs the check while holding both row locks. It returns once the
        // check holds; otherwise cancellation of the shared token makes Task.Delay throw.
        while (true) { lock (technician.Rows) lock (host.Rows) if (check()) return; await Task.Delay(5, stop.Token); }
    }

    [Fact]
    public async Task Text_and_files_reach_the_peer_clipboard_both_ways()
    {
        Assert.True(await technician.Session.PushAsync(new ClipboardContent("olá do técnico")));
        // Read without waiting, so PushAsync must already have updated the peer's clipboard when
        // it returns true.
        Assert.Equal("olá do técnico", host.Agent.Content.Text);

        var folder = scratch.Folder("Fotos");
        scratch.File("Fotos/a.txt", "AAA");
        // A mixed selection: a folder holding one file, plus a loose file.
        host.Agent.Content = new ClipboardContent(Files: [folder, scratch.File("nota.txt", "nota")]);
        Assert.True(await host.Session.PushAsync());
        // The arrivals keep the selection's order: the folder lands at index 0 and the loose file
        // at index 1.
        var files = technician.Agent.Content.Files!;
        Assert.Equal("AAA", File.ReadAllText(Path.Combine(files[0], "a.txt")));
        Assert.Equal("nota", File.ReadAllText(files[1]));
        // The sending host's transfer row ends "Concluído" with Code 1. The receiving technician's
        // row for the folder is named with the " (pasta)" suffix and has Code 2.
        Assert.Contains(host.Rows, row => row.Kind == "transfer" && row.Text == "Concluído" && row.Code == 1);
        Assert.Contains(technician.Rows, row => row.Name == "Fotos (pasta)" && row.Text == "Concluído" && row.Code == 2);
        // No subfolder is left in the host's "Pastas" cache folder after the push.
        Assert.Empty(Directory.GetDirectories(Path.Combine(scratch.Root, "host", "Pastas")));
    }

    [Fact]
    public async Task A_pull_returns_the_peer_clipboard_and_leaves_the_local_one()
    {
        host.Agent.Content = new ClipboardContent("texto do host");
        technician.Agent.Content = new ClipboardContent("meu");
        Assert.Equal("texto do host", (await technician.Session.PullAsync()).Text);
        // The pull hands back the peer's content without writing it to the local clipboard.
        Assert.Equal("meu", technician.Agent.Content.Text);
        host.Agent.Content = new ClipboardContent();
        // An empty peer clipboard makes the pull throw an IOException carrying the peer's message.
        var error = await Assert.ThrowsAsync<IOException>(() => technician.Session.PullAsync());
        Assert.Contains("Copie texto ou arquivos", error.Message);
    }

    /// <summary>
    /// Records only the start (name and size) and the end (name and final file contents) of each
    /// download; progress is ignored.
    /// </summary>
    sealed class Sink : IIncomingSink
    {
        public readonly List<string> Events = [];
        public void Started(string name, string path, long size) => Events.Add($"start {name} {size}");
        public void Progress(string name, long received) { }
        public void Finished(string name, string final) => Events.Add($"end {name} {File.ReadAllText(final)}");
    }

    sealed class Deferred : IDeferredClipboardTarget
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's continuation off the thread that calls
        /// OfferAsync, so the host's reader is not held up while the test runs.
        /// </summary>
        public readonly TaskCompletionSource<(ManifestEntry[] Entries, Func<IIncomingSink, Task> Download)> Offered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Only one offer is expected per test, because a second SetResult on the same source
        /// throws.
        /// </summary>
        public Task OfferAsync(ManifestEntry[] entries, Func<IIncomingSink, Task> download, Action abandoned, Action? pasting = null)
        { Offered.SetResult((entries, download)); return Task.CompletedTask; }
    }

    [Fact]
    public async Task An_offer_is_pulled_flat_by_its_id_with_the_manifest_names()
    {
        var deferred = new Deferred();
        host.Session.DeferredTarget = deferred;
        var folder = scratch.Folder("Docs");
        scratch.File("Docs/sub/b.txt", "BB");
        string[] picked = [folder];
        var entries = ClipboardManifest.Build(picked, default);
        // The manifest lists the folder, then its subfolder, then the file, all with backslash
        // separators.
        Assert.Equal([@"Docs", @"Docs\sub", @"Docs\sub\b.txt"], entries.Select(e => e.Path));
        await technician.Session.OfferAsync(picked, entries);
        var (offered, download) = await deferred.Offered.Task;
        Assert.Equal(entries, offered);
        var sink = new Sink();
        await download(sink);
        // The file at manifest index 2 arrives under FlatName(2), not under "b.txt", with size 2
        // and contents "BB". The two folder entries produce no sink events.
        Assert.Equal([$"start {ClipboardSession.FlatName(2)} 2", $"end {ClipboardSession.FlatName(2)} BB"], sink.Events);
        // The technician marks its sending row done asynchronously after the download, so the test
        // polls for it.
        await Eventually(() => technician.Rows.Any(row => row.Name == "Docs (pasta)" && row.Text == "Concluído"));
    }

    [Fact]
    public async Task Flat_content_is_refused_unless_asked_for_or_allowed()
    {
        technician.Agent.Content = new ClipboardContent(Files: [scratch.File("a.txt", "a")]);
        // An older selection left open on the host: the refusal still answers this push.
        await technician.Wire.SendAsync(new Packet("clipboard_selection", null, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[] { new FileOffer("f0", "velho.txt", 5) }),
            null, 5, null, 0, 0, 0, false, "antiga"), stop.Token);
        // With FlatAllowed left unset, the host refuses the flat push, and the technician sees an
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => technician.Session.PushAsync(flat: true));
        host.Session.FlatAllowed = true;
        Assert.True(await technician.Session.PushAsync(flat: true));
        // Once flat pushes are allowed, the first file lands under the flat name for index 0.
        Assert.Equal(ClipboardSession.FlatName(0), Path.GetFileName(host.Agent.Content.Files![0]));
    }

    [Fact]
    public async Task A_manifest_lists_the_peer_files_and_an_unknown_offer_is_refused()
    {
        host.Agent.Content = new ClipboardContent(Files: [scratch.File("x.txt", "xx")]);
        // The only entry is the file "x.txt", with its 2-byte size and false in the third field.
        Assert.Equal([new ManifestEntry("x.txt", 2, false)], await technician.Session.ManifestAsync());
        // Pulling by an id that matches no offer is refused.
        await Assert.ThrowsAsync<IOException>(() => technician.Session.PullAsync(false, true, "desconhecida"));
    }

    [Fact]
    public async Task A_cancelled_file_is_skipped_and_the_rest_arrives()
    {
        // A 4,000,000-byte file, queued behind the small one.
        var big = scratch.File("grande.bin", new string('g', 4_000_000));
        var small = scratch.File("pequeno.txt", "p");
        technician.Agent.Content = new ClipboardContent(Files: [small, big]);
        // Cancelled as its row is queued, before any file of the selection is sent.
        string id = "";
        // Runs on the session's reporting thread. The cancel is started without being awaited, so
        // the push can go on while the cancel is processed.
        technician.OnRow = row => { if (row.Name == "grande.bin" && row.Text == "Na fila") { id = row.Id!; _ = technician.Session.CancelFileAsync(id); } };
        Assert.True(await technician.Session.PushAsync());
        // Only the small file reaches the host's clipboard.
        Assert.Equal(["pequeno.txt"], host.Agent.Content.Files!.Select(Path.GetFileName));
        Assert.Contains(host.Rows, row => row.Id == id && row.Text == "Cancelado");
        // Both ends mark the cancelled file's row "Cancelado" under the same id.
        Assert.Contains(technician.Rows, row => row.Id == id && row.Text == "Cancelado");
    }

    [Fact]
    public async Task A_push_cancelled_by_the_sender_ends_the_receiver_rows()
    {
        technician.Agent.Content = new ClipboardContent(Files: [scratch.File("grande.bin", new string('g', 4_000_000))]);
        // The whole send is cancelled as its first bytes go out.
        technician.OnRow = row => { if (row.Text == "Enviando") technician.Outgoing.Cancel(); };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => technician.Session.PushAsync());
        // The host learns of the cancel from the wire some time later, so the test polls for its
        // "Cancelado" row.
        await Eventually(() => host.Rows.Any(row => row.Name == "grande.bin" && row.Text == "Cancelado"));
        // The host's clipboard receives no files from the cancelled push.
        Assert.Null(host.Agent.Content.Files);
    }
}
