/*
 * Runs the program as a LocalSystem Windows service and keeps one worker process alive in the
 * active console session. Run hands the thread to the service control dispatcher, which calls
 * ServiceEntryPoint. ServiceEntryPoint registers Control, reports start-pending and then running,
 * and blocks on Supervise until Control cancels StopSignal on a stop or shutdown request.
 * Supervise polls once a second: it starts update installs in the background and restarts the
 * worker when it exits, when the console session changes or when access is disabled. State, Sc,
 * InstallAndStart and Stop are used from outside the service to register, configure, start and
 * stop it through the service manager and sc.exe.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalleLio.Windows;

/// <summary>LocalSystem service; the agent is supervised inside the console desktop.</summary>
internal static class MachineService
{
    /// <summary>
    /// Shared between Control, which cancels it on stop or shutdown, and Supervise, whose loop and
    /// delay end on that cancellation. It is never reset, so one process runs the service at most
    /// once.
    /// </summary>
    private static readonly CancellationTokenSource StopSignal = new();
    // Must stay rooted: SCM dispatches the service thread through this delegate.
    private static readonly ServiceMain MainCallback = ServiceEntryPoint;
    /// <summary>
    /// Kept in a static field for the same reason as MainCallback: native code calls it long after
    /// registration, so the delegate must not be collected.
    /// </summary>
    private static readonly ServiceHandler Handler = Control;
    /// <summary>
    /// Set once by ServiceEntryPoint, and every Status call reports through it, so Status only has
    /// effect after registration succeeded.
    /// </summary>
    private static nint statusHandle;

    /// <summary>
    /// A row of the dispatch table. Run ends the table with a default entry, which the dispatcher
    /// needs as its terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceEntry
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        public ServiceMain Main;
    }
    private delegate uint ServiceHandler(uint control, uint eventType, nint eventData, nint context);
    private delegate void ServiceMain(uint argc, nint argv);
    /// <summary>
    /// Mirrors the native SERVICE_STATUS field for field. It is passed by reference to
    /// SetServiceStatus and QueryServiceStatus, so the order of the seven uint fields must not
    /// change.
    /// </summary>
    private struct ServiceStatus
    {
        public uint Type, State, Accepted, Win32Exit, SpecificExit, Checkpoint, WaitHint;
    }

    [DllImport("advapi32.dll", EntryPoint = "StartServiceCtrlDispatcherW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartServiceCtrlDispatcherW([In] ServiceEntry[] table);

    [DllImport("advapi32.dll", EntryPoint = "RegisterServiceCtrlHandlerExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint RegisterServiceCtrlHandlerExW(string name, ServiceHandler handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetServiceStatus(nint handle, ref ServiceStatus status);

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Type 0x10 is a service in its own process. Only the running state (4) accepts stop and
    /// shutdown (1 | 4), and only stop-pending (3) asks for a 10-second wait hint. For example,
    /// Status(1, 1) reports stopped with Win32 exit code 1.
    /// </summary>
    private static void Status(uint state, uint code = 0)
    {
        var status = new ServiceStatus { Type = 0x10, State = state, Accepted = state == 4 ? 1u | 4u : 0, Win32Exit = code, WaitHint = state == 3 ? 10000u : 0 };
        SetServiceStatus(statusHandle, ref status);
    }

    /// <summary>
    /// Runs on a dispatcher thread, not the Supervise thread. For stop (1) or shutdown (5) it
    /// reports stop-pending first and then cancels StopSignal, so Supervise unwinds and
    /// ServiceEntryPoint reports stopped; every other control returns 0 and changes nothing.
    /// </summary>
    private static uint Control(uint control, uint eventType, nint eventData, nint context)
    {
        if (control is 1 or 5)
        {
            Status(3);
            StopSignal.Cancel();
        }
        return 0;
    }

    /// <summary>Starts the SCM dispatcher; called only with --machine-service.</summary>
    public static int Run()
    {
        MachineAccess.AssertSystem();
        // The name must match the one InstallAndStart registers through sc.exe and the one
        // ServiceEntryPoint registers its handler under.
        var table = new[] { new ServiceEntry { Name = "GalleLioHost", Main = MainCallback }, new ServiceEntry() };
        // StartServiceCtrlDispatcherW blocks until the service has stopped, so Run returns 0 only
        // after ServiceEntryPoint finishes. On failure the last Win32 error becomes the exit code.
        return StartServiceCtrlDispatcherW(table)
            ? 0
            : Marshal.GetLastWin32Error();
    }

    private static void ServiceEntryPoint(uint argc, nint argv)
    {
        statusHandle = RegisterServiceCtrlHandlerExW("GalleLioHost", Handler, nint.Zero);
        // Without a handle no status can be reported, so the thread just returns.
        if (statusHandle == nint.Zero) return;
        Status(2);
        uint exit = 0;
        try
        {
            // Runs while the service is still start-pending, so running is only reported after it
            // succeeds. A throw here skips Supervise and ends with exit code 1.
            MachineAccess.SecureDirectory();
            Status(4);
            // Blocks the service thread synchronously. Control still runs, because the dispatcher
            // calls it on another thread.
            Supervise(StopSignal.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            MachineAccess.Report(0, false, false, "Serviço interrompido: " + ex.Message);
            exit = 1;
        }
        finally { Status(1, exit); }
    }

    /// <summary>
    /// Local state carried between passes: worker, its job handle, and previous, the session the
    /// worker was started in. previous begins at uint.MaxValue, which matches no real session. The
    /// first timed update check falls 180000 ms (three minutes) after start.
    /// </summary>
    private static async Task Supervise(CancellationToken ct)
    {
        Process? worker = null;
        nint job = nint.Zero;
        uint previous = uint.MaxValue;
        long nextUpdateCheck = Environment.TickCount64 + 180_000;
        Task? updating = null;
        Updater.RelaunchAfterServiceUpdate();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool requestedUpdate = File.Exists(Updater.RequestPath);
                // Only one install runs at a time. While one is in progress, a request file is
                // left in place and picked up on a later pass.
                if (updating is null || updating.IsCompleted)
                {
                    if (requestedUpdate || Environment.TickCount64 >= nextUpdateCheck)
                    {
                        // Remote support can be in progress while the timer fires.
                        var status = !requestedUpdate ? MachineAccess.Status() : null;
                        // A null status counts as not connected, so a timed install proceeds. When
                        // Connected is true, nextUpdateCheck stays unchanged and the check repeats
                        // a second later.
                        if (requestedUpdate || status is not { Connected: true })
                        {
                            if (requestedUpdate)
                            {
                                // Deleted before the install so the same request does not start a
                                // second one. If deletion throws IOException, the file remains and
                                // triggers again after this install completes.
                                try { File.Delete(Updater.RequestPath); }
                                catch (IOException) { }
                            }
                            // Any install, requested or timed, moves the next timed check five
                            // hours out (5 × 3,600,000 ms).
                            nextUpdateCheck = Environment.TickCount64 + 5L * 3_600_000;
                            // Runs on the thread pool so supervision continues during the install.
                            // Failures other than cancellation are logged and swallowed.
                            updating = Task.Run(async () =>
                            {
                                try { await Updater.InstallFromServiceAsync(ct); }
                                catch (Exception ex) when (ex is not OperationCanceledException)
                                { DiagnosticLog.Error("Atualização automática", ex); }
                            });
                        }
                    }
                }
                uint console = SessionProcess.ConsoleSession;
                bool enabled = MachineAccess.Load()?.Enabled == true;
                // Tears down the worker when it has exited, when the console moved to another
                // session, or when access was disabled. Clearing worker lets the block below start
                // a fresh one on the same pass.
                if (worker is not null && (worker.HasExited || console != previous || !enabled))
                {
                    if (!worker.HasExited) worker.Kill(entireProcessTree: true);
                    worker.WaitForExit(5000);
                    worker.Dispose();
                    worker = null;
                    SessionProcess.CloseJob(job);
                    job = nint.Zero;
                }
                // uint.MaxValue means no session is attached to the console, and session 0 is
                // excluded. A failed start is reported and retried on the next pass.
                if (enabled && console is not uint.MaxValue and not 0 && worker is null)
                {
                    try
                    {
                        (worker, job) = SessionProcess.StartSystemWorker(console);
                        // Updated only after a successful start, so the comparison above always
                        // refers to the session of the current worker.
                        previous = console;
                    }
                    catch (Exception ex)
                    {
                        MachineAccess.Report(console, false, false, "Agente não iniciado: " + ex.Message);
                    }
                }
                // Cancellation during the delay throws OperationCanceledException, which the catch
                // below absorbs to end the loop.
                await Task.Delay(1000, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            SessionProcess.CloseJob(job);
            if (worker is not null)
            {
                if (!worker.HasExited)
                {
                    worker.Kill(entireProcessTree: true);
                    worker.WaitForExit(5000);
                }
                worker.Dispose();
            }
            // Reports against the last session a worker started in, or uint.MaxValue if none ever
            // started.
            MachineAccess.Report(previous, false, false, "Serviço parado.");
        }
    }

    /// <summary>
    /// Returns the service manager's state for GalleLioHost (1 stopped, 2 start-pending, 3
    /// stop-pending, 4 running). It returns 0 when the manager or service cannot be opened or the
    /// query fails, and callers treat 0 as not installed.
    /// </summary>
    public static uint State()
    {
        nint manager = OpenSCManagerW(null, null, 0x0001);
        if (manager == nint.Zero) return 0;
        try
        {
            nint service = OpenServiceW(manager, "GalleLioHost", 0x0004);
            if (service == nint.Zero) return 0;
            try { return QueryServiceStatus(service, out var status) ? status.State : 0; }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so quoting is applied per argument. Both output
    /// streams are read concurrently and discarded, which keeps the child from blocking on a full
    /// pipe.
    /// </summary>
    public static async Task<int> Sc(params string[] args)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)
            ?? throw new IOException("Não foi possível abrir o gerenciador do serviço.");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 30 seconds, WaitForExitAsync throws OperationCanceledException to the caller
        // instead of returning an exit code.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // A hung SCM is a local error, not evidence that no service exists.
        await process.WaitForExitAsync(timeout.Token);
        await Task.WhenAll(output, error);
        return process.ExitCode;
    }

    /// <summary>
    /// Registers the service only when State reports it missing, but always rewrites its path,
    /// start type and account, and starts it unless it is already running.
    /// </summary>
    public static async Task InstallAndStart()
    {
        string serviceExe = Path.Combine(AppContext.BaseDirectory, "GalleLio.InstalledHost.exe");
        if (!File.Exists(serviceExe)) throw new IOException("Executável do serviço ausente. Reinstale o pacote completo.");
        if (State() == 0)
        {
            // sc.exe takes each option name with its trailing '=' as one argument and the value as
            // the next. The executable path is quoted inside binPath.
            int created = await Sc("create", "GalleLioHost", "binPath=", "\"" + serviceExe + "\" --machine-service",
                "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "MG Connect — Acesso instalado");
            if (created != 0) throw new IOException($"Não foi possível registrar o serviço ({created}).");
            await Sc("description", "GalleLioHost",
                "MG Connect: acesso autorizado por ID e senha antes do login e na área segura. Configurável no aplicativo.");
            // Runs only on a fresh registration, and its exit code is ignored: restarts follow
            // after 5, 15 and 30 seconds, with the failure count reset after 86400 seconds.
            await Sc("failure", "GalleLioHost", "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/30000");
        }
        // Also runs on existing registrations, so a service pointing at another path or account is
        // brought back to this executable under LocalSystem.
        int configured = await Sc("config", "GalleLioHost", "binPath=", "\"" + serviceExe + "\" --machine-service", "start=", "auto", "obj=", "LocalSystem");
        if (configured != 0) throw new IOException($"Não foi possível configurar o serviço ({configured}).");
        if (State() != 4)
        {
            int started = await Sc("start", "GalleLioHost");
            // 1056 means the service is already running, for example when it started between
            // State() and this call.
            if (started != 0 && started != 1056)
                throw new IOException($"Não foi possível iniciar o serviço ({started}).");
        }
    }

    /// <summary>
    /// Polls every 200 ms, up to 100 times (about 20 seconds). State 1 (stopped) or 0 (gone or
    /// unreadable) counts as stopped, and the exit code of sc stop is ignored.
    /// </summary>
    public static async Task Stop()
    {
        if (State() == 0) return;
        await Sc("stop", "GalleLioHost");
        for (int i = 0; i < 100; i++)
        {
            if (State() <= 1) return;
            await Task.Delay(200);
        }
        throw new IOException("Serviço ainda está encerrando. Aguarde antes de continuar.");
    }
}
