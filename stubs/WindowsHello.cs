// Stand-in for Windows Hello (Windows' WinRT API Windows.Security.Credentials.UI), used off Windows only.
// Not the real device: the environment variable WINDOWS_HELLO_STANDIN names its state and the person's
// answer as a UserConsentVerificationResult name (unset: DeviceNotPresent).
using System;
using System.Threading.Tasks;

namespace Windows.Security.Credentials.UI
{
    public enum UserConsentVerifierAvailability
    {
        Available = 0,
        DeviceNotPresent = 1,
        NotConfiguredForUser = 2,
        DisabledByPolicy = 3,
        DeviceBusy = 4,
    }

    public enum UserConsentVerificationResult
    {
        Verified = 0,
        DeviceNotPresent = 1,
        NotConfiguredForUser = 2,
        DisabledByPolicy = 3,
        DeviceBusy = 4,
        RetriesExhausted = 5,
        Canceled = 6,
    }

    public static class UserConsentVerifier
    {
        private static UserConsentVerificationResult Setting()
        {
            return Enum.TryParse(Environment.GetEnvironmentVariable("WINDOWS_HELLO_STANDIN"), out UserConsentVerificationResult state)
                ? state
                : UserConsentVerificationResult.DeviceNotPresent;
        }

        public static Task<UserConsentVerifierAvailability> CheckAvailabilityAsync()
        {
            var state = Setting();
            var availability = state switch
            {
                UserConsentVerificationResult.Verified or UserConsentVerificationResult.Canceled
                    or UserConsentVerificationResult.RetriesExhausted => UserConsentVerifierAvailability.Available,
                _ => Enum.Parse<UserConsentVerifierAvailability>(state.ToString()),
            };
            return Task.FromResult(availability);
        }

        /// <summary>
        /// Unlike Windows, which shows the message in a verification prompt and waits for the
        /// person, this stub writes the message to standard error and at once returns the state set
        /// in the environment.
        /// </summary>
        public static Task<UserConsentVerificationResult> RequestVerificationAsync(string message)
        {
            Console.Error.WriteLine($"Windows Hello: {message}");
            return Task.FromResult(Setting());
        }
    }
}
