namespace QualaTo {

    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;

    public class RSAES_PKCS15 : IDisposable {

        private unsafe Native_Crypto_AES* m_pRSA;

        private unsafe void DestroyNative()
        {
            Native_Crypto_AES* native = this.m_pRSA;
            if (native != null)
            {
                Module1.bcp(native);
                Module1.delete((void*) native);
            }
            this.m_pRSA = null;
        }

        private unsafe void FinalizeNative()
        {
            Native_Crypto_AES* native = this.m_pRSA;
            if (native != null)
            {
                Module1.bcp(native);
                Module1.delete((void*) native);
            }
            this.m_pRSA = null;
        }

        [HandleProcessCorruptedStateExceptions()]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Native_Crypto_AES* native = this.m_pRSA;
                if (native != null)
                {
                    // bcp is called before delete, while the native object is still valid.
                    Module1.bcp(native);
                    Module1.delete((void*) native);
                }
                // Clearing the pointer after delete makes a repeated Dispose call skip the release
                // instead of freeing the native object twice.
                this.m_pRSA = null;
            }
            else
            {
                this.FinalizeNative();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The native object has already been freed by Dispose(true), so finalization is
            // skipped.
            GC.SuppressFinalize(this);
        }
    }
}
