/*
 * End-to-end tests against the running agent, plus direct engine rule tests. Pairing goes over the
 * pair port. Control goes over the control port, using a client certificate built from the
 * PairResponse and the phone's own RSA key. A /v1/pair post stays open until the engine's Pending
 * request is decided, so tests start the post, poll until Pending is set, call DecidePair and only
 * then await the response. EngineRuleTests calls AgentEngine directly and reads the HTTP-style
 * status carried by AgentException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace WakeAgent.Tests;

public class ServerTests
{
    [Fact]
    public async Task PairedPhoneReadsStatusAndSubmitsReadsAndCancelsACommand()
    {
        using var agent = new Agent(new RecordingPowerActions("lock", "sleep", "restart"));
        await using var server = await agent.Serve();
        using var key = RSA.Create(2048);
        using var pairing = agent.Client(agent.PairPort);
        // The post is not awaited here. It only completes after DecidePair, so awaiting it first
        // would hang the test.
        var posted = pairing.PostAsJsonAsync("/v1/pair", Agent.Request(agent.Engine.Invite().Token, key), Wire.Json);
        await Agent.Until(() => agent.Engine.Pending != null);
        // The PC offers lock, sleep and restart, and approval grants lock and hibernate, so the
        // device ends up with only lock.
        agent.Engine.DecidePair(true, ["lock", "hibernate"]);
        var paired = await (await posted).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<PairResponse>(Wire.Json);
        Assert.Equal(["lock"], paired!.Device.Capabilities);

        // The control client presents the certificate the agent issued during pairing, together
        // with the private key that signed the request.
        using var phone = agent.Client(agent.ControlPort, Agent.Certificate(paired, key));
        var status = await phone.GetFromJsonAsync<JsonElement>("/v1/status");
        Assert.Equal(agent.Engine.AgentId, status.GetProperty("device").GetProperty("agentId").GetString());
        Assert.Equal("lock", status.GetProperty("device").GetProperty("capabilities").EnumerateArray().Single().GetString());
        Assert.Equal(agent.Engine.BootId, status.GetProperty("bootId").GetString());
        Assert.False(status.GetProperty("remote").GetBoolean());
        Assert.True(status.GetProperty("neighbors").GetProperty("available").GetBoolean());

        var request = agent.Command("lock");
        // Command ids come from the client's request, so the same id is used for the GET and the
        // cancel URLs.
        var submitted = await (await phone.PostAsJsonAsync("/v1/commands", request, Wire.Json)).Content.ReadFromJsonAsync<CommandRecord>(Wire.Json);
        Assert.Equal("pending", submitted!.State);
        Assert.Equal("pending", (await phone.GetFromJsonAsync<CommandRecord>($"/v1/commands/{request.Id}", Wire.Json))!.State);
        var cancelled = await (await phone.PostAsync($"/v1/commands/{request.Id}/cancel", null)).Content.ReadFromJsonAsync<CommandRecord>(Wire.Json);
        Assert.Equal("cancelled", cancelled!.State);
        // A second cancel answers 409 with a JSON body whose error property carries the text.
        var again = await phone.PostAsync($"/v1/commands/{request.Id}/cancel", null);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("This command can no longer be cancelled.", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task WaitingPairingAnswers202UntilApprovedAndRejectionAnswers403()
    {
        using var agent = new Agent();
        await using var server = await agent.Serve();
        using var pairing = agent.Client(agent.PairPort);
        using var key = RSA.Create(2048);
        var request = Agent.Request(agent.Engine.Invite().Token, key);
        // Resume returns 202 at once while the decision is open, instead of blocking like
        // /v1/pair.
        Assert.Equal(HttpStatusCode.Accepted, (await pairing.PostAsJsonAsync("/v1/pair/resume", request, Wire.Json)).StatusCode);
        agent.Engine.DecidePair(true, []);
        HttpResponseMessage answer = null!;
        // Until takes a synchronous condition, so the resume post is read through Result until it
        // answers 200 with the PairResponse.
        await Agent.Until(() => (answer = pairing.PostAsJsonAsync("/v1/pair/resume", request, Wire.Json).Result).StatusCode == HttpStatusCode.OK);
        var paired = await answer.Content.ReadFromJsonAsync<PairResponse>(Wire.Json);
        // The stored client's id matches the id derived from the certificate issued to the phone.
        Assert.Equal(Agent.Id(Agent.Certificate(paired!, key)), Assert.Single(agent.Engine.Clients).Id);

        // A new invitation is needed because the first token was used by the approved pairing.
        var rejected = pairing.PostAsJsonAsync("/v1/pair", Agent.Request(agent.Engine.Invite().Token, key), Wire.Json);
        await Agent.Until(() => agent.Engine.Pending != null);
        agent.Engine.DecidePair(false, []);
        Assert.Equal(HttpStatusCode.Forbidden, (await rejected).StatusCode);
        // A truncated JSON body is refused with 400 instead of reaching the engine.
        Assert.Equal(HttpStatusCode.BadRequest, (await pairing.PostAsync("/v1/pair", new StringContent("{\"token\":"))).StatusCode);
    }

    [Fact]
    public async Task ControlPortRefusesPhonesWithoutACertificateTheAgentIssued()
    {
        using var agent = new Agent();
        await using var server = await agent.Serve();
        using var anonymous = agent.Client(agent.ControlPort);
        // With no client certificate the TLS handshake itself fails, so the client throws rather
        // than getting a status code.
        await Assert.ThrowsAsync<HttpRequestException>(() => anonymous.GetAsync("/v1/status"));
        using var key = RSA.Create(2048);
        var foreign = new CertificateRequest("CN=phone", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // OID 1.3.6.1.5.5.7.3.2 is TLS client authentication. The self-signed certificate
        // therefore gets through TLS, but it is refused with 401 because the agent did not issue
        // it.
        foreign.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.2") }, true));
        using var stranger = agent.Client(agent.ControlPort, foreign.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/v1/status")).StatusCode);
    }

    [Fact]
    public async Task ClientsOutsideTheAdapterSubnetAreRefused()
    {
        using var agent = new Agent(adapter: Agent.Loopback with { Address = "127.0.0.2", PrefixLength = 32 });
        await using var server = await agent.Serve(allowLoopback: false);
        using var pairing = agent.Client(agent.PairPort);
        using var key = RSA.Create(2048);
        Assert.Equal(HttpStatusCode.Forbidden, (await pairing.PostAsJsonAsync("/v1/pair", Agent.Request(agent.Engine.Invite().Token, key), Wire.Json)).StatusCode);
        // The refusal comes before pairing starts, so no request is left waiting.
        Assert.Null(agent.Engine.Pending);
    }

    [Fact]
    public void SameSubnetFollowsThePrefix()
    {
        var adapter = new AdapterInfo("wifi", "Wi-Fi", "AA:BB:CC:DD:EE:FF", "192.168.1.10", 24, true);
        Assert.True(NetworkPolicy.SameSubnet(IPAddress.Parse("192.168.1.200"), adapter));
        Assert.False(NetworkPolicy.SameSubnet(IPAddress.Parse("192.168.2.10"), adapter));
        Assert.True(NetworkPolicy.SameSubnet(IPAddress.Parse("192.168.2.10"), adapter with { PrefixLength = 16 }));
    }
}

public class EngineRuleTests
{
    [Fact]
    public void InvitationTokenWorksOnceAndOnlyBeforeItExpires()
    {
        using var agent = new Agent();
        using var key = RSA.Create(2048);
        var token = agent.Engine.Invite().Token;
        Assert.Equal(403, Assert.Throws<AgentException>(() => agent.Engine.Pair(Agent.Request(new string('0', 64), key), default).GetAwaiter().GetResult()).Status);
        var first = agent.Engine.Pair(Agent.Request(token, key), default);
        // A consumed token is refused with 403 while the first pairing is still waiting for a
        // decision.
        Assert.Equal(403, Assert.Throws<AgentException>(() => agent.Engine.Pair(Agent.Request(token, key), default).GetAwaiter().GetResult()).Status);
        Assert.False(first.IsCompleted);
        var late = agent.Engine.Invite().Token;
        // Two minutes is enough to expire a token that was never used.
        agent.Clock.Advance(TimeSpan.FromMinutes(2));
        Assert.Equal(403, Assert.Throws<AgentException>(() => agent.Engine.Pair(Agent.Request(late, key), default).GetAwaiter().GetResult()).Status);
    }

    [Fact]
    public void ResumedPairingRefusesAnotherPhoneAndExpiresAfterFiveMinutes()
    {
        using var agent = new Agent();
        using var key = RSA.Create(2048);
        var request = Agent.Request(agent.Engine.Invite().Token, key);
        // While the decision is open, ResumePair returns null each time it is called.
        Assert.Null(agent.Engine.ResumePair(request));
        Assert.Null(agent.Engine.ResumePair(request));
        // A request that differs, here only by name, gets 409; after five minutes the pending
        // pairing is gone and answers 410.
        Assert.Equal(409, Assert.Throws<AgentException>(() => agent.Engine.ResumePair(request with { Name = "Other phone" })).Status);
        agent.Clock.Advance(TimeSpan.FromMinutes(5));
        Assert.Equal(410, Assert.Throws<AgentException>(() => agent.Engine.ResumePair(request)).Status);
    }

    [Fact]
    public void SubmitRefusesInvalidCommandsAndReturnsARetriedOne()
    {
        using var agent = new Agent();
        var phone = Agent.Id(agent.Pair("lock"));
        int Refused(CommandRequest request) => Assert.Throws<AgentException>(() => agent.Engine.Submit(phone, request)).Status;
        // A wrong bootId, an expiry 3 minutes ahead and an expiry equal to now are each refused
        // with 400; an action the phone was not granted gets 403.
        Assert.Equal(400, Refused(agent.Command("lock") with { BootId = Guid.NewGuid().ToString() }));
        Assert.Equal(400, Refused(agent.Command("lock") with { ExpiresAt = agent.Clock.GetUtcNow().AddMinutes(3).ToUnixTimeSeconds() }));
        Assert.Equal(400, Refused(agent.Command("lock") with { ExpiresAt = agent.Clock.GetUtcNow().ToUnixTimeSeconds() }));
        Assert.Equal(403, Refused(agent.Command("sleep")));
        var request = agent.Command("lock");
        var first = agent.Engine.Submit(phone, request);
        // Submitting the same request again returns the stored record itself, not a new one.
        Assert.Same(first, agent.Engine.Submit(phone, request));
        // The same id with a different expiry gets 409, and so does a new command while another is
        // still pending.
        Assert.Equal(409, Refused(request with { ExpiresAt = request.ExpiresAt - 1 }));
        Assert.Equal(409, Refused(agent.Command("lock")));
    }

    [Fact]
    public void ChangingOrRevokingAPhoneCancelsItsPendingCommand()
    {
        using var agent = new Agent();
        var phone = Agent.Id(agent.Pair("lock", "sleep"));
        var first = agent.Engine.Submit(phone, agent.Command("lock"));
        // Changing the phone's actions cancels its pending command, even though lock is still
        // granted.
        agent.Engine.UpdateActions(phone, ["lock"]);
        Assert.Equal("cancelled", agent.Engine.GetCommand(phone, first.Id).State);
        var second = agent.Engine.Submit(phone, agent.Command("lock"));
        agent.Engine.Revoke(phone);
        Assert.Equal("cancelled", agent.Engine.Commands.Single(c => c.Id == second.Id).State);
        // After revoke the command is still listed as cancelled, but the revoked phone can no
        // longer read it (403).
        Assert.Equal(403, Assert.Throws<AgentException>(() => agent.Engine.GetCommand(phone, second.Id)).Status);
    }
}
