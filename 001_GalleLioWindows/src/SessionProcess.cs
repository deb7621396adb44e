/*
 * Starts helper processes in an interactive Windows session from a service running as SYSTEM,
 * using Win32 token, environment and process calls directly. StartSystemWorker keeps the service's
 * own account but moves a copy of its token into the target session, and ties the child to a job
 * that ends it when the job handle closes. OpenConsoleUser gets the signed-in user's token,
 * swapping in the linked token when the elevation query reports 2, and StartUserAssistant starts
 * this host under a token like that. RunAsSessionUser does the same token lookup itself to run the
 * desktop app, and can wait for it. Each method frees every native handle and environment block in
 * a finally block, and a flag set only at the return terminates a child that was created but not
 * handed back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GalleLio.Windows;

internal static class SessionProcess
{
  private struct Luid { public uint Low; public int High; }
  private struct Privilege { public uint Count; public Luid Id; public uint Attributes; }
  private struct ProcessInfo { public nint Process; public nint Thread; public uint Id, ThreadId; }
  private struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public nuint Minimum, Maximum; public uint Active; public nuint Affinity; public uint Priority, Scheduling; }
  private struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
  /// <summary>
  /// Laid out to match the native extended limit block, and its marshalled size is passed to
  /// SetInformationJobObject, so fields must not be added, removed or reordered.
  /// </summary>
  private struct JobLimits { public BasicLimits Basic; public IoCounters Io; public nuint ProcessMemory, JobMemory, PeakProcess, PeakJob; }
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct Startup { public uint Size; public string? Reserved, Desktop, Title; public uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags; public ushort Show, ReservedSize; public nint Reserved2, Input, Output, Error; }

  [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint duplicate);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(nint token, int type, ref uint value, uint length);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW", SetLastError = true)] private static extern bool LookupPrivilegeValueW(string? system, string name, out Luid id);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(nint token, bool disable, ref Privilege privileges, uint size, nint previous, nint returned);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW", SetLastError = true)] private static extern bool CreateProcessAsUserW(nint token, string application, StringBuilder command, nint processAttributes, nint threadAttributes, bool inherit, uint flags, nint environment, string? directory, ref Startup startup, out ProcessInfo process);
  [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
  [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint environment);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateJobObjectW", SetLastError = true)] private static extern nint CreateJobObjectW(nint attributes, string? name);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(nint job, int type, ref JobLimits value, uint size);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(nint job, nint process);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(nint thread);
  [DllImport("kernel32.dll")] private static extern bool TerminateProcess(nint process, uint code);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
  [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int type, nint value, uint size, out uint required);

  /// <summary>
  /// Queried again on every read, so two reads can differ after a user switch; callers here treat 0
  /// and uint.MaxValue as no usable console session.
  /// </summary>
  public static uint ConsoleSession => WTSGetActiveConsoleSessionId();

  /// <summary>
  /// Closing the job returned by StartSystemWorker ends the worker because of the job's
  /// kill-on-close flag; a zero handle is ignored, so an unset field can be passed.
  /// </summary>
  public static void CloseJob(nint job)
  {
    if (job != 0) _ = CloseHandle(job);
  }

  /// <summary>
  /// Uses the thread's last Win32 error, so it must run right after the import call, before any
  /// other call can overwrite that error.
  /// </summary>
  private static void Check(bool result)
  {
    if (!result) throw new Win32Exception(Marshal.GetLastWin32Error());
  }

  /// <summary>
  /// Requires SYSTEM and returns the worker together with its job; the caller owns the job, keeps
  /// it open for as long as the worker should live, then passes it to CloseJob.
  /// </summary>
  public static (Process Process, nint Job) StartSystemWorker(uint session)
  {
    MachineAccess.AssertSystem();
    // shared becomes true only at the return statement, so every exception above it takes the
    // terminate-and-close branch in finally.
    nint current = 0, primary = 0, environment = 0, job = 0; ProcessInfo info = new(); bool shared = false;
    try
    {
      Check(OpenProcessToken(Process.GetCurrentProcess().Handle, 0xF01FF, out current));
      foreach (var p in new[] { "SeTcbPrivilege", "SeAssignPrimaryTokenPrivilege", "SeIncreaseQuotaPrivilege" })
      {
        Check(LookupPrivilegeValueW(null, p, out var id));
        Privilege privilege = new() { Count = 1, Id = id, Attributes = 2 };
        Check(AdjustTokenPrivileges(current, false, ref privilege, 0, 0, 0));
        // A successful return is not enough here: last error 1300 after success is also raised, so
        // the loop stops instead of going on with that privilege off.
        if (Marshal.GetLastWin32Error() == 1300) throw new Win32Exception(1300);
      }
      // The service's own token is duplicated so that the session id can be changed on the copy
      // only; that new session id is what places the worker in the user's session.
      Check(DuplicateTokenEx(current, 0xF01FF, 0, 2, 1, out primary));
      Check(SetTokenInformation(primary, 12, ref session, 4));
      Check(CreateEnvironmentBlock(out environment, primary, false));
      job = CreateJobObjectW(0, null); if (job == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
      JobLimits limits = new();
      limits.Basic.Flags = 0x2000; // KILL_ON_JOB_CLOSE
      Check(SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<JobLimits>()));

      // Start the accepted worker binary directly. Do not pass it back through a launcher.
      string application = Environment.ProcessPath ?? throw new InvalidOperationException("Executável ausente.");
      Startup startup = new() { Size = (uint)Marshal.SizeOf<Startup>(), Desktop = "winsta0\\default" };
      Check(CreateProcessAsUserW(primary, application, new StringBuilder("\"" + application + "\" --machine-worker"), 0, 0, false, 0x08000000 | 0x00000400 | 0x00000004, environment, AppContext.BaseDirectory, ref startup, out info));
      // The thread is resumed only after the process is in the job, so the worker runs no code
      // outside the job.
      Check(AssignProcessToJobObject(job, info.Process));
      // ResumeThread reports failure as uint.MaxValue, not false, so Check cannot be used here.
      if (ResumeThread(info.Thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
      // GetProcessById opens its own handle, which lets the finally block close the native process
      // and thread handles on success as well.
      var process = Process.GetProcessById((int)info.Id); shared = true; return (process, job);
    }
    finally
    {
      // Termination comes before the handle cleanup below because it needs info.Process to still
      // be open.
      if (!shared) { if (info.Process != 0) _ = TerminateProcess(info.Process, 1); CloseJob(job); }
      if (info.Thread != 0) _ = CloseHandle(info.Thread);
      if (info.Process != 0) _ = CloseHandle(info.Process);
      if (environment != 0) _ = DestroyEnvironmentBlock(environment);
      if (primary != 0) _ = CloseHandle(primary);
      if (current != 0) _ = CloseHandle(current);
    }
  }

  /// <summary>
  /// Requires SYSTEM and requires that this process already runs in the current console session.
  /// The caller owns the returned token, which may be the linked token, and must dispose it.
  /// </summary>
  public static SafeAccessTokenHandle OpenConsoleUser()
  {
    MachineAccess.AssertSystem();
    var session = (uint)Process.GetCurrentProcess().SessionId;
    if (session == 0 || session != ConsoleSession) throw new IOException("A sessão do Windows mudou. Reconecte ao computador.");
    if (!WTSQueryUserToken(session, out var token))
    {
      var error = Marshal.GetLastWin32Error();
      throw new IOException(error == 1008 ? "Entre no Windows para usar copiar/colar e Manutenção." : "Não foi possível acessar o usuário conectado (erro Windows " + error + "). Reinicie o serviço e tente novamente.", new Win32Exception(error));
    }
    try
    {
      using var identity = new WindowsIdentity(token.DangerousGetHandle());
      if (identity.IsSystem || identity.User == null) throw new IOException("Não há usuário disponível nesta sessão.");
      // The buffer is pointer-sized, so it can hold both the 4-byte elevation value and the linked
      // token handle that is later read into the same memory.
      var elevation = Marshal.AllocHGlobal(nint.Size);
      try
      {
        Check(GetTokenInformation(token.DangerousGetHandle(), 18, elevation, 4, out _));
        if (Marshal.ReadInt32(elevation) == 2)
        {
          Check(GetTokenInformation(token.DangerousGetHandle(), 19, elevation, (uint)nint.Size, out _));
          var linked = new SafeAccessTokenHandle(Marshal.ReadIntPtr(elevation));
          // The variable is rebound to the linked token, so the catch below always disposes
          // whichever token is current.
          token.Dispose(); token = linked;
        }
      }
      finally { Marshal.FreeHGlobal(elevation); }
      return token;
    }
    catch { token.Dispose(); throw; }
  }

  /// <summary>
  /// The token stays owned by the caller and is not disposed here. No job is used, so the returned
  /// Process is the only link to the child.
  /// </summary>
  public static Process StartUserAssistant(SafeAccessTokenHandle token, string pipeName)
  {
    nint environment = 0; ProcessInfo info = new(); bool started = false;
    try
    {
      Check(CreateEnvironmentBlock(out environment, token.DangerousGetHandle(), false));
      string application = Path.Combine(AppContext.BaseDirectory, "GalleLio.InstalledHost.exe");
      Startup startup = new() { Size = (uint)Marshal.SizeOf<Startup>(), Desktop = "winsta0\\default" };
      // The pipe name is inserted without quotes, so it must not contain spaces.
      var command = new StringBuilder($"\"{application}\" --session-assist {pipeName} {Environment.ProcessId}");
      Check(CreateProcessAsUserW(token.DangerousGetHandle(), application, command, 0, 0, false, 0x08000000 | 0x00000400 | 0x00000004, environment, AppContext.BaseDirectory, ref startup, out info));
      if (ResumeThread(info.Thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
      var process = Process.GetProcessById((int)info.Id); started = true; return process;
    }
    finally
    {
      // Anything that throws after creation, including a failed resume, kills the child before its
      // handles are closed.
      if (!started && info.Process != 0) _ = TerminateProcess(info.Process, 1);
      if (info.Thread != 0) _ = CloseHandle(info.Thread);
      if (info.Process != 0) _ = CloseHandle(info.Process);
      if (environment != 0) _ = DestroyEnvironmentBlock(environment);
    }
  }

  /// <summary>
  /// Returns -1 when no user token can be obtained, 0 when waitMilliseconds is zero or negative (no
  /// wait), -2 when the wait times out, and otherwise the exit code. Win32 failures after the token
  /// lookup throw instead of returning a code.
  /// </summary>
  public static int RunAsSessionUser(uint session, string arguments, int waitMilliseconds)
  {
    MachineAccess.AssertSystem();
    if (!WTSQueryUserToken(session, out var token)) return -1;
    nint environment = 0; ProcessInfo info=new();
    try
    {
      nint elevationBuffer = Marshal.AllocHGlobal(nint.Size);
      try
      {
        Check(GetTokenInformation(token.DangerousGetHandle(), 18, elevationBuffer, 4, out _));
        if (Marshal.ReadInt32(elevationBuffer) == 2)
        {
          Check(GetTokenInformation(token.DangerousGetHandle(), 19, elevationBuffer, (uint)nint.Size, out _));
          var linked = new SafeAccessTokenHandle(Marshal.ReadIntPtr(elevationBuffer));
          token.Dispose(); token = linked;
        }
      }
      finally { Marshal.FreeHGlobal(elevationBuffer); }
      Check(CreateEnvironmentBlock(out environment, token.DangerousGetHandle(), false));
      string application = Path.Combine(AppContext.BaseDirectory, "GalleLio.exe");
      Startup startup = new() { Size = (uint)Marshal.SizeOf<Startup>(), Desktop = "winsta0\\default" };
      // The arguments are appended as given, so the caller must quote them. There is no
      // ResumeThread here, and the child keeps running after a timeout or an early return.
      Check(CreateProcessAsUserW(token.DangerousGetHandle(), application, new StringBuilder("\"" + application + "\" " + arguments), 0, 0, false, 0x00000400, environment, AppContext.BaseDirectory, ref startup, out info));
      if (waitMilliseconds <= 0) return 0;
      using var process = Process.GetProcessById((int)info.Id);
      return process.WaitForExit(waitMilliseconds) ? process.ExitCode : -2;
    }
    finally
    {
      if (info.Thread != 0) _ = CloseHandle(info.Thread);
      if (info.Process != 0) _ = CloseHandle(info.Process);
      if (environment != 0) _ = DestroyEnvironmentBlock(environment);
      // Always disposes the current token, whether it is the session token or the linked one.
      token.Dispose();
    }
  }
}
