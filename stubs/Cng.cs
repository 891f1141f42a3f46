// Stand-in for the TPM key store (CNG with the Microsoft Platform Crypto Provider), used off Windows only.
// Not a TPM: each key is an RSA 2048-bit key kept in a file named after it, in the folder that the
// environment variable TPM_STANDIN_DIR names (unset: a folder under the user's local application data).
// A key's UI policy is taken, but the prompt that Windows shows before the key is used is not rebuilt.
using System.IO;

namespace System.Security.Cryptography
{
    public sealed class CngProvider
    {
        private CngProvider(string provider)
        {
            Provider = provider;
        }

        public static CngProvider MicrosoftPlatformCryptoProvider { get; } = new CngProvider("Microsoft Platform Crypto Provider");

        public string Provider { get; }
    }

    public sealed class CngAlgorithm
    {
        public static CngAlgorithm Rsa { get; } = new CngAlgorithm();
    }

    public enum CngKeyUsages
    {
        AllUsages = 0x00ffffff,
    }

    public enum CngExportPolicies
    {
        None = 0,
    }

    public sealed class CngKeyCreationParameters
    {
        public CngProvider Provider { get; set; }
        public CngKeyUsages KeyUsage { get; set; }
        public CngExportPolicies ExportPolicy { get; set; }
        public CngUIPolicy UIPolicy { get; set; }
    }

    public sealed class CngKey : IDisposable
    {
        private readonly string _path;
        private RSA _rsa;

        private CngKey(string path, RSA rsa)
        {
            _path = path;
            _rsa = rsa;
        }

        internal RSA Rsa => _rsa ?? throw new ObjectDisposedException(nameof(CngKey));

        public CngAlgorithm Algorithm => _rsa != null ? CngAlgorithm.Rsa : throw new ObjectDisposedException(nameof(CngKey));

        private static string KeyPath(string keyName)
        {
            string dir = Environment.GetEnvironmentVariable("TPM_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HwKey", "tpm-standin");
            }
            return Path.Combine(dir, keyName + ".key");
        }

        public static CngKey Open(string keyName, CngProvider provider)
        {
            string path = KeyPath(keyName);
            if (!File.Exists(path))
            {
                throw new CryptographicException($"Keyset does not exist: {keyName}");
            }
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
            return new CngKey(path, rsa);
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            string path = KeyPath(keyName);
            var rsa = RSA.Create(2048);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Here the creation parameters are ignored. The key is written as plain PKCS#8
            // whatever ExportPolicy says, and a key of the same name is overwritten, whereas CNG
            // refuses an existing name unless told to overwrite.
            File.WriteAllBytes(path, rsa.ExportPkcs8PrivateKey());
            return new CngKey(path, rsa);
        }

        public void Delete()
        {
            File.Delete(_path);
            Dispose();
        }

        public void Dispose()
        {
            _rsa?.Dispose();
            _rsa = null;
        }
    }

    public sealed class RSACng : IDisposable
    {
        private readonly CngKey _key;

        public RSACng(CngKey key)
        {
            _key = key;
        }

        public byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => _key.Rsa.Encrypt(data, padding);

        public byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => _key.Rsa.Decrypt(data, padding);

        // The key stays with its CngKey, as the handle that RSACng duplicates on Windows does
        public void Dispose()
        {
        }
    }
}
