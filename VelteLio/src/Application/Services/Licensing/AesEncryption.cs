/*
 * Encrypts a string to Base64 text with AES and reverses it, using a key and IV held as constants,
 * so Decrypt only restores text produced by Encrypt with the same constants.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace VelteLio.Application.Services.Licensing
{
    internal static class AesEncryption
    {
        private const string Key = "REPLACE_WITH_32_BYTE_AES_KEY_000"; // 32 Bytes for AES-256
        private const string Iv = "REPLACE_16B_IV00"; //16 Bytes Initialization Vector

        public static string Encrypt(string plainText)
        {
            using Aes aesAlg = Aes.Create();
            // The UTF-8 byte length of Key must be a valid AES key size and that of Iv must be 16,
            // or these setters throw.
            aesAlg.Key = Encoding.UTF8.GetBytes(Key);
            aesAlg.IV = Encoding.UTF8.GetBytes(Iv);

            using MemoryStream msEncrypt = new();
            using CryptoStream csEncrypt = new(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write);
            // Disposing the writer also disposes the CryptoStream, which writes the final padded
            // block; ToArray must come after this block or the output is truncated.
            using (StreamWriter swEncrypt = new(csEncrypt))
            {
                swEncrypt.Write(plainText);
            }

            return Convert.ToBase64String(msEncrypt.ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            using Aes aesAlg = Aes.Create();
            aesAlg.Key = Encoding.UTF8.GetBytes(Key);
            aesAlg.IV = Encoding.UTF8.GetBytes(Iv);

            using MemoryStream msDecrypt = new(Convert.FromBase64String(cipherText));
            using CryptoStream csDecrypt = new(msDecrypt, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);
            using StreamReader srDecrypt = new(csDecrypt);
            return srDecrypt.ReadToEnd();
        }
    }
}
