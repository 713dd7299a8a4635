/*
 * Keeps power and session events in memory and in activity.json, loading them once at
 * construction; Record rewrites the file and swaps the list under a lock that Snapshot also takes.
 */
using System.Text.Json;

namespace WakeAgent;

public sealed record ActivityEvent(string Id, string Kind, DateTimeOffset At);

public sealed record ActivitySnapshot(
    DateTimeOffset ObservedAt,
    long UptimeSeconds,
    ActivityEvent[] Events);

public sealed class ActivityJournal
{
    private readonly string path;
    private List<ActivityEvent> events;
    private readonly object gate = new();

    public ActivityJournal(string directory)
    {
        path = Path.Combine(directory, "activity.json");
        // A missing file starts an empty history; a file holding JSON null throws.
        events = File.Exists(path)
            ? JsonSerializer.Deserialize<List<ActivityEvent>>(
                File.ReadAllText(path), Wire.Json)
                ?? throw new InvalidDataException("Invalid activity history.")
            : [];
    }

    public void Record(string kind, DateTimeOffset at)
    {
        if (!new[] { "agent-started", "agent-stopped", "suspend", "resume",
            "session-ending" }.Contains(kind))
            throw new ArgumentException("Unknown activity event.");
        lock (gate)
        {
            // Drops entries more than 30 days older than the new event, then keeps the last 256.
            var next = events.Where(e => e.At >= at.AddDays(-30))
                .Append(new ActivityEvent(Guid.NewGuid().ToString(), kind, at))
                .TakeLast(256).ToList();
            // Writing a temp file, flushing it, then replacing the real file means a failed write
            // leaves the old file in place, and the in-memory list changes only after the move
            // succeeds.
            using (var stream = new FileStream(
                path + ".tmp", FileMode.Create, FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, next, Wire.Json);
                stream.Flush(true);
            }
            File.Move(path + ".tmp", path, true);
            events = next;
        }
    }

    public ActivitySnapshot Snapshot(DateTimeOffset now,
        long uptimeMilliseconds)
    {
        lock (gate)
            return new ActivitySnapshot(now,
                Math.Max(0, uptimeMilliseconds / 1000),
                events.Where(e => e.At >= now.AddDays(-30)).TakeLast(50)
                    .Reverse().ToArray());
    }
}
