/*
 * Maps rows of test_lists, each a named list tied to one device, and offers static SQLite methods
 * through Dapper to read, save and delete them. Each call opens and disposes its own connection;
 * lookups catch every error and return null or an empty list, while save and delete let errors
 * reach the caller. SaveTestList picks update or insert from ID and forceInsert, then re-reads an
 * inserted row with GetTestListByID.
 */
using Dapper;
using System.Data;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Models
{
    public class TestList
    {
        public int ID { get; set; }
        [Column("name")]
        public string Name { get; set; }
        [Column("device_id")]
        public int DeviceID { get; set; }
        /// <summary>
        /// Has no Column attribute and is selected, aliased device_name, only by GetAllTestList;
        /// the other reads leave it null.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Queries the device on every call; nothing is cached on the list.
        /// </summary>
        public SupportedDevice Device()
        {
            return SupportedDevice.GetDeviceByID(DeviceID);
        }

        public static TestList GetTestListByID(int ID)
        {
            string sql = "SELECT ID, name, device_id FROM [test_lists] WHERE ID = @ID";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    // QuerySingle throws when no row matches, and the catch turns that into null.
                    TestList testList = conn.QuerySingle<TestList>(sql, new { ID }); return testList;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static TestList GetTestListByName(string name)
        {
            string sql = "SELECT ID, name, device_id FROM [test_lists] WHERE name =@name";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    // Two lists with the same name also make QuerySingle throw, so duplicates give
                    // null just like a missing name.
                    TestList testList = conn.QuerySingle<TestList>(sql, new { name }); return testList;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        public static List<TestList> GetAllTestList()
        {
            // The LEFT JOIN keeps lists whose device row is missing, with device_name null.
            string sql = "SELECT t.ID, t.name, t.device_id, d.name as device_name FROM [test_lists] t LEFT JOIN [supported_devices] d ON t.device_id = d.ID";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    var rs = conn.Query<TestList>(sql).ToList();
                    return rs;
                }
            }
            catch (Exception ex)
            {
                return new List<TestList>();
            }
        }
        public static List<TestList> GetTestListByDeviceID(int deviceId)
        {
            string sql = "SELECT ID, name, device_id FROM [test_lists] WHERE device_id = @deviceId";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    var rs = conn.Query<TestList>(sql, new { deviceId }).ToList();
                    return rs;
                }
            }
            catch (Exception ex)
            {
                return new List<TestList>();
            }
        }

        public static TestList SaveTestList(TestList testList, bool forceInsert = false)
        {
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                // Non-zero ID without forceInsert updates; ID 0 inserts with a database-assigned
                // id; non-zero ID with forceInsert inserts that exact ID.
                if (testList.ID != 0 && !forceInsert)
                {
                    string sqlUpdate = "UPDATE [test_lists] SET name =@Name, device_id = @DeviceID WHERE ID = @ID";
                    conn.Execute(sqlUpdate, testList);
                    return testList;
                }
                else
                {
                    string sqlInsert = "INSERT INTO [test_lists] ( name,device_id) VALUES(@Name, @DeviceID)";
                    if (forceInsert && testList.ID != 0)
                    {
                        sqlInsert = "INSERT INTO [test_lists] (ID, name,device_id) VALUES(@ID,@Name, @DeviceID)";
                    }
                    conn.Execute(sqlInsert, testList);
                    // The new row is looked up again by the rowid of the insert on this connection.
                    testList.ID = (int)conn.ExecuteScalar<long>("SELECT last_insert_rowid()");
                    // If the re-read fails, the passed object, now carrying the new ID, is
                    // returned instead.
                    return GetTestListByID(testList.ID) ?? testList;
                }
            }
        }

        public static void DeleteList(TestList list)
        {
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                string sqlDelete = "DELETE FROM [test_lists] WHERE ID =@ID";
                // Dapper binds @ID from the object's ID property; only the test_lists row is
                // deleted here.
                conn.Execute(sqlDelete, list);
            }
        }
    }
}
