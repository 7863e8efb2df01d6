/*
 * Symmetric string encryption with AES: EncryptString writes the text through a CryptoStream into
 * memory and returns the ciphertext as Base64, and DecryptString decodes the Base64 and reverses
 * the same steps, needing the same key and the same fixed IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class Encrypter
    {
        public const string KEY = "REPLACE_WITH_KEY";   // Always 16 chars

        public static string EncryptString(string key, string plainText)
        {
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                // The key's UTF-8 byte count must be a valid AES key size (16, 24 or 32 bytes);
                // any other length makes this assignment throw.
                aes.Key = Encoding.UTF8.GetBytes(key);   // exactly 16 bytes
                aes.IV  = iv;                            // zero IV

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }
                    // Disposing the StreamWriter above also closes the CryptoStream, which writes
                    // the final padded block; reading the array before that would lose it.
                    array = ms.ToArray();
                }
            }

            return Convert.ToBase64String(array);
        }

        public static string DecryptString(string key, string cipherText)
        {
            byte[] iv = new byte[16];
            // Invalid Base64 throws FormatException here, before any decryption starts.
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);   // exactly 16 bytes
                aes.IV  = iv;                            // zero IV

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream ms = new MemoryStream(buffer))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
