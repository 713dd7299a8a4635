/*
 * Tests for neighbour hints, the activity journal and the monitor that writes into it, checked
 * only through their public results. Filter gets a mixed candidate list so that one call covers
 * every rejection case. Read runs against the loopback adapter. The journal tests use a temporary
 * folder and reopen it with a second ActivityJournal, which shows that events reach disk and are
 * not only held in memory.
 */
using System.Text.Json;

namespace WakeAgent.Tests;

public class NeighbourActivityTests
{
    [Fact]
    public void FilterKeepsOnlyOtherHostsOfTheSubnet()
    {
        var adapter = new AdapterInfo("wifi", "Wi-Fi", "AA:BB:CC:DD:EE:FF", "192.168.1.10", 24, true);
        string[] candidates = ["192.168.1.20", "192.168.1.0", "192.168.1.255", "192.168.1.10", "192.168.2.20", "192.168.001.30", "192.168.1.20", "fe80::1"];
        Assert.Equal(["192.168.1.20"], NeighborSnapshot.Filter(candidates, adapter));
        Assert.Empty(NeighborSnapshot.Filter(candidates, adapter with { PrefixLength = 31 }));
        Assert.Empty(NeighborSnapshot.Filter(["10.1.2.3"], adapter with { Address = "10.0.0.1", PrefixLength = 7 }));
    }

    [Fact]
    public void ReadAnswersFromTheNeighbourTableOfTheAdapter()
    {
        var hints = NeighborSnapshot.Read(Agent.Loopback);
        Assert.True(hints.Available);
        Assert.All(hints.Addresses, address => Assert.StartsWith("127.", address));
        Assert.False(NeighborSnapshot.Read(Agent.Loopback with { Id = "no-such-adapter" }).Available);
    }

    [Fact]
    public void JournalKeepsThirtyDaysAndTheLast256Events()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var journal = new ActivityJournal(folder);
        var now = DateTimeOffset.UtcNow;
        // Record rejects unknown event kinds with ArgumentException, and "shutdown" is one of
        // them.
        Assert.Throws<ArgumentException>(() => journal.Record("shutdown", now));
        journal.Record("suspend", now.AddDays(-31));
        journal.Record("resume", now.AddDays(-29));
        journal.Record("agent-started", now);
        // A fresh instance on the same folder sees the events, newest first, and the 31-day-old
        // suspend is gone while the 29-day-old resume stays.
        Assert.Equal(["agent-started", "resume"], new ActivityJournal(folder).Snapshot(now, 90_500).Events.Select(e => e.Kind));
        // The uptime argument is in milliseconds and is truncated: 90 500 ms gives 90 seconds.
        Assert.Equal(90, journal.Snapshot(now, 90_500).UptimeSeconds);
        for (var i = 0; i < 300; i++) journal.Record("session-ending", now.AddSeconds(i));
        // The file holds the last 256 events, but a snapshot returns at most 50 of them.
        Assert.Equal(256, JsonSerializer.Deserialize<ActivityEvent[]>(File.ReadAllText(Path.Combine(folder, "activity.json")), Wire.Json)!.Length);
        Assert.Equal(50, journal.Snapshot(now.AddSeconds(300), 0).Events.Length);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void MonitorRecordsAgentStartAndStop()
    {
        using var agent = new Agent();
        new WindowsActivityMonitor(agent.Store.Activity).Dispose();
        // Disposing the monitor straight after creating it records a start and then a stop, and
        // the snapshot lists them newest first.
        Assert.Equal(["agent-stopped", "agent-started"], agent.Engine.Activity.Events.Select(e => e.Kind));
    }
}
