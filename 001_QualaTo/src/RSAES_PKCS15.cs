/*
 * Decrypts base64 text with AES-256 in CBC mode, using a key and IV that the constructor copies
 * from static byte arrays into an unmanaged key block. Decrypt reads the key and IV back out of
 * that block on every call, so it depends on the block still being allocated, before Dispose runs.
 * Dispose releases the block through NativeKeyBlock and then nulls the pointer, so a repeated call
 * finds null and skips the release.
 */
namespace QualaTo {

    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;
    using System.Security.Cryptography;
    using System.Text;

    public class RSAES_PKCS15 : IDisposable {

        /// <summary>
        /// Unmanaged memory holding the 32-byte key and 16-byte IV; null after release.
        /// </summary>
        private unsafe Native_Crypto_AES* m_pKeyBlock;

        private static readonly byte[] DataKey = Convert.FromHexString("31c7dd3509d6f5fd0d426cc5186c7dc83579a7e5654d13971f544cdc915f0b2e");

        private static readonly byte[] DataIV = Convert.FromHexString("e2405f293cf434ad7e8bb7c39eef9c86");

        public unsafe RSAES_PKCS15()
        {
            // The two copies below fill the key and IV fields, which Decrypt reads back later.
            this.m_pKeyBlock = (Native_Crypto_AES*) NativeMemory.Alloc((nuint) sizeof(Native_Crypto_AES));
            DataKey.CopyTo(new Span<byte>(this.m_pKeyBlock->Key, 32));
            DataIV.CopyTo(new Span<byte>(this.m_pKeyBlock->IV, 16));
        }

        /// <summary>
        /// Decrypts a .dat file's text: base64 of AES-256-CBC with PKCS7 padding, UTF-8 inside.
        /// Text that is not base64, or whose padding does not check, throws.
        /// </summary>
        public unsafe string Decrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                // A new Aes instance is made per call; the 32-byte key copied out of native memory
                // selects AES-256.
                aes.Key = new ReadOnlySpan<byte>(this.m_pKeyBlock->Key, 32).ToArray();
                // The IV is passed straight to DecryptCbc as a span, so aes.IV is never set.
                byte[] plain = aes.DecryptCbc(Convert.FromBase64String(cipherText), new ReadOnlySpan<byte>(this.m_pKeyBlock->IV, 16), PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
        }

        private unsafe void DestroyNative()
        {
            Native_Crypto_AES* native = this.m_pKeyBlock;
            if (native != null)
            {
                NativeKeyBlock.Destroy(native);
                NativeKeyBlock.delete(native);
            }
            // Nulling the pointer makes any later release attempt see null and do nothing.
            this.m_pKeyBlock = null;
        }

        private unsafe void FinalizeNative()
        {
            Native_Crypto_AES* native = this.m_pKeyBlock;
            if (native != null)
            {
                NativeKeyBlock.Destroy(native);
                NativeKeyBlock.delete(native);
            }
            this.m_pKeyBlock = null;
        }

        [HandleProcessCorruptedStateExceptions()]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Native_Crypto_AES* native = this.m_pKeyBlock;
                if (native != null)
                {
                    // Destroy is called before delete, while the native object is still valid.
                    NativeKeyBlock.Destroy(native);
                    NativeKeyBlock.delete(native);
                }
                this.m_pKeyBlock = null;
            }
            else
            {
                // Both branches do the same release: Destroy, then delete, then clear the pointer.
                this.FinalizeNative();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
