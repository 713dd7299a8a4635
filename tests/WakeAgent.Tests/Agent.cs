/*
 * Builds a working agent for tests from the real store and engine, with a throwaway folder, a fake
 * clock, a switchable network flag and a loopback adapter. Pair runs the pairing handshake
 * in-process, while Serve and Client go through Kestrel and TLS with a phone's pin check. Dispose
 * stops the engine and removes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Time.Testing;

namespace WakeAgent.Tests;

/// <summary>
/// An agent as the program builds it, in a folder of its own, on a fake clock and a loopback
/// adapter, with the PC's power stand-in unless a test hands in another.
/// </summary>
sealed class Agent : IDisposable
{
    /// <summary>
    /// A /8 prefix puts every 127.x.x.x address on this adapter's subnet.
    /// </summary>
    public static readonly AdapterInfo Loopback = new("lo", "lo", "00:00:00:00:00:00", "127.0.0.1", 8);
    public readonly string Folder = Directory.CreateTempSubdirectory("wake-agent-").FullName;
    public readonly FakeTimeProvider Clock = new(DateTimeOffset.UtcNow);
    public readonly IPowerActions Power;
    public readonly AgentStore Store;
    public readonly AgentEngine Engine;
    /// <summary>
    /// The engine reads this flag as its network check, so a test can take the network away by
    /// setting it false.
    /// </summary>
    public bool NetworkUp = true;
    public int ControlPort, PairPort;

    public Agent(IPowerActions? power = null, AdapterInfo? adapter = null)
    {
        Power = power ?? new RecordingPowerActions();
        Store = new AgentStore(Folder);
        Engine = new AgentEngine(Store, Power, () => NetworkUp, Clock);
        Engine.SelectAdapter(adapter ?? Loopback);
    }

    public static PairRequest Request(string token, RSA key, string name = "Test phone") =>
        new(token, name, new CertificateRequest("CN=phone", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem());

    /// <summary>Pairs a phone through the engine and gives its certificate with its key.</summary>
    public X509Certificate2 Pair(params string[] actions)
    {
        var key = RSA.Create(2048);
        // Pair waits for the PC's decision, so it must start before DecidePair approves it; its
        // awaited result then carries the signed certificate.
        var pairing = Engine.Pair(Request(Engine.Invite().Token, key), CancellationToken.None);
        Engine.DecidePair(true, actions);
        return Certificate(pairing.GetAwaiter().GetResult(), key);
    }

    /// <summary>
    /// The response holds only the public certificate, so the phone's key is attached here to make
    /// it usable as a TLS client certificate.
    /// </summary>
    public static X509Certificate2 Certificate(PairResponse response, RSA key) =>
        X509CertificateLoader.LoadCertificate(Convert.FromBase64String(response.Certificate)).CopyWithPrivateKey(key);

    public static string Id(X509Certificate2 phone) => phone.GetCertHashString(HashAlgorithmName.SHA256);

    public CommandRequest Command(string action, int? delay = 5) =>
        new(Guid.NewGuid().ToString(), action, Engine.BootId, Clock.GetUtcNow().AddMinutes(1).ToUnixTimeSeconds(), delay);

    public async Task<AgentServer> Serve(bool allowLoopback = true)
    {
        ControlPort = FreePort(); PairPort = FreePort();
        var server = new AgentServer(Engine, allowLoopback);
        await server.Start(Engine.Adapter!, ControlPort, PairPort);
        return server;
    }

    /// <summary>A client that trusts only the agent's pinned certificate, as a phone does.</summary>
    public HttpClient Client(int port, X509Certificate2? certificate = null)
    {
        var handler = new SocketsHttpHandler();
        // GetCertHashString gives upper-case hex, so the hash is lowered before comparison with
        // Engine.Pin; no chain is checked.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, server, _, _) => server!.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant() == Engine.Pin;
        if (certificate != null) handler.SslOptions.ClientCertificates = [certificate];
        return new HttpClient(handler) { BaseAddress = new Uri($"https://{Engine.Adapter!.Address}:{port}") };
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released when the listener is
        // disposed, before the server binds it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms for up to 500 tries, about ten seconds, then asserts the condition
        // once more.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public void Dispose() { Engine.Dispose(); Directory.Delete(Folder, true); }
}
