/*
 * Starts the stub backend in-process on a loopback port chosen by the OS, and gives tests its URL
 * and the state it records. InitializeAsync must finish before Endpoint, State or either
 * registration helper is used, because they all read the running app or its bound URL.
 * StartRegistration sends a new RSA public key and decrypts the server's reply with the matching
 * private key. Register then completes registration with the nonce from that reply, which leaves a
 * registered agent on the server.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ValleTra.Clients;
using ValleTra.Stubs;
using ValleTra.Types;

namespace ValleTra.Tests;

/// <summary>
/// Runs the stub backend in-process on a free loopback port.
/// </summary>
public sealed class AgentServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The key the server is started with. StartRegistration sends it by default, and a test can
    /// pass a different key instead.
    /// </summary>
    public const string RegistrationKey = "test-registration-key";

    private readonly string[] _arguments;
    private WebApplication _app = null!;

    public AgentServerFixture() : this(Array.Empty<string>()) { }

    /// <summary>
    /// These arguments are added after the fixture's own, for example "--linkSeconds", "0" in
    /// ClientTests.
    /// </summary>
    internal AgentServerFixture(params string[] arguments) => _arguments = arguments;

    public string Endpoint { get; private set; } = "";

    /// <summary>
    /// This is resolved from the app's service container on each access, so it always shows what
    /// the running server has recorded.
    /// </summary>
    public AgentServerState State => _app.Services.GetRequiredService<AgentServerState>();

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS pick a free port, and the real address is read back once the app has
        // started. rules.json is looked up beside the test binaries.
        _app = AgentServer.Create([
            "--urls", "http://127.0.0.1:0", "--registrationKey", RegistrationKey,
            "--ruleFile", Path.Combine(AppContext.BaseDirectory, "rules.json"), .. _arguments]);
        await _app.StartAsync();
        // Single throws unless the app is bound to exactly one URL.
        Endpoint = _app.Urls.Single();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// The first step of registration, as AgentRegistration makes it, with a key of the test's own.
    /// </summary>
    internal async Task<RegistrationResponsePayload> StartRegistration(string agentId, string registrationKey = RegistrationKey)
    {
        // A new key pair is made for each call, and the server's payload can only be decrypted
        // with this key's private half.
        using var rsa = RSA.Create(2048);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Endpoint}/registration")
        {
            Content = JsonContent.Create(new RegistrationRequest
            {
                AgentId = agentId,
                RegistrationKey = registrationKey,
                PublicKey = rsa.ExportSubjectPublicKeyInfoPem(),
            }),
        };
        // The registration key is sent both in the body and in this header.
        request.Headers.Add("x-valletra-registrationkey", registrationKey);
        var response = await AgentClient.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var encrypted = (await response.Content.ReadFromJsonAsync<RegistrationResponse>()).Payload!;
        // The padding has to match the padding the server encrypted with, or Decrypt throws.
        var content = rsa.Decrypt(Convert.FromBase64String(encrypted), RSAEncryptionPadding.Pkcs1);
        return JsonSerializer.Deserialize<RegistrationResponsePayload>(content);
    }

    /// <summary>
    /// Both steps, for tests that need a registered agent.
    /// </summary>
    internal async Task<(string AgentId, RegistrationResponsePayload Payload)> Register()
    {
        // A fresh GUID for each call keeps agents from different tests apart on the shared server.
        var agentId = Guid.NewGuid().ToString();
        var payload = await StartRegistration(agentId);
        await new RegistrationCompletionClient(Endpoint, agentId, payload.ProjectId, payload.InstanceId)
            .SendRegistrationCompletion(agentId, payload.Nonce);
        return (agentId, payload);
    }
}
