/*
 * Stand-in for Windows' management queries (System.Management's searcher, its options, the
 * collection and the object), which work only on Windows. It answers the one query that
 * NeighborSnapshot makes, MSFT_NetNeighbor for an interface index, from Linux's neighbour table
 * (/proc/net/arp), with link-layer addresses written as Windows writes them (AA-BB-CC-DD-EE-FF).
 */
using System.Collections;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class EnumerationOptions
{
    public TimeSpan Timeout { get; set; }
}

public sealed class ManagementObject(Dictionary<string, object?> properties) : IDisposable
{
    public object? this[string name] => properties[name];
    public void Dispose() { }
}

public sealed class ManagementObjectCollection(List<ManagementObject> items) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => items.GetEnumerator();
    public void Dispose() { }
}

public sealed class ManagementObjectSearcher(string scope, string query) : IDisposable
{
    public EnumerationOptions Options { get; } = new();

    public ManagementObjectCollection Get()
    {
        var match = Regex.Match(query, @"FROM MSFT_NetNeighbor WHERE InterfaceIndex = (\d+)", RegexOptions.IgnoreCase);
        if (scope != "root\\StandardCimv2" || !match.Success) throw new NotSupportedException("Only the neighbour query is answered here.");
        var index = int.Parse(match.Groups[1].Value);
        var name = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.GetIPProperties().GetIPv4Properties()?.Index == index)?.Name;
        // Columns: IP address, HW type, Flags, HW address, Mask, Device; the first line is a header.
        return new(File.ReadLines("/proc/net/arp").Skip(1)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(columns => columns.Length >= 6 && columns[5] == name)
            .Select(columns => new ManagementObject(new() { ["IPAddress"] = columns[0], ["LinkLayerAddress"] = columns[3].ToUpperInvariant().Replace(':', '-') }))
            .ToList());
    }

    public void Dispose() { }
}
