/*
 * Wraps a named, persisted RSA key container from the Windows crypto provider: keys are created,
 * exported as a PEM public key, used to decrypt server data and deleted by container name. Each
 * method opens its own provider on the container, so callers share only the name.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValleTra.Agent
{
    class KeyManager
    {
        /// <summary>
        /// With PersistKeyInCsp false, Clear deletes the key from the provider rather than only
        /// releasing this object.
        /// </summary>
        public static void ClearKeys(string containerName)
        {
            var cspParams = new CspParameters { KeyContainerName = containerName };
            using var rsaProvider = new RSACryptoServiceProvider(cspParams) { PersistKeyInCsp = false };
            rsaProvider.Clear();
        }

        // This method checks if the agent's private key exists in the key container.
        public static bool KeyExists(string containerName)
        {
            try
            {
                // UseExistingKey makes the provider throw rather than create a key in an empty
                // container.
                var cspParams = new CspParameters { KeyContainerName = containerName, Flags = CspProviderFlags.UseExistingKey };
                using var rsaProvider = new RSACryptoServiceProvider(cspParams);
                // True when the container holds a private key or, failing that, when its public
                // modulus can be exported; a CryptographicException means no usable key.
                return !rsaProvider.PublicOnly || rsaProvider.ExportParameters(false).Modulus != null;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        // This method generates a new key pair for the agent and stores it in a secure location.
        // It uses RSACryptoServiceProvider to create the keys and store them in CSP.
        public static void GenerateKeys(string containerName)
        {
            var cspParams = new CspParameters
            {
                KeyContainerName = containerName,
            };

            // Constructing the provider with a container name persists the key there, and
            // disposing it at the end of scope leaves the stored key in place.
            using var rsaProvider = new RSACryptoServiceProvider(2048, cspParams);
        }

        // This method retrieves the agent's public key from the key container.
        public static string GetPublicKeyPem(string containerName)
        {
            var cspParams = new CspParameters { KeyContainerName = containerName };
            using var rsaProvider = new RSACryptoServiceProvider(cspParams);
            // These are SubjectPublicKeyInfo DER bytes, the form that the PUBLIC KEY PEM label
            // expects.
            var publicKeyBytes = rsaProvider.ExportSubjectPublicKeyInfo();

            return ConvertToPEM(publicKeyBytes);
        }

        // This method decrypts data that was encrypted with the agent's public key.
        public static string Decrypt(string encryptedBase64, string containerName)
        {
            // Convert Base64 to byte array
            byte[] encryptedBytes = Convert.FromBase64String(encryptedBase64);

            // Load private key from container
            var cspParams = new CspParameters { KeyContainerName = containerName };
            // PKCS#1 v1.5 with this 2048-bit key takes a 256-byte ciphertext and yields at most
            // 245 bytes of plaintext.
            using var rsaProvider = new RSACryptoServiceProvider(cspParams);

            // Perform decryption
            byte[]? decryptedBytes = rsaProvider.Decrypt(encryptedBytes, RSAEncryptionPadding.Pkcs1);
            if (decryptedBytes == null)
            {
                throw new Exception("Decryption failed");
            }
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        private static string ConvertToPEM(byte[] keyBytes)
        {
            var pem = new StringBuilder();
            pem.AppendLine("-----BEGIN PUBLIC KEY-----");
            // InsertLineBreaks wraps the Base64 text every 76 characters.
            pem.AppendLine(Convert.ToBase64String(keyBytes, Base64FormattingOptions.InsertLineBreaks));
            pem.AppendLine("-----END PUBLIC KEY-----");

            return pem.ToString();
        }
    }
}
