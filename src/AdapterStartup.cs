/*
 * Picks the adapter matching the saved id, or else the only physical adapter; zero or several
 * matches give null.
 */
namespace WakeAgent;

public static class AdapterStartup
{
    public static AdapterInfo? Choose(IEnumerable<AdapterInfo> available,
        string? savedId)
    {
        var adapters = available.Where(a => savedId is null
            ? a.IsPhysical : a.Id == savedId).ToArray();
        return adapters.Length == 1 ? adapters[0] : null;
    }
}
