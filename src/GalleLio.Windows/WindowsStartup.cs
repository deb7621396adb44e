/*
 * Creates or deletes a per-user logon task through the Task Scheduler COM service, so the running
 * executable starts with --tray at sign-in.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GalleLio.Windows;

/// <summary>
/// Registra/remove a tarefa de logon via <c>Schedule.Service</c> COM (sem P/Invoke para <c>advapi32</c>).
/// </summary>
public static class WindowsStartup
{
    public static string UserId => WindowsIdentity.GetCurrent().User!.Value;
    /// <summary>
    /// Embedding the SID gives each Windows account on the machine its own task, so accounts never
    /// overwrite each other.
    /// </summary>
    public static string TaskName => "GalleLio-" + UserId;

    public static void Configure(bool enabled)
    {
        // The finally block releases this COM object on every path, including the early return
        // when disabling.
        var svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        try
        {
            dynamic s = svc;
            s.Connect();
            dynamic root = s.GetFolder("\\");
            if (!enabled)
            {
                // Deleting a task that is already gone counts as success, so disabling twice is
                // harmless, while other COM errors still propagate.
                try { root.DeleteTask(TaskName, 0); }
                catch (COMException ex) when (ex.HResult == unchecked((int)0x80070002)) { /* já não existe */ }
                return;
            }

            dynamic def = s.NewTask(0);
            def.RegistrationInfo.Description = "MG Connect — inicialização silenciosa na sessão deste usuário.";
            def.Principal.UserId = UserId;
            def.Principal.LogonType = 3;       // TASK_LOGON_INTERACTIVE_TOKEN (exige sessão gráfica)
            def.Principal.RunLevel = 1;        // TASK_RUNLEVEL_HIGHEST
            def.Settings.Enabled = true;
            def.Settings.StartWhenAvailable = true;
            // PT0S means no run-time limit, so the scheduler never stops the long-running tray
            // process.
            def.Settings.ExecutionTimeLimit = "PT0S";
            def.Settings.DisallowStartIfOnBatteries = false;
            def.Settings.StopIfGoingOnBatteries = false;
            def.Settings.MultipleInstances = 2; // Ignore new
            dynamic trigger = def.Triggers.Create(9); // TASK_TRIGGER_LOGON
            trigger.UserId = UserId;
            trigger.Delay = "PT10S";
            dynamic action = def.Actions.Create(0); // TASK_ACTION_EXEC
            // Records the executable running right now, so moving the app needs another
            // Configure(true) call.
            action.Path = Environment.ProcessPath;
            action.Arguments = "--tray";
            action.WorkingDirectory = AppContext.BaseDirectory;
            root.RegisterTaskDefinition(TaskName, def, 6, UserId, null, 3); // CREATE_OR_UPDATE
        }
        finally { Marshal.FinalReleaseComObject(svc); }
    }
}
