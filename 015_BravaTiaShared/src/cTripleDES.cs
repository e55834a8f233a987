/*
 * Encrypts strings to Base64 text with Triple DES and decrypts them back, using one shared
 * provider and one fixed Key and Iv for both directions. Encrypt converts the text to UTF-8 bytes,
 * passes them through Transform, which writes them through a CryptoStream into memory, and
 * Base64-encodes the result. Decrypt reverses these steps in the opposite order. Output from
 * Encrypt decrypts only with the same Key and Iv arrays.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BravaTia.Shared
{
    public static class cTripleDES
    {
        #region Static members

        #region Properties

        private static readonly TripleDESCryptoServiceProvider CryptoServiceProvider =
            new TripleDESCryptoServiceProvider();

        private static readonly UTF8Encoding Encoding = new UTF8Encoding();

        private static readonly byte[] Key = new byte[] {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13,
            0x14, 0x15, 0x16, 0x17, 0x18
        };

        private static readonly byte[] Iv = new byte[] {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08
        };

        #endregion

        #region Methods

        public static string Encrypt(string text)
        {
            if (text == null)
            {
                throw new System.ArgumentNullException("text");
            }

            return System.Convert.ToBase64String(Transform(Encoding.GetBytes(text),
                CryptoServiceProvider.CreateEncryptor(Key, Iv)));
        }

        public static string Decrypt(string text)
        {
            if (text == null)
            {
                throw new System.ArgumentNullException("text");
            }

            // Invalid Base64 makes FromBase64String throw FormatException. Data not produced with
            // this key and IV usually fails padding removal with a CryptographicException.
            var data = Transform(System.Convert.FromBase64String(text),
                CryptoServiceProvider.CreateDecryptor(Key, Iv));

            return Encoding.GetString(data);
        }

        #endregion

        private static byte[] Transform(byte[] input, ICryptoTransform cryptoTransform)
        {
            if (input == null)
            {
                throw new System.ArgumentNullException("input");
            }

            if (cryptoTransform == null)
            {
                throw new System.ArgumentNullException("cryptoTransform");
            }

            using (MemoryStream memory = new MemoryStream())
            using (CryptoStream stream = new CryptoStream(memory, cryptoTransform, CryptoStreamMode.Write))
            {
                stream.Write(input, 0, input.Length);
                // FlushFinalBlock processes the last partial block and adds or strips padding;
                // without it, the memory stream would lack the final block. When encrypting, 5
                // input bytes become one 8-byte block, and an empty string becomes a full 8-byte
                // padding block, which is 12 Base64 characters.
                stream.FlushFinalBlock();

                memory.Position = 0;
                return memory.ToArray();
            }
        }

        #endregion
    }
}
