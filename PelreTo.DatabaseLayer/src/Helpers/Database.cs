using System;
using System.Data;
using Dapper;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using PelreTo.DatabaseLayer.Models;
using System.Threading;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class Database
    {
        private static bool TypeHelperRuns = false;

        // 0 = not yet detected, 1 = test host, 2 = not a test host
        private static int _testHostState;

        // AppName should be set by each application at startup before any database operations
        public static string AppName { get; set; } = "";

        public static string GetDatabaseFileName()
        {
            // The file name is fixed; only the folder varies by environment and app name.
            string fullPath = Path.Combine(GetAppDataFolder(), "database.db");

            // If the data folder does not exist yet, create it (and on Linux group-own it so other
            // service instances sharing it can also write).
            if (!Directory.Exists(GetAppDataFolder()))
            {
                // Permission setup and old-folder migration run only on this branch, when the
                // folder had to be created.
                Directory.CreateDirectory(GetAppDataFolder());

                // Set proper permissions immediately after creation on Linux
                if (OperatingSystem.IsLinux())
                {
                    try
                    {
                        // Setgid makes files created later inherit the directory's group, so other
                        // instances in that group can open them.
                        var dirInfo = new DirectoryInfo(GetAppDataFolder());
                        // rwxrwsr-x: group read/write with setgid
                        dirInfo.UnixFileMode = UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead | UnixFileMode.SetGroup;
                        
                        // also try GID
                        try
                        {
                             using Process? chgrpProcess = Process.Start("chgrp", new[] { "pelreto", GetAppDataFolder() });
                             // Waits at most 3 seconds; the chgrp exit code is not checked and any
                             // failure is swallowed.
                             chgrpProcess?.WaitForExit(3000);
                        }
                        catch {}
                    }
                    catch
                    {
                        // Ignore permission errors
                    }
                }

                // Check if database exists at old location and migrate if needed
                string oldPath = GetOldAppDataFolder();
                // Copied first, then the old folder is removed. If the copy throws, the old data
                // is kept.
                if (Directory.Exists(oldPath))
                {
                    CopyDirectory(oldPath, GetAppDataFolder());
                    Directory.Delete(oldPath, recursive: true);
                }
            }
            else if (OperatingSystem.IsLinux())
            {
                // if the folder already exists, we just apply permissions and exit
                try
                {
                    var dirInfo = new DirectoryInfo(GetAppDataFolder());
                    // Group and setgid are fixed only when a bit is missing, so the recursive
                    // chgrp does not run on every call.
                    if (!dirInfo.UnixFileMode.HasFlag(UnixFileMode.SetGroup) || !dirInfo.UnixFileMode.HasFlag(UnixFileMode.GroupWrite))
                    {
                        dirInfo.UnixFileMode |= UnixFileMode.GroupWrite | UnixFileMode.SetGroup;
                        using Process? chgrpProcess = Process.Start("chgrp", new[] { "-R", "pelreto", GetAppDataFolder() });
                        chgrpProcess?.WaitForExit(3000);
                    }
                }
                catch
                {
                    // Ignore permission errors
                }
            }

            // Set proper permissions on the database file on Linux
            if (OperatingSystem.IsLinux() && File.Exists(fullPath))
            {
                // Runs on every call while the file exists, resetting it to rw-rw----.
                SetLinuxFilePermissions(fullPath);
            }

            return fullPath;
        }

        /// <summary>
        /// Set Linux file permissions for database file sharing
        /// </summary>
        /// <param name="path">File path to set permissions on</param>
        public static void SetLinuxFilePermissions(string path)
        {
            if (!OperatingSystem.IsLinux())
                return;

            try
            {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    // Set permissions: rw-rw---- (owner and group can read/write)
                    // This allows multiple processes to access the database file
                    fileInfo.UnixFileMode = UnixFileMode.GroupWrite | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead;
                }
            }
            catch
            {
                // Ignore permission errors - fallback to default permissions
            }
        }

        public static string GetAppDataFolder()
        {
            // An empty AppName falls back to the process name, so an unset AppName gives a
            // different folder per executable.
            string processNameApp = AppName != "" ? AppName : Process.GetCurrentProcess().ProcessName;
            return ResolveDataFolder(Environment.GetEnvironmentVariable("PELRETO_DATA_DIR"), IsTestHostProcess(), processNameApp);
        }

        /// <summary>
        /// Pure resolution of the app data folder. <paramref name="overrideDir"/>
        /// (PELRETO_DATA_DIR) wins; a test-host process with no override throws instead of
        /// silently resolving the production data directory.
        /// </summary>
        internal static string ResolveDataFolder(string? overrideDir, bool isTestHost, string appName)
        {
            // The override is still per app. Example: PELRETO_DATA_DIR=/tmp/x with AppName "Svc"
            // gives /tmp/x/Svc.
            if (!string.IsNullOrEmpty(overrideDir))
                return Path.Combine(overrideDir, appName);

            if (isTestHost)
            {
                // A test host resolving to the production data folder would read/write the real
                // database and settings.
                throw new InvalidOperationException(
                    "Test host process resolved the production data folder (PELRETO_DATA_DIR is not set). " +
                    "Call TestEnvironmentHelper.EnsureTestEnvironment() in the test class constructor, " +
                    "or set PELRETO_DATA_DIR, so tests can never touch production data.");
            }

            // Linux ignores the special-folder lookup and uses a fixed /var/lib path.
            if (OperatingSystem.IsLinux())
                return Path.Combine("/var", "lib", "RenteDex", appName);

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RenteDex", appName);
        }

        internal static bool IsTestHostProcess()
        {
            // The result is cached after the first detection; a race only repeats the same
            // detection.
            int state = Volatile.Read(ref _testHostState);
            if (state != 0)
                return state == 1;

            bool isHost = DetectTestHost();
            Volatile.Write(ref _testHostState, isHost ? 1 : 2);
            return isHost;
        }

        private static bool DetectTestHost()
        {
            try
            {
                string? entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
                // Matches hosts whose entry assembly name starts with "testhost" or contains
                // "vstest".
                if (!string.IsNullOrEmpty(entryAssemblyName) &&
                    (entryAssemblyName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) ||
                     entryAssemblyName.Contains("vstest", StringComparison.OrdinalIgnoreCase)))
                    return true;

                // Catch-all: a process running under a test framework loads its framework
                // assemblies regardless of which test project drove it.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string? name = assembly.GetName().Name;
                    if (name == "xunit.execution.dotnet" || name == "xunit.core" || name == "Microsoft.TestPlatform.CoreUtilities")
                        return true;
                }
            }
            catch
            {
                // Detection must never throw out of arbitrary callers
            }
            // Detection errors count as "not a test host".
            return false;
        }

        public static string GetOldAppDataFolder()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string processNameApp = AppName != "" ? AppName : Process.GetCurrentProcess().ProcessName;

            return Path.Combine(appDataPath, "RenteDex", processNameApp);
        }

        public static IDbConnection GetSqLiteConnection()
        {
            if(TypeHelperRuns == false)
            {

                // Lets snake_case columns bind to PascalCase properties for types without a custom
                // map.
                DefaultTypeMap.MatchNamesWithUnderscores = true;
                SqlMapper.SetTypeMap(typeof(Analyzer), new ColumnAttributeTypeMapper<Analyzer>());
                SqlMapper.SetTypeMap(typeof(Setting), new ColumnAttributeTypeMapper<Setting>());
                SqlMapper.SetTypeMap(typeof(SubTest), new ColumnAttributeTypeMapper<SubTest>());
                SqlMapper.SetTypeMap(typeof(SupportedDevice), new ColumnAttributeTypeMapper<SupportedDevice>());
                SqlMapper.SetTypeMap(typeof(TestData), new ColumnAttributeTypeMapper<TestData>());
                SqlMapper.SetTypeMap(typeof(TestList), new ColumnAttributeTypeMapper<TestList>());
                SqlMapper.SetTypeMap(typeof(User), new ColumnAttributeTypeMapper<User>());
                SqlMapper.SetTypeMap(typeof(UserPermission), new ColumnAttributeTypeMapper<UserPermission>());
                TypeHelperRuns = true;
            }
            // The tracking connection type means writes here arm BackupChangeFlag. Pooling is off,
            // so each connection opens the file anew.
            return new ChangeTrackingSqliteConnection($"Data Source={GetDatabaseFileName()};Foreign Keys=True;Pooling=False;");
        }

        private static void CopyDirectory(string sourceDir, string destDir)
        {
            // Copy all files
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var destFile = Path.Combine(destDir, Path.GetFileName(file));
                // Files already in the destination are overwritten by the old copies.
                File.Copy(file, destFile, overwrite: true);
            }

            // Copy all subdirectories recursively
            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                var destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                if (!Directory.Exists(destSubDir))
                    Directory.CreateDirectory(destSubDir);

                CopyDirectory(subDir, destSubDir);
            }
        }
    }
}
