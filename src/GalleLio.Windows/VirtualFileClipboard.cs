/*
 * Places remote files on the clipboard as virtual files, so a paste lists them at once and
 * receives each file's bytes while the transfer is still running. OfferAsync runs on one
 * long-lived STA thread and hands Windows a VirtualDataObject. On the first file request, that
 * object starts a single shared download. An IncomingTracker records how far each file has
 * arrived, and each ProgressiveStream Read blocks on the tracker until enough bytes exist. Watch
 * cancels the transfer through the abandoned callback when Explorer drops a stream or stops asking
 * for files.
 */
using System.IO;
using System.IO.Pipes;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Threading;
using GalleLio.Core;
namespace GalleLio.Windows;
#pragma warning disable CA1416 // parte Windows: projeto intencionalmente configurado apenas para Windows

// Cópia de remoto sob demanda: a área de transferência carrega só o descritor, e cada arquivo é servido ao Explorer conforme chega.
internal static class VirtualFileClipboard
{
    /// <summary>
    /// HRESULTs that the data object and streams return to OLE; the negative ones are failures, and
    /// SameFormat is a success code.
    /// </summary>
    private const int FormatError = unchecked((int)0x80040064), NotImplemented = unchecked((int)0x80004001), Failed = unchecked((int)0x80004005),
        Aborted = unchecked((int)0x80004004), AdviseNotSupported = unchecked((int)0x80040003), SameFormat = 0x00040130;
    /// <summary>
    /// RegisterClipboardFormat returns the same id for the same name in every process, which lets
    /// Explorer recognise these formats; FORMATETC.cfFormat is a short, hence the cast.
    /// </summary>
    private static readonly short Descriptor = (short)RegisterClipboardFormat("FileGroupDescriptorW");
    private static readonly short Contents = (short)RegisterClipboardFormat("FileContents");
    private static readonly short DropEffect = (short)RegisterClipboardFormat("Preferred DropEffect");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    [DllImport("ole32.dll")] private static extern int OleInitialize(nint reserved);
    [DllImport("ole32.dll")] private static extern int OleSetClipboard([MarshalAs(UnmanagedType.Interface)] IDataObject data);
    [DllImport("shell32.dll")] private static extern int SHCreateStdEnumFmtEtc(uint count, [In] FORMATETC[] formats, out IEnumFORMATETC enumerator);
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] private static extern int SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, nint template, out nint stream);

    // Põe a cópia na área de transferência pela thread STA dedicada.
    public static Task OfferAsync(ManifestEntry[] entries, Func<IncomingTracker, Task<string[]>> download, Action? abandoned = null, bool flat = false, Action? pasting = null) =>
        thread.Value.InvokeAsync(() =>
        {
            // A new data object is built for each offer, so state from an earlier paste (tracker,
            // running download, notices) is never reused. Setting the clipboard replaces whatever
            // it held before.
            var hr = OleSetClipboard(new VirtualDataObject(entries, download, abandoned, flat, pasting));
            if (hr < 0) throw new IOException($"O Windows não aceitou a cópia (0x{hr:X8}).");
        }).Task;

    // Thread STA com OLE inicializado, que fica viva para atender os pedidos da área de transferência.
    private static readonly Lazy<Dispatcher> thread = new(() =>
    {
        Dispatcher? dispatcher = null;
        // The lazy factory blocks on this event until the worker has published its dispatcher, so
        // the caller never receives null.
        using var ready = new ManualResetEventSlim();
        var worker = new Thread(() =>
        {
            // OLE must be initialised on the thread that calls OleSetClipboard and later serves
            // the object's calls.
            OleInitialize(nint.Zero);
            dispatcher = Dispatcher.CurrentDispatcher;
            ready.Set();
            // Runs the message loop for the life of the process; being a background thread, it
            // does not keep the process alive at exit.
            Dispatcher.Run();
        }) { IsBackground = true, Name = "MG Connect — cópia sob demanda" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        ready.Wait();
        return dispatcher!;
    });

    // Objeto entregue ao Windows: descritor, efeito preferido e conteúdo de cada arquivo.
    [ComVisible(true)]
    private sealed class VirtualDataObject(
        ManifestEntry[] entries, Func<IncomingTracker, Task<string[]>> download, Action? abandoned, bool flat, Action? pasting) : IDataObject
    {
        /// <summary>
        /// Top-level names in manifest order; LocalPath matches a path's first segment against this
        /// list to pick the download folder at the same index.
        /// </summary>
        private readonly string[] top = ClipboardManifest.TopLevel(entries);
        private readonly object gate = new();
        /// <summary>
        /// The shared download task; only Start reads or replaces it, under gate.
        /// </summary>
        private Task<string[]>? downloading;
        /// <summary>
        /// Zero or one, flipped with Interlocked.Exchange so each first-time log or notice happens
        /// once per data object.
        /// </summary>
        private int pasteNoticed, contentNoticed;
        /// <summary>
        /// Replaced on every restart, and a stream keeps the tracker it was built with, so streams
        /// from a failed attempt never see data from the next one.
        /// </summary>
        private IncomingTracker tracker = new();
        /// <summary>
        /// Counts stream hand-outs; each watcher keeps its own number so that only the newest one
        /// acts on the between-files idle rule.
        /// </summary>
        private int contentRequests;

        // Acompanha as leituras do Explorer: se o IStream for descartado antes do fim, ou se depois do último arquivo lido nada for pedido por 20 s, cancela a transferência.
        private void Watch(ProgressiveStream reader, Task running)
        {
            // The progress object is captured separately so the loop can inspect it without
            // holding the reader, which the weak reference must be free to lose.
            var progress = reader.Progress;
            var alive = new WeakReference(reader);
            var mine = Interlocked.Increment(ref contentRequests);
            _ = Task.Run(async () =>
            {
                while (!running.IsCompleted)
                {
                    // Polls once a second until the download task completes; a completed transfer
                    // ends the watch, whatever its outcome.
                    await Task.Delay(1000);
                    if (progress.Finished)
                    {
                        // Once this file has been fully read, only the watcher of the most recent
                        // request stays; older ones stop so that a later file's watcher owns the
                        // timeout.
                        if (Volatile.Read(ref contentRequests) != mine) return;
                        // Example: the last read was at 100000 ms and the tick is now 115000 ms;
                        // 15000 < 20000, so the watcher keeps waiting, and at 121000 ms it
                        // cancels.
                        if (Environment.TickCount64 - progress.LastRead < 20000) continue;
                        if (!running.IsCompleted)
                        {
                            DiagnosticLog.Stage("Colagem cancelada no Windows (entre arquivos): interrompendo a transferência.");
                            abandoned?.Invoke();
                        }
                        return;
                    }
                    // A read within the last 2 s means Explorer is still pulling, so the costly
                    // collection below is skipped.
                    if (Environment.TickCount64 - progress.LastRead < 2000)
                        continue;
                    // Forcing collection and finalisers lets a stream that COM has released become
                    // unreachable, so IsAlive then shows whether Explorer still holds it.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    // Still referenced, or finished in the meantime: not abandoned, keep watching.
                    if (alive.IsAlive || progress.Finished)
                        continue;
                    if (!running.IsCompleted)
                    {
                        DiagnosticLog.Stage("Colagem cancelada no Windows: interrompendo a transferência.");
                        abandoned?.Invoke();
                    }
                    return;
                }
            });
        }

        // Pode ser chamado por threads diferentes ao mesmo tempo: uma só transferência, compartilhada por todos os pedidos; quando a colagem se repete e a anterior falhou, começa outra.
        private Task<string[]> Start()
        {
            lock (gate)
            {
                // A task that is still running or has succeeded is shared by every caller; only a
                // faulted or cancelled one is replaced, which lets a repeated paste restart the
                // transfer.
                if (downloading is { IsFaulted: false, IsCanceled: false } running) return running;
                var current = tracker = new IncomingTracker();
                // Task.Run keeps the download off the calling thread, so it never runs on the OLE
                // STA thread.
                var task = Task.Run(() => download(current));
                // On failure or cancellation, the tracker is woken with the root exception, or
                // with a cancellation when there is none, so blocked Wait calls throw instead of
                // waiting forever.
                task.ContinueWith(t => current.Fail(t.Exception?.GetBaseException() ?? new OperationCanceledException()),
                    TaskContinuationOptions.NotOnRanToCompletion);
                return downloading = task;
            }
        }

        private static FORMATETC Format(short id, TYMED tymed) => new()
        {
            cfFormat = id, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = tymed
        };

        /// <summary>
        /// Matches the three formats offered by EnumFormatEtc; a requested tymed only needs to
        /// include the one used.
        /// </summary>
        private bool Supported(FORMATETC f)
        {
            if (f.cfFormat == Descriptor && (f.tymed & TYMED.TYMED_HGLOBAL) != 0) return true;
            if (f.cfFormat == DropEffect && (f.tymed & TYMED.TYMED_HGLOBAL) != 0) return true;
            return f.cfFormat == Contents && (f.tymed & TYMED.TYMED_ISTREAM) != 0;
        }

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = new STGMEDIUM();
            if (format.cfFormat == Descriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
            {
                // The descriptor is rebuilt on every request. Each request gets its own global
                // memory block, because the receiver releases the medium.
                medium = Global(BuildDescriptor());
                if (Interlocked.Exchange(ref pasteNoticed, 1) == 0)
                {
                    DiagnosticLog.Stage($"colar: o Windows pediu a lista ({entries.Length} itens)");
                    // A failing pasting callback is logged and swallowed, so it cannot break the
                    // descriptor request Explorer is waiting on.
                    try { pasting?.Invoke(); } catch (Exception ex) { DiagnosticLog.Error("aviso de colagem", ex); }
                }
                return;
            }
            if (format.cfFormat == DropEffect && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
            {
                medium = Global(BitConverter.GetBytes(1)); // DROPEFFECT_COPY
                return;
            }
            // Conteúdo de um arquivo (lindex): cada pedido recebe seu próprio IStream.
            if (format.cfFormat != Contents || (format.tymed & TYMED.TYMED_ISTREAM) == 0 || format.lindex < 0 || format.lindex >= entries.Length || entries[format.lindex].Directory)
                throw new COMException("Formato não oferecido.", FormatError);
            // The checks above guarantee lindex is a valid index of a non-directory entry;
            // directories are created from the descriptor alone.
            var entry = entries[format.lindex];
            // A backslash in the path marks an item inside a top-level folder. Those items are
            // served from disk below, unless the copy is flat.
            if (!flat && !entry.Path.Contains('\\'))
            {
                // Arquivo de primeiro nível: servido pelo ProgressiveStream conforme chega.
                if (Interlocked.Exchange(ref contentNoticed, 1) == 0)
                    DiagnosticLog.Stage("colar: o Windows pediu o primeiro arquivo");
                // Start must run before the reader is built, because it may replace tracker and
                // the reader has to bind to the current one.
                var running = Start();
                // The reader is keyed by the entry's path, which is the name under which the
                // download reports progress for top-level files.
                var reader = new ProgressiveStream(tracker, entry.Path, entry.Size);
                Watch(reader, running);
                // Returns a COM pointer to a wrapper over the managed reader. Once COM releases
                // that pointer, Watch's weak reference can see the reader collected.
                var pointer = Marshal.GetComInterfaceForObject(reader, typeof(IStream));
                medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = pointer };
                return;
            }
            // Cópia achatada: cada arquivo chega com o nome da sua posição na lista.
            if (flat)
            {
                if (Interlocked.Exchange(ref contentNoticed, 1) == 0)
                    DiagnosticLog.Stage("colar: o Windows pediu o primeiro arquivo");
                var running = Start();
                // In flat mode, progress is reported under the name ClipboardSession.FlatName
                // gives for the list position, so the reader waits on that name rather than on
                // entry.Path.
                var reader = new ProgressiveStream(tracker, ClipboardSession.FlatName(format.lindex), entry.Size);
                Watch(reader, running);
                var pointer = Marshal.GetComInterfaceForObject(reader, typeof(IStream));
                medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = pointer };
                return;
            }
            // Arquivo em subpasta: lido da cópia recebida depois que a transferência termina.
            var local = LocalPath(entry);
            // LocalPath blocks until the whole transfer has finished; the file is then opened
            // read-only through the shell, refusing other writers while Explorer reads.
            var hr = SHCreateStreamOnFileEx(local, 0x00000020u /* STGM_SHARE_DENY_WRITE */, 0, false, nint.Zero, out var stream);
            if (hr < 0) throw new COMException("Arquivo recebido indisponível.", hr);
            medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = stream };
        }

        // Espera a cópia inteira e devolve o caminho do arquivo recebido, a partir da pasta do seu item de primeiro nível; qualquer falha vira erro na colagem, e colar de novo recomeça.
        private string LocalPath(ManifestEntry entry)
        {
            // The same shared transfer as the streamed files, so subfolder items never start a
            // second download.
            var running = Start();
            string[] folders;
            // Blocks the calling thread; a cancellation becomes Aborted, and the listed I/O-type
            // errors become Failed, so a later paste sees a faulted task and restarts. Other
            // exception types propagate.
            try { folders = running.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { throw new COMException("Transferência cancelada.", Aborted); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
            {
                DiagnosticLog.Error("Colar arquivos do remoto", ex);
                throw new COMException(ex.Message, Failed);
            }
            var parts = entry.Path.Split('\\');
            // Example: for "Docs\sub\a.txt", parts[0] is "Docs"; if "Docs" is top[1] and
            // folders[1] is D:\in\Docs, the result is D:\in\Docs\sub\a.txt. The match ignores
            // case.
            var index = Array.FindIndex(top, name => name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            // The download may return fewer folders than there are top-level items; an index past
            // its end is reported as outside the copy.
            if (index < 0 || index >= folders.Length) throw new COMException("Item fora da cópia.", Failed);
            var path = parts.Length == 1 ? folders[index] : Path.Combine([folders[index], .. parts[1..]]);
            var copy = new FileInfo(path);
            // A missing file, or a length other than the manifest's, means the received data does
            // not match what was offered.
            if (!copy.Exists || copy.Length != entry.Size) throw new COMException("A cópia do remoto mudou. Copie de novo.", Failed);
            return path;
        }

        private byte[] BuildDescriptor()
        {
            // Size of one FILEDESCRIPTORW. The offsets below are its fields: flags at 0,
            // attributes at 36, size high/low at 64/68, and a 260-character name at 72 that fills
            // the rest.
            const int Unit = 592; // FILEDESCRIPTORW
            // A 4-byte item count comes first; for example, 3 entries take 4 + 3 × 592 = 1780
            // bytes.
            var bytes = new byte[4 + entries.Length * Unit];
            BitConverter.TryWriteBytes(bytes.AsSpan(0), entries.Length);
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                var at = 4 + i * Unit;
                BitConverter.TryWriteBytes(bytes.AsSpan(at), 0x00000004 | 0x00000040 | 0x00004000); // FD_ATTRIBUTES | FD_FILESIZE | FD_PROGRESSUI
                // The standard directory attribute for folders and the normal-file attribute for
                // files.
                BitConverter.TryWriteBytes(bytes.AsSpan(at + 36), entry.Directory ? 0x10u : 0x80u);
                // The 64-bit size is split into two 32-bit halves; 5 GiB (5368709120) gives high =
                // 1 and low = 1073741824.
                BitConverter.TryWriteBytes(bytes.AsSpan(at + 64), (uint)(entry.Size >> 32));
                BitConverter.TryWriteBytes(bytes.AsSpan(at + 68), (uint)entry.Size);
                // At most 259 characters are copied, so the zero-filled array always leaves the
                // 260th character as a null terminator; longer paths are cut short.
                Encoding.Unicode.GetBytes(entry.Path.AsSpan(0, Math.Min(entry.Path.Length, 259)), bytes.AsSpan(at + 72));
            }
            return bytes;
        }

        private static STGMEDIUM Global(byte[] bytes)
        {
            const uint GMEM_MOVEABLE = 0x0002, GMEM_ZEROINIT = 0x0040;
            // The block is moveable and zero-filled. With no release object in the STGMEDIUM, OLE
            // rules make the receiver free it.
            var memory = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)bytes.Length);
            if (memory == nint.Zero) throw new COMException("Memória insuficiente.", Failed);
            var pointer = GlobalLock(memory);
            try { Marshal.Copy(bytes, 0, pointer, bytes.Length); }
            finally { GlobalUnlock(memory); }
            return new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = memory };
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new COMException("", NotImplemented);
        /// <summary>
        /// Zero is S_OK; anything outside the three offered formats is refused.
        /// </summary>
        public int QueryGetData(ref FORMATETC format) => Supported(format) ? 0 : FormatError;
        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            // Clears the target-device pointer; the answer says the format needs no change.
            formatOut.ptd = nint.Zero;
            return SameFormat; // DATA_S_SAMEFORMATETC
        }
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
        {
            // Data is never stored; the medium is only released when ownership was passed in, so
            // it does not leak.
            if (release) ReleaseStgMedium(ref medium);
        }
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET) throw new COMException("", NotImplemented);
            // The order is descriptor, contents, drop effect; only the get direction is supported.
            var hr = SHCreateStdEnumFmtEtc(3, [Format(Descriptor, TYMED.TYMED_HGLOBAL), Format(Contents, TYMED.TYMED_ISTREAM), Format(DropEffect, TYMED.TYMED_HGLOBAL)], out var enumerator);
            if (hr < 0) throw new COMException("", hr);
            return enumerator;
        }
        /// <summary>
        /// Advise sinks are not supported, so the data object never sends change notices.
        /// </summary>
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection) { connection = 0; return AdviseNotSupported; }
        public void DUnadvise(int connection) => throw new COMException("", AdviseNotSupported);
        public int EnumDAdvise(out IEnumSTATDATA enumAdvise) { enumAdvise = null!; return AdviseNotSupported; }
    }

    // Onde estão e o quanto chegou de cada arquivo.
    /// <summary>
    /// Caminhos, crescimento e situação da cópia que chega, por arquivo.
    /// </summary>
    internal sealed class IncomingTracker : IIncomingSink
    {
        /// <summary>
        /// Size stays -1 until Started reports it, so Wait's size check is skipped before then.
        /// </summary>
        private sealed class State
        {
            public string? Partial, Final;
            public long Received;
            public long Size = -1;
            public bool Done, Failed;
        }

        /// <summary>
        /// Names are compared case-insensitively. The dictionary also serves as the lock and the
        /// Monitor object that wakes Wait.
        /// </summary>
        private readonly Dictionary<string, State> states = new(StringComparer.OrdinalIgnoreCase);
        private Exception? fatal;

        /// <summary>
        /// Creates an empty state on first use; callers must hold the lock.
        /// </summary>
        private State Get(string name) => states.TryGetValue(name, out var state) ? state : states[name] = new State();

        public void Started(string name, string path, long size)
        {
            lock (states)
            {
                // Restarting a name resets its counters and failure, so a file that is sent again
                // starts clean.
                var state = Get(name);
                state.Partial = path;
                state.Received = 0;
                state.Size = size;
                state.Done = state.Failed = false;
                Monitor.PulseAll(states);
            }
        }

        public void Progress(string name, long received)
        {
            lock (states) { Get(name).Received = received; Monitor.PulseAll(states); }
        }

        public void Finished(string name, string? final)
        {
            lock (states)
            {
                var state = Get(name);
                state.Done = true;
                state.Final = final;
                // A null final path means the file failed; Wait then throws for that name.
                state.Failed = final is null;
                Monitor.PulseAll(states);
            }
        }

        public void Fail(Exception ex)
        {
            lock (states)
            {
                // Only the first fatal error is kept; later ones still wake waiters.
                fatal ??= ex;
                Monitor.PulseAll(states);
            }
        }

        // Até o arquivo terminar, o último byte fica retido: o Explorer só conclui a leitura depois que ele chegou inteiro.
        /// <summary>
        /// Lê o quanto já chegou de um arquivo; bloqueia até haver algo além de position, ou o fim/falha.
        /// </summary>
        public (string Path, long Available, bool Complete) Wait(string name, long position, long size)
        {
            // Wait and the reporting methods share one lock; PulseAll wakes every reader, and each
            // one re-checks its own file.
            lock (states)
            {
                while (true)
                {
                    if (states.TryGetValue(name, out var state))
                    {
                        if (state.Failed) throw new COMException("Transferência cancelada ou com erro.", Aborted);
                        // A size that differs from the one the reader was given means the remote
                        // files changed after they were copied.
                        if (state.Size >= 0 && state.Size != size) throw new COMException("A cópia do remoto mudou. Copie de novo.", Failed);
                        // Holds back the last byte until Done. Size 1000 with 1000 received gives
                        // min(1000, 999) = 999; a zero-length file shows 0 and returns only once
                        // done.
                        var available = state.Done ? size : Math.Min(state.Received, Math.Max(0, size - 1));
                        var path = state.Final ?? state.Partial;
                        // Returns as soon as a path exists and there is data past position, or the
                        // file is done; the final path is preferred over the partial one.
                        if (path is not null && (state.Done || available > position)) return (path, available, state.Done);
                    }
                    // A file-specific failure is checked first; the transfer-wide error only ends
                    // the wait when this file is not yet ready.
                    if (fatal is not null) throw new COMException(fatal is OperationCanceledException ? "Transferência cancelada." : fatal.Message, Failed);
                    // Waits at most one second per round, so the loop also re-checks without a
                    // pulse.
                    Monitor.Wait(states, 1000);
                }
            }
        }
    }

    /// <summary>
    /// IStream sobre um arquivo que crescerá; Read espera o que falta para o pedido do Explorer.
    /// </summary>
    [ComVisible(true)]
    private sealed class ProgressiveStream(IncomingTracker tracker, string name, long size) : IStream
    {
        /// <summary>
        /// Quando o Windows respondeu a última leitura, e se já terminou de ler o arquivo todo.
        /// </summary>
        public sealed class ReadProgress
        {
            /// <summary>
            /// Written by Read on the COM thread and read by Watch's polling task.
            /// </summary>
            public volatile bool Finished;
            /// <summary>
            /// Starts at creation, so a stream that is never read can still time out in Watch.
            /// </summary>
            public long LastRead = Environment.TickCount64;
        }

        private const int InvalidFunction = unchecked((int)0x80030001);

        /// <summary>
        /// Only Read and Seek move the position; the file handle is positioned from it on every
        /// read, so a Seek needs no reopen.
        /// </summary>
        private long position;
        /// <summary>
        /// Opened lazily on the first byte and kept open until the end of the file, a zero-byte read
        /// or a failed wait.
        /// </summary>
        private FileStream? file;

        /// <summary>
        /// Acompanha as leituras deste arquivo para a monitoria.
        /// </summary>
        public ReadProgress Progress { get; } = new();

        public void Read(byte[] pv, int cb, nint pcbRead)
        {
            var total = 0;
            while (cb > 0)
            {
                // Blocks until there is data past position or the file is complete; errors reach
                // Explorer as COMException.
                (string Path, long Available, bool Complete) state;
                // A failed wait closes the file before the error reaches Explorer.
                try { state = tracker.Wait(name, position, size); } catch { file?.Dispose(); file = null; throw; }
                var (path, available, complete) = state;
                var ready = available - position;
                if (ready > 0)
                {
                    // Shares read, write and delete so the download can keep writing to the file
                    // while it is open here.
                    file ??= new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
                    file.Position = position;
                    // Reads only what has been reported as received, so the held-back last byte is
                    // never returned early; one chunk per call is a valid short IStream read.
                    total = file.Read(pv, 0, (int)Math.Min(cb, ready));
                    if (total > 0) break;
                    // Reported bytes may not be readable yet; a short sleep and retry avoids
                    // returning a false end of file.
                    Thread.Sleep(20);
                    continue;
                }
                // Nothing ready and complete means end of file, so zero bytes are returned.
                if (complete) break;
            }
            position += total;
            Progress.LastRead = Environment.TickCount64;
            // Finished becomes true only once position reaches size; a zero-byte read before that
            // leaves it false.
            if (total == 0 || position >= size) Progress.Finished = position >= size;
            // The file closes at its end, whether Explorer stops at the size or reads zero bytes.
            if (total == 0 || position >= size)
            {
                file?.Dispose();
                file = null;
            }
            if (pcbRead != nint.Zero) Marshal.WriteInt32(pcbRead, total);
        }

        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            // Origins 0, 1 and 2 are the IStream set, current and end origins; the end is the
            // manifest size, not the bytes received so far.
            var target = dwOrigin switch
            {
                0 => dlibMove,
                1 => position + dlibMove,
                2 => size + dlibMove,
                _ => throw new COMException("", InvalidFunction),
            };
            // Seeking past the end is allowed; a later Read there waits until the file is complete
            // and then returns zero.
            if (target < 0) throw new COMException("", InvalidFunction);
            position = target;
            if (plibNewPosition != nint.Zero) Marshal.WriteInt64(plibNewPosition, position);
        }

        /// <summary>
        /// Flag bit 1 asks for no name, so the name is left out; the reported size is always the
        /// full expected size.
        /// </summary>
        public void Stat(out STATSTG pstatstg, int grfStatFlag) => pstatstg = new STATSTG
        {
            type = 2/* STGTY_STREAM */, cbSize = size, pwcsName = (grfStatFlag & 1) != 0 ? null : name, grfMode = 0x00000000 /* STGM_READ */
        };

        public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
        {
            // Copies in 256 KiB chunks through Read, so each chunk waits for data like a normal
            // read.
            var buffer = new byte[256 * 1024];
            var written = 0L;
            // A native 4-byte cell receives Read's byte count, just as a COM caller would provide
            // one.
            var copied = Marshal.AllocHGlobal(4);
            try
            {
                while (written < cb)
                {
                    Read(buffer, (int)Math.Min(buffer.Length, cb - written), copied);
                    var read = Marshal.ReadInt32(copied);
                    // Zero bytes mean end of file, so fewer than cb bytes may be copied; both
                    // counters report the bytes actually written.
                    if (read == 0) break;
                    pstm.Write(buffer, read, nint.Zero);
                    written += read;
                }
            }
            finally { Marshal.FreeHGlobal(copied); }
            if (pcbRead != nint.Zero) Marshal.WriteInt64(pcbRead, written);
            if (pcbWritten != nint.Zero) Marshal.WriteInt64(pcbWritten, written);
        }

        public void Write(byte[] pv, int cb, nint pcbWritten) => throw new COMException("", InvalidFunction);
        public void SetSize(long libNewSize) => throw new COMException("", InvalidFunction);
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("", InvalidFunction);
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("", InvalidFunction);
        public void Clone(out IStream ppstm) => throw new COMException("", InvalidFunction);
    }
}
