// Stand-in for the outside library SO.Client.Misc, which can't be had here: only the Decrypt that
// the program calls. It reads the OpenSSL format made by
// `openssl enc -aes-256-cbc -pbkdf2 -a -A -pass pass:<phrase>`: base64 of "Salted__", an 8-byte
// salt and the AES-256-CBC cipher text, with key and IV from PBKDF2-SHA256 over 10000 rounds.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SO.Client.Misc
{
    internal static class StringCipher
    {
        internal static string Decrypt(string cipherText, string passPhrase)
        {
            var data = Convert.FromBase64String(cipherText);
            if (data.Length < 16 || Encoding.ASCII.GetString(data, 0, 8) != "Salted__")
                throw new CryptographicException("The password is not in the OpenSSL salted format.");
            using (var kdf = new Rfc2898DeriveBytes(passPhrase, data.Skip(8).Take(8).ToArray(), 10000, HashAlgorithmName.SHA256))
            using (var aes = Aes.Create())
            {
                aes.Key = kdf.GetBytes(32);
                aes.IV = kdf.GetBytes(16);
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
