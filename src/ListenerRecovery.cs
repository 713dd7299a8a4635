/*
 * Holds one requested adapter and a retry time: callers call Request, call RetryAfter after a
 * failure and Pause to stop, and poll Candidate for the adapter to use.
 */
namespace WakeAgent;

/// <summary>Offers the requested listener adapter again once it is present among the private adapters and the retry delay has passed.</summary>
public sealed class ListenerRecovery
{
    private AdapterInfo? requested;
    private DateTimeOffset retryAt;

    /// <summary>
    /// MinValue makes a new request eligible on the very next Candidate call.
    /// </summary>
    public void Request(AdapterInfo adapter) { requested = adapter; retryAt = DateTimeOffset.MinValue; }
    public void Pause() => requested = null;
    public void RetryAfter(DateTimeOffset now) => retryAt = now.AddSeconds(5);

    /// <summary>
    /// Id, address and prefix length must all match, so an adapter with a new address yields null.
    /// </summary>
    public AdapterInfo? Candidate(IEnumerable<AdapterInfo> privateAdapters, DateTimeOffset now) =>
        requested != null && now >= retryAt
            ? privateAdapters.FirstOrDefault(a => a.Id == requested.Id && a.Address == requested.Address && a.PrefixLength == requested.PrefixLength)
            : null;
}
