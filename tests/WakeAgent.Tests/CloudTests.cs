using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace WakeAgent.Tests;

/// <summary>The relay stand-in on loopback, with the beta invitation codes it accepts.</summary>
public sealed class Relay : IAsyncLifetime
{
    public readonly string File = Path.GetTempFileName();
    /// <summary>
    /// Four random 64-character lower-case hex codes, one for each enrolment these tests make.
    /// </summary>
    public readonly Queue<string> Codes = new(Enumerable.Range(0, 4).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()));
    WebApplication? app;

    public async Task InitializeAsync()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The probe only finds a free port and stops before the relay binds it.
        probe.Stop();
        app = await RelayStandIn.Start(port, File, Codes.ToArray());
        Environment.SetEnvironmentVariable("WAKE_RELAY_URL", $"http://127.0.0.1:{port}");
    }

    public JsonNode? Agent(string id) => JsonNode.Parse(System.IO.File.ReadAllText(File))![id];

    public async Task DisposeAsync() => await app!.DisposeAsync();
}

public class CloudTests(Relay relay) : IClassFixture<Relay>
{
    static async Task<CloudStatus> Pass(Agent agent, Action<CloudStatus>? setup = null)
    {
        var cloud = new CloudStatus(agent.Folder, agent.Engine);
        setup?.Invoke(cloud);
        cloud.Start();
        // Any message other than the initial one marks the first pass as finished.
        await Agent.Until(() => cloud.Message != "Preparing cloud status");
        return cloud;
    }

    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    [Fact]
    public async Task SharingRegistersThePcAndUploadsOneReaderPerPhone()
    {
        using var agent = new Agent();
        string[] phones = [Agent.Id(agent.Pair("lock")), Agent.Id(agent.Pair())];
        using var cloud = await Pass(agent, cloud =>
        {
            // Before enrolment, a malformed code is rejected and there is no recovery information
            // to show.
            Assert.Throws<ArgumentException>(() => cloud.SetInvitation("abc123"));
            Assert.Throws<InvalidOperationException>(cloud.RecoveryInformation);
            // Spaces, a newline and upper case around a valid code are accepted.
            cloud.SetInvitation("  " + relay.Codes.Dequeue().ToUpperInvariant() + " \n");
            cloud.SetEnabled(true);
        });
        Assert.StartsWith("Cloud status synced", cloud.Message);
        var held = relay.Agent(agent.Engine.AgentId)!;
        // The relay holds only the SHA-256 hash of the recovery key, so the key taken from the
        // text must hash to it.
        var key = cloud.RecoveryInformation().Split('\n').Single(line => line.StartsWith("Recovery key: "))["Recovery key: ".Length..];
        Assert.Equal(Hash(key), held["recovery"]!.GetValue<string>());
        var readers = held["readers"]!.AsArray();
        Assert.Equal(2, readers.Count);
        foreach (var phone in phones)
        {
            var access = cloud.Access(phone)!;
            // Each phone's reader entry is found by hashing its access token; its blob is a
            // 12-byte nonce, the ciphertext and a 16-byte tag, decrypted with that phone's key.
            var reader = readers.Single(r => r!["reader"]!.GetValue<string>() == Hash(access.Token))!;
            var blob = Convert.FromBase64String(reader["encrypted"]!.GetValue<string>());
            var plain = new byte[blob.Length - 28];
            using (var aes = new AesGcm(Convert.FromBase64String(access.Key), 16)) aes.Decrypt(blob[..12], blob[12..^16], blob[^16..], plain);
            var device = JsonDocument.Parse(plain).RootElement.GetProperty("device");
            Assert.Equal(agent.Engine.AgentId, device.GetProperty("agentId").GetString());
            // The test expects this for both phones, the one paired with lock included.
            Assert.Empty(device.GetProperty("capabilities").EnumerateArray());
        }
    }

    [Fact]
    public async Task SettingsSurviveARestartAndSharingOffClearsTheReaders()
    {
        using var agent = new Agent();
        agent.Pair("lock");
        using (var first = await Pass(agent, cloud => { cloud.SetInvitation(relay.Codes.Dequeue()); cloud.SetEnabled(true); }))
            Assert.Single(relay.Agent(agent.Engine.AgentId)!["readers"]!.AsArray());
        // A second CloudStatus on the same folder must find the enrolment and the enabled setting
        // kept from the first.
        using var restarted = await Pass(agent, cloud =>
        {
            Assert.True(cloud.Enrolled && cloud.Enabled);
            cloud.SetEnabled(false);
        });
        Assert.Equal("Cloud status disabled; remote copies cleared", restarted.Message);
        Assert.Empty(relay.Agent(agent.Engine.AgentId)!["readers"]!.AsArray());
        Assert.Null(restarted.Access(agent.Engine.Clients[0].Id));
    }

    [Fact]
    public async Task PausedAgentUploadsNothing()
    {
        using var agent = new Agent();
        agent.Pair("lock");
        // With the engine paused, the relay still holds the agent but receives no readers.
        agent.Engine.SetEnabled(false);
        using var cloud = await Pass(agent, cloud => { cloud.SetInvitation(relay.Codes.Dequeue()); cloud.SetEnabled(true); });
        Assert.Equal("Cloud sync unavailable; local controls still work", cloud.Message);
        Assert.Empty(relay.Agent(agent.Engine.AgentId)!["readers"]!.AsArray());
    }
}
