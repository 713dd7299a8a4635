/*
 * Writes agent start and stop, suspend, resume and session-ending notifications from SystemEvents
 * into the journal. Construction records the start, then subscribes; Dispose unsubscribes, then
 * records the stop.
 */
using Microsoft.Win32;

namespace WakeAgent;

public sealed class WindowsActivityMonitor : IDisposable
{
    private readonly ActivityJournal journal;

    public WindowsActivityMonitor(ActivityJournal journal)
    {
        this.journal = journal;
        // Unlike the handlers, this call lets file errors propagate.
        journal.Record("agent-started", DateTimeOffset.UtcNow);
        SystemEvents.PowerModeChanged += PowerChanged;
        SystemEvents.SessionEnding += SessionEnding;
    }

    private void Record(string kind)
    {
        // Disk and access errors are swallowed so they don't escape the event handler, and that
        // event goes unrecorded.
        try { journal.Record(kind, DateTimeOffset.UtcNow); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend) Record("suspend");
        if (e.Mode == PowerModes.Resume) Record("resume");
    }

    private void SessionEnding(object? sender, SessionEndingEventArgs e)
        => Record("session-ending");

    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= PowerChanged;
        SystemEvents.SessionEnding -= SessionEnding;
        Record("agent-stopped");
    }
}
