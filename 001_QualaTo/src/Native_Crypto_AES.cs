namespace QualaTo {

    using System.Runtime.InteropServices;

    /// <summary>
    /// Native key block of the cipher: the AES-256 key and the CBC IV of the program's .dat files.
    /// </summary>
    internal unsafe struct Native_Crypto_AES {

        public fixed byte Key[32];

        public fixed byte IV[16];
    }

    internal static unsafe class NativeKeyBlock {

        /// <summary>
        /// Destructor of the key block: wipes the key and IV before the memory is released.
        /// </summary>
        internal static void Destroy(Native_Crypto_AES* native)
        {
            *native = default(Native_Crypto_AES);
        }

        internal static void delete(void* native)
        {
            NativeMemory.Free(native);
        }
    }
}
