/*
 * Chooses the process's role from its command-line switches. The machine-service, install-default
 * and start-up switches each do one job and end with an exit code. Any other run becomes the
 * per-user tray instance. A named Local mutex keyed by the user ID makes the first process the
 * owner, and later launches only signal the named show or exit events. The owner waits for those
 * events on pool threads, forwards them through the dispatcher to MainWindow.ShowPanel or
 * ExitApplication, and releases every handle in OnExit.
 */
using System.Windows;
using GalleLio.Core;

namespace GalleLio.Windows;

public partial class App : Application
{
    private Mutex? instance;
    private EventWaitHandle? show, shutdown;
    private RegisteredWaitHandle? showRegistration, shutdownRegistration;

    protected override async void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains("--machine-service") || e.Args.Contains("--machine-worker") ||
            e.Args.Contains("--remove-machine-service") || e.Args.Contains("--stop-machine-service") ||
            e.Args.Contains("--resume-machine-service"))
        {
            // No window opens in these modes, so explicit shutdown keeps the process alive through
            // the awaits. Each branch then ends with its own Shutdown code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (e.Args.Contains("--machine-service")) throw new InvalidOperationException("Use o executável separado do serviço instalado.");
                if (e.Args.Contains("--machine-worker")) throw new InvalidOperationException("Use o executável separado do agente instalado.");
                if (e.Args.Contains("--stop-machine-service"))
                {
                    await MachineService.Stop();
                    Current.Shutdown(0);
                }
                else if (e.Args.Contains("--resume-machine-service"))
                {
                    // Any state other than 0 re-secures the directory, and the service is
                    // reinstalled and started only if machine access is enabled. State 0 just
                    // exits.
                    if (MachineService.State() != 0)
                    {
                        MachineAccess.SecureDirectory();
                        if (MachineAccess.Enabled) await MachineService.InstallAndStart();
                    }
                    Current.Shutdown(0);
                }
                else
                {
                    await MachineAccess.RemoveService();
                    Current.Shutdown(0);
                }
            }
            catch (Exception error)
            {
                // The report is best effort, and its own exception is swallowed so that exit code
                // 1 is still returned.
                try { MachineAccess.Report(0, false, false, error.Message); } catch { }
                Current.Shutdown(1);
            }
            return;
        }

        string userId = WindowsStartup.UserId;
        if (e.Args.Contains("--install-defaults"))
        {
            // O cadastro é opcional e seu erro nunca falha a instalação.
            try
            {
                HostPreferences.Load().PreserveAutomaticAccess().Save();
                // A failed registration shows a note only in an interactive session, and
                // installation still exits with 0.
                try { await LicensingApi.Install(MachineIdentity.Read(), RelayAddress.Endpoint); }
                catch (Exception) { if (Environment.UserInteractive) MessageBox.Show("O teste será registrado ao conectar ao servidor. Receber suporte não exige cadastro."); }
                Current.Shutdown(0);
            }
            catch (Exception error)
            {
                if (Environment.UserInteractive) MessageBox.Show("Não foi possível aplicar as configurações de instalação: " + error.Message);
                else DiagnosticLog.Error("Instalação silenciosa", error);
                Current.Shutdown(1);
            }
            return;
        }
        if (e.Args.Contains("--enable-startup") || e.Args.Contains("--disable-startup"))
        {
            try
            {
                bool enable = e.Args.Contains("--enable-startup");
                WindowsStartup.Configure(enable);
                HostPreferences.Load().WithWindowsStartup(enable).Save();
                Current.Shutdown(0);
            }
            catch (Exception error)
            {
                MessageBox.Show("Não foi possível configurar inicialização: " + error.Message);
                Current.Shutdown(1);
            }
            return;
        }
        // All three named objects are created before the --shutdown check, so that switch can
        // signal the running instance.
        instance = new Mutex(true, @"Local\GalleLio.Instance." + userId, out bool firstInstance);
        show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\GalleLio.Show." + userId);
        shutdown = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\GalleLio.Exit." + userId);

        if (e.Args.Contains("--shutdown"))
        {
            // Owning the mutex means no instance was running, so there is nothing to stop.
            if (firstInstance)
            {
                Current.Shutdown();
                return;
            }
            shutdown.Set();
            bool released;
            // The process waits up to 20 seconds for the running instance to release the mutex as
            // it exits. An abandoned mutex counts as released, and a timeout exits with code 2.
            try { released = instance.WaitOne(TimeSpan.FromSeconds(20)); }
            catch (AbandonedMutexException) { released = true; }
            Current.Shutdown(released ? 0 : 2);
            return;
        }

        if (!firstInstance)
        {
            // A plain second launch brings the existing panel forward. A --tray launch only exits.
            if (!e.Args.Contains("--tray")) show.Set();
            Current.Shutdown();
            return;
        }

        DiagnosticLog.Stage("aplicativo iniciado");
        DispatcherUnhandledException += (_, error) =>
        {
            DiagnosticLog.Error("falha na interface", error.Exception);
            // Marking UI exceptions handled keeps the dispatcher running after they are logged,
            // and MainWindow then gets a chance to recover.
            error.Handled = true;
            if (MainWindow is MainWindow receiver) receiver.RecoverFromError();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            DiagnosticLog.Error("falha fatal", error.ExceptionObject as Exception ?? new Exception("Falha desconhecida."));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, error) =>
        {
            DiagnosticLog.Error("tarefa não observada", error.Exception);
            error.SetObserved();
        };

        base.OnStartup(e);
        MainWindow window = new();
        MainWindow = window;
        // EnsureHandle creates the native window without showing it, so a tray-only start still
        // has a real window.
        _ = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
        // executeOnlyOnce is false and the events reset automatically, so every Set queues one
        // more call on the UI thread.
        showRegistration = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => _ = Dispatcher.BeginInvoke(window.ShowPanel), null, Timeout.Infinite, false);
        shutdownRegistration = ThreadPool.RegisterWaitForSingleObject(shutdown, (_, _) => _ = Dispatcher.BeginInvoke(window.ExitApplication), null, Timeout.Infinite, false);
        if (!e.Args.Contains("--tray")) window.ShowPanel();
        await window.InitializeBackgroundAsync();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // MainWindow is prepared before WPF continues with the logoff or shutdown.
        if (MainWindow is MainWindow window) window.PrepareSystemExit();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        showRegistration?.Unregister(null);
        shutdownRegistration?.Unregister(null);
        show?.Dispose();
        shutdown?.Dispose();
        // ReleaseMutex throws ApplicationException when this process does not own the mutex, as in
        // a second launch, so that case is ignored. The owner's release is what a --shutdown
        // launch waits for.
        try { instance?.ReleaseMutex(); } catch (ApplicationException) { }
        instance?.Dispose();
        base.OnExit(e);
    }

}
