/*
 * Decrypts the shipped ErrorCode.dat with RSAES_PKCS15 and compares it to the plain XML kept with
 * the tests, then checks that a cut or malformed text throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using QualaTo;
using Xunit;

namespace CalleVia.Tests
{
    public class CipherTests
    {
        private static readonly string ShippedErrorCodes = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ErrorCode.dat"));

        [Fact]
        public void DecryptGivesBackTheXmlThatOpensslEncrypted()
        {
            using (RSAES_PKCS15 cipher = new RSAES_PKCS15())
            {
                Assert.Equal(File.ReadAllText(TestSupport.TestDataPath("ErrorCode.xml")), cipher.Decrypt(ShippedErrorCodes));
            }
        }

        [Fact]
        public void DecryptOfACorruptedTextThrows()
        {
            using (RSAES_PKCS15 cipher = new RSAES_PKCS15())
            {
                // Dropping the last eight characters breaks the cipher text and gives a
                // cryptographic error, while a leading '#' makes decoding fail first with a format
                // error.
                Assert.Throws<CryptographicException>(() => cipher.Decrypt(ShippedErrorCodes.Substring(0, ShippedErrorCodes.Length - 8)));
                Assert.Throws<FormatException>(() => cipher.Decrypt("#" + ShippedErrorCodes));
            }
        }
    }
}
