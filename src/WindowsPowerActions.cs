/*
 * Performs power actions through Windows: lock through LockWorkStation, sleep and hibernate through
 * SetSuspendState, restart and shutdown through shutdown.exe. Hibernate is offered only where
 * Windows allows it. Every refusal throws, so the engine marks the command failed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WakeAgent;

public sealed class WindowsPowerActions : IPowerActions
{
    [DllImport("user32.dll", SetLastError = true)] static extern bool LockWorkStation();
    [DllImport("powrprof.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SetSuspendState(bool hibernate, bool force, bool disableWakeEvent);
    [DllImport("powrprof.dll")] [return: MarshalAs(UnmanagedType.U1)] static extern bool IsPwrHibernateAllowed();

    public string[] Capabilities { get; } = Wire.Actions.Where(a => a != "hibernate" || IsPwrHibernateAllowed()).ToArray();

    public void Execute(string action)
    {
        switch (action)
        {
            case "lock": if (!LockWorkStation()) throw new Win32Exception(); break;
            case "sleep" or "hibernate": if (!SetSuspendState(action == "hibernate", false, false)) throw new Win32Exception(); break;
            case "restart" or "shutdown":
                using (var process = Process.Start(new ProcessStartInfo("shutdown.exe", (action == "restart" ? "/r" : "/s") + " /t 0") { UseShellExecute = false, CreateNoWindow = true })!)
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("shutdown.exe exited with " + process.ExitCode + ".");
                }
                break;
            default: throw new ArgumentException("Unknown action.");
        }
    }
}
