using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BravaTia.Shared.Public
{
    /// <summary>
    /// Login details of a cloud license server, kept encrypted in the host's LoginPassword.
    /// </summary>
    public class UserPassword
    {
        // Fixed application key, like the product's other stored credentials: it keeps the text
        // unreadable at rest, not secret from someone holding the binaries.
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("BravaTia.Shared.Public.UserPassword"));

        public string User { get; set; }
        public string Password { get; set; }
        public bool IsSecureConnection { get; set; }

        public static string Encrypt(string user, string password, bool isSecureConnection)
        {
            var plain = Encoding.UTF8.GetBytes(string.Join("\n", Escape(user), Escape(password), isSecureConnection ? "1" : "0"));
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        cs.Write(plain, 0, plain.Length);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// An empty text gives empty details.
        /// </summary>
        public static UserPassword Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return new UserPassword();
            var data = Convert.FromBase64String(encrypted);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                var iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (var cs = new CryptoStream(new MemoryStream(data, 16, data.Length - 16), aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(cs, Encoding.UTF8))
                {
                    var parts = reader.ReadToEnd().Split('\n');
                    return new UserPassword { User = Unescape(parts[0]), Password = Unescape(parts[1]), IsSecureConnection = parts[2] == "1" };
                }
            }
        }

        private static string Escape(string s) => Uri.EscapeDataString(s ?? "");
        private static string Unescape(string s) => Uri.UnescapeDataString(s);

        /// <summary>
        /// The details as form fields, e.g. "UserName=joe&amp;Password=p%40ss".
        /// </summary>
        public override string ToString()
        {
            return $"UserName={Escape(User)}&Password={Escape(Password)}";
        }
    }
}
