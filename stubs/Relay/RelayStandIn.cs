/*
 * Stand-in for the cloud relay that CloudStatus talks to, on 127.0.0.1. It answers the three PUTs
 * the agent sends: /v1/agents/{id} with an unused beta invitation code as bearer stores the
 * writer and recovery hashes (each code works once); /recovery and /snapshot need the bearer whose
 * SHA-256 is the stored writer. Anything else is 401. After each change it writes every agent it
 * holds (writer, recovery and the last snapshot's readers) to the data file, so a run can be
 * checked.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class RelayStandIn
{
    public static async Task<WebApplication> Start(int port, string dataFile, IEnumerable<string> codes)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var unused = codes.ToHashSet();
        var agents = new JsonObject();
        string Bearer(HttpContext context) => context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
        string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        // Runs a change under one lock and saves what the relay holds; false answers 401.
        async Task<IResult> Change(HttpContext context, Func<JsonObject, bool> change)
        {
            var body = await JsonSerializer.DeserializeAsync<JsonObject>(context.Request.Body) ?? [];
            lock (agents)
            {
                if (!change(body)) return Results.Unauthorized();
                File.WriteAllText(dataFile, agents.ToJsonString());
                return Results.Ok();
            }
        }
        bool Writer(string id, HttpContext context) => agents[id]?["writer"]?.GetValue<string>() == Hash(Bearer(context));
        app.MapPut("/v1/agents/{id}", (string id, HttpContext context) => Change(context, body =>
        {
            if (!unused.Remove(Bearer(context))) return false;
            agents[id] = new JsonObject { ["writer"] = body["writer"]?.DeepClone(), ["recovery"] = body["recovery"]?.DeepClone(), ["readers"] = new JsonArray() };
            return true;
        }));
        app.MapPut("/v1/agents/{id}/recovery", (string id, HttpContext context) => Change(context, body =>
        {
            if (!Writer(id, context)) return false;
            agents[id]!["recovery"] = body["recovery"]?.DeepClone();
            return true;
        }));
        app.MapPut("/v1/agents/{id}/snapshot", (string id, HttpContext context) => Change(context, body =>
        {
            if (!Writer(id, context)) return false;
            agents[id]!["readers"] = body["readers"]?.DeepClone();
            return true;
        }));
        await app.StartAsync();
        return app;
    }
}
