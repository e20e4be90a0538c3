// Stand-in for ComponentEncryption of the maker's BrariVan.Utility library, which can't be had
// here. Its key and IV are this stand-in's own; README.md shows the openssl line that encrypts a
// password for it.
using System;
using System.Security.Cryptography;
using System.Text;

namespace BrariVan.Utility.Encryption
{
    public static class ComponentEncryption
    {
        private const string KeyHex = "82c71d6bfb06c7a2bc3cdded88b56398a48fa615315f0598dbe2bb7e1f0d15b4";
        private const string IvHex = "b4cae1e2226c0cc724f585863c6a6358";

        /// <summary>
        /// Base64, then AES-256-CBC with PKCS7 padding, then UTF-8.
        /// </summary>
        public static string DecryptData(string data)
        {
            byte[] cipher = Convert.FromBase64String(data);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(FromHex(KeyHex), FromHex(IvHex)))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
