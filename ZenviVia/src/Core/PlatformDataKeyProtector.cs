namespace ZenviVia.Core
{
    /// <summary>The production seam between the portable data-key wrap logic and the OS protection
    /// API. Kept tiny so the wrap/unwrap/key-persistence paths can be exercised with a fake.</summary>
    internal sealed class PlatformDataKeyProtector : IDataKeyProtector
    {
        /// <summary>
        /// The single instance; the private constructor keeps callers on it.
        /// </summary>
        internal static readonly PlatformDataKeyProtector Instance = new PlatformDataKeyProtector();
        private PlatformDataKeyProtector() {}

        /// <summary>
        /// Each member forwards to DataProtector unchanged, so a fake IDataKeyProtector can stand
        /// in for the OS API.
        /// </summary>
        public bool IsAvailable => DataProtector.IsAvailable;
        public byte[] Protect(byte[] plaintext) => DataProtector.Protect(plaintext);
        public byte[] Unprotect(byte[] ciphertext) => DataProtector.Unprotect(ciphertext);
    }
}
