/*
 * Keeps cloud-sharing settings encrypted on disk and runs a background loop that registers the PC
 * with the relay and uploads per-phone encrypted status. All settings live in one CloudSettings
 * object guarded by gate, and every change is saved through Save while that lock is held. Start
 * launches the loop once. Every 30 seconds the loop redeems a pending invitation, registers the
 * recovery hash, then uploads one AES-GCM blob per paired client. Access gives a phone its grant
 * only after registration, and Dispose stops the loop and waits for it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WakeAgent;
public sealed record CloudAccess(string Url, string AgentId, string Token, string Key);
/// <summary>
/// One phone's access to the relay: the raw reader token, whose hash goes to the relay, and the
/// Base64 AES-256 key that encrypts its status.
/// </summary>
public sealed record CloudGrant(string Token, string Key);
public sealed class CloudSettings
{
    public bool Enabled { get; set; }
    public bool Registered { get; set; }
    public bool RecoveryRegistered { get; set; }
    public string? Enrollment { get; set; }
    /// <summary>
    /// Both start as 32 random bytes in lowercase hex (64 characters). Only their SHA-256 hashes go
    /// to the relay at registration, and Writer itself later serves as the bearer for uploads.
    /// </summary>
    public string Recovery { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public string Writer { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public Dictionary<string, CloudGrant> Grants { get; set; } = [];
}
public sealed class CloudStatus : IDisposable
{
    /// <summary>
    /// The environment variable WAKE_RELAY_URL points the agent at another relay.
    /// </summary>
    public static string Url => Environment.GetEnvironmentVariable("WAKE_RELAY_URL") ?? "https://wake-relay.example";
    readonly object gate = new(); readonly string path; readonly AgentEngine engine; readonly HttpClient http = new();
    readonly CancellationTokenSource lifetime = new(); readonly CloudSettings settings; readonly bool legacyRegistration;
    Task? worker;
    /// <summary>
    /// Loads the settings that Save wrote, or starts new ones. Grants on a PC that is not
    /// registered come from uploads made before invitations existed, so the relay already knows
    /// its writer.
    /// </summary>
    public CloudStatus(string directory, AgentEngine engine)
    {
        this.engine = engine; path = Path.Combine(directory, "cloud.dat");
        settings = File.Exists(path) ? JsonSerializer.Deserialize<CloudSettings>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser), Wire.Json) ?? throw new InvalidDataException("Invalid cloud settings.") : new();
        legacyRegistration = !settings.Registered && settings.Grants.Count > 0;
    }
    public string Message { get; private set; } = "Preparing cloud status";
    public bool Enabled { get { lock (gate) return settings.Enabled; } }
    public bool Enrolled { get { lock (gate) return settings.Registered; } }
    /// <summary>
    /// Encrypts the JSON with DPAPI for the current Windows user, writes it to a temporary file and
    /// moves it over the real path, so an interrupted write leaves the old file whole. The
    /// plaintext buffer is zeroed even if writing fails.
    /// </summary>
    void Save() { var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, Wire.Json); try { File.WriteAllBytes(path + ".tmp", ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); File.Move(path + ".tmp", path, true); } finally { CryptographicOperations.ZeroMemory(bytes); } }
    public void SetInvitation(string code)
    {
        // Trimming and lowercasing first means upper-case codes with stray spaces still match the
        // required 64 hex digits.
        code = code.Trim().ToLowerInvariant(); if (!Regex.IsMatch(code, "^[a-f0-9]{64}$")) throw new ArgumentException("Paste the complete beta invitation code.");
        lock (gate) { if (settings.Registered) throw new InvalidOperationException("This PC is already registered."); settings.Enrollment = code; Save(); }
    }
    public string RecoveryInformation()
    {
        // Both flags are required, so the key is shown only after the relay has accepted its hash.
        lock (gate) { if (!settings.Registered || !settings.RecoveryRegistered) throw new InvalidOperationException("Wait for a successful cloud sync before saving the recovery key."); return $"Wake cloud recovery key — keep private\nRecovery page: {Url}/recovery\nComputer ID: {engine.AgentId}\nRecovery key: {settings.Recovery}\nUse this to delete remote cloud access if the PC or phone is lost. This is not a pairing invitation.\n"; }
    }
    public void SetEnabled(bool enabled) { lock (gate) { settings.Enabled = enabled; Save(); } }
    /// <summary>
    /// Returns null while sharing is off, before registration, while an invitation is still
    /// pending, or for a client with no grant yet; a grant appears only after a sync pass includes
    /// that client.
    /// </summary>
    public CloudAccess? Access(string client) { lock (gate) { if (!settings.Enabled || !settings.Registered || settings.Enrollment != null || !settings.Grants.TryGetValue(client, out var grant)) return null; return new(Url, engine.AgentId, grant.Token, grant.Key); } }
    public static string Encrypt(object snapshot, CloudGrant grant)
    {
        // Output is a 12-byte random nonce, ciphertext as long as the JSON, and a 16-byte tag, all
        // in Base64. For example, a 100-byte snapshot yields 128 bytes, which is 172 characters.
        var plain = JsonSerializer.SerializeToUtf8Bytes(snapshot, Wire.Json); var nonce = RandomNumberGenerator.GetBytes(12); var cipher = new byte[plain.Length]; var tag = new byte[16];
        using var aes = new AesGcm(Convert.FromBase64String(grant.Key), 16); aes.Encrypt(nonce, plain, cipher, tag); return Convert.ToBase64String([.. nonce, .. cipher, .. tag]);
    }
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    async Task Put(string suffix, string token, object body)
    {
        // A non-success status throws into the loop's catch. The flags stay unchanged, so the same
        // step is retried on the next pass.
        using var request = new HttpRequestMessage(HttpMethod.Put, Url + "/v1/agents/" + engine.AgentId + suffix); request.Headers.Authorization = new("Bearer", token); request.Content = JsonContent.Create(body, options: Wire.Json); await request.Content.LoadIntoBufferAsync();
        using var response = await http.SendAsync(request, lifetime.Token); response.EnsureSuccessStatusCode();
    }
    public void Start() => worker = Task.Run(async () =>
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                string? enrollment; bool enabled; lock (gate) { enrollment = settings.Enrollment; enabled = settings.Enabled; }
                // The invitation code is the bearer for this first PUT. The flags change only
                // after the relay accepts, so a failed redemption keeps the code for the next
                // pass.
                if (enrollment != null && enabled) { await Put("", enrollment, new { writer = Hash(settings.Writer), recovery = Hash(settings.Recovery) }); lock (gate) { settings.Enrollment = null; settings.Registered = true; settings.RecoveryRegistered = true; Save(); } }
                if (legacyRegistration && !Enrolled && enrollment == null && enabled) { await Put("/recovery", settings.Writer, new { recovery = Hash(settings.Recovery) }); lock (gate) { settings.Registered = true; settings.RecoveryRegistered = true; Save(); } }
                if (Enrolled)
                {
                    if (!settings.RecoveryRegistered) { await Put("/recovery", settings.Writer, new { recovery = Hash(settings.Recovery) }); lock (gate) { settings.RecoveryRegistered = true; Save(); } }
                    var snapshots = new List<object>();
                    // A paused agent with sharing on counts as a failure, so nothing is uploaded
                    // and the message reports sync unavailable.
                    if (enabled && !engine.Enabled) throw new InvalidOperationException("Local agent paused");
                    var clients = engine.Clients.Take(10).ToArray();
                    // With sharing off, the upload still runs with an empty readers list; that is
                    // what the disabled message calls clearing remote copies.
                    var eligible = enabled ? clients : [];
                    lock (gate)
                    {
                        // Drops grants for clients outside the first ten, so their phones lose
                        // Access.
                        foreach (var id in settings.Grants.Keys.Except(clients.Select(c => c.Id)).ToArray()) settings.Grants.Remove(id);
                        foreach (var client in eligible)
                        {
                            if (!settings.Grants.TryGetValue(client.Id, out var grant)) settings.Grants[client.Id] = grant = new(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                            // Capabilities are emptied before encryption, so the remote copy never
                            // lists them.
                            var snapshot = new { device = engine.Device(client.Id) with { Capabilities = [] }, bootId = engine.BootId, at = DateTimeOffset.UtcNow, activity = engine.Activity, remote = true };
                            // The relay receives only the hash of each grant token; the phone
                            // holds the raw token from Access.
                            snapshots.Add(new { reader = Hash(grant.Token), encrypted = Encrypt(snapshot, grant) });
                        }
                        Save();
                    }
                    await Put("/snapshot", settings.Writer, new { readers = snapshots });
                    Message = enabled ? "Cloud status synced " + DateTime.Now.ToShortTimeString() : "Cloud status disabled; remote copies cleared";
                }
                else Message = "Enter a beta invitation in Settings, then enable sharing.";
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch { Message = "Cloud sync unavailable; local controls still work"; }
            try { await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token); } catch (OperationCanceledException) { break; }
        }
    });
    /// <summary>
    /// Cancelling first lets the loop end its wait and exit; http is disposed only after the loop
    /// has stopped using it.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); worker?.GetAwaiter().GetResult(); http.Dispose(); lifetime.Dispose(); }
}
