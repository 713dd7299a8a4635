/*
 * Keeps the agent's data in one folder: the persistent state in state.json, the audit log in
 * audit.log (one JSON line per entry), the activity journal, and the agent's two certificates.
 * The CA certificate signs phone certificates and is created once; the TLS server certificate is
 * kept while the address stays the same, so the pin in an invitation holds across restarts. Both
 * are stored as PKCS#12 protected for the current user, as CloudStatus keeps its settings.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace WakeAgent;

public sealed class AgentStore
{
    readonly string directory;
    readonly string path;

    public PersistentState State { get; }
    public ActivityJournal Activity { get; }

    public AgentStore(string directory)
    {
        this.directory = directory;
        path = Path.Combine(directory, "state.json");
        State = File.Exists(path)
            ? JsonSerializer.Deserialize<PersistentState>(File.ReadAllText(path), Wire.Json) ?? throw new InvalidDataException("Invalid agent state.")
            : new();
        // A command left pending or executing by an earlier run can never finish, and would block
        // every new command under the one-pending rule.
        for (var i = 0; i < State.Commands.Count; i++)
            if (State.Commands[i].State is "pending" or "executing") State.Commands[i] = State.Commands[i] with { State = "cancelled" };
        Activity = new ActivityJournal(directory);
    }

    /// <summary>
    /// Writes a temporary file and moves it over the real one, as ActivityJournal does.
    /// </summary>
    public void Save()
    {
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, State, Wire.Json);
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }

    public void Audit(string clientId, string action, string state, string? commandId, string actor) =>
        File.AppendAllText(Path.Combine(directory, "audit.log"), JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, clientId, action, state, commandId, actor }, Wire.Json) + "\n");

    public X509Certificate2 Certificate() => Load("agent.pfx", _ => true, rsa =>
    {
        var request = new CertificateRequest($"CN=Wake Agent {State.AgentId}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return request;
    });

    public X509Certificate2 ServerCertificate(string address) => Load("server.pfx",
        cert => cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().Any(e => e.EnumerateIPAddresses().Contains(IPAddress.Parse(address))), rsa =>
    {
        var request = new CertificateRequest($"CN={address}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(address));
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        return request;
    });

    /// <summary>
    /// Loads the named certificate while it is still usable; otherwise creates a new self-signed
    /// one with a fresh RSA 2048 key, valid for ten years, and keeps it. Loading from PKCS#12 gives
    /// a key that TLS can use on Windows as well as on Linux.
    /// </summary>
    X509Certificate2 Load(string name, Func<X509Certificate2, bool> usable, Func<RSA, CertificateRequest> request)
    {
        var file = Path.Combine(directory, name);
        if (File.Exists(file))
        {
            var kept = X509CertificateLoader.LoadPkcs12(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser), null);
            if (usable(kept)) return kept;
            kept.Dispose();
        }
        using var rsa = RSA.Create(2048);
        using var created = request(rsa).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = created.Export(X509ContentType.Pkcs12);
        File.WriteAllBytes(file + ".tmp", ProtectedData.Protect(pfx, null, DataProtectionScope.CurrentUser));
        File.Move(file + ".tmp", file, true);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
