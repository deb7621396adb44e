/*
 * Runs clipboard operations for a service process by starting a short-lived helper in the console
 * user's session for each call and talking to it over a new named pipe. CallAsync is the single
 * path for every operation. It limits concurrency, builds a pipe only the user and the system
 * account can open, and starts the helper. It then proves that the connected client is that
 * helper, user and session before it sends one request and hands the wire to a per-operation
 * exchange delegate. Received snapshots and known saved locations are kept in shared dictionaries
 * so later calls can delete or reveal them, and deferred offers keep one call open while
 * PipeForwarder streams downloads through it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
using GalleLio.Core;
namespace GalleLio.Windows;
internal sealed class InstalledSessionBridge : IClipboardAgent, ICancellableClipboardFileDestination, IClipboardFileDestination, IClipboardSnapshotLifetime, IClipboardChangeSource, IClipboardPathSource, IDeferredClipboardTarget, IDesktopSessionActions, IDisposable
{
    /// <summary>
    /// clipboard gates every public operation through CheckClipboard. lifetime is linked into every
    /// call, so Dispose cancels all pending exchanges and offers at once.
    /// </summary>
    private bool clipboard; private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Used as a set of snapshot directories recorded by ReadAsync, and the byte value is never
    /// read. ReleaseSnapshot deletes only directories listed here.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,byte> snapshots = new();
    /// <summary>
    /// slots allows at most four helpers and pipes at once, and a fifth caller waits in CallAsync.
    /// userLocations is keyed by user SID and source path, so one user's saved locations are never
    /// looked up for another.
    /// </summary>
    private readonly SemaphoreSlim slots = new(4); private readonly System.Collections.Concurrent.ConcurrentDictionary<(string,string),string> userLocations = new();
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetNamedPipeClientProcessId(nint pipe,out uint process);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetNamedPipeClientSessionId(nint pipe,out uint session);
    /// <summary>
    /// Each bridge instance gets its own random cache folder, so snapshots from two instances never
    /// share a directory.
    /// </summary>
    private readonly string cache = Path.Combine(MachineAccess.Root,"Clipboard",Guid.NewGuid().ToString("N"));
    public InstalledSessionBridge(bool clipboardEnabled) { clipboard = clipboardEnabled; }
    public Task<string[]> ListPathsAsync(CancellationToken ct)
    {
        CheckClipboard();
        // A response without Data yields null rather than an empty array, and assist_error
        // surfaces its text as an IOException.
        return CallAsync(new Packet("assist_list",null,null,null,0,null,0,0,0,false,null),async(wire,token,sid)=>{var response=await wire.ReadAsync(token); if(response.Kind=="assist_error") throw new IOException(response.Text); if(response.Data is null)return null; var paths=JsonSerializer.Deserialize<string[]>(response.Data)??Array.Empty<string>();
            // The list must hold 1 to 1024 entries, each at most 32767 characters, free of NUL and
            // fully qualified. One bad entry fails the whole call instead of being filtered out.
            if(paths.Length<1||paths.Length>1024||paths.Any(p=>p.Length>32767||p.Contains('\0')||!Path.IsPathFullyQualified(p)))throw new IOException("Lista de arquivos inválida.");
            return paths;},ct);
    }
    /// <summary>
    /// Returns 0 when clipboard sharing is off, so callers never see a change.
    /// </summary>
    public uint Sequence => clipboard ? GetClipboardSequenceNumber() : 0;
    private async Task<T> CallAsync<T>(Packet request,Func<Wire,CancellationToken,string,Task<T>> exchange,CancellationToken ct,string? expectedSid=null)
    { using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token); ct=linked.Token;
        // The slot is taken before the try, so a cancelled wait never releases a slot it did not
        // get.
        await slots.WaitAsync(ct);
        try
        { ct.ThrowIfCancellationRequested(); using var token=SessionProcess.OpenConsoleUser(); using var identity=new WindowsIdentity(token.DangerousGetHandle()); var sid=identity.User ?? throw new IOException("Usuário do Windows indisponível."); if(expectedSid!=null&&sid.Value!=expectedSid) throw new IOException("O usuário da sessão mudou. Tente novamente.");
            // Inheritance is cut off and only three rules apply: network logons are denied,
            // LocalSystem gets full control, and the console user may read, write and read
            // permissions but not change ownership or the ACL.
            var pipeName="GalleLio.Assist."+Guid.NewGuid().ToString("N"); var security=new PipeSecurity(); security.SetAccessRuleProtection(true,false); security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny)); security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow)); security.AddAccessRule(new PipeAccessRule(sid,PipeAccessRights.ReadWrite|PipeAccessRights.ReadAttributes|PipeAccessRights.WriteAttributes|PipeAccessRights.ReadPermissions|PipeAccessRights.Synchronize,AccessControlType.Allow));
            // A single allowed instance under a fresh random name means this pipe serves exactly
            // one connection.
            using var pipe=NamedPipeServerStreamAcl.Create(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,65536,65536,security);
            DiagnosticLog.Stage("diagnóstico auxiliar: iniciando processo");
            using var process=SessionProcess.StartUserAssistant(token,pipeName);
            DiagnosticLog.Stage("diagnóstico auxiliar: processo iniciado; aguardando conexão");
            // Disposing the pipe is what breaks a pending connect or read when the caller or
            // Dispose cancels.
            using var cancelConnection=ct.Register(()=>{try{pipe.Dispose();}catch(Exception){}});
            try
            {
                // The 20-second limit is separate from ct. When only it expires, the catch reports
                // whether the helper had already exited, while a real cancellation passes through.
                using(var connect=CancellationTokenSource.CreateLinkedTokenSource(ct)){connect.CancelAfter(TimeSpan.FromSeconds(20));try{await pipe.WaitForConnectionAsync(connect.Token);}
                catch(OperationCanceledException) when(!ct.IsCancellationRequested){var reason=process.HasExited?"processo encerrado antes de conectar; consulte o log do auxiliar":"processo ainda ativo após 20 segundos";DiagnosticLog.Stage("diagnóstico auxiliar: "+reason);throw new IOException("Auxiliar: "+reason+".");}}
                DiagnosticLog.Stage("diagnóstico auxiliar: canal conectado; verificando identidade");
                // The client must be the process just started and still running, and any other
                // process on the pipe is rejected.
                if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out var actualProcess)||actualProcess!=(uint)process.Id||process.HasExited)throw new IOException("O auxiliar da sessão não pôde ser autenticado.");
                var foregroundSession=(uint)Process.GetCurrentProcess().SessionId;
                // The client's session must equal both this process's session and the console
                // session.
                if(!GetNamedPipeClientSessionId(pipe.SafePipeHandle.DangerousGetHandle(),out var pipeSession)||pipeSession!=foregroundSession||pipeSession!=SessionProcess.ConsoleSession)throw new IOException("A sessão do auxiliar não corresponde à sessão ativa do Windows.");
                // Impersonating the client reads the token the helper actually connected with,
                // which must match the SID read at the start.
                string? connectedSid=null; pipe.RunAsClient(new PipeStreamImpersonationWorker(()=>{using var current=WindowsIdentity.GetCurrent();connectedSid=current.User?.Value;})); if(connectedSid!=sid.Value) throw new IOException("O usuário da sessão mudou. Reconecte ao computador.");
                using var wire=new Wire(pipe,ct); await wire.SendAsync(request,ct); return await exchange(wire,ct,sid.Value);
            }
            finally{pipe.Dispose(); using var exit=new CancellationTokenSource(TimeSpan.FromSeconds(3)); try{await process.WaitForExitAsync(exit.Token);} catch(Exception){try{if(!process.HasExited)process.Kill();}catch(Exception){}}}
        }
        catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw new IOException("O auxiliar do Windows não respondeu. Tente novamente.");}
        finally{slots.Release();}
    }
    private void CheckClipboard()
    {
        if(!clipboard)throw new IOException("Copiar/colar pelos botões desativado neste computador.");
    }

    /// <summary>
    /// Error and cancelled kinds carry their text as the message, and any kind other than
    /// assist_done counts as a protocol error.
    /// </summary>
    private static void CheckDone(Packet response)
    {
        if(response.Kind is "assist_error" or "assist_cancelled")
            throw new IOException(response.Text);
        if(response.Kind!="assist_done")
            throw new IOException("Resposta inválida do auxiliar do Windows.");
    }

    private static async Task<bool> Done(Wire wire, CancellationToken ct, string _)
    { CheckDone(await wire.ReadAsync(ct)); return true; }

    public Task<ClipboardContent> ReadAsync(CancellationToken ct)
    {
        CheckClipboard();
        return CallAsync(new Packet("assist_read",null,null,null),async(wire,token,sid)=>{
            var response=await wire.ReadAsync(token);
            if(response.Kind=="assist_error")
                throw new IOException(response.Text);
            // Text comes back as text only up to 1,000,000 characters. Every other response,
            // including longer text, is passed with its first packet to
            // SessionFileBridge.ReceiveAsync along with the cache folder.
            if(response.Kind=="assist_text" && response.Text!=null && response.Text.Length<=ClipboardSession.MaxTextCharacters)
                return new ClipboardContent(response.Text);
            var files=await SessionFileBridge.ReceiveAsync(wire,cache,token,response);
            // The parent of the first file is recorded as the snapshot directory, which
            // ReleaseSnapshot later deletes as a whole.
            snapshots[Path.GetDirectoryName(files[0])!]=0;
            return new ClipboardContent(Files:files);
        },ct);
    }

    public async Task SetTextAsync(string text, CancellationToken ct)
    {
        CheckClipboard();
        if(text.Length>ClipboardSession.MaxTextCharacters)
            throw new IOException("Texto muito grande. Envie como arquivo.");
        await CallAsync(new Packet("assist_text",text,null,null),Done,ct);
    }

    /// <summary>
    /// Publish, save and location requests all follow this path. The helper first answers
    /// assist_ready, then the files are streamed, then a final packet may list where the user's
    /// copies ended up.
    /// </summary>
    private async Task SendFiles(string operation,string[] paths,CancellationToken ct)
    {
        await CallAsync(new Packet(operation,null,null,null),async(wire,token,sid)=>{
            var response=await wire.ReadAsync(token);
            if(response.Kind=="assist_error")
                throw new IOException(response.Text);
            if(response.Kind!="assist_ready")
                throw new IOException("Auxiliar de arquivos indisponível.");
            await SessionFileBridge.SendAsync(wire,paths,token);
            var done=await wire.ReadAsync(token);
            if(done.Data!=null)
            {
                var locals=JsonSerializer.Deserialize<string[]>(done.Data)??Array.Empty<string>();
                // Locations must line up one-to-one with paths. For example, two sent paths need
                // exactly two fully qualified locations, and locals[i] is stored for paths[i]
                // under this user's SID.
                if(locals.Length!=paths.Length||locals.Any(p=>p.Length>32767||p.Contains('\0')||!Path.IsPathFullyQualified(p)))
                    throw new IOException("Local dos arquivos recebidos inválido.");
                for(var index=0;index<locals.Length;index++)
                    userLocations[(sid,paths[index])]=locals[index];
            }
            CheckDone(done);
            return true;
        },ct);
    }

    public Task SetFilesAsync(string[] paths,CancellationToken ct)
    {
        CheckClipboard();
        return SendFiles("assist_publish",paths,ct);
    }

    public Task ChooseDestinationAsync(ClipboardFile[] files)
    {
        CheckClipboard();
        // Without a token, only Dispose can cancel this save through lifetime.
        return SendFiles("assist_save",files.Select(f=>f.Path).ToArray(),lifetime.Token);
    }

    public Task ChooseDestinationAsync(ClipboardFile[] files,CancellationToken ct)
    {
        CheckClipboard();
        return SendFiles("assist_save",files.Select(f=>f.Path).ToArray(),ct);
    }

    public async Task ToolAsync(string tool, CancellationToken ct)
        => await CallAsync(new Packet("assist_tool",tool,null,null),Done,ct);

    public async Task OpenFileLocationAsync(string path,CancellationToken ct)
    {
        // The SID is read again so a stored location is reused only for the user who received it.
        // Passing it as expectedSid makes CallAsync fail if the console user changes before the
        // helper starts.
        using var token=SessionProcess.OpenConsoleUser(); using var identity=new WindowsIdentity(token.DangerousGetHandle()); var sid=identity.User!.Value!;
        if(userLocations.TryGetValue((sid,path),out var local)){await CallAsync(new Packet("assist_user_location",local,null,null),Done,ct,sid);return;}
        await SendFiles("assist_location",new[]{path},ct);
    }

    public void ReleaseSnapshot(ClipboardContent content)
    {
        if(content.Files is not { Length:>0 })return;
        var directory=Path.GetDirectoryName(content.Files[0]);
        // TryRemove deletes each snapshot once and only for directories ReadAsync recorded, so
        // releasing the same content twice returns here.
        if(directory is null||!snapshots.TryRemove(directory,out _))return;
        // Files that are in use or protected leave the directory in place without failing the
        // caller.
        try{Directory.Delete(directory,true);}catch(IOException){}catch(UnauthorizedAccessException){}
    }

    /// <summary>
    /// Cancelling lifetime ends every linked token: pending calls, saves without a token and the
    /// current offer.
    /// </summary>
    public void Dispose()=>lifetime.Cancel();

    private CancellationTokenSource? offerSession;

    // InstalledSessionBridge implements IDeferredClipboardTarget.
    public async Task OfferAsync(ManifestEntry[] entries,Func<IIncomingSink,Task> download,Action abandoned,Action? pasting=null)
    {
        CheckClipboard();
        // Each offer owns its own lifetime; supersede the previous one so two
        // concurrent sessions never interfere.
        var session=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var previous=Interlocked.Exchange(ref offerSession,session);
        try{previous?.Cancel();}catch(ObjectDisposedException){}
        // ready completes when the helper confirms the offer, not when the offer ends. Async
        // continuations keep the caller's continuation from running inline inside the read loop.
        var ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call is not awaited. It holds one of the four slots and a live helper for the whole
        // offer, and the manifest travels in the request's third field.
        _=CallAsync(new Packet("assist_offer",null,ClipboardManifest.Serialize(entries),null),async(wire,token,_)=>{
            var response=await wire.ReadAsync(token);
            if(response.Kind=="assist_error") throw new IOException(response.Text);
            if(response.Kind!="assist_offer_ready") throw new IOException("Resposta inválida do auxiliar do Windows.");
            ready.TrySetResult();
            Task? forwarding=null;
            // After confirmation the wire stays open for helper events until assist_offer_end, and
            // any unknown kind fails the offer.
            while(true)
            {
                var message=await wire.ReadAsync(token);
                switch(message.Kind)
                {
                    case "assist_offer_end": return true;
                    case "assist_offer_pasting": pasting?.Invoke(); break;
                    case "assist_offer_abandoned": abandoned(); break;
                    case "assist_offer_download":
                        // A download request that arrives while a forward is still running is
                        // ignored, so only one ForwardAsync writes file data at a time.
                        if(forwarding!=null && !forwarding.IsCompleted)
                            break;
                        // Task.Run lets the loop keep reading events while data is forwarded over
                        // the same wire.
                        forwarding=Task.Run(()=>ForwardAsync(wire,download,token));
                        break;
                    default: throw new IOException("Mensagem inválida do auxiliar do Windows.");
                }
            }
        },session.Token).ContinueWith(t=>{
            // Once the offer is confirmed, TrySetException has no effect and only the log entry
            // remains. Before confirmation it makes OfferAsync throw this error, or a generic
            // IOException if there was none.
            var error=t.Exception?.GetBaseException();
            if(error != null && error is not OperationCanceledException)
                DiagnosticLog.Error("colar sem esperar (acesso instalado)",error);
            ready.TrySetException(error??new IOException("O auxiliar do Windows encerrou antes de receber a cópia."));
            // Disposing the ended offer's source frees its registration on lifetime.
            session.Dispose();
        },System.Threading.Tasks.TaskScheduler.Default);
        // The 25 seconds cover waiting for a slot, starting and verifying the helper, and its
        // reply. Past that a TimeoutException is thrown, although the background call goes on.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(25));
    }

    // Relays the downloaded bytes to the interactive helper.
    private static async Task ForwardAsync(Wire wire,Func<IIncomingSink,Task> download,CancellationToken ct)
    {
        var forwarder=new PipeForwarder(wire,ct);
        try
        {
            await download(forwarder);
            // Completing the forwarder drains every queued event, so assist_download_done always
            // follows the last file packet.
            await forwarder.CompleteAsync();
            await wire.SendAsync(new Packet("assist_download_done"),ct);
        }
        catch(Exception error) when(!ct.IsCancellationRequested)
        {
            // A failed download still flushes the queued events and then reports the error
            // message, and failures in either step are swallowed. Cancellation skips this and
            // propagates.
            try{await forwarder.CompleteAsync();}catch(Exception){}
            try{await wire.SendAsync(new Packet("assist_download_done",error.Message,null,null,0,null,0,0,1,false,null),ct);}catch(Exception){}
        }
    }

    /// <summary>
    /// Sink callbacks only enqueue, so the downloader never waits on the pipe, and a single pump
    /// task replays events in arrival order.
    /// </summary>
    private sealed class PipeForwarder:IIncomingSink
    {
        private readonly Wire wire;
        private readonly CancellationToken ct;
        private readonly Task pump;
        /// <summary>
        /// Kind 0 is Started, 1 is Progress and 2 is Finished, and Size holds the declared size,
        /// the received count or 0 respectively.
        /// </summary>
        private readonly Channel<(int Kind,string Name,string Path,long Size)> events =
            Channel.CreateUnbounded<(int,string,string,long)>(new(){SingleReader=true});
        /// <summary>
        /// Keyed by file name, ignoring case, this holds the path being written, the bytes already
        /// sent and the declared size.
        /// </summary>
        private readonly Dictionary<string,(string Path,long Sent,long Until)> files=new(StringComparer.OrdinalIgnoreCase);

        public PipeForwarder(Wire wire,CancellationToken ct)
        {
            this.wire=wire;
            this.ct=ct;
            pump=Task.Run(PumpAsync);
        }

        public void Started(string name,string path,long size)=>events.Writer.TryWrite((0,name,path,size));

        public void Progress(string name,long received)=>events.Writer.TryWrite((1,name,null!,received));

        public void Finished(string name,string final)=>events.Writer.TryWrite((2,name,final,0));

        public async Task CompleteAsync()
        {
            // Completing the writer lets ReadAllAsync end after the remaining events, and awaiting
            // pump surfaces any send error.
            events.Writer.TryComplete();
            await pump;
        }

        private async Task PumpAsync()
        {
            await foreach(var message in events.Reader.ReadAllAsync(ct))
                switch(message.Kind)
                {
                    case 0:
                        files[message.Name]=(message.Path,0,message.Size);
                        await wire.SendAsync(new Packet("assist_file_begin",null,null,message.Name,message.Size),ct);
                        break;
                    case 1:
                        // Bytes are sent from Sent up to the received count, straight from the
                        // partial file. For example, Sent 40 and received 100 sends 60 bytes and
                        // sets Sent to 100. Names that were never started are dropped.
                        if(files.TryGetValue(message.Name,out var progress))
                            files[message.Name]=progress with{Sent=await SendRangeAsync(message.Name,progress.Path,progress.Sent,message.Size)};
                        break;
                    case 2:
                        // The rest is read from the final path up to the declared size. If that
                        // file ends early, say at 90 of 100 bytes, or progress already passed
                        // Until, the offset differs and the file is reported as failed.
                        if(files.Remove(message.Name,out var file))
                        {
                            // A null final path means this file's download failed.
                            if(message.Path==null)
                                await wire.SendAsync(new Packet("assist_file_fail",null,null,message.Name),ct);
                            else
                            {
                                if(await SendRangeAsync(message.Name,message.Path,file.Sent,file.Until)!=file.Until)
                                {
                                    await wire.SendAsync(new Packet("assist_file_fail",null,null,message.Name),ct);
                                    break;
                                }
                                await wire.SendAsync(new Packet("assist_file_end",null,null,message.Name),ct);
                            }
                        }
                        break;
                }
        }

        private async Task<long> SendRangeAsync(string name,string path,long from,long until)
        {
            // An empty or backward range sends nothing and returns from unchanged.
            if(until<=from)return from;
            try
            {
                // Shared write and delete access lets the downloader keep writing or moving the
                // file during the read, and a buffer size of 1 turns off FileStream's own
                // buffering.
                await using var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete,1);
                source.Position=from;
                var buffer=new byte[65536];
                while(from<until)
                {
                    var read=await source.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,until-from)),ct);
                    if(read==0)break;
                    // buffer[..read] copies the bytes into a new array, so reusing buffer on the
                    // next read cannot alter a chunk already passed to SendAsync.
                    await wire.SendAsync(new Packet("assist_file_chunk",null,buffer[..read],name),ct);
                    from+=read;
                }
            }
            catch(FileNotFoundException)
            {
            }
            // On end of file or a missing file, the last offset reached is returned, and the
            // caller compares it with the target.
            return from;
        }
    }
}
