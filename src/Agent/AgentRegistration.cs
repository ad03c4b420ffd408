/*
 * Performs two-step device registration. It creates an RSA key pair named after the agent id,
 * posts the public key with the registration key and device details, and decrypts the server's
 * reply with the private key. The decrypted payload supplies the secret and the project and
 * instance ids, which are stored before a completion request sends the nonce back. Only a
 * successful completion sets Registered; a failed one removes the secret and ids so the next
 * check-in starts over, while errors in the first step propagate to the caller.
 */
using Meziantou.Framework.Win32;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ValleTra.Types;
using Sentry;
using ValleTra.Configuration;
using ValleTra.Exceptions;
using ValleTra.Clients;
using ValleTra.SystemMonitoring;

namespace ValleTra.Agent
{
    class AgentRegistration
    {
        private static ObservableSettings Settings => ObservableSettings.Instance;

        private string _baseUri = "";
        private string _registrationKey = "";
        private string _keyName = "";

        public AgentRegistration(string baseUri, string registrationKey)
        {
            _baseUri = baseUri;
            _registrationKey = registrationKey;
            // Uses the same container name that Start clears, so each run discards the key pair
            // made here.
            _keyName = "ValleTra" + Agent.AgentId;
        }

        public async Task RegisterAgent(MachineState machineState, UserState userState)
        {
            var payload = await SendInitialRegistration(machineState, userState);

            AgentSecret.SaveSecret(payload.Secret);
            Agent.ProjectId = payload.ProjectId;
            Agent.InstanceId = payload.InstanceId;

            var client = new RegistrationCompletionClient(
                _baseUri,
                Agent.AgentId,
                payload.ProjectId,
                payload.InstanceId
            );

            try
            {
                await client.SendRegistrationCompletion(Agent.AgentId, payload.Nonce);
                Settings.Registered = true;
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                AgentSecret.SaveSecret(null);
                Agent.ProjectId = null;
                Agent.InstanceId = null;
            }
        }

        private async Task<RegistrationResponsePayload> SendInitialRegistration(MachineState machineState, UserState userState)
        {
            // Creates, or opens if one exists, the persisted 2048-bit key pair in the container.
            KeyManager.GenerateKeys(_keyName);

            var publicKey = KeyManager.GetPublicKeyPem(_keyName);
            var registrationRequest = new RegistrationRequest
            {
                AgentId = Agent.AgentId,
                RegistrationKey = _registrationKey,
                AgentInformation = new AgentInformation
                {
                    FingerprintVersion = 0,
                    AgentVersion = AppConstants.AppVersion,
                },
                DeviceInformation = new AgentDeviceInformation
                {
                    Name = machineState.MachineName,
                    SerialNumber = machineState.SerialNumber,
                    LocalUsername = userState.User,
                    DeviceType = AgentDeviceType.windows,
                },
                PublicKey = publicKey,
            };

            using var client = new HttpClient();

            client.DefaultRequestHeaders.Add("x-valletra-registrationkey", _registrationKey);

            var registrationRequestUri = new Uri($"{_baseUri}/registration");
            // The request is written in camelCase with null properties omitted; the response below
            // is read with default options.
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            };
            var responseMessage = await client.PostAsJsonAsync(registrationRequestUri, registrationRequest, serializerOptions);
            // A non-success status throws HttpRequestException, which propagates through
            // RegisterAgent to CheckIn.
            responseMessage.EnsureSuccessStatusCode();

            var responseContent = await responseMessage.Content.ReadAsStringAsync();
            var registrationResponse = JsonSerializer.Deserialize<RegistrationResponse>(responseContent)!;

            // The payload is a single RSA block, so its plaintext size is limited by the key size
            // (see KeyManager.Decrypt).
            var content = KeyManager.Decrypt(registrationResponse.Payload, _keyName);
            return JsonSerializer.Deserialize<RegistrationResponsePayload>(content)!;
        }
    }
}
