using System;

namespace HwKey
{
    /// <summary>
    /// Helper class for secure memory handling
    /// Ensures sensitive data is properly zeroed after use
    /// </summary>
    public static class SecureMemory
    {
        /// <summary>
        /// Zero sensitive data in byte array to prevent memory disclosure
        /// </summary>
        /// <param name="data">Byte array to zero</param>
        public static void Zero(byte[] data)
        {
            // Null and empty arrays are left untouched.
            if (data != null && data.Length > 0)
            {
                Array.Clear(data, 0, data.Length);
                GC.KeepAlive(data); // Prevent optimizer from removing zeroing
            }
        }

        /// <summary>
        /// Zero sensitive data in span to prevent memory disclosure
        /// </summary>
        /// <param name="span">Span to zero</param>
        public static void Zero(Span<byte> span)
        {
            if (!span.IsEmpty)
            {
                span.Clear();
            }
        }

        /// <summary>
        /// Zero sensitive string data in memory (best effort)
        /// Note: Strings are immutable, so this creates a new empty string
        /// </summary>
        /// <param name="str">String to zero</param>
        public static void ZeroString(ref string str)
        {
            // A null reference stays null. Any other value, including an empty string, becomes
            // string.Empty.
            if (str != null)
            {
                // Create empty string to replace sensitive content
                str = string.Empty;
            }
        }

        /// <summary>
        /// Securely zero memory allocated via unsafe code
        /// </summary>
        /// <param name="ptr">Pointer to memory</param>
        /// <param name="length">Length to zero</param>
        public static unsafe void ZeroSecureString(IntPtr ptr, int length)
        {
            // Writes zero to exactly length bytes starting at ptr, so the caller must own that
            // many writable bytes. A null pointer or a length of zero or less does nothing.
            if (ptr != IntPtr.Zero && length > 0)
            {
                byte* b = (byte*)ptr;
                for (int i = 0; i < length; i++)
                {
                    b[i] = 0;
                }
            }
        }
    }
}
