/*
 * Tests for startup helpers: choosing the adapter to listen on, recognising the installer file for
 * a given version, and deciding when a network whose listener failed may be offered again. Each
 * one is called directly, with no agent running.
 */
namespace WakeAgent.Tests;

public class StartupTests
{
    static AdapterInfo Adapter(string id, bool physical, string address = "192.168.1.10", int prefix = 24) => new(id, id, "AA:BB:CC:DD:EE:FF", address, prefix, physical);

    [Fact]
    public void ChooseTakesTheSavedAdapterElseTheOnlyPhysicalOne()
    {
        AdapterInfo[] adapters = [Adapter("wifi", true), Adapter("vpn", false)];
        // A saved id wins even for a non-physical adapter. Without one, the physical adapter is
        // chosen only when it is the only one, so no match, none, or two physical adapters all
        // give null.
        Assert.Equal("vpn", AdapterStartup.Choose(adapters, "vpn")?.Id);
        Assert.Equal("wifi", AdapterStartup.Choose(adapters, null)?.Id);
        Assert.Null(AdapterStartup.Choose(adapters, "gone"));
        Assert.Null(AdapterStartup.Choose([Adapter("vpn", false)], null));
        Assert.Null(AdapterStartup.Choose([Adapter("wifi", true), Adapter("ethernet", true)], null));
    }

    [Theory]
    [InlineData(@"C:\Users\me\Downloads\Wake-Agent-Setup-1.0.0-win-x64.exe", true)]
    [InlineData(@"C:\Users\me\Downloads\wake-agent-setup-1.0.0-WIN-X64 (3).EXE", true)]
    [InlineData(@"C:\Users\me\Downloads\Wake-Agent-Setup-1.0.1-win-x64.exe", false)]
    [InlineData(@"C:\Users\me\Downloads\Wake-Agent-Setup-1.0.0-win-x64 (copy).exe", false)]
    [InlineData(null, false)]
    public void SetupFileIsRecognisedForThisVersionOnly(string? path, bool expected) =>
        Assert.Equal(expected, InstallerLaunch.IsSetupFile(path?.Replace('\\', Path.DirectorySeparatorChar), "1.0.0"));

    [Fact]
    public void RecoveryOffersTheNetworkAgainOnlyAfterTheDelayAndUnchanged()
    {
        var now = DateTimeOffset.UtcNow;
        var wifi = Adapter("wifi", true);
        var recovery = new ListenerRecovery();
        recovery.Request(wifi);
        Assert.Equal(wifi, recovery.Candidate([wifi], now));
        // RetryAfter holds the network back for 5 seconds: at 4 s nothing is offered, and at 5 s
        // it is offered again.
        recovery.RetryAfter(now);
        Assert.Null(recovery.Candidate([wifi], now.AddSeconds(4)));
        Assert.Equal(wifi, recovery.Candidate([wifi], now.AddSeconds(5)));
        // The adapter is offered only while its address and prefix are unchanged. Pause stops all
        // offers, however much time has passed.
        Assert.Null(recovery.Candidate([wifi with { Address = "192.168.1.11" }], now.AddSeconds(5)));
        Assert.Null(recovery.Candidate([wifi with { PrefixLength = 16 }], now.AddSeconds(5)));
        recovery.Pause();
        Assert.Null(recovery.Candidate([wifi], now.AddSeconds(60)));
    }
}
