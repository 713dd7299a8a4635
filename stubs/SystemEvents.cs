/*
 * Stand-in for Windows' system events (Microsoft.Win32.SystemEvents with PowerModes and the two
 * event argument types that WindowsActivityMonitor uses). Handlers can subscribe and unsubscribe;
 * nothing raises these events on Linux.
 */
namespace Microsoft.Win32;

public enum PowerModes { Resume = 1, StatusChange = 2, Suspend = 3 }

public sealed class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public sealed class SessionEndingEventArgs : EventArgs;

#pragma warning disable CS0067 // Nothing raises them here.
public static class SystemEvents
{
    public static event EventHandler<PowerModeChangedEventArgs>? PowerModeChanged;
    public static event EventHandler<SessionEndingEventArgs>? SessionEnding;
}
