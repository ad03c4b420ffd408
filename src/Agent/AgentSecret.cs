/*
 * Keeps the agent's secret as a Windows Credential Manager entry and uses it as the HMAC-SHA256
 * key for hashing strings into lowercase hex. Reads throw AgentSecretException when the entry or
 * its password is missing, and HasSecret turns any read failure into false.
 */
using Meziantou.Framework.Win32; // This is the namespace for CredentialManager which is for registering and getting the secret key for the agent
using System.Security.Cryptography; // This is for the HMACSHA256 hashing algorithm
using System.Text;
using ValleTra.Exceptions;

namespace ValleTra.Agent
{
    // This class is used to store and retrieve the agent's secret key in the Windows Credential Manager.
    class AgentSecret
    {
        // This method saves the agent's secret key to the Windows Credential Manager.
        public static void SaveSecret(string? secret)
        {
            // Null removes the entry, and only when a readable one exists.
            if (secret == null)
            {
                if (HasSecret) {
                    CredentialManager.DeleteCredential("ValleTra");
                }
                return;
            }
            // Overwrites any existing entry; LocalMachine persistence keeps it across later logon
            // sessions on this computer.
            CredentialManager.WriteCredential(
                applicationName: "ValleTra",
                userName: "ValleTra",
                secret: secret,
                persistence: CredentialPersistence.LocalMachine
            );
        }

        // This method checks if the agent's secret key exists in the Windows Credential Manager.
        public static bool HasSecret
        {
            get
            {
                try
                {
                    // Any exception, not only a missing entry, counts as no secret.
                    GetSecret();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        // This method computes an HMACSHA256 hash of the input keyed with the agent's secret.
        public static string ComputeHash(string input)
        {
            var key = GetSecret();
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var inputBytes = Encoding.UTF8.GetBytes(input);

            var hmac = new HMACSHA256(keyBytes);
            var hashBytes = hmac.ComputeHash(inputBytes);

            // The 32 hash bytes become 64 lowercase hex characters; for example, bytes 0A FF give
            // "0A-FF", then "0aff".
            return BitConverter
                .ToString(hashBytes)
                .Replace("-", "")
                .ToLowerInvariant();
        }

        // This method retrieves the agent's secret key from the Windows Credential Manager.
        private static string GetSecret()
        {
            var credential = CredentialManager.ReadCredential("ValleTra");
            if (credential == null || credential.Password is null)
            {
                throw new AgentSecretException("Secret not found");
            }
            return credential.Password;
        }
    }
}
