/*
 * Salted PBKDF2 password hashing: CreateHash stores "iterations:salt:hash" with Base64 salt and
 * hash, and ValidatePassword reparses that string, rederives with the stored salt, iteration count
 * and length, and compares the results in constant time.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class PasswordHash
    {
        // These constants may be changed without breaking existing hashes.
        public const int SALT_BYTE_SIZE = 24;
        public const int HASH_BYTE_SIZE = 24;
        public const int PBKDF2_ITERATIONS = 210000;

        public const int ITERATION_INDEX = 0;
        public const int SALT_INDEX = 1;
        public const int PBKDF2_INDEX = 2;

        public static string CreateHash(string password)
        {
            RandomNumberGenerator csprng = RandomNumberGenerator.Create();
            // Generate a random salt
            byte[] salt = new byte[SALT_BYTE_SIZE];
            csprng.GetBytes(salt);

            // Hash the password and encode the parameters
            byte[] hash = PBKDF2(password, salt, PBKDF2_ITERATIONS, HASH_BYTE_SIZE);
            // With the current constants this gives "210000:" followed by two 32-character Base64
            // parts, since 24 bytes encode to 32 characters.
            return PBKDF2_ITERATIONS + ":" +
                Convert.ToBase64String(salt) + ":" +
                Convert.ToBase64String(hash);
        }

        public static bool ValidatePassword(string password, string correctHash)
        {
            // Extract the parameters from the hash
            char[] delimiter = { ':' };
            // A null correctHash gives a null split, which fails the length check below and
            // returns false.
            string[]? split = correctHash?.Split(delimiter);
            // A user stored without a password has no hash to check against.
            if (split is not { Length: 3 }) return false;
            // A non-numeric count or malformed Base64 throws FormatException rather than returning
            // false.
            int iterations = Int32.Parse(split[ITERATION_INDEX]);
            byte[] salt = Convert.FromBase64String(split[SALT_INDEX]);
            byte[] hash = Convert.FromBase64String(split[PBKDF2_INDEX]);
            
            byte[] testHash = PBKDF2(password, salt, iterations, hash.Length);
            // Both a SHA-512 and a SHA-1 derivation are computed and either match is accepted, so
            // hashes created with SHA-1 still validate.
            byte[] testHashOld = PBKDF2Old(password, salt, iterations, hash.Length);

            return SlowEquals(hash, testHash) || SlowEquals(hash, testHashOld);
        }

        private static bool SlowEquals(byte[] a, byte[] b)
        {
            // Starting from the XOR of the lengths makes arrays of different length unequal, and
            // the loop visits every byte without stopping early: {1,2} against {1,3} gives diff =
            // 2 ^ 3 = 1, so false.
            uint diff = (uint)a.Length ^ (uint)b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= (uint)a[i] ^ (uint)b[i];
            return diff == 0;
        }

        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int outputBytes)
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                    password,
                    salt,
                    iterations,
                    HashAlgorithmName.SHA512,
                    outputBytes);
        }

#pragma warning disable SYSLIB0060
        private static byte[] PBKDF2Old(string password, byte[] salt, int iterations, int outputBytes)
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                   password,
                   salt,
                   iterations,
                   HashAlgorithmName.SHA1,
                   outputBytes);
        }
#pragma warning restore SYSLIB0060
    }
}
