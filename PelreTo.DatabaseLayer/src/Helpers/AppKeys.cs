using System;
using System.IO;
using System.Security.Cryptography;

namespace PelreTo.DatabaseLayer.Helpers
{
    /// <summary>
    /// The key that encrypts the stored licence records. It is a random key made once per
    /// installation and kept in the data folder, so the service and the CLI read the same one.
    /// </summary>
    public static class AppKeys
    {
        private const string KeyFileName = "license.key";
        private static readonly object _lock = new();

        public static string Key
        {
            get
            {
                lock (_lock)
                {
                    var path = Path.Combine(Database.GetAppDataFolder(), KeyFileName);
                    if (File.Exists(path))
                    {
                        var stored = File.ReadAllText(path).Trim();
                        // Encrypter takes the UTF-8 bytes of the key: 32 hex characters = AES-256.
                        if (stored.Length == 32)
                            return stored;
                    }

                    // A missing or malformed key file is replaced; a licence stored under the old
                    // key then reads as no licence and has to be activated again.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    File.WriteAllText(path, key);
                    Database.SetLinuxFilePermissions(path);
                    return key;
                }
            }
        }
    }
}
