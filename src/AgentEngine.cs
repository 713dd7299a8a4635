/*
 * Holds the agent's pairing and power-command state, with every change made under one lock and
 * persisted and audited through the store. Invite keeps only the hash of a one-time token. Pair
 * checks that token, parks the request until DecidePair answers, then signs the phone's key with
 * Certificate and saves a ClientRecord. Authenticate maps a presented certificate back to that
 * record. Submit queues a pending command that ExecuteLater runs after a delay unless it is
 * cancelled first. SelectAdapter must run before pairing or commands, since EnsureAvailable
 * rejects everything while Adapter is null.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WakeAgent;

public sealed class AgentEngine : IDisposable
{
    /// <summary>
    /// Submit uses the 5-second delay only when a request asks for exactly 5; a null or 30 request
    /// gets the 30-second delay.
    /// </summary>
    public static readonly TimeSpan PowerActionDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan LegacyPowerActionDelay = TimeSpan.FromSeconds(30);
    readonly AgentStore store;
    readonly IPowerActions power;
    readonly Func<bool> networkAllowed;
    readonly TimeProvider clock;
    /// <summary>
    /// Guards all mutable fields and store.State. Monitor locks are reentrant, so nested calls such
    /// as ResumePair into Pair, or Dispose into ClearInvitation, do not deadlock.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Cancelled only in Dispose; this ends any ExecuteLater still waiting, and that method then
    /// exits quietly.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Only the SHA-256 hash of the invitation token is kept. Pair wipes it on the first valid use,
    /// so a token can start at most one pairing.
    /// </summary>
    byte[]? invitationHash;
    DateTimeOffset invitationExpires;
    PendingPair? pendingPair;
    /// <summary>
    /// State for polled pairing: the hash of the first request, the Pair task started for it, and
    /// that task's deadline.
    /// </summary>
    string? resumeFingerprint;
    Task<PairResponse>? resumePair;
    DateTimeOffset resumeExpires;

    public X509Certificate2 Certificate { get; }
    public X509Certificate2? ServerCertificate { get; private set; }
    public string BootId { get; } = Guid.NewGuid().ToString();
    public bool Enabled { get; private set; } = true;
    public string AgentId => store.State.AgentId;
    public CloudStatus? Cloud { get; set; }
    public ActivitySnapshot Activity => store.Activity.Snapshot(clock.GetUtcNow(), Environment.TickCount64);
    public AdapterInfo? Adapter { get; private set; }
    /// <summary>
    /// Lowercase hex SHA-256 of the server certificate, the same value put into invitations; it
    /// throws until an adapter is selected.
    /// </summary>
    public string Pin => (ServerCertificate ?? throw new InvalidOperationException("Select an adapter first."))
        .GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
    public PendingPair? Pending { get { lock (gate) return pendingPair; } }
    public DateTimeOffset PairingExpires { get { lock (gate) return invitationExpires; } }
    public ClientRecord[] Clients { get { lock (gate) return store.State.Clients.ToArray(); } }
    /// <summary>
    /// The latest 30 commands, newest first.
    /// </summary>
    public CommandRecord[] Commands { get { lock (gate) return store.State.Commands.TakeLast(30).Reverse().ToArray(); } }
    public string? SavedAdapterId => store.State.AdapterId;
    public AgentEngine(AgentStore store, IPowerActions power, Func<bool> networkAllowed, TimeProvider? clock = null)
    {
        this.store = store;
        this.power = power;
        this.networkAllowed = networkAllowed;
        this.clock = clock ?? TimeProvider.System;
        // This certificate signs phone certificates in Pair, and its validity window bounds
        // theirs.
        Certificate = store.Certificate();
    }

    /// <summary>
    /// Pending commands and invitations are dropped because they were tied to the old address and
    /// server certificate. The new adapter's id is persisted.
    /// </summary>
    public void SelectAdapter(AdapterInfo adapter) { lock (gate) { CancelAll(); ClearInvitation(); Adapter = adapter; ServerCertificate?.Dispose(); ServerCertificate = store.ServerCertificate(adapter.Address); store.State.AdapterId = adapter.Id; store.Save(); } }
    public void SetEnabled(bool enabled) { lock (gate) { Enabled = enabled; if (!enabled) { CancelAll(); ClearInvitation(); } } }
    /// <summary>
    /// The token is 32 random bytes as 64 lowercase hex characters, which matches Pair's length
    /// check. It is valid for 2 minutes, and ClearInvitation first rejects any pairing still
    /// waiting on an older invitation.
    /// </summary>
    public Invitation Invite()
    {
        lock (gate) { EnsureAvailable(); ClearInvitation(); var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(); invitationHash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)); invitationExpires = clock.GetUtcNow().AddMinutes(2); return new(1, AgentId, Adapter!.Address, 49271, Pin, token, invitationExpires.ToUnixTimeSeconds()); }
    }
    /// <summary>
    /// Completing Decision with null makes a waiting Pair fail with 403. Clearing the resume fields
    /// makes the next ResumePair start fresh.
    /// </summary>
    public void ClearInvitation() { lock (gate) { if (invitationHash is not null) CryptographicOperations.ZeroMemory(invitationHash); invitationHash = null; pendingPair?.Decision.TrySetResult(null); pendingPair = null; resumeFingerprint = null; resumePair = null; } }
    /// <summary>
    /// Actions are validated even when rejecting. Because of TrySetResult only the first decision
    /// counts, and with nothing pending the call does nothing.
    /// </summary>
    public void DecidePair(bool approve, string[] actions) { lock (gate) { if (actions.Any(a => !Wire.Actions.Contains(a))) throw new ArgumentException("Invalid action."); pendingPair?.Decision.TrySetResult(approve ? actions.Distinct().ToArray() : null); } }

    /// <summary>
    /// The polling form of Pair. The first call starts pairing and returns null; repeats of a
    /// byte-identical request return null until a decision arrives, then return the result. Any
    /// different request gets 409, and the whole exchange has 5 minutes.
    /// </summary>
    public PairResponse? ResumePair(PairRequest request)
    {
        lock (gate)
        {
            EnsureAvailable();
            var fingerprint = Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(request, Wire.Json)));
            if (resumePair is not null)
            {
                if (resumeFingerprint != fingerprint) throw new AgentException(409, "Another phone is pairing. Create a new invitation to replace it.");
                if (clock.GetUtcNow() >= resumeExpires) { ClearInvitation(); throw new AgentException(410, "Pairing expired. Create a new invitation on the PC."); }
            }
            else
            {
                resumeExpires = clock.GetUtcNow().AddMinutes(5);
                // Pair runs synchronously up to its await under the held lock. Validation errors
                // are already a faulted task; rethrowing them here means no resume state is
                // stored.
                var task = Pair(request, CancellationToken.None, true);
                if (task.IsFaulted || task.IsCanceled) task.GetAwaiter().GetResult();
                resumePair = task;
                resumeFingerprint = fingerprint;
                // Marks a later fault as observed; the next poll still rethrows it through
                // GetResult.
                resumePair.ContinueWith(static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
            if (!resumePair.IsCompleted) return null;
            var result = resumePair.GetAwaiter().GetResult();
            // Convert.ToHexString and GetCertHashString both give uppercase hex, so this matches
            // the client id. Device info is rebuilt on every poll and throws 403 if the phone was
            // revoked meanwhile.
            var resultFingerprint = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(result.Certificate)));
            return result with { Device = Device(resultFingerprint) };
        }
    }

    public async Task<PairResponse> Pair(PairRequest request, CancellationToken token, bool resumable = false)
    {
        PendingPair? pending;
        CertificateRequest csr;
        lock (gate)
        {
            EnsureAvailable();
            // Every token failure gives the same 403, and the hash comparison runs in fixed time.
            if (request.Token.Length != 64 || invitationHash is null || clock.GetUtcNow() >= invitationExpires || !CryptographicOperations.FixedTimeEquals(invitationHash, SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(request.Token)))) throw new AgentException(403, "Invitation expired or invalid. Create a new invitation on the PC.");
            // Name length and control characters are checked before Trim.
            if (request.Name.Length is < 1 or > 64 || request.Name.Any(char.IsControl) || request.Csr.Length > 5000) throw new AgentException(400, "Invalid pairing request.");
            if (store.State.Clients.Count >= 20) throw new AgentException(409, "Remove an old phone before pairing another.");
            // Only 2048-bit RSA requests pass. Parse, signature or key errors all become 400.
            try { csr = CertificateRequest.LoadSigningRequestPem(request.Csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1); using var rsa = csr.PublicKey.GetRSAPublicKey(); if (rsa is null || rsa.KeySize != 2048) throw new CryptographicException(); } catch (CryptographicException) { throw new AgentException(400, "Invalid signing request."); }
            // The token is spent before approval, so no other phone can reuse it during the wait.
            CryptographicOperations.ZeroMemory(invitationHash);
            invitationHash = null;
            // The short id is the first 16 hex characters of the public key hash.
            // RunContinuationsAsynchronously stops DecidePair, which holds the lock, from running
            // this method's continuation inline.
            pending = new(request.Name.Trim(), Convert.ToHexString(SHA256.HashData(csr.PublicKey.ExportSubjectPublicKeyInfo()))[..16], new(TaskCreationOptions.RunContinuationsAsynchronously));
            pendingPair = pending;
            // Resumable pairing moves the expiry checked after approval to the 5-minute resume
            // deadline.
            if (resumable) invitationExpires = resumeExpires;
        }
        try
        {
            // A timeout becomes 408, while cancellation through token propagates unchanged.
            var actions = await pending.Decision.Task.WaitAsync(resumable ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(90), clock, token);
            lock (gate)
            {
                EnsureAvailable();
                // Expiry is checked again after the wait. Example: an invitation made at 0:00
                // expires at 2:00, so a pair started at 1:50 and approved at 2:10 is refused even
                // though it was inside 90 seconds.
                if (actions is null || clock.GetUtcNow() >= invitationExpires) throw new AgentException(403, "Pairing was not approved. Try again.");
                // The subject from the CSR is ignored; only its public key is used, under a random
                // GUID name.
                var signed = new CertificateRequest(new X500DistinguishedName($"CN=Wake Phone {Guid.NewGuid()}"), csr.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                {
                    CertificateExtensions = { new X509BasicConstraintsExtension(false, false, 0, true), new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true) }
                };
                // Limits the certificate to the TLS client-authentication purpose.
                signed.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.2") }, true));
                // The start is set 5 minutes back and both ends are clamped into the signer's
                // window, because Create rejects a validity period outside its issuer's.
                var notBefore = clock.GetUtcNow().AddMinutes(-5);
                var authorityNotBefore = new DateTimeOffset(Certificate.NotBefore.ToUniversalTime());
                if (notBefore < authorityNotBefore) notBefore = authorityNotBefore;
                var notAfter = clock.GetUtcNow().AddYears(1);
                var authorityNotAfter = new DateTimeOffset(Certificate.NotAfter.ToUniversalTime());
                if (notAfter > authorityNotAfter) notAfter = authorityNotAfter;
                using var issued = signed.Create(Certificate, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
                var issuedBase64 = Convert.ToBase64String(issued.RawData);
                // The client id is the SHA-256 thumbprint of the issued certificate, the same
                // value Authenticate computes.
                var client = new ClientRecord(issued.GetCertHashString(HashAlgorithmName.SHA256), pending.Name, issuedBase64, actions, clock.GetUtcNow());
                store.State.Clients.Add(client); store.Save(); store.Audit(client.Id, "pair", "approved", null, "local-pc");
                return new(issuedBase64, Device(client.Id));
            }
        }
        catch (TimeoutException) { throw new AgentException(408, resumable ? "Pairing expired. Create a new invitation on the PC." : "Approve pairing on the PC within 90 seconds."); }
        finally { lock (gate) if (pendingPair == pending) pendingPair = null; }
    }

    public string? Authenticate(X509Certificate2? cert)
    {
        lock (gate)
        {
            if (cert is null || !Enabled || clock.GetUtcNow() < cert.NotBefore || clock.GetUtcNow() >= cert.NotAfter) return null;
            var id = cert.GetCertHashString(HashAlgorithmName.SHA256);
            // The stored certificate bytes must match exactly, not just the thumbprint. A revoked
            // phone fails because its record is gone.
            return store.State.Clients.Any(c => c.Id == id && c.Certificate == Convert.ToBase64String(cert.RawData)) ? id : null;
        }
    }

    public DeviceInfo Device(string clientId)
    {
        lock (gate)
        {
            EnsureAvailable();
            // Actions offered are those both granted to the phone and supported by power.
            var client = Client(clientId); var allowed = client.Actions.Intersect(power.Capabilities).ToArray();
            return new(AgentId, Environment.MachineName, Adapter!.MacAddress, Adapter.Address, 49270, allowed, (int)PowerActionDelay.TotalSeconds);
        }
    }

    public void UpdateActions(string clientId, string[] actions)
    {
        lock (gate)
        {
            if (actions.Any(a => !Wire.Actions.Contains(a))) throw new ArgumentException("Invalid action.");
            var client = Client(clientId);
            var index = store.State.Clients.IndexOf(client); store.State.Clients[index] = client with { Actions = actions.Distinct().ToArray() };
            // Queued commands from this phone are cancelled so nothing approved under old
            // permissions runs.
            CancelAll(clientId); store.Save(); store.Audit(clientId, "permissions", "updated", null, "local-pc");
        }
    }
    public void Revoke(string clientId) { lock (gate) { store.State.Clients.RemoveAll(c => c.Id == clientId); CancelAll(clientId); store.Save(); store.Audit(clientId, "revoke", "revoked", null, "local-pc"); } }
    ClientRecord Client(string id) => store.State.Clients.FirstOrDefault(c => c.Id == id) ?? throw new AgentException(403, "Phone is no longer paired.");
    void EnsureAvailable() { if (!Enabled || Adapter is null || !networkAllowed()) throw new AgentException(503, "Agent is paused or the selected private network is unavailable."); }

    public CommandRecord Submit(string clientId, CommandRequest request)
    {
        lock (gate)
        {
            EnsureAvailable();
            var client = Client(clientId);
            // The id must be a hyphenated GUID. BootId must equal this run's, so commands prepared
            // before a restart fail. Expiry must lie in the future and at most 2 minutes ahead.
            if (!Guid.TryParseExact(request.Id, "D", out _) || request.BootId != BootId || !Wire.Actions.Contains(request.Action) || request.ExpiresAt <= clock.GetUtcNow().ToUnixTimeSeconds() || request.ExpiresAt > clock.GetUtcNow().AddMinutes(2).ToUnixTimeSeconds() || request.MinimumDelaySeconds is not null and not (5 or 30)) throw new AgentException(400, "Invalid or expired command. Refresh status and try again.");
            if (!client.Actions.Contains(request.Action) || !power.Capabilities.Contains(request.Action)) throw new AgentException(403, "This action is not permitted. Enable it on the PC.");
            var existing = store.State.Commands.FirstOrDefault(c => c.Id == request.Id);
            // A retry with the same id and identical fields returns the stored record. This check
            // comes before the one-pending rule, so retrying the pending command still succeeds.
            if (existing is not null) { if (existing.ClientId != clientId || existing.Action != request.Action || existing.BootId != request.BootId || existing.ExpiresAt != request.ExpiresAt || existing.MinimumDelaySeconds != request.MinimumDelaySeconds) throw new AgentException(409, "Request ID already used."); return existing; }
            // Only one pending or executing command is allowed across all phones.
            if (store.State.Commands.Any(c => c.State is "pending" or "executing")) throw new AgentException(409, "Another power action is already pending.");
            // Records whose expiry is more than 7 days old are pruned before the 1000-record cap
            // is checked.
            store.State.Commands.RemoveAll(c => c.ExpiresAt < clock.GetUtcNow().AddDays(-7).ToUnixTimeSeconds());
            if (store.State.Commands.Count >= 1000) throw new AgentException(429, "Command history limit reached. Try later.");
            // Example: a request of 5 becomes due 5 seconds from now; a null request becomes due
            // after 30.
            var delay = request.MinimumDelaySeconds == 5 ? PowerActionDelay : LegacyPowerActionDelay;
            var record = new CommandRecord(request.Id, clientId, request.Action, BootId, request.ExpiresAt, "pending", clock.GetUtcNow() + delay, null, request.MinimumDelaySeconds);
            store.State.Commands.Add(record);
            store.Save();
            store.Audit(clientId, request.Action, "pending", record.Id, "phone");
            // Not awaited; ExecuteLater handles its own exceptions.
            _ = ExecuteLater(record.Id, record.DueAt);
            return record;
        }
    }
    public CommandRecord GetCommand(string clientId, string id) { lock (gate) { Client(clientId); return store.State.Commands.FirstOrDefault(c => c.Id == id && c.ClientId == clientId) ?? throw new AgentException(404, "Command not found."); } }
    /// <summary>
    /// A null clientId means the local PC, which may cancel any phone's command.
    /// </summary>
    public CommandRecord Cancel(string? clientId, string? id) { lock (gate) { var command = store.State.Commands.FirstOrDefault(c => c.Id == id && (clientId is null || c.ClientId == clientId)) ?? throw new AgentException(404, "Command not found."); if (command.State != "pending") throw new AgentException(409, "This command can no longer be cancelled."); return Replace(command with { State = "cancelled" }, clientId is null ? "local-pc" : "phone"); } }
    /// <summary>
    /// Every state change is saved and audited; the actor defaults to agent.
    /// </summary>
    CommandRecord Replace(CommandRecord command, string actor = "agent") { var index = store.State.Commands.FindIndex(c => c.Id == command.Id); store.State.Commands[index] = command; store.Save(); store.Audit(command.ClientId, command.Action, command.State, command.Id, actor); return command; }
    /// <summary>
    /// The matches are copied first because Replace writes into the list being queried.
    /// </summary>
    void CancelAll(string? clientId = null) { foreach (var pending in store.State.Commands.Where(c => c.State == "pending" && (clientId is null || c.ClientId == clientId)).ToArray()) Replace(pending with { State = "cancelled" }, "local-pc"); }
    async Task ExecuteLater(string id, DateTimeOffset dueAt)
    {
        try
        {
            // Waits on the injected clock and stops when lifetime is cancelled.
            var wait = dueAt - clock.GetUtcNow(); if (wait > TimeSpan.Zero) await Task.Delay(wait, clock, lifetime.Token);
            CommandRecord command;
            lock (gate)
            {
                command = store.State.Commands.Single(c => c.Id == id);
                // Skips commands that were cancelled during the wait.
                if (command.State != "pending") return;
                // A paused agent or a lost network throws here, and the handler below marks the
                // command failed with that message.
                EnsureAvailable();
                if (clock.GetUtcNow().ToUnixTimeSeconds() >= command.ExpiresAt || !Client(command.ClientId).Actions.Contains(command.Action)) { Replace(command with { State = "cancelled" }); return; }
                // The command is marked executing before the lock is released, so Execute runs
                // outside the lock without blocking other callers.
                command = Replace(command with { State = "executing" }, "agent");
            }
            power.Execute(command.Action);
            lock (gate) Replace(command with { State = "initiated" });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            lock (gate)
            {
                var command = store.State.Commands.FirstOrDefault(c => c.Id == id);
                // AgentException messages are kept; any other error gets a generic message.
                if (command is not null) Replace(command with { State = "failed", Error = ex is AgentException agentError ? agentError.Message : "Windows could not perform this action. Check the PC and its power settings." });
            }
        }
    }
    /// <summary>
    /// Cancels queued commands and invitations, ends waiting executions, and disposes both
    /// certificates.
    /// </summary>
    public void Dispose() { lock (gate) { CancelAll(); ClearInvitation(); lifetime.Cancel(); ServerCertificate?.Dispose(); Certificate.Dispose(); } }
}
