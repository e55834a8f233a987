using System;
using System.Security.Cryptography;
using System.Text;

namespace BravaTia.Server.Utils.RSA
{
    /// <summary>
    /// Decrypts a client message that was RSA-encrypted with the server's public key (base64 of the
    /// PKCS#1 v1.5 ciphertext blocks). The key pair is the embedded resource
    /// BravaTia.Server.Utils.RSA.BravaTiaKey.xml (RSA key XML); the repository holds none, so
    /// without it the text is returned as it is.
    /// </summary>
    public static class Encryptor
    {
        public const string KeyResourceName = "BravaTia.Server.Utils.RSA.BravaTiaKey.xml";

        public static string BravaTiaDecrypt(string message)
        {
            byte[] key = ServerTools.ExtractResource(KeyResourceName);
            if (key == null)
                return message;

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Encoding.UTF8.GetString(key));
                byte[] cipher = Convert.FromBase64String(message.Trim());
                int blockSize = rsa.KeySize / 8;
                var plain = new StringBuilder();
                for (int offset = 0; offset < cipher.Length; offset += blockSize)
                {
                    byte[] block = new byte[Math.Min(blockSize, cipher.Length - offset)];
                    Array.Copy(cipher, offset, block, 0, block.Length);
                    plain.Append(Encoding.UTF8.GetString(rsa.Decrypt(block, false)));
                }
                return plain.ToString();
            }
        }
    }
}
