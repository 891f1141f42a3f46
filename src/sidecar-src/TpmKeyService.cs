using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;

namespace HwKey
{
    /// <summary>
    /// TPM + Logic Gate Architecture (Trusted Execution Environment)
    /// 
    /// This implementation uses:
    /// 1. TPM-backed asymmetric keys (non-exportable) for PDK encryption
    /// 2. UserConsentVerifier for Windows Hello biometric verification
    /// 3. Clean semantic naming: Public_Capsule (encrypted), Shadow_Key (plaintext in RAM)
    /// 
    /// Security Flow:
    /// - Setup: RSA encrypt PDK with TPM-backed key (no Windows Hello UI needed)
    /// - Unlock: UserConsentVerificationResult triggers Windows Hello popup,
    ///   then RSA decrypt PDK inside TEE and return Shadow_Key
    /// </summary>
    public class TpmKeyService : IDisposable
    {
        /// <summary>
        /// Persisted key name in the provider. Changing it means a fresh key is created, and blobs
        /// encrypted under the old name can no longer be decrypted.
        /// </summary>
        private const string KEY_NAME = "PassbookVaultKey";
        private CngKey _key;
        private bool _disposed;
        private readonly CngProvider _provider;

        public TpmKeyService()
        {
            // Use Microsoft Platform Crypto Provider for TPM-backed key storage
            _provider = CngProvider.MicrosoftPlatformCryptoProvider;
            
            // Diagnostics go to stderr, so stdout carries only JSON responses.
            Console.Error.WriteLine("INFO: Using TPM + Logic Gate architecture");
            Console.Error.WriteLine($"INFO: Provider: {_provider.Provider} (TPM-backed)");
            Console.Error.WriteLine("INFO: Access Control: UserConsentVerifier (Windows Hello UI)");
        }

        /// <summary>
        /// Check if Windows Hello biometric verification is available
        /// </summary>
        public bool IsAvailable()
        {
            try
            {
                _ = _provider.Provider;
                
                // Use GetAwaiter().GetResult() for sidecar - easier than async Main
                var verifierAvailability = UserConsentVerifier.CheckAvailabilityAsync().GetAwaiter().GetResult();
                
                // Only Available counts. Every other state, and any exception, gives false.
                return verifierAvailability == UserConsentVerifierAvailability.Available;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if Windows Hello biometric verification is enrolled
        /// Returns: "enrolled", "not_enrolled", "not_available", "disabled", "busy"
        /// </summary>
        public string GetEnrollmentStatus()
        {
            try
            {
                _ = _provider.Provider;
                
                var availability = UserConsentVerifier.CheckAvailabilityAsync().GetAwaiter().GetResult();
                
                // UserConsentVerifierAvailability values:
                // 0 (Available) = PIN/Biometric configured and ready
                // 1 (DeviceNotPresent) = No Windows Hello hardware
                // 2 (NotConfiguredForUser) = PIN not configured (NOT enrolled)
                // 3 (DisabledByPolicy) = Disabled by group policy
                // 4 (DeviceBusy) = Device busy
                
                switch (availability)
                {
                    // These strings go to the caller as they are. Unknown states and exceptions
                    // both fall back to "not_available".
                    case UserConsentVerifierAvailability.Available:
                        return "enrolled"; // Credentials are set up
                    case UserConsentVerifierAvailability.NotConfiguredForUser:
                        return "not_enrolled"; // PIN not configured
                    case UserConsentVerifierAvailability.DeviceNotPresent:
                        return "not_available"; // No Windows Hello hardware
                    case UserConsentVerifierAvailability.DisabledByPolicy:
                        return "disabled"; // Disabled by policy
                    case UserConsentVerifierAvailability.DeviceBusy:
                        return "busy"; // Device busy
                    default:
                        return "not_available";
                }
            }
            catch
            {
                return "not_available";
            }
        }

        /// <summary>
        /// Request biometric verification via Windows Hello
        /// This triggers the Windows Hello UI prompt (fingerprint/face/PIN)
        /// Returns: true if verified, false if failed/cancelled
        /// </summary>
        private async Task<bool> RequestVerificationAsync(string message)
        {
            try
            {
                // UserConsentVerifier.RequestVerificationAsync triggers Windows Hello UI
                // This is the "Logic Gate" - nothing happens without user interaction
                var result = await UserConsentVerifier.RequestVerificationAsync(message);
                // Any result other than Verified, and any exception, yields false. Callers cannot
                // tell a cancel from a failure.
                return result == UserConsentVerificationResult.Verified;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Create or open TPM-backed key for asymmetric encryption
        /// </summary>
        private CngKey CreateOrOpenKey()
        {
            try
            {
                // Check if key already exists
                if (_key != null)
                {
                    // Verify it's still valid
                    try
                    {
                        // Reading Algorithm throws ObjectDisposedException on a disposed key. That
                        // sends the flow on to reopen the key by name.
                        _ = _key.Algorithm;
                        return _key;
                    }
                    catch (ObjectDisposedException)
                    {
                        _key = null;
                    }
                }

                // Try to open existing key
                _key = CngKey.Open(KEY_NAME, _provider);
                return _key;
            }
            catch (CryptographicException)
            {
                // Key doesn't exist, create new one
                var keyParams = new CngKeyCreationParameters
                {
                    Provider = _provider,
                    KeyUsage = CngKeyUsages.AllUsages,
                    ExportPolicy = CngExportPolicies.None,  // CRITICAL: Private key cannot be exported from TPM
                    UIPolicy = new CngUIPolicy(CngUIProtectionLevels.ProtectKey)  // Consent is bound to the key, not only to this app
                };

                // Only a CryptographicException from Open leads here. If Create throws, that
                // exception propagates to the caller.
                _key = CngKey.Create(CngAlgorithm.Rsa, KEY_NAME, keyParams);
                return _key;
            }
        }

        /// <summary>
        /// Encrypt PDK for secure storage
        /// Flow:
        /// 1. PDK is encrypted using RSA public key
        /// 2. Encrypted blob is returned (stored in DB as Public_Capsule)
        /// 3. No Windows Hello UI needed for setup - the "logic gate" happens during unlock
        /// </summary>
        public string EncryptPdk(string base64Pdk)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TpmKeyService));

            byte[] pdkBytes = null;
            try
            {
                // Invalid base64 throws FormatException, which the catch below wraps as
                // CryptographicException.
                pdkBytes = Convert.FromBase64String(base64Pdk);

                // OAEP with SHA-256 caps the plaintext size. For example, with a 2048-bit key the
                // cap is 256 - 2*32 - 2 = 190 bytes, and a longer PDK makes Encrypt throw.
                using (var rsa = new RSACng(CreateOrOpenKey()))
                {
                    // Encrypt PDK with RSA public key
                    byte[] encrypted = rsa.Encrypt(pdkBytes, RSAEncryptionPadding.OaepSHA256);
                    
                    // Return encrypted blob as Base64
                    return Convert.ToBase64String(encrypted);
                }
            }
            catch (Exception ex)
            {
                // Every failure surfaces as CryptographicException, which Program maps to the
                // generic error.
                throw new CryptographicException("Failed to encrypt PDK", ex);
            }
            finally
            {
                // CRITICAL: Zero PDK in memory immediately
                if (pdkBytes != null)
                {
                    // The finally runs on success and failure alike, so the decoded bytes are
                    // cleared either way.
                    SecureMemory.Zero(pdkBytes);
                }
            }
        }

        /// <summary>
        /// Decrypt PDK with biometric verification
        /// 
        /// This is the core "Logic Gate" function:
        /// 1. RequestVerificationAsync() triggers Windows Hello UI (fingerprint/face/PIN)
        /// 2. User must verify identity before RSA decryption proceeds
        /// 3. Private key never leaves TPM - decryption happens inside TEE
        /// 4. Returns base64 PDK (Shadow_Key) - only in RAM, never persisted
        /// </summary>
        public string DecryptPdk(string base64EncryptedBlob, string reason = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TpmKeyService));

            // Checked before the prompt, so an empty blob never shows Windows Hello.
            if (string.IsNullOrWhiteSpace(base64EncryptedBlob))
                throw new ArgumentException("Encrypted blob cannot be empty", nameof(base64EncryptedBlob));

            // Use reason if provided, otherwise default to "sign in"
            var verificationMessage = !string.IsNullOrWhiteSpace(reason) ? reason : "sign in";

            // STEP 1: THE LOGIC GATE - Request biometric verification
            // This triggers Windows Hello UI prompt
            // If user cancels or fails, throw USER_CANCELLED
            if (!RequestVerificationAsync(verificationMessage).GetAwaiter().GetResult())
            {
                // The message must keep the USER_CANCELLED text, because Program filters on it to
                // report a cancellation.
                throw new OperationCanceledException("USER_CANCELLED: Windows Hello verification failed or was cancelled");
            }

            // STEP 2: User verified - now perform RSA decryption inside TPM
            byte[] pdkBytes = null;
            try
            {
                // Decoding runs only after verification, so malformed base64 is reported after the
                // user has already passed the prompt.
                byte[] encrypted;
                try
                {
                    encrypted = Convert.FromBase64String(base64EncryptedBlob);
                }
                catch (FormatException ex)
                {
                    throw new ArgumentException($"Invalid encrypted blob format (invalid base64): {ex.Message}", nameof(base64EncryptedBlob));
                }

                // The padding must stay OAEP-SHA256 to match EncryptPdk, or decryption throws.
                using (var rsa = new RSACng(CreateOrOpenKey()))
                {
                    // Decrypt PDK - private key operation happens inside TPM
                    pdkBytes = rsa.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA256);
                    
                    // Return Shadow_Key as Base64 (only in RAM, never written to disk)
                    return Convert.ToBase64String(pdkBytes);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped. Everything else, including the
                // ArgumentException for bad base64, becomes CryptographicException.
                throw; // Re-throw user cancellation
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Failed to decrypt PDK", ex);
            }
            finally
            {
                // CRITICAL: Zero Shadow_Key in memory immediately
                if (pdkBytes != null)
                {
                    // This clears the byte array only. The returned base64 string is a separate
                    // object.
                    SecureMemory.Zero(pdkBytes);
                }
            }
        }

        /// <summary>
        /// Update encrypted blob with new PDK
        /// Used when changing master password
        /// </summary>
        public string UpdatePdk(string base64NewPdk)
        {
            // Reuses the same key and padding as setup. The old blob is not needed.
            return EncryptPdk(base64NewPdk);
        }

        /// <summary>
        /// Delete TPM key (for reset scenarios)
        /// WARNING: This will make all existing encrypted data unrecoverable
        /// </summary>
        public void DeleteKey()
        {
            try
            {
                // Clear cached key reference
                if (_key != null)
                {
                    try
                    {
                        // Check if key is still valid before deleting
                        _ = _key.Algorithm;
                        // Dispose releases the handle only. The persisted key is removed by Delete
                        // below.
                        _key.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Already disposed, ignore
                    }
                    _key = null;
                }

                // Open and delete key from TPM
                try
                {
                    using (var key = CngKey.Open(KEY_NAME, _provider))
                    {
                        // Once the key is deleted, every blob encrypted with it can no longer be
                        // decrypted.
                        key.Delete();
                    }
                }
                catch (CryptographicException)
                {
                    // Key doesn't exist, no action needed
                }
            }
            catch (Exception)
            {
                // Best effort - don't throw if key doesn't exist
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _key?.Dispose();
                // Safe to call repeatedly. Afterwards, EncryptPdk and DecryptPdk throw
                // ObjectDisposedException.
                _disposed = true;
            }
        }
    }
}
