/*
 * Holds the records for client commands and persisted agent state, and lists neighbouring hosts on
 * an adapter's subnet. NeighborSnapshot.Read is the entry point: it returns a per-adapter result
 * cached for 30 seconds, and otherwise ReadCurrent asks WMI for the adapter's neighbor table and
 * narrows the addresses through Filter. The cache fields are shared statics guarded by one lock,
 * so concurrent callers never start overlapping queries.
 */
using System.Buffers.Binary;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;

namespace WakeAgent;

public sealed record CommandRequest(string Id, string Action, string BootId, long ExpiresAt, int? MinimumDelaySeconds = null);
public sealed record CommandRecord(string Id, string ClientId, string Action, string BootId, long ExpiresAt, string State, DateTimeOffset DueAt, string? Error = null, int? MinimumDelaySeconds = null);

public sealed class PersistentState
{
    /// <summary>
    /// A new instance starts with a random AgentId and empty client and command lists.
    /// </summary>
    public string AgentId { get; set; } = Guid.NewGuid().ToString();
    public string? AdapterId { get; set; }
    public List<ClientRecord> Clients { get; set; } = [];
    public List<CommandRecord> Commands { get; set; } = [];
}

public sealed record PendingPair(string Name, string Fingerprint, TaskCompletionSource<string[]?> Decision);

public sealed class AgentException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>
/// Available is false when the adapter had no index or the query threw, so callers can tell a
/// failed read from a real empty neighbourhood.
/// </summary>
public sealed record NeighborHints(string[] Addresses, bool Available);

public static class NeighborSnapshot
{
    private static readonly object gate = new();
    private static string cachedKey = "";
    private static NeighborHints cached = new([], false);
    private static DateTime expires;

    public static string[] Filter(IEnumerable<string> candidates, AdapterInfo adapter)
    {
        var network = BinaryPrimitives.ReadUInt32BigEndian(
            IPAddress.Parse(adapter.Address).GetAddressBytes());
        // Prefixes outside 8..30 yield nothing, which also keeps the shift count below within
        // 2..24.
        if (adapter.PrefixLength is < 8 or > 30) return [];
        var mask = uint.MaxValue << 32 - adapter.PrefixLength;
        var first = network & mask;
        var last = first | ~mask;
        return candidates.Where(value => IPAddress.TryParse(value, out var address)
            && address.ToString() == value && NetworkPolicy.SameSubnet(address, adapter)
            && value != adapter.Address && BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) > first
            && BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) < last)
            .Distinct().Take(256).ToArray();
    }

    public static NeighborHints Read(AdapterInfo adapter)
    {
        lock (gate)
        {
            var key = $"{adapter.Id}:{adapter.Address}/{adapter.PrefixLength}";
            // The key changes whenever the adapter id, address or prefix changes, which forces a
            // fresh query.
            if (key == cachedKey && DateTime.UtcNow < expires) return cached;
            // Failed reads are cached too, so a broken query runs again at most once every 30
            // seconds.
            cached = ReadCurrent(adapter);
            cachedKey = key; expires = DateTime.UtcNow.AddSeconds(30);
            return cached;
        }
    }

    private static NeighborHints ReadCurrent(AdapterInfo adapter)
    {
        try
        {
            var index = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Id == adapter.Id)?.GetIPProperties().GetIPv4Properties()?.Index;
            // Without an IPv4 interface index for the adapter, the result is marked unavailable.
            if (index is null) return new([], false);
            using var searcher = new ManagementObjectSearcher(
                "root\\StandardCimv2",
                $"SELECT IPAddress, LinkLayerAddress FROM MSFT_NetNeighbor WHERE InterfaceIndex = {index.Value} AND AddressFamily = 2");
            searcher.Options.Timeout = TimeSpan.FromSeconds(2);
            using var collection = searcher.Get();
            var found = new List<string>();
            foreach (ManagementObject item in collection)
            {
                using (item)
                {
                    var linkLayerAddress = Convert.ToString(item["LinkLayerAddress"])?.Replace("-", "").Replace(":", "");
                    // Entries whose link-layer address is empty, all zeros or all F are skipped.
                    if (!string.IsNullOrEmpty(linkLayerAddress) && linkLayerAddress != "000000000000"
                        && linkLayerAddress != "FFFFFFFFFFFF")
                        found.Add(Convert.ToString(item["IPAddress"]) ?? "");
                }
                // Raw collection stops at 1024 entries, and Filter then trims the list to 256.
                if (found.Count >= 1024)
                    break;
            }
            return new(Filter(found, adapter), true);
        }
        catch { return new([], false); }
    }
}
