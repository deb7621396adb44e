/*
 * The app's window, kept in the tray while closed. Its sidebar holds this computer's installed
 * access (fixed ID, permanent password, state), the technician's account and logo, the rooms and
 * the connection by ID, the session's clipboard, files and tools, the transfer rows and updates;
 * the rest shows the remote screen and takes the input sent to it. Holds the view model of one
 * file transfer and the update workflow. TransferItem folds each
 * progress packet into its byte counts, state and direction, keeps a smoothed speed, and reports
 * every property as changed so all bindings refresh together. Updater downloads the installer
 * through UpdateChannel. For the signed-in user it verifies the installer and launches it
 * elevated. From the service it closes the app in the console session, runs the installer
 * silently, and leaves a marker so the app can be reopened afterwards.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Forms=System.Windows.Forms;
using GalleLio.Core;
using Clipboard=System.Windows.Clipboard;
using WinPoint=System.Windows.Point;
using Drawing=System.Drawing;
using Media=System.Windows.Media;
using Controls=System.Windows.Controls;
using Animation=System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace GalleLio.Windows;


public partial class MainWindow : Window
{
  private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalleLio");
  private static string RoomsPath => Path.Combine(Folder, "salas.json");
  private readonly SavedConnectionPasswords passwords = new(Path.Combine(Folder, "senhas.json"), WindowsIdentityProtection.Protect, WindowsIdentityProtection.Unprotect);
  private readonly Forms.NotifyIcon tray = new() { Icon = Drawing.SystemIcons.Application, Text = "GalleLio", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
  private readonly System.Windows.Threading.DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(5) };
  private readonly System.Collections.ObjectModel.ObservableCollection<TransferItem> transfers = [];
  private readonly ScreenView view = new();
  private readonly AudioPlayer audio = new();
  private readonly SidebarMotion sidebar;
  /// <summary>Set when the app really ends; until then closing the window only hides it in the tray.</summary>
  private bool exiting, sidebarOpen = true;
  private LoginResult? login;
  // The session: its wire, what stops it, its clipboard and queues, the monitor binding of the
  // last update (echoed in pointer packets), and the names the host saved the sent files under.
  private Wire? wire;
  private CancellationTokenSource? sessionStop;
  private ClipboardSession? clipboard;
  private OutgoingTransfers? outgoing;
  private OrderedInputSender? input;
  private string monitorId = "";
  private readonly Dictionary<string, string> sentFiles = [];
  // Sent files cancelled by their rows, and the one being sent now.
  private readonly HashSet<string> cancelledFiles = [];
  private string? activeFile;
  /// <summary>The session's licence, given back when it ends.</summary>
  private (string Token, LicenseLease Lease)? license;
  /// <summary>Set when this session's sound output failed: the sound stays off, the session goes on.</summary>
  private bool soundFailed;

  public MainWindow()
  {
    InitializeComponent();
    sidebar = new SidebarMotion(width => Sidebar.Width = width);
    Transfers.ItemsSource = transfers;
    Tools.ItemsSource = SessionAssistant.Tools.Keys;
    tray.DoubleClick += (_, _) => ShowPanel();
    tray.ContextMenuStrip!.Items.Add("Abrir", null, (_, _) => ShowPanel());
    tray.ContextMenuStrip.Items.Add("Sair", null, (_, _) => ExitApplication());
    Closing += (_, e) => { if (exiting) return; e.Cancel = true; Hide(); };
    Closed += (_, _) => { refresh.Stop(); Disconnect(); sidebar.Dispose(); audio.Dispose(); tray.Dispose(); };
    refresh.Tick += (_, _) => ShowAccess();
    Loaded += (_, _) => WindowWorkArea.Fit(this, 720);
    DpiChanged += (_, _) => WindowWorkArea.Fit(this, 720);
    VersionText.Text = "Versão " + Updater.CurrentText;
  }

  public void ShowPanel()
  {
    Show();
    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
    Activate();
  }

  public void ExitApplication()
  {
    exiting = true;
    Close();
    Application.Current.Shutdown();
  }

  /// <summary>Windows is signing out or shutting down: let the window close for real.</summary>
  public void PrepareSystemExit() => exiting = true;

  /// <summary>After an interface fault was logged: the window stays usable and says so.</summary>
  public void RecoverFromError() => Feedback.Text = "Algo falhou nesta janela e foi registrado no log. Tente novamente.";

  /// <summary>Work that follows the start without holding it: the installed access's state, the saved sign-in and the update check.</summary>
  public async Task InitializeBackgroundAsync()
  {
    ShowAccess();
    refresh.Start();
    if (SavedTechnicianLogin.Load() is { } saved)
      try { login = await LicensingApi.Resume(saved.Secret, MachineIdentity.Read(), RelayAddress.Endpoint); ShowAccount(); }
      catch (LicensingException error) { SavedTechnicianLogin.Clear(); Feedback.Text = error.Message; }
      catch (Exception error) when (error is IOException or HttpRequestException or TaskCanceledException) { DiagnosticLog.Error("Retomar login", error); }
    try { if (await Updater.CheckAsync(CancellationToken.None) is { } update) Feedback.Text = $"Atualização {update.Version} disponível."; }
    catch (Exception error) when (error is IOException or HttpRequestException or TaskCanceledException or InvalidDataException) { DiagnosticLog.Error("Verificar atualização", error); }
  }

  /// <summary>Runs a click's work and shows its failure, so no click can stop the app.</summary>
  private async void Run(Func<Task> work)
  {
    try { await work(); }
    catch (Exception error) when (error is not OutOfMemoryException) { Feedback.Text = error.Message; }
  }

  // This computer -------------------------------------------------------------------------------

  private void ShowAccess()
  {
    var status = MachineAccess.Status();
    AccessState.Text = !MachineAccess.Enabled ? "Acesso instalado desativado."
      : status is null ? "Acesso instalado ativado; aguardando o serviço."
      : status.Message;
  }

  private void ShowId_Click(object sender, RoutedEventArgs e)
  {
    if (MachineAccess.Load()?.DeviceId is not { } id) { Feedback.Text = "Ative o acesso instalado para este computador receber seu ID fixo."; return; }
    new AccessCodeWindow(string.Join(' ', id.Chunk(3).Select(group => new string(group)))) { Owner = this }.ShowDialog();
  }

  /// <summary>Needs the app opened as administrator: the service and its folder belong to the system.</summary>
  private void EnableAccess_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    var credential = UnattendedPassword.Create(AccessPassword.Password);
    AccessPassword.Clear();
    var previous = MachineAccess.Load();
    MachineAccess.SecureDirectory();
    // A new nonce makes a running worker start again with the new password.
    MachineAccess.Save(new MachineAccessSettings(true, credential, WindowsStartup.UserId, previous?.DeviceId, Guid.NewGuid().ToString("N"), previous?.ClipboardEnabled ?? true));
    await MachineService.InstallAndStart();
    HostPreferences.Load().PreserveAutomaticAccess().Save();
    Feedback.Text = "Acesso instalado ativado. O ID fixo aparece assim que o serviço iniciar.";
    ShowAccess();
  });

  private void DisableAccess_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    await MachineAccess.RemoveService();
    HostPreferences.Load().PreserveAutomaticAccess().Save();
    Feedback.Text = "Acesso instalado desativado.";
    ShowAccess();
  });

  // The technician's account -------------------------------------------------------------------

  private void ShowAccount()
  {
    AccountState.Text = login is null ? "Sem conta conectada." : $"{login.Profile.Name} ({login.Profile.Email})";
    AccountButton.Content = login is null ? "Entrar" : "Sair";
    // Only a plan that allows it shows its own logo.
    Logo.Source = login is not null && PaidFeatures.CanCustomizeLogo(login.Profile, login.Profile.ServerTime) ? BrandLogoStore.Load(login.Profile.Id) : null;
  }

  private void Account_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    if (login is null) { SignIn(); return; }
    if (SavedTechnicianLogin.Load() is { } saved) await LicensingApi.Forget(saved.Secret, MachineIdentity.Read(), RelayAddress.Endpoint);
    SavedTechnicianLogin.Clear();
    login = null;
    ShowAccount();
  });

  /// <summary>The account window; false when the technician did not sign in.</summary>
  private bool SignIn()
  {
    var window = new AccountWindow(MachineIdentity.Read(), SavedTechnicianLogin.Load()?.Email) { Owner = this };
    if (window.ShowDialog() != true) return false;
    login = window.Result;
    // Without "Manter conectado", an older saved sign-in is not resumed at the next start either.
    if (login.RefreshToken is { } secret) new SavedTechnicianLogin(login.Profile.Email, secret).Save();
    else SavedTechnicianLogin.Clear();
    ShowAccount();
    return true;
  }

  private void Logo_Click(object sender, RoutedEventArgs e) => Run(() =>
  {
    var profile = login?.Profile ?? throw new InvalidOperationException("Entre na sua conta para trocar a logomarca.");
    var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Imagens (*.png;*.jpg)|*.png;*.jpg;*.jpeg" };
    if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
    BrandLogoStore.Save(profile, BrandLogoStore.Read(dialog.FileName));
    ShowAccount();
    return Task.CompletedTask;
  });

  private void ResetLogo_Click(object sender, RoutedEventArgs e) => Run(() =>
  {
    BrandLogoStore.Reset(login?.Profile ?? throw new InvalidOperationException("Entre na sua conta para trocar a logomarca."));
    ShowAccount();
    return Task.CompletedTask;
  });

  // Connecting ----------------------------------------------------------------------------------

  private void Rooms_Click(object sender, RoutedEventArgs e)
  {
    var rooms = new RoomsWindow(RoomsPath) { Owner = this };
    if (rooms.ShowDialog() == true && rooms.SelectedComputer is { } computer) Run(() => ConnectAsync(computer.DeviceId, computer.Name, rooms.SelectedRoomId));
  }

  private void ConnectId_Click(object sender, RoutedEventArgs e) => Run(() => ConnectAsync(RemoteId.Text, "Computador " + RemoteId.Text.Trim(), null));

  /// <summary>
  /// Giving support needs the technician's account and a licence lease for the computer. A
  /// computer of a room is checked against the fingerprint the room keeps (remembered at the
  /// first connection); a saved password only goes to the computer it was saved for.
  /// </summary>
  private async Task ConnectAsync(string deviceId, string name, string? roomId)
  {
    if (wire is not null) throw new InvalidOperationException("Desconecte a sessão atual antes de conectar a outro computador.");
    deviceId = DeviceIdentity.NormalizeId(deviceId);
    if (login is null && !SignIn()) return;
    var account = login!;
    var saved = passwords.Get(deviceId);
    var ask = new ConnectionPasswordWindow(name, saved) { Owner = this };
    if (ask.ShowDialog() != true) return;
    string? password = ask.ConnectionPassword.Length > 0 ? ask.ConnectionPassword : null, fingerprint = null;
    (string Token, LicenseLease Lease) held = (account.Token, await LicensingApi.Acquire(account.Token, MachineIdentity.Read(), deviceId, RelayAddress.Endpoint));
    var stop = new CancellationTokenSource();
    Feedback.Text = password is null ? "Aguardando a permissão de quem está no computador…" : "Conectando…";
    Wire connected;
    try
    {
      connected = await DesktopChannel.JoinAsync(deviceId, password, account.Profile.Name, pin =>
      {
        fingerprint = pin;
        if (roomId is not null) new RoomStore(RoomsPath).RememberFingerprint(roomId, deviceId, pin);
        if (password is not null && password == saved?.Password && !string.Equals(saved.Fingerprint, pin, StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("A identidade deste computador mudou. Confirme com o cliente antes de usar a senha salva.");
      }, stop.Token, RelayAddress.Endpoint, held.Token, held.Lease.Id);
    }
    catch { stop.Dispose(); _ = ReleaseAsync(held); throw; }
    if (password is not null)
    {
      if (ask.RememberPassword) passwords.Save(deviceId, password, fingerprint!);
      else passwords.Remove(deviceId);
    }
    StartSession(connected, stop, held);
    Feedback.Text = "Conectado a " + name + ".";
    if (roomId is null && !new RoomStore(RoomsPath).Load().Any(room => room.Computers!.Any(c => c.DeviceId == deviceId)))
      new SaveDeviceWindow(RoomsPath, deviceId, name, fingerprint!) { Owner = this }.ShowDialog();
  }

  // The session ---------------------------------------------------------------------------------

  private void StartSession(Wire connected, CancellationTokenSource stop, (string Token, LicenseLease Lease) held)
  {
    wire = connected;
    sessionStop = stop;
    license = held;
    soundFailed = false;
    outgoing = new OutgoingTransfers(stop.Token);
    clipboard = new ClipboardSession(connected, new WpfClipboard(Dispatcher), outgoing, Path.Combine(Folder, "Sessao"), stop.Token, packet => Dispatcher.InvokeAsync(() => Row(packet)));
    // A file received from the remote clipboard opens where it was saved.
    clipboard.IncomingFinished += (name, path) =>
    {
      if (path is not null) Dispatcher.InvokeAsync(() => transfers.FirstOrDefault(row => row.Name == ClipboardSession.RowName(name) && row.Direction == "Recebendo" && !row.IsFinished)?.SetLocation(path));
    };
    input = new OrderedInputSender(packet => connected.SendAsync(packet, stop.Token));
    SessionTools.IsEnabled = true;
    sidebarOpen = false;
    sidebar.MoveTo(76);
    Screen.Focus();
    _ = Task.Run(() => ReadAsync(connected, clipboard, stop.Token));
    _ = KeepLicenseAsync(connected, held, stop.Token);
  }

  /// <summary>
  /// Renews the session's licence at half of the lease's term while the session runs; a passing
  /// network fault is tried again at the next beat, and a refusal ends the session with its message.
  /// </summary>
  private async Task KeepLicenseAsync(Wire connected, (string Token, LicenseLease Lease) held, CancellationToken ct)
  {
    var period = TimeSpan.FromSeconds(Math.Max(10, (held.Lease.Expires - RelayConnection.ServerNow()).TotalSeconds / 2));
    try
    {
      while (true)
      {
        await Task.Delay(period, ct);
        try { if (!await LicensingApi.Heartbeat(held.Token, held.Lease.Id, RelayAddress.Endpoint, ct)) throw new IOException("A licença desta sessão não foi renovada."); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { DiagnosticLog.Error("Renovar licença", error); }
      }
    }
    catch (IOException error) { if (wire == connected) { Disconnect(); Feedback.Text = error.Message; } }
    catch (OperationCanceledException) { }
  }

  /// <summary>Gives a licence back; when that fails, the lease lapses on its own.</summary>
  private static async Task ReleaseAsync((string Token, LicenseLease Lease) held)
  {
    try { await LicensingApi.Release(held.Token, held.Lease.Id, RelayAddress.Endpoint); }
    catch (Exception error) when (error is IOException or HttpRequestException or TaskCanceledException) { DiagnosticLog.Error("Liberar licença", error); }
  }

  /// <summary>Every packet of the host until the channel closes; painting happens on the UI thread.</summary>
  private async Task ReadAsync(Wire connected, ClipboardSession session, CancellationToken ct)
  {
    try
    {
      while (true)
      {
        var packet = await connected.ReadAsync(ct);
        switch (packet.Kind)
        {
          case ScreenUpdate.Kind:
            var decoded = ScreenView.Decode(packet.Data!);
            bool refresh = await Dispatcher.InvokeAsync(() => { monitorId = decoded.Update.MonitorId; var full = view.Paint(Screen, decoded); Stats.Text = view.Stats; return full; });
            await connected.SendAsync(new Packet(ScreenUpdate.AckKind), ct);
            if (refresh) await connected.SendAsync(new Packet(ScreenUpdate.RefreshKind), ct);
            break;
          case "audio":
            if (soundFailed) break;
            var samples = new short[(packet.Data!.Length - 4) / 2];
            Buffer.BlockCopy(packet.Data, 4, samples, 0, samples.Length * 2);
            // No sound output silences the sound, not the session.
            try { audio.Play(samples, BitConverter.ToInt32(packet.Data, 0)); }
            catch (IOException error) { soundFailed = true; DiagnosticLog.Error("Som da sessão", error); }
            break;
          case "status": _ = Dispatcher.InvokeAsync(() => Feedback.Text = packet.Text); break;
          // The host's rows say receiving for what this side sends, and the reverse.
          case "transfer": _ = Dispatcher.InvokeAsync(() => Row(packet with { Code = packet.Code == 2 ? 1 : packet.Code == 1 ? 2 : 0 })); break;
          case "file_done":
            _ = Dispatcher.InvokeAsync(() => { sentFiles[packet.Text!] = packet.Name!; Row(new Packet("transfer", "Concluído", null, null, 0, null, 0, 0, 1, false, packet.Text)); });
            break;
          case "file_error" or "file_cancel":
            _ = Dispatcher.InvokeAsync(() => { Row(new Packet("transfer", packet.Kind == "file_error" ? "Falhou" : "Cancelado", null, null, 0, null, 0, 0, 1, false, packet.Text)); if (packet.Name is not null) Feedback.Text = packet.Name; });
            break;
          default: await session.HandleAsync(packet); break;
        }
      }
    }
    catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or System.Text.Json.JsonException or ObjectDisposedException) { }
    finally { _ = Dispatcher.InvokeAsync(() => { if (wire == connected) { Disconnect(); Feedback.Text = "Sessão encerrada."; } }); }
  }

  private void Disconnect()
  {
    if (wire is null) return;
    sessionStop!.Cancel();
    clipboard!.Dispose();
    wire.Dispose();
    sessionStop.Dispose();
    if (license is { } held) _ = ReleaseAsync(held);
    wire = null; clipboard = null; outgoing = null; input = null; sessionStop = null; license = null;
    view.Clear(Screen);
    Screen.Source = null;
    Stats.Text = "";
    SessionTools.IsEnabled = false;
    sidebarOpen = true;
    sidebar.MoveTo(270);
  }

  private void Disconnect_Click(object sender, RoutedEventArgs e) => Disconnect();

  private void Sidebar_Click(object sender, RoutedEventArgs e) => sidebar.MoveTo((sidebarOpen = !sidebarOpen) ? 270 : 76);

  private void Mute_Click(object sender, RoutedEventArgs e) => audio.Muted = Mute.IsChecked == true;

  /// <summary>Adds or updates the row of a transfer, by its id.</summary>
  private void Row(Packet packet)
  {
    if (packet.Kind is not ("transfer" or "progress") || packet.Id is null) { if (packet.Kind == "status") Feedback.Text = packet.Text; return; }
    var item = transfers.FirstOrDefault(row => row.Id == packet.Id);
    if (item is null) transfers.Insert(0, item = new TransferItem(packet.Id) { TechnicianSession = true });
    // A finished row stays as it ended: a late progress packet can't rewrite it.
    else if (item.IsFinished) return;
    item.Update(packet);
  }

  // Input: pointer positions travel as fractions of the frame, with the frame's monitor binding.

  private Packet Pointer(string kind, MouseEventArgs e, int code = 0, bool pressed = false)
  {
    var at = e.GetPosition(Screen);
    return new Packet(kind, null, null, null, 0, null, Math.Clamp(at.X / Math.Max(1, Screen.ActualWidth), 0, 1), Math.Clamp(at.Y / Math.Max(1, Screen.ActualHeight), 0, 1), code, pressed, monitorId);
  }

  private void Screen_MouseMove(object sender, MouseEventArgs e) { if (Screen.Source is not null) _ = input?.Enqueue(Pointer("input_move", e)); }

  private void Screen_MouseButton(object sender, MouseButtonEventArgs e)
  {
    if (Screen.Source is null || input is null) return;
    int code = e.ChangedButton switch { MouseButton.Left => 1, MouseButton.Right => 2, MouseButton.Middle => 3, _ => 0 };
    if (code == 0) return;
    Screen.Focus();
    if (e.ButtonState == MouseButtonState.Pressed) Screen.CaptureMouse(); else Screen.ReleaseMouseCapture();
    _ = input.Enqueue(Pointer("input_button", e, code, e.ButtonState == MouseButtonState.Pressed));
    e.Handled = true;
  }

  private void Screen_MouseWheel(object sender, MouseWheelEventArgs e) { if (Screen.Source is not null) _ = input?.Enqueue(Pointer("input_wheel", e, e.Delta)); }

  private void Window_Key(object sender, KeyEventArgs e)
  {
    if (input is null || !Screen.IsKeyboardFocused) return;
    var key = e.Key == Key.System ? e.SystemKey : e.Key;
    _ = input.Enqueue(new Packet("input_key", null, null, null, 0, null, 0, 0, KeyInterop.VirtualKeyFromKey(key), e.IsDown, null));
    e.Handled = true;
  }

  // Clipboard, files and tools -------------------------------------------------------------------

  /// <summary>Folders go as an offer the other side pastes when it wants; text and files go at once.</summary>
  private void PushClipboard_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    var session = clipboard ?? throw new InvalidOperationException("Conecte a um computador primeiro.");
    if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList().Cast<string>().ToArray() is var paths && paths.Any(Directory.Exists))
    {
      await session.OfferAsync(paths, await Task.Run(() => ClipboardManifest.Build(paths, CancellationToken.None)));
      Feedback.Text = "Cópia oferecida: cole no computador remoto.";
    }
    else Feedback.Text = await session.PushAsync() ? "Cópia enviada ao computador remoto." : "Nada foi enviado.";
  });

  private void PullClipboard_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    var content = await (clipboard ?? throw new InvalidOperationException("Conecte a um computador primeiro.")).PullAsync();
    var local = new WpfClipboard(Dispatcher);
    if (content.Files is { Length: > 0 } files) await local.SetFilesAsync(files, CancellationToken.None);
    else await local.SetTextAsync(content.Text ?? "", CancellationToken.None);
    Feedback.Text = "Cópia remota pronta para colar aqui.";
  });

  private void SendFiles_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    if (wire is not { } connected || outgoing is null) throw new InvalidOperationException("Conecte a um computador primeiro.");
    var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
    if (dialog.ShowDialog(this) != true) return;
    var queue = outgoing;
    var files = dialog.FileNames.Select(path => (Path: path, Id: Guid.NewGuid().ToString("N"))).ToArray();
    foreach (var (path, id) in files)
    {
      sentFiles[id] = "";
      Row(new Packet("transfer", "Na fila", null, Path.GetFileName(path), new FileInfo(path).Length, null, 0, 0, 1, false, id));
    }
    foreach (var (path, id) in files)
    {
      // A row cancelled while queued is skipped; one cancelled while sent stops that file alone.
      if (cancelledFiles.Contains(id)) continue;
      bool started = false;
      try
      {
        await queue.RunAsync(async token =>
        {
          activeFile = id; started = true;
          try { await FileStore.SendFileAsync(connected, path, token, progress => Dispatcher.InvokeAsync(() => Row(progress with { Code = 1 })), "file", id); }
          finally { activeFile = null; }
        });
      }
      catch (OperationCanceledException) when (cancelledFiles.Contains(id)) { }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException)
      {
        Row(new Packet("transfer", "Falhou", null, null, 0, null, 0, 0, 1, false, id));
        Feedback.Text = error.Message;
        // The host's receiver would stay mid-file and refuse the next ones: file_cancel frees it.
        if (started) await connected.SendAsync(new Packet("file_cancel") { Id = id });
      }
    }
  });

  private void CancelTransfer_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    if ((sender as FrameworkElement)?.DataContext is not TransferItem item || wire is not { } connected) return;
    if (sentFiles.ContainsKey(item.Id))
    {
      cancelledFiles.Add(item.Id);
      if (activeFile != item.Id) { Row(new Packet("transfer", "Cancelado", null, null, 0, null, 0, 0, 1, false, item.Id)); return; }
      // The host drops the partial file and answers file_cancel.
      outgoing?.Cancel();
      await connected.SendAsync(new Packet("file_cancel") { Id = item.Id });
    }
    else if (clipboard is not null) await clipboard.CancelFileAsync(item.Id);
  });

  private void OpenLocation_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    if ((sender as FrameworkElement)?.DataContext is not TransferItem item) return;
    if (item.OpensRemote && wire is { } connected && sentFiles.TryGetValue(item.Id, out var saved) && saved.Length > 0)
      await connected.SendAsync(new Packet("open_location", saved));
    else if (item.LocalPath is { } local)
      using (Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{local}\""))) { }
  });

  private void Tool_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    if (wire is not { } connected || Tools.SelectedItem is not string tool) throw new InvalidOperationException("Escolha uma ferramenta.");
    await connected.SendAsync(new Packet("tool", tool));
  });

  // Updates ---------------------------------------------------------------------------------------

  /// <summary>With the service installed, it installs the update itself; otherwise this user does, with elevation.</summary>
  private void Update_Click(object sender, RoutedEventArgs e) => Run(async () =>
  {
    var info = await Updater.CheckAsync(CancellationToken.None);
    if (info is null) { Feedback.Text = "Você já tem a versão mais recente."; return; }
    if (MachineService.State() != 0)
    {
      Updater.RequestServiceUpdate();
      Feedback.Text = $"O serviço instalará a versão {info.Version} em instantes.";
      return;
    }
    await Updater.InstallInteractiveAsync(info, (done, total) => Dispatcher.InvokeAsync(() => Feedback.Text = $"Baixando a versão {info.Version}: {done * 100 / Math.Max(1, total)}%"), CancellationToken.None);
    ExitApplication();
  });

  /// <summary>The technician's clipboard for the session, always touched on the window's thread.</summary>
  private sealed class WpfClipboard(System.Windows.Threading.Dispatcher dispatcher) : IClipboardAgent
  {
    public Task<ClipboardContent> ReadAsync(CancellationToken ct) => dispatcher.InvokeAsync(() => Clipboard.ContainsFileDropList()
      ? new ClipboardContent(Files: Clipboard.GetFileDropList().Cast<string>().ToArray())
      : new ClipboardContent(Clipboard.ContainsText() ? Clipboard.GetText() : null)).Task;
    public Task SetTextAsync(string text, CancellationToken ct) => dispatcher.InvokeAsync(() => Clipboard.SetText(text)).Task;
    public Task SetFilesAsync(string[] paths, CancellationToken ct) => dispatcher.InvokeAsync(() =>
    {
      var list = new System.Collections.Specialized.StringCollection();
      list.AddRange(paths);
      Clipboard.SetFileDropList(list);
    }).Task;
  }
}

public sealed class TransferItem : INotifyPropertyChanged
{
  /// <summary>
  /// A monotonic clock in seconds, so speed samples are not affected by wall-clock changes.
  /// </summary>
  private readonly Func<double> clock = () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
  private double sampledAt, sampledBytes, speed; private bool sampling;
  public bool IsFinished => State is "Concluído" or "Cancelado" or "Falhou";
  /// <summary>
  /// Time left is the missing bytes divided by the smoothed speed; until the first speed sample
  /// exists, a calculating message is shown.
  /// </summary>
  public string Timing => State switch
  {
    "Na fila" => "Aguardando",
    "Verificando" => "Verificando integridade…",
    "Cancelando" => "Cancelando…",
    "Concluído" or "Cancelado" or "Falhou" => "",
    _ => speed > 0 ? Format(speed) + "/s • " + Remaining(Math.Max(0, Total - Bytes) / speed) + " restantes" : "Calculando tempo restante…"
  };
  /// <summary>
  /// Capped at one year and rounded up. For example, 3725 s gives "1h 02min", 61 s gives "1min
  /// 01s", and anything under one second shows as "1s".
  /// </summary>
  private static string Remaining(double seconds)
  {
    seconds = Math.Min(seconds, 365L * 24 * 60 * 60);
    var time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
    return time.TotalHours >= 1 ? ((int)time.TotalHours) + "h " + time.Minutes.ToString("00") + "min" :
      time.TotalMinutes >= 1 ? ((int)time.TotalMinutes) + "min " + time.Seconds.ToString("00") + "s" :
      Math.Max(1, time.Seconds) + "s";
  }
  public string? LocalPath { get; private set; }
  public bool TechnicianSession { get; set; }
  public bool OpensRemote => TechnicianSession && Direction == "Enviando";
  public string OpenLocationCaption => OpensRemote ? "Abrir no remoto ↗" : TechnicianSession ? "Abrir no técnico ↗" : "Abrir local ↗";
  public bool CanOpenLocation => OpensRemote ? State == "Concluído" : LocalPath != null;
  public void SetLocation(string path) { LocalPath = path; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
  public string Id { get; } public string Name { get; private set; } = ""; public string State { get; private set; } = "Na fila";
  public string Direction { get; private set; } = ""; public double Bytes { get; private set; } public long Total { get; private set; }
  /// <summary>
  /// With an unknown total (0), the bar stays empty until the state becomes Concluído and then
  /// shows full.
  /// </summary>
  public double Percent => Total == 0 ? (State == "Concluído" ? 100 : 0) : Math.Clamp(Bytes / Total * 100, 0, 100);
  public string Detail => Direction + " • " + State + " • " + Percent.ToString("0") + "%";
  public string Amount => Format(Bytes) + " / " + Format(Total);
  public bool CanCancel => State is not ("Concluído" or "Cancelado" or "Falhou" or "Cancelando");
  public event PropertyChangedEventHandler? PropertyChanged;
  public TransferItem(string id) => Id = id;
  public void Update(Packet packet)
  {
    Name=packet.Name??Name;
    if(packet.Size>0)Total=packet.Size;
    // X is taken when it is positive or when the packet reports an active transfer, so an active
    // transfer can report 0 bytes while other packets leave the count unchanged.
    if(packet.X>0 || packet.Text is "Enviando" or "Recebendo")Bytes=packet.X;
    double now=clock();
    if(packet.Text is "Enviando" or "Recebendo")
    {
      // Sampling restarts when it is off or the count went backwards; otherwise speed updates only
      // after at least 0.5 s. For example, 1,000,000 more bytes in 0.5 s is 2,000,000 B/s, so a
      // speed of 1,000,000 becomes 0.7·1,000,000 + 0.3·2,000,000 = 1,300,000.
      if(!sampling || Bytes<sampledBytes) { sampling=true; sampledAt=now; sampledBytes=Bytes; speed=0; }
      else if(now-sampledAt>=.5)
      {
        double instantaneous=Math.Max(0, Bytes-sampledBytes)/(now-sampledAt);
        speed=speed==0 ? instantaneous : speed*.7+instantaneous*.3;
        sampledAt=now; sampledBytes=Bytes;
      }
    }
    State=packet.Text??State;
    // A completed transfer shows its full total even if the last progress packet fell short.
    if(State=="Concluído")Bytes=Total;
    // Code 2 means receiving, any other non-zero code means sending, and 0 leaves the direction
    // unchanged.
    if(packet.Code!=0)Direction=packet.Code==2?"Recebendo":"Enviando";
    // A null property name tells the bindings that every property may have changed.
    PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));
  }
  /// <summary>
  /// Sizes below 1 MB are shown in KB, so even a few bytes show as 0.0 KB.
  /// </summary>
  private static string Format(double bytes) => bytes>=1_073_741_824?(bytes/1073741824).ToString("0.00")+" GB":bytes>=1048576?(bytes/1048576).ToString("0.0")+" MB":(bytes/1024).ToString("0.0")+" KB";
}
public static class Updater
{
  public static Version Current => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
  /// <summary>
  /// Build is -1 when the version has only two parts, so it is raised to 0.
  /// </summary>
  public static string CurrentText => Current.Major + "." + Current.Minor + "." + Math.Max(0, Current.Build);
  private static string UserFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalleLio", "Atualizacoes");
  public static string ServiceFolder => Path.Combine(MachineAccess.Root, "Atualizacoes");
  public static string RequestPath => Path.Combine(MachineAccess.Root, "atualizar-agora");

  public static Task<UpdateInfo?> CheckAsync(CancellationToken ct) => UpdateChannel.CheckAsync(Current, ct);

  public static async Task InstallInteractiveAsync(UpdateInfo info, Action<long,long> progress, CancellationToken ct)
  {
    string setup = await UpdateChannel.DownloadAsync(info, UserFolder, ct, progress: progress);
    // The file stays open with read-only sharing from hashing until the installer has been
    // launched, so it cannot be rewritten in between.
    var locked=new FileStream(setup,FileMode.Open,FileAccess.Read,FileShare.Read);
    try
    {
      string digest=Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(locked,ct));
      // Convert.ToHexString yields uppercase hex, so the expected digest is uppercased before
      // comparing; a size mismatch fails the same way.
      if(locked.Length!=info.Size || digest != info.Sha256.ToUpperInvariant()) throw new InvalidDataException("O instalador baixado foi alterado. Tente atualizar de novo.");
      var start=new ProcessStartInfo(setup,"/S /RELAUNCH"){UseShellExecute=true,Verb="runas"};
      // The runas verb asks for elevation; error 1223 from that request becomes a cancellation.
      try { using var _=Process.Start(start); }
      catch(System.ComponentModel.Win32Exception exception) when(exception.NativeErrorCode==1223) { throw new OperationCanceledException("Atualização cancelada na permissão do Windows."); }
    }
    finally { await locked.DisposeAsync(); }
  }

  /// <summary>
  /// Returns false when no update is available and true once the installer has been started,
  /// without waiting for it to finish.
  /// </summary>
  public static async Task<bool> InstallFromServiceAsync(CancellationToken ct)
  {
    var info=await CheckAsync(ct); if(info is null) return false;
    string setup=await UpdateChannel.DownloadAsync(info,ServiceFolder,ct);
    DiagnosticLog.Stage("Atualização automática: instalando " + info.Version + ".");
    uint session=SessionProcess.ConsoleSession;
    // The app is shut down only when a console session exists and a GalleLio process runs in it.
    // The session number is written to the marker first, so it outlasts the install.
    if(session != 0 && session != uint.MaxValue && Process.GetProcessesByName("GalleLio").Any(process=>{using(process) return process.SessionId==session;}))
    {
      File.WriteAllText(RelaunchPath,session.ToString());
      // Waits up to 25 s and ignores the result, so the installer starts even if the app has not
      // exited.
      SessionProcess.RunAsSessionUser(session,"--shutdown",25000);
    }
    var start=new ProcessStartInfo(setup,"/S"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=ServiceFolder};
    Process.Start(start);
    return true;
  }
  private static string RelaunchPath => Path.Combine(MachineAccess.Root, "reabrir-app");
  public static void RelaunchAfterServiceUpdate()
  {
    // The marker is deleted even when it cannot be parsed. The app is reopened without waiting,
    // and only if that session is still the console session.
    try { if(File.Exists(RelaunchPath)){ bool parsed=uint.TryParse(File.ReadAllText(RelaunchPath),out uint session); File.Delete(RelaunchPath); if(parsed && session==SessionProcess.ConsoleSession) SessionProcess.RunAsSessionUser(session,"--tray",0); }}
    catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { DiagnosticLog.Error("Reabrir após atualização", exception); }
  }
  public static void RequestServiceUpdate()
  {
    // Overwrites any earlier request with the current UTC time in round-trip format.
    File.WriteAllText(RequestPath,DateTimeOffset.UtcNow.ToString("O"));
  }
}
