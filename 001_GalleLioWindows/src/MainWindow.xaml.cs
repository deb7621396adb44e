/*
 * The app's window: this computer's panel, kept in the tray while closed. Holds the view model of
 * one file transfer and the update workflow. TransferItem folds each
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

namespace GalleLio.Windows;

public partial class MainWindow : Window
{
  private readonly Forms.NotifyIcon tray = new() { Icon = Drawing.SystemIcons.Application, Text = "GalleLio", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
  private readonly System.Windows.Threading.DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(5) };
  /// <summary>Set when the app really ends; until then closing the window only hides it in the tray.</summary>
  private bool exiting;

  public MainWindow()
  {
    InitializeComponent();
    tray.DoubleClick += (_, _) => ShowPanel();
    tray.ContextMenuStrip!.Items.Add("Abrir", null, (_, _) => ShowPanel());
    tray.ContextMenuStrip.Items.Add("Sair", null, (_, _) => ExitApplication());
    Closing += (_, e) => { if (exiting) return; e.Cancel = true; Hide(); };
    Closed += (_, _) => { refresh.Stop(); tray.Dispose(); };
    refresh.Tick += (_, _) => ShowAccess();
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

  /// <summary>Work that follows the start without holding it: the installed access's state and the update check.</summary>
  public async Task InitializeBackgroundAsync()
  {
    ShowAccess();
    refresh.Start();
    try { if (await Updater.CheckAsync(CancellationToken.None) is { } update) Feedback.Text = $"Atualização {update.Version} disponível."; }
    catch (Exception error) when (error is IOException or HttpRequestException or TaskCanceledException or InvalidDataException) { DiagnosticLog.Error("Verificar atualização", error); }
  }

  private void ShowAccess()
  {
    var status = MachineAccess.Status();
    AccessState.Text = !MachineAccess.Enabled ? "Acesso instalado desativado."
      : status is null ? "Acesso instalado ativado; aguardando o serviço."
      : status.Message + (status.Connected ? " (técnico conectado)" : "");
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
      var process=new ProcessStartInfo(setup,"/S /RELAUNCH"){UseShellExecute=true,Verb="runas"};
      // The runas verb asks for elevation; error 1223 from that request becomes a cancellation.
      try { using var _=Process.Start(process); }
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
