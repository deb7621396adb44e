/*
 * Starts processes in interactive sessions from the LocalSystem service and its worker, using
 * Win32 token, environment-block, job and process-creation calls. StartSystemWorker copies the
 * service's own token, moves the copy into the console session and launches this executable there
 * with --machine-worker, inside a job that kills it when the job closes. OpenConsoleUser obtains
 * the signed-in user's token and may swap in that token's linked token; StartUserAssistant and
 * RunAsSessionUser launch helpers under such user tokens. Every method frees the native handles
 * and environment blocks it acquires in finally blocks. Methods that create suspended processes
 * terminate them if a later step fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace GalleLio.Windows;

internal static class SessionProcess
{
    /// <summary>
    /// Information classes for GetTokenInformation: 18 reads the elevation type and 19 reads the
    /// linked token of a split pair.
    /// </summary>
    private const int TokenElevationType = 18;
    private const int TokenLinkedToken = 19;

    /// <summary>
    /// Read fresh on every access. It is uint.MaxValue when no session is attached to the console.
    /// </summary>
    public static uint ConsoleSession => WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Accepts nint.Zero, so callers can close unconditionally, as MachineService does in its
    /// finally.
    /// </summary>
    public static void CloseJob(nint job)
    {
        if (job != nint.Zero) CloseHandle(job);
    }

    /// <summary>
    /// Must be called directly on a P/Invoke result, before any other SetLastError call replaces
    /// the saved error code.
    /// </summary>
    private static void Check(bool result)
    {
        if (!result) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// The caller owns the returned job handle and must close it with CloseJob. The job's
    /// kill-on-close limit ends the worker when that happens.
    /// </summary>
    public static (Process Process, nint Job) StartSystemWorker(uint session)
    {
        MachineAccess.AssertSystem();
        nint processToken = nint.Zero, primaryToken = nint.Zero, environment = nint.Zero, job = nint.Zero;
        ProcessInfo info = default;
        bool success = false;
        try
        {
            // Full access (0xF01FF) is requested because both the privilege adjustment and the
            // duplication below use this handle.
            Check(OpenProcessToken(Process.GetCurrentProcess().Handle, 0xF01FF, out processToken));
            // SeTcbPrivilege allows SetTokenInformation to change the session id. The other two
            // privileges are needed for CreateProcessAsUserW with a primary token.
            foreach (string name in new[] { "SeTcbPrivilege", "SeAssignPrimaryTokenPrivilege", "SeIncreaseQuotaPrivilege" })
            {
                Check(LookupPrivilegeValueW(null, name, out var id));
                var privileges = new Privilege { Count = 1, Id = id, Attributes = 2 };
                Check(AdjustTokenPrivileges(processToken, false, ref privileges, 0, nint.Zero, nint.Zero));
                // AdjustTokenPrivileges returns true even when a privilege is missing from the
                // token, and only last error 1300 reveals that. So the error is checked after
                // success too.
                if (Marshal.GetLastWin32Error() == 1300) throw new Win32Exception(1300);
            }
            // Impersonation level 2 and token type 1 give a primary token, which
            // CreateProcessAsUserW requires. The session change below applies to this copy, not to
            // the service's own token.
            Check(DuplicateTokenEx(processToken, 0xF01FF, nint.Zero, 2, 1, out primaryToken));
            // Class 12 sets the token's session id, so the process lands in the given console
            // session instead of session 0.
            Check(SetTokenInformation(primaryToken, 12, ref session, 4));
            Check(CreateEnvironmentBlock(out environment, primaryToken, false));
            job = CreateJobObjectW(nint.Zero, null);
            if (job == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Flag 0x2000 kills every process in the job when its last handle closes. That flag
            // requires the extended structure (class 9), so the full JobLimits size is passed.
            var limits = new JobLimits { Basic = new BasicLimits { Flags = 0x2000 } };
            Check(SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<JobLimits>()));
            string application = Environment.ProcessPath ?? throw new InvalidOperationException("Executável ausente.");
            // Targets the interactive window station and default desktop of the token's session.
            var startup = new Startup { Size = (uint)Marshal.SizeOf<Startup>(), Desktop = "winsta0\\default" };
            // Flags 0x08000404 make the process suspended, with a Unicode environment and no
            // console window. It is assigned to the job before it runs any code.
            Check(CreateProcessAsUserW(primaryToken, application, new System.Text.StringBuilder("\"" + application + "\" --machine-worker"),
                nint.Zero, nint.Zero, false, 0x08000404, environment, AppContext.BaseDirectory, ref startup, out info));
            Check(AssignProcessToJobObject(job, info.Process));
            // ResumeThread returns uint.MaxValue on failure; any other value means the thread now
            // runs.
            if (ResumeThread(info.Thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The process is reopened by id so the caller can watch and kill it. The native
            // handles from creation are still closed in the finally.
            var process = Process.GetProcessById((int)info.Id);
            success = true;
            return (process, job);
        }
        finally
        {
            // After a failure, the suspended process is terminated and the job closed. After
            // success, the caller owns the job.
            if (!success)
            {
                if (info.Process != nint.Zero) TerminateProcess(info.Process, 1);
                CloseJob(job);
            }
            if (info.Thread != nint.Zero) CloseHandle(info.Thread);
            if (info.Process != nint.Zero) CloseHandle(info.Process);
            if (environment != nint.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != nint.Zero) CloseHandle(primaryToken);
            if (processToken != nint.Zero) CloseHandle(processToken);
        }
    }

    /// <summary>Duplicates the existing console user token without loading the profile.</summary>
    public static SafeAccessTokenHandle OpenConsoleUser()
    {
        // Only works from a process running in the current console session, such as the worker
        // started by StartSystemWorker. Session 0, or a session that is no longer the console, is
        // rejected.
        MachineAccess.AssertSystem();
        uint session = (uint)Process.GetCurrentProcess().SessionId;
        if (session == 0 || session != ConsoleSession)
            throw new IOException("A sessão do Windows mudou. Reconecte ao computador.");
        if (!WTSQueryUserToken(session, out var token))
        {
            int code = Marshal.GetLastWin32Error();
            // Error 1008 means the session has no user token, and it gets its own sign-in message.
            throw new IOException(code == 1008
                ? "Entre no Windows para usar copiar/colar e Manutenção."
                : $"Não foi possível acessar o usuário conectado (erro Windows {code}). Reinicie o serviço e tente novamente.",
                new Win32Exception(code));
        }
        try
        {
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            // A system-account token, or one without a user SID, is rejected, so the system token
            // is never returned in place of the user's.
            if (identity.IsSystem || identity.User is null)
                throw new IOException("Não há usuário disponível nesta sessão.");
            // One pointer-sized buffer serves both queries: first as a 4-byte elevation type, then
            // as the linked token handle.
            nint buffer = Marshal.AllocHGlobal(nint.Size);
            try
            {
                // Prefer the elevated full token when UAC split it.
                Check(GetTokenInformation(token.DangerousGetHandle(),
                    TokenElevationType, buffer, 4, out _));
                // When the type reads 3 (limited), the token is replaced by its linked full token
                // and the queried one is disposed. Any other value keeps the queried token.
                if (Marshal.ReadInt32(buffer) == 3)
                {
                    Check(GetTokenInformation(token.DangerousGetHandle(),
                        TokenLinkedToken, buffer, (uint)nint.Size, out _));
                    var linked = new SafeAccessTokenHandle(Marshal.ReadIntPtr(buffer));
                    token.Dispose();
                    token = linked;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            // Ownership passes to the caller, who must dispose it. On any exception, the catch
            // disposes whichever token is current.
            return token;
        }
        catch { token.Dispose(); throw; }
    }

    /// <summary>
    /// Launches the installed host with --session-assist, the pipe name and this process's id. The
    /// token stays owned by the caller and is not disposed here.
    /// </summary>
    public static Process StartUserAssistant(SafeAccessTokenHandle token, string pipeName)
    {
        nint environment = nint.Zero;
        ProcessInfo info = default;
        bool started = false;
        try
        {
            Check(CreateEnvironmentBlock(out environment, token.DangerousGetHandle(), false));
            string application = Path.Combine(AppContext.BaseDirectory, "GalleLio.InstalledHost.exe");
            var startup = new Startup { Size = (uint)Marshal.SizeOf<Startup>(), Desktop = "winsta0\\default" };
            // pipeName is inserted unquoted, so it must contain no spaces to arrive as a single
            // argument.
            var command = new System.Text.StringBuilder($"\"{application}\" --session-assist {pipeName} {Environment.ProcessId}");
            Check(CreateProcessAsUserW(token.DangerousGetHandle(), application, command, nint.Zero, nint.Zero,
                false, 0x08000404, environment, AppContext.BaseDirectory, ref startup, out info));
            // Created suspended like the worker but placed in no job. If resuming fails, the
            // finally terminates it.
            if (ResumeThread(info.Thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            var process = Process.GetProcessById((int)info.Id);
            started = true;
            return process;
        }
        finally
        {
            // Terminates only a process that was never handed back. The returned Process holds its
            // own handle, so both native handles are closed either way.
            if (!started && info.Process != nint.Zero) TerminateProcess(info.Process, 1);
            if (info.Thread != nint.Zero) CloseHandle(info.Thread);
            if (info.Process != nint.Zero) CloseHandle(info.Process);
            if (environment != nint.Zero) DestroyEnvironmentBlock(environment);
        }
    }

    /// <summary>
    /// Returns the exit code of GalleLio.exe if it ends within waitMilliseconds. It returns 0 when
    /// waitMilliseconds is 0 or less, -1 when the session has no user token and -2 when the wait
    /// times out; other failures throw Win32Exception.
    /// </summary>
    public static int RunAsSessionUser(uint session, string arguments, int waitMilliseconds)
    {
        MachineAccess.AssertSystem();
        // Unlike OpenConsoleUser, this does not check the session against the console: it uses
        // whatever id the caller passes.
        if (!WTSQueryUserToken(session, out var token)) return -1;
        nint environment = nint.Zero;
        ProcessInfo info = default;
        try
        {
            // Only an already split elevated token may be replaced by its linked twin.
            nint buffer = Marshal.AllocHGlobal(nint.Size);
            try
            {
                Check(GetTokenInformation(token.DangerousGetHandle(), TokenElevationType, buffer, 4, out _));
                if (Marshal.ReadInt32(buffer) == 2)
                {
                    Check(GetTokenInformation(token.DangerousGetHandle(), TokenLinkedToken, buffer, (uint)nint.Size, out _));
                    var linked = new SafeAccessTokenHandle(Marshal.ReadIntPtr(buffer));
                    token.Dispose();
                    token = linked;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            // Built after the possible token swap, so the environment matches the token the
            // process runs under.
            Check(CreateEnvironmentBlock(out environment, token.DangerousGetHandle(), false));
            string application = Path.Combine(AppContext.BaseDirectory, "GalleLio.exe");
            var startup = new Startup { Size = (uint)Marshal.SizeOf<Startup>(), Desktop = "winsta0\\default" };
            // arguments are appended as they are, so the caller must quote them. Flag 0x400 only
            // marks the environment as Unicode, so the process starts running at once, outside any
            // job.
            Check(CreateProcessAsUserW(token.DangerousGetHandle(), application, new System.Text.StringBuilder("\"" + application + "\" " + arguments),
                nint.Zero, nint.Zero, false, 0x00000400, environment, AppContext.BaseDirectory, ref startup, out info));
            if (waitMilliseconds <= 0) return 0;
            using var process = Process.GetProcessById((int)info.Id);
            // On timeout the process keeps running and only the result is -2.
            return process.WaitForExit(waitMilliseconds) ? process.ExitCode : -2;
        }
        finally
        {
            if (info.Thread != nint.Zero) CloseHandle(info.Thread);
            if (info.Process != nint.Zero) CloseHandle(info.Process);
            if (environment != nint.Zero) DestroyEnvironmentBlock(environment);
            // Always disposes the current token, whether it is the queried one or the linked one
            // that replaced it.
            token.Dispose();
        }
    }

    /// <summary>
    /// Native layouts for the extended job limits passed to SetInformationJobObject. Pointer-sized
    /// fields are nuint so the layout matches on 32-bit and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BasicLimits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public nuint Minimum, Maximum;
        public uint Active;
        public nuint Affinity;
        public uint Priority, Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters
    {
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
    }
    [StructLayout(LayoutKind.Sequential)] private struct JobLimits
    {
        public BasicLimits Basic;
        public IoCounters Io;
        public nuint ProcessMemory, JobMemory, PeakProcess, PeakJob;
    }
    [StructLayout(LayoutKind.Sequential)] private struct Luid { public uint Low; public int High; }
    /// <summary>
    /// Holds exactly one privilege entry, which is why StartSystemWorker calls
    /// AdjustTokenPrivileges once per privilege. Attributes 2 enables that privilege.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Privilege { public uint Count; public Luid Id; public uint Attributes; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public nint Process, Thread; public uint Id, ThreadId; }
    /// <summary>
    /// Strings marshal as Unicode pointers for the wide CreateProcessAsUserW. Size must hold the
    /// marshaled size of the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Startup
    {
        public uint Size;
        public string? Reserved, Desktop, Title;
        public uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
        public ushort Show, ReservedSize;
        public nint Reserved2, Input, Output, Error;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint duplicate);
    [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetTokenInformation(nint token, int type, ref uint value, uint length);
    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)] private static extern bool LookupPrivilegeValueW(string? system, string name, out Luid id);
    [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disable, ref Privilege privileges, uint size, nint previous, nint returned);
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcessAsUserW(nint token, string? application, System.Text.StringBuilder command,
        nint processAttributes, nint threadAttributes, bool inherit, uint flags, nint environment, string directory,
        ref Startup startup, out ProcessInfo process);
    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, [MarshalAs(UnmanagedType.Bool)] bool inherit);
    [DllImport("userenv.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateJobObjectW(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetInformationJobObject(nint job, int type, ref JobLimits value, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssignProcessToJobObject(nint job, nint process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TerminateProcess(nint process, uint code);
    [DllImport("kernel32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool CloseHandle(nint handle);
    /// <summary>
    /// Returns the token as a SafeAccessTokenHandle, so callers release it by disposing rather than
    /// through CloseHandle.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetTokenInformation(nint token, int type, nint value, uint size, out uint required);
}
