/*
 * Serves the phone API with Kestrel on the selected adapter's address. The pairing port answers
 * /v1/pair without a client certificate; the control port requires one and maps it to a paired
 * phone through engine.Authenticate. Both use the engine's server certificate, whose hash is the
 * pin in the invitation. Clients outside the adapter's subnet get 403, and errors answer
 * {"error": message} with the AgentException's status.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace WakeAgent;

public sealed class AgentServer(AgentEngine engine, bool allowLoopback) : IAsyncDisposable
{
    WebApplication? app;

    /// <summary>
    /// Throws when Kestrel cannot listen on either port.
    /// </summary>
    public async Task Start(AdapterInfo adapter, int controlPort, int pairPort)
    {
        var certificate = engine.ServerCertificate ?? throw new InvalidOperationException("Select an adapter first.");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            var address = IPAddress.Parse(adapter.Address);
            kestrel.Listen(address, pairPort, listen => listen.UseHttps(certificate));
            kestrel.Listen(address, controlPort, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificate = certificate,
                ClientCertificateMode = ClientCertificateMode.RequireCertificate,
                // Phone certificates chain to the agent's own authority, which Windows does not
                // trust; Authenticate checks them against the paired phones instead.
                ClientCertificateValidation = (_, _, _) => true
            }));
        });
        var web = builder.Build();
        web.Use(async (context, next) =>
        {
            var remote = context.Connection.RemoteIpAddress ?? IPAddress.None;
            if (!(allowLoopback && IPAddress.IsLoopback(remote)) && !NetworkPolicy.SameSubnet(remote, adapter)) { await Error(context, 403, "Only devices on the selected private network may connect."); return; }
            // Pairing routes answer only on the pairing port, and the rest only on the control port.
            if (context.Request.Path.StartsWithSegments("/v1/pair") != (context.Connection.LocalPort == pairPort)) { await Error(context, 404, "Not found."); return; }
            try { await next(context); }
            catch (AgentException ex) { await Error(context, ex.Status, ex.Message); }
            catch (Exception ex) when (ex is JsonException or ArgumentException) { await Error(context, 400, ex.Message); }
        });
        web.MapPost("/v1/pair", async context => await Reply(context, await engine.Pair(await Body<PairRequest>(context), context.RequestAborted)));
        web.MapPost("/v1/pair/resume", async context =>
        {
            // 202 with no body while the PC has not decided.
            if (engine.ResumePair(await Body<PairRequest>(context)) is { } response) await Reply(context, response);
            else context.Response.StatusCode = 202;
        });
        web.MapGet("/v1/status", context =>
        {
            var id = Client(context);
            return Reply(context, new { device = engine.Device(id), bootId = engine.BootId, at = DateTimeOffset.UtcNow, activity = engine.Activity, remote = false, cloud = engine.Cloud?.Access(id), neighbors = NeighborSnapshot.Read(engine.Adapter!) });
        });
        web.MapPost("/v1/commands", async context => await Reply(context, engine.Submit(Client(context), await Body<CommandRequest>(context))));
        web.MapGet("/v1/commands/{id}", context => Reply(context, engine.GetCommand(Client(context), (string)context.Request.RouteValues["id"]!)));
        web.MapPost("/v1/commands/{id}/cancel", context => Reply(context, engine.Cancel(Client(context), (string)context.Request.RouteValues["id"]!)));
        try { await web.StartAsync(); }
        catch { await web.DisposeAsync(); throw; }
        app = web;
    }

    string Client(HttpContext context) => engine.Authenticate(context.Connection.ClientCertificate) ?? throw new AgentException(401, "This phone is not paired with this PC.");

    static async Task<T> Body<T>(HttpContext context) => await JsonSerializer.DeserializeAsync<T>(context.Request.Body, Wire.Json, context.RequestAborted) ?? throw new JsonException("A request body is required.");

    static Task Reply(HttpContext context, object value) => context.Response.WriteAsJsonAsync(value, Wire.Json);

    static Task Error(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        return Reply(context, new { error = message });
    }

    public async ValueTask DisposeAsync()
    {
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }
}
