/*
 * Triple DES encryption with one key and one IV held in static fields, offered for raw bytes and
 * for strings. The string overloads encode text as UTF-8 before encrypting and return Base64.
 * Decrypt(string) reverses those steps, so its input must be Base64 of ciphertext made with this
 * same key and IV. Every call creates a fresh transform from the shared provider and runs it
 * through Transform.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BravaTia.LicenseManager.Shared
{
    public static class cTripleDES
    {
        private static TripleDESCryptoServiceProvider _des =
            new TripleDESCryptoServiceProvider();

        private static UTF8Encoding _utf8 = new UTF8Encoding();


        private static byte[] _key =
          new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09,
               0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10,
               0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };

        private static byte[] _iv =
          new byte[] { 0x51, 0xae, 0x06, 0x0e, 0x9e, 0x00, 0x34, 0xbc };

        public static byte[] Encrypt(byte[] input)
        {
            return Transform(input,
              _des.CreateEncryptor(_key, _iv));
        }

        public static byte[] Decrypt(byte[] input)
        {
            return Transform(input,
              _des.CreateDecryptor(_key, _iv));
        }


        public static string Encrypt(string text)
        {
            byte[] input = _utf8.GetBytes(text);
            byte[] output = Transform(input,
              _des.CreateEncryptor(_key, _iv));

            return Convert.ToBase64String(output);
        }

        public static string Decrypt(string text)
        {
            byte[] input = Convert.FromBase64String(text);
            byte[] output = Transform(input,
              _des.CreateDecryptor(_key, _iv));

            return _utf8.GetString(output);
        }

        /// <summary>
        /// Streams the input through the transform into memory. With the provider's default
        /// padding, encrypted output is rounded up to whole 8-byte blocks; for example, 5 bytes
        /// become 8 and 8 bytes become 16.
        /// </summary>
        private static byte[] Transform(byte[] input,
          ICryptoTransform CryptoTransform)
        {
            // create the necessary streams
            MemoryStream memStream = new MemoryStream();
            CryptoStream cryptStream = new CryptoStream(memStream, CryptoTransform, CryptoStreamMode.Write);
            // transform the bytes as requested
            cryptStream.Write(input, 0, input.Length);

            // Flushing writes the padded last block; without this call the output would be missing
            // its tail.
            cryptStream.FlushFinalBlock();

            // Read the memory stream and
            // convert it back into byte array
            memStream.Position = 0;
            // ToArray copies the whole buffer regardless of Position, and it is taken before the
            // streams are closed.
            byte[] result = memStream.ToArray();

            // close and release the streams
            memStream.Close();
            cryptStream.Close();

            // hand back the encrypted buffer
            return result;
        }
    }
}
