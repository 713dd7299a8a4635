/*
 * Persistence tests for AgentStore: a second store opened on the same folder must see the agent
 * id, adapter, clients and certificates. An engine built on that store must cancel commands that
 * an earlier run left unfinished.
 */
namespace WakeAgent.Tests;

public class StoreTests
{
    [Fact]
    public void NewStoreOnTheSameFolderReadsTheSavedState()
    {
        using var agent = new Agent();
        var phone = agent.Pair("lock");
        var again = new AgentStore(agent.Folder);
        Assert.Equal(agent.Engine.AgentId, again.State.AgentId);
        Assert.Equal("lo", again.State.AdapterId);
        Assert.Equal(Agent.Id(phone), Assert.Single(again.State.Clients).Id);
    }

    [Fact]
    public void CertificatesAreKeptAcrossStoresAndTheServerOneFollowsTheAddress()
    {
        using var agent = new Agent();
        var again = new AgentStore(agent.Folder);
        using var authority = again.Certificate();
        using var server = again.ServerCertificate("127.0.0.1");
        Assert.True(authority.HasPrivateKey && server.HasPrivateKey);
        Assert.Equal(agent.Engine.Certificate.Thumbprint, authority.Thumbprint);
        // Both certificates are read back from the folder and keep their private keys. The server
        // certificate changes when the address changes.
        Assert.Equal(agent.Engine.ServerCertificate!.Thumbprint, server.Thumbprint);
        using var moved = again.ServerCertificate("192.168.1.10");
        Assert.NotEqual(server.Thumbprint, moved.Thumbprint);
    }

    [Fact]
    public void CommandsLeftUnfinishedByAnEarlierRunAreCancelledOnLoad()
    {
        using var agent = new Agent();
        var phone = agent.Pair("lock");
        var left = agent.Engine.Submit(Agent.Id(phone), agent.Command("lock"));
        // The saved command is forced to executing before saving, as if the earlier run stopped
        // part-way through.
        agent.Store.State.Commands[0] = left with { State = "executing" };
        agent.Store.Save();

        using var restarted = new AgentEngine(new AgentStore(agent.Folder), agent.Power, () => true, agent.Clock);
        restarted.SelectAdapter(Agent.Loopback);
        Assert.Equal("cancelled", restarted.Commands.Single(c => c.Id == left.Id).State);
        // The old command is cancelled on load, so a new lock with the new engine's BootId is
        // accepted as pending instead of getting 409.
        Assert.Equal("pending", restarted.Submit(Agent.Id(phone), agent.Command("lock") with { BootId = restarted.BootId }).State);
    }
}
