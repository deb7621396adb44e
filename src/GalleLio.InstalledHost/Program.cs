/*
 * Entry point of the installed host: picks a session helper, machine service or machine worker
 * from the arguments and returns its exit code, with 2 for unknown arguments and 1 after an error.
 */
using GalleLio.Windows;

namespace GalleLio.InstalledHost;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The session helper is checked before AssertSystem, so it runs without that
            // requirement; the session id must parse as an integer.
            if (args is { Length: 3 } && args[0] == "--session-assist"
                && int.TryParse(args[2], out var session))
                return SessionAssistant.Run(args[1], session);
            MachineAccess.AssertSystem();
            if (args is { Length: 1 } && args[0] == "--machine-service")
                return MachineService.Run();
            if (args is { Length: 1 } && args[0] == "--machine-worker")
            {
                MachineAccess.RunWorker().GetAwaiter().GetResult();
                return 0;
            }
            // Any other argument list, including none, runs nothing.
            return 2;
        }
        catch (Exception error)
        {
            // Reporting is best effort; its own failure is swallowed so the exit code is still 1.
            try
            {
                MachineAccess.Report(0, available: false, connected: false, $"Agente: {error.Message}");
            }
            catch
            {
            }
            return 1;
        }
    }
}
