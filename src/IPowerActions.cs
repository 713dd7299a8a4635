/*
 * The PC's power as AgentEngine sees it: the actions this PC can perform, and Execute, which
 * throws when the system refuses so that the engine marks the command failed.
 */
namespace WakeAgent;

public interface IPowerActions
{
    string[] Capabilities { get; }
    void Execute(string action);
}
