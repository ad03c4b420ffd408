/*
 * Replaces the agent's backend on this machine, for running the agent and for the tests; it follows
 * shared/protocol.md. It registers agents (a secret, ids and a nonce encrypted with the posted
 * public key, counted as registered once the nonce comes back), answers check-ins with links to the
 * rule file that expire, takes presence and logs from registered agents only and prints each one
 * to standard output, and answers /ip with the caller's address.
 * Arguments: --registrationKey KEY --ruleFile PATH [--linkSeconds 600] [--enableDebug true]
 * [--reportSerials true], beside ASP.NET's own such as --urls.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValleTra.Stubs;

/// <summary>
/// What the server has issued and received, kept in memory for the life of the process.
/// </summary>
public class AgentServerState
{
    public readonly ConcurrentDictionary<string, (string ProjectId, string InstanceId, string Nonce)> Pending = new();
    public readonly ConcurrentDictionary<string, (string ProjectId, string InstanceId)> Registered = new();
    public readonly ConcurrentDictionary<string, DateTimeOffset> Links = new();
    public readonly ConcurrentQueue<JsonElement> Presence = new();
    public readonly ConcurrentQueue<JsonElement> Logs = new();
}

public static class AgentServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;
        var registrationKey = configuration["registrationKey"] ?? throw new ArgumentException("--registrationKey is missing");
        var ruleFile = Path.GetFullPath(configuration["ruleFile"] ?? throw new ArgumentException("--ruleFile is missing"));
        var linkLifetime = TimeSpan.FromSeconds(configuration.GetValue("linkSeconds", 600));
        var enableDebug = configuration.GetValue("enableDebug", false);
        var reportSerials = configuration.GetValue("reportSerials", false);
        var state = new AgentServerState();
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        string Header(HttpRequest request, string name) => request.Headers[$"x-valletra-{name}"].ToString();

        bool IsRegistered(HttpRequest request) =>
            state.Registered.TryGetValue(Header(request, "agentid"), out var ids) &&
            ids == (Header(request, "projectid"), Header(request, "instanceid"));

        app.MapPost("/registration", (HttpRequest request, JsonElement body) =>
        {
            if (Header(request, "registrationkey") != registrationKey)
                return Results.Unauthorized();
            var agentId = body.GetProperty("agentId").GetString()!;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(body.GetProperty("publicKey").GetString());
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var projectId = Guid.NewGuid().ToString();
            var instanceId = Guid.NewGuid().ToString();
            state.Pending[agentId] = (projectId, instanceId, nonce);
            Console.WriteLine($"registration: agent {agentId}, project {projectId}, instance {instanceId}");
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(new { secret, projectId, instanceId, nonce });
            return Results.Ok(new { payload = Convert.ToBase64String(rsa.Encrypt(plaintext, RSAEncryptionPadding.Pkcs1)) });
        });

        app.MapPost("/registration/complete", (HttpRequest request, JsonElement body) =>
        {
            var agentId = Header(request, "agentid");
            if (!state.Pending.TryGetValue(agentId, out var pending) ||
                pending != (Header(request, "projectid"), Header(request, "instanceid"), body.GetProperty("nonce").GetString()))
                return Results.Unauthorized();
            state.Pending.TryRemove(agentId, out _);
            state.Registered[agentId] = (pending.ProjectId, pending.InstanceId);
            Console.WriteLine($"registration complete: agent {agentId}");
            return Results.Ok();
        });

        app.MapPost("/checkin", (HttpRequest request, JsonElement body) =>
        {
            if (!IsRegistered(request))
                return Results.Unauthorized();
            Console.WriteLine($"check-in: agent {Header(request, "agentid")}: {body.GetRawText()}");
            string? url = null;
            long? expiresAt = null;
            if (body.GetProperty("requestNewUrl").GetBoolean())
            {
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var expiry = DateTimeOffset.UtcNow + linkLifetime;
                state.Links[token] = expiry;
                url = $"{request.Scheme}://{request.Host}/rules/{token}";
                expiresAt = expiry.ToUnixTimeSeconds();
            }
            return Results.Ok(new { fingerprintFileUrl = url, urlExpiresAt = expiresAt, enableDebug, reportSerials });
        });

        app.MapGet("/rules/{token}", (string token) =>
            state.Links.TryGetValue(token, out var expiry) && DateTimeOffset.UtcNow < expiry
                ? Results.File(ruleFile, "application/json")
                : Results.StatusCode(StatusCodes.Status403Forbidden));

        app.MapPost("/presence", (HttpRequest request, JsonElement body) =>
        {
            if (!IsRegistered(request))
                return Results.Unauthorized();
            state.Presence.Enqueue(body.Clone());
            Console.WriteLine($"presence: agent {Header(request, "agentid")}: {body.GetRawText()}");
            return Results.Ok();
        });

        app.MapPost("/logs", (HttpRequest request, JsonElement body) =>
        {
            if (!IsRegistered(request))
                return Results.Unauthorized();
            foreach (var message in body.GetProperty("messages").EnumerateArray())
            {
                state.Logs.Enqueue(message.Clone());
                Console.WriteLine($"log: agent {Header(request, "agentid")}: {message.GetRawText()}");
            }
            return Results.Ok();
        });

        app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress?.MapToIPv4().ToString());

        return app;
    }
}
