using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BravaTia.Server.Utils.Rijndael
{
    /// <summary>
    /// AES (Rijndael, 128-bit blocks, CBC, PKCS7) over UTF-8 text with a URL-safe base64 result.
    /// The key material is the first 32 bytes (key) and the next 16 bytes (IV) of the given
    /// array, as in LoginKeys.bin.
    /// </summary>
    public class EasyEncryption
    {
        private readonly byte[] _key = new byte[32];
        private readonly byte[] _iv = new byte[16];

        public EasyEncryption(byte[] keyMaterial)
        {
            if (keyMaterial == null || keyMaterial.Length < 48)
                throw new ArgumentException("Key material must hold a 32-byte key and a 16-byte IV", nameof(keyMaterial));
            Array.Copy(keyMaterial, 0, _key, 0, 32);
            Array.Copy(keyMaterial, 32, _iv, 0, 16);
        }

        public string Encrypt(string text)
        {
            using (var aes = new RijndaelManaged { Key = _key, IV = _iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var output = new MemoryStream())
            {
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
