/*
 * Stand-in for the PC's power (IPowerActions) on Linux, where the machine must not be touched. It
 * offers every action, or those it is given, and records each action it is asked to run.
 */
namespace WakeAgent;

public sealed class RecordingPowerActions(params string[] capabilities) : IPowerActions
{
    readonly List<string> executed = [];

    public string[] Capabilities { get; } = capabilities.Length > 0 ? capabilities : Wire.Actions;
    public string[] Executed { get { lock (executed) return executed.ToArray(); } }

    public void Execute(string action) { lock (executed) executed.Add(action); }
}
