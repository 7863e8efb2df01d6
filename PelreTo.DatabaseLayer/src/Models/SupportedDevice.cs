using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using System.Reflection;

namespace PelreTo.DatabaseLayer.Models;

/// <summary>
/// preset of device that binary system support.
/// </summary>
public class SupportedDevice
{
    /// <summary>
    /// IDs are set by the caller: SaveDevice inserts the given ID rather than letting SQLite choose
    /// one.
    /// </summary>
    public int ID { get; set; }


    [Column("name")] public string Name { get; set; }

    [Column("class")] public string Class { get; set; }

    /// <summary>
    /// Count has no column in the queries shown here, so it stays 0 unless the caller sets it.
    /// </summary>
    public int Count { get; set; }


    public List<TestList> TestLists()
    {
        // The test lists for this device, matched on its ID. Any error gives an empty list.
        var query = "SELECT ID, name, device_id FROM [test_lists] WHERE device_id = @ID";
        
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            return connection.Query<TestList>(query, new { ID = ID }).ToList();
        }
        catch
        {
            return new List<TestList>();
        }
    }

    public static List<SupportedDevice> GetAllDevices()
    {
        var devices = new List<SupportedDevice>();

        var query = "SELECT ID, name, class FROM [supported_devices]";
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            return connection.Query<SupportedDevice>(query).ToList();
        }
        catch (Exception)
        {
            return devices;
        }
    }

    public static List<SupportedDevice> GetAllAvailableDevices()
    {
        // The inner join keeps only devices that have at least one test list, and DISTINCT stops a
        // device with several lists from appearing more than once.
        var query =
            "SELECT DISTINCT [supported_devices].* FROM [supported_devices] inner join [test_lists] ON [test_lists].device_id = [supported_devices].ID";
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            return connection.Query<SupportedDevice>(query).ToList();
        }
        catch (Exception)
        {
            return new List<SupportedDevice>();
        }
    }

    /// <summary>
    /// get device with specific name from database
    /// </summary>
    /// <param name="name">device name</param>
    /// <returns></returns>
    public static SupportedDevice? GetDeviceByName(string name)
    {
        var query = "SELECT ID, name, class FROM [supported_devices] WHERE name =@name";

        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            // QuerySingle throws when the name matches no row or more than one, so a duplicate
            // name also returns null.
            return connection.QuerySingle<SupportedDevice>(query, new { name = name });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a <see cref="SupportedDevice"/> for the given ID.
    /// </summary>
    /// <param name="ID">The ID of the device.</param>
    /// <returns>
    /// A <see cref="SupportedDevice"/> representing the device, or null if not found.
    /// </returns>
    public static SupportedDevice? GetDeviceByID(int ID)
    {
        var query = "SELECT ID, name, class FROM [supported_devices] WHERE ID =@ID;";
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            return connection.QuerySingle<SupportedDevice>(query, new { ID = ID });
        }
        catch (Exception)
        {
            return null;
        }
    }
   
    /// <summary>
    /// Resolves a device evaluator type from its class name.
    /// Handles cases where the assembly is not referenced in the DatabaseLayer project.
    /// </summary>
    /// <param name="className">Fully qualified type name (with optional assembly qualifier)</param>
    /// <returns>The resolved Type, or null if not found</returns>
    public static Type? ResolveEvaluatorType(string? className)
    {
        // A null, empty or blank class name resolves to no type.
        if (string.IsNullOrWhiteSpace(className)) return null;

        // Try standard Type.GetType first (works for assemblies already loaded in AppDomain)
        var evaluatorType = Type.GetType(className, throwOnError: false);
        if (evaluatorType != null) return evaluatorType;

        // Search all loaded assemblies
        foreach (var loadedAsm in AppDomain.CurrentDomain.GetAssemblies())
        {
            evaluatorType = loadedAsm.GetType(className, throwOnError: false);
            if (evaluatorType != null) return evaluatorType;
        }

        // Last resort: try to locate and load the assembly from the application directory
        try
        {
            // Only the part before the first comma is kept, so "Ns.Type, Asm" becomes "Ns.Type";
            // Assembly.GetType does not accept an assembly qualifier.
            var typeName = className.Contains(',') ? className.Substring(0, className.IndexOf(',')) : className;
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir) && Directory.Exists(baseDir))
            {
                // Build a set of already-loaded assembly simple names to avoid loading duplicates
                var loadedAssemblyNames = new HashSet<string>(
                    AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic)
                        .Select(a => a.GetName().Name),
                    StringComparer.OrdinalIgnoreCase);

                // The DLLs are tried in the order the file system lists them, and the first one
                // that holds the type wins.
                foreach (var dll in Directory.GetFiles(baseDir, "*.dll"))
                {
                    try
                    {
                        // Skip loading if an assembly with the same simple name is already loaded;
                        // instead reuse the existing one so the resolved Type matches callers.
                        var dllName = Path.GetFileNameWithoutExtension(dll);
                        Assembly asm;
                        if (loadedAssemblyNames.Contains(dllName))
                        {
                            // The assembly that is already loaded is reused because loading the
                            // same assembly again from disk would give a different Type that fails
                            // comparisons with the type callers already use.
                            asm = AppDomain.CurrentDomain.GetAssemblies()
                                .First(a => !a.IsDynamic && string.Equals(a.GetName().Name, dllName, StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            asm = Assembly.LoadFrom(dll);
                        }

                        evaluatorType = asm.GetType(typeName, throwOnError: false);
                        if (evaluatorType != null) return evaluatorType;
                    }
                    catch (Exception)
                    {
                        // skip assemblies that fail to load or don't contain this type
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignore errors while attempting to locate the type on disk
        }

        return null;
    }
    public static SupportedDevice? SaveDevice(SupportedDevice device)
    {
        try
        {
            var query = "INSERT INTO [supported_devices] (ID,name, class) VALUES(@ID,@Name , @Class )";
            // An existing ID switches the statement to UPDATE; otherwise the row is inserted with
            // the caller's ID.
            if (GetDeviceByID(device.ID) != null)
                query = "UPDATE [supported_devices] SET name=@Name, class=@Class WHERE ID=@ID";

            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            connection.Execute(query, device);
            // The result is re-read by name, so devices that share a name may come back as null or
            // as the unchanged input.
            return GetDeviceByName(device.Name) ?? device;
        }
        catch (Exception)
        {
            return GetDeviceByName(device.Name) ?? device;
        }
    }

    public static SupportedDevice? DeleteDevice(SupportedDevice device)
    {
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            var query = "DELETE FROM [supported_devices] WHERE ID=@ID";
            connection.Execute(query, device);
            // After a successful delete the lookup by name normally finds nothing, so the input
            // device is what gets returned.
            return GetDeviceByName(device.Name) ?? device;
        }
        catch (Exception)
        {
            return GetDeviceByName(device.Name) ?? device;
        }
    }
}
