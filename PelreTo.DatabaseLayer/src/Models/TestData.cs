/*
 * Maps rows of the tests_data table, joined with test_lists and supported_devices for their names,
 * and offers static methods to read, search, save, delete and copy them over SQLite through
 * Dapper. Each method opens its own connection from Database.GetSqLiteConnection and disposes it
 * before returning. Reads by device go through a static per-device cache, and every method that
 * writes a device's tests first removes that device's cache entry so the next read reloads it.
 * Every read method swallows exceptions and returns an empty list or a blank object, while the
 * save, delete and copy methods let errors from their own queries reach the caller. ExtraOptions
 * holds JSON text that ParseExtraOptions and SerializeExtraOptions convert to and from a
 * dictionary.
 */
using System.Data;
using PelreTo.DatabaseLayer.Helpers;
using Dapper;
using System.Text.Json;

namespace PelreTo.DatabaseLayer.Models
{
    /// <summary>
    /// One row of tests_data; DeviceName and TestListName are filled only by queries that join and
    /// alias test_list_name and device_name, and stay null on objects from GetTestsDataByID.
    /// </summary>
    public class TestData
    {
        /// <summary>
        /// Shared column list and joins; CopyTestsData appends its own WHERE clause to it, while
        /// the other queries spell out the same text inline.
        /// </summary>
        private const string SelectAllColumns = @"
            SELECT tests_data.ID,tests_data.device_id,lis_test_id,tests_data.test_list_id,tests_data.name,code,priority,sample_type,SendToDevice,
                   ReceiveFromDevice,precision,round_up,extra_options,
                   test_lists.name AS test_list_name, [supported_devices].[name] AS device_name
            FROM [tests_data] 
            LEFT JOIN test_lists ON [tests_data].[test_list_id] = test_lists.[ID]
            LEFT JOIN [supported_devices] ON [tests_data].[device_id] = [supported_devices].[ID]";

        /// <summary>
        /// 0 marks an object not yet saved; SaveTestsData uses it, together with forceInsert, to
        /// choose between update and insert.
        /// </summary>
        public int ID { get; set; }
        
        [Column("device_id")]
        public int DeviceID { get; set; }

        [Column("lis_test_id")]
        public string LISTestID { get; set; }

        [Column("test_list_id")]
        public int TestListID { get; set; }

        [Column("code")]
        public string Code { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("device_name")]
        public string DeviceName { get; set; }

        [Column("test_list_name")]
        public string TestListName { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, as does Precision, so a new object saved
        /// without setting them writes an empty string to the column.
        /// </summary>
        [Column("sample_type")]
        public string SampleType { get; set; } = "";

        [Column("priority")]
        public string Priority { get; set; }

        [Column("SendToDevice")]
        public bool SendToDevice { get; set; }

        [Column("ReceiveFromDevice")]
        public bool ReceiveFromDevice { get; set; }

        [Column("precision")]
        public string Precision { get; set; } = "";

        [Column("round_up")]
        public bool RoundUp { get; set; }

        /// <summary>
        /// JSON object text or null, read and written through ParseExtraOptions and
        /// SerializeExtraOptions.
        /// </summary>
        [Column("extra_options")]
        public string ExtraOptions { get; set; }

        /// <summary>
        /// Parses ExtraOptions JSON string into a Dictionary for type-specific param access.
        /// Returns null if the JSON is empty or invalid.
        /// </summary>
        public static Dictionary<string, object> ParseExtraOptions(string json)
        {
            // Null and empty input skip the parser; whitespace-only text reaches it, throws, and
            // also ends as null through the catch.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // Values come back as JsonElement, since System.Text.Json has no concrete type to
                // choose for object, so {"digits":2} gives key "digits" with a Number element that
                // callers must read through JsonElement; JSON that is not an object, such as [1],
                // throws and lands in the catch.
                return JsonSerializer.Deserialize<Dictionary<string, object>>(json, _jsonOptions);
            }
            catch
            {
                // Any exception becomes null, so a caller can't tell malformed JSON from having no
                // options at all.
                return null;
            }
        }

        /// <summary>
        /// Serializes a Dictionary to a JSON string for storage in ExtraOptions.
        /// Returns null if the dictionary is empty.
        /// </summary>
        public static string SerializeExtraOptions(Dictionary<string, object> values)
        {
            // An empty dictionary, and a serialized result of "{}" below, both give null, so the
            // column holds NULL rather than an empty object when no options are set.
            if (values.Count == 0) return null;
            var result = JsonSerializer.Serialize(values);
            return result == "{}" ? null : result;
        }

        /// <summary>
        /// One options instance is reused by every parse call; static initializers run before the
        /// first call, so its place below the methods doesn't matter.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Per-device cache of GetTestsDataByDeviceID results, keyed by device id and shared by all
        /// callers; the cached list instance itself is returned on a hit, so changes a caller makes
        /// to that list are seen by later callers until a write clears the device's entry.
        /// </summary>
        private static readonly Dictionary<int, List<TestData>> Caching = new Dictionary<int, List<TestData>>();

        public static List<TestData> GetTestsDataByDeviceID(int deviceId)
        {
            // A hit returns the cached list with no query; a key holding null falls through to a
            // fresh load.
            if(Caching.TryGetValue(deviceId ,out var cachedValue))
            if (cachedValue != null)
                return cachedValue;
            
            string sql = @"
            SELECT tests_data.ID,tests_data.device_id,lis_test_id,tests_data.test_list_id,tests_data.name,code,priority,sample_type,SendToDevice,
                   ReceiveFromDevice,precision,round_up,extra_options,
                   test_lists.name AS test_list_name, [supported_devices].[name] AS device_name
            FROM [tests_data] 
            LEFT JOIN test_lists ON [tests_data].[test_list_id] = test_lists.[ID]
            LEFT JOIN [supported_devices] ON [tests_data].[device_id] = [supported_devices].[ID] WHERE tests_data.device_id = @DeviceId";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    // The anonymous object's DeviceId property binds @DeviceId, and the joined
                    // names arrive through the test_list_name and device_name aliases.
                    var rs = conn.Query<TestData>(sql, new { DeviceId = deviceId }).ToList();
                    // Only non-empty results are cached, so a device with no tests queries the
                    // database on every call and picks up tests added later.
                    if (rs.Count > 0)
                    {
                        Caching[deviceId] = rs;
                    }
                        
                    return rs;
                }
            }
            catch 
            {
                // Any failure, including one while opening the connection, yields an uncached
                // empty list that looks the same as a device with no tests.
                return new List<TestData>();
            }
        }

        public static TestData GetTestsDataByID(int TestID)
        {
            // Reads tests_data alone without the joins, so DeviceName and TestListName stay null
            // on the result.
            string sql = @"SELECT ID, device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice,
                     ReceiveFromDevice, precision, round_up, extra_options
                     FROM [tests_data] WHERE ID = @TestID";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    // QuerySingle throws unless exactly one row matches; the anonymous object's
                    // TestID property binds @TestID.
                    TestData testData = conn.QuerySingle<TestData>(sql, new { TestID }); return testData;
                }
            }
            catch (Exception ex)
            {
                // A missing ID gives a blank TestData with ID 0 rather than null, so callers check
                // ID, not null.
                return new TestData();
            }
        }

        /// <summary>
        /// Updates when ID is non-zero and forceInsert is false, otherwise inserts. Examples: ID 5
        /// without forceInsert updates row 5; ID 0 inserts and the database assigns the id; ID 5
        /// with forceInsert inserts a new row carrying ID 5.
        /// </summary>
        public static TestData SaveTestsData(TestData test, bool forceInsert = false)
        {
            // The cache entry is dropped before the write, keyed by the DeviceID on the object
            // passed in.
            Caching.Remove(test.DeviceID);
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                if (test.ID != 0 && !forceInsert)
                {
                    string sqlUpdate = @"UPDATE [tests_data] SET device_id =@DeviceID,
                                 lis_test_id =@LISTestID, test_list_id =@TestListID,
                                 name =@Name , code =@Code, priority =@Priority,
                                 sample_type =@SampleType, SendToDevice =@SendToDevice,
                                 ReceiveFromDevice =@ReceiveFromDevice, precision =@Precision, round_up =@RoundUp, extra_options =@ExtraOptions
                                 WHERE ID =@ID";
                    // All twelve stored columns are overwritten from the object; an update that
                    // matches no row changes nothing and still returns the passed object.
                    conn.Execute(sqlUpdate, test);
                    return test;
                }
                else
                {
                    string sqlInsert = @"INSERT INTO [tests_data]([device_id],[lis_test_id],[test_list_id],
                                 [name],[code],[priority],[sample_type],[SendToDevice],[ReceiveFromDevice],[precision],[round_up],[extra_options])
                                 VALUES(@DeviceID, @LISTestID, @TestListID , @Name, @Code, @Priority,
                                 @SampleType, @SendToDevice, @ReceiveFromDevice, @Precision, @RoundUp, @ExtraOptions) ; SELECT last_insert_rowid();";

                    // Only a forced insert of an object that already has an ID writes that ID
                    // explicitly; a forced insert with ID 0 keeps the plain statement above.
                    if (forceInsert && test.ID != 0)
                    {
                        sqlInsert = @"INSERT INTO [tests_data](ID,[device_id],[lis_test_id],[test_list_id],
                                 [name],[code],[priority],[sample_type],[SendToDevice],[ReceiveFromDevice],[precision],[round_up],[extra_options])
                                 VALUES(@ID,@DeviceID, @LISTestID, @TestListID , @Name, @Code, @Priority,
                                 @SampleType, @SendToDevice, @ReceiveFromDevice, @Precision, @RoundUp, @ExtraOptions) ; SELECT last_insert_rowid();";
                    }

                    // Both insert statements end with SELECT last_insert_rowid(), so QuerySingle
                    // reads back the id of the row just inserted on this connection.
                    var newId = conn.QuerySingle<Int32>(sqlInsert, test);
                    
                    // The saved row is re-read on a separate connection, so the result carries no
                    // joined names, and the passed object's ID is left as it was.
                    return GetTestsDataByID(newId);
                }
            }
        }

        public static void DeleteTestsData(TestData test)
        {
            // Clears the cache for the object's DeviceID; the row itself is deleted by ID alone.
            Caching.Remove(test.DeviceID);
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                string sql = @"DELETE FROM [tests_data] WHERE ID =@ID";
                conn.Execute(sql, new { test.ID });
            }
        }

        /// <summary>
        /// Removes every test of one device within one test list; CopyTestsData calls it to empty
        /// the target before copying.
        /// </summary>
        public static void DeleteTestsDataByDeviceAndTestList(int deviceId, int testListId)
        {
            Caching.Remove(deviceId);
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                string sql = @"DELETE FROM [tests_data] WHERE device_id = @DeviceId AND test_list_id = @TestListId";
                conn.Execute(sql, new { DeviceId = deviceId, TestListId = testListId });
            }
        }

        /// <summary>
        /// Replaces the tests of the target device and test list with copies of the source pair's
        /// tests and their sub-tests; copies get new ids and the target's DeviceID and TestListID,
        /// while the other stored columns are carried over.
        /// </summary>
        public static void CopyTestsData(int sourceDeviceId, int sourceTestListId, int targetDeviceId, int targetTestListId)
        {
            Caching.Remove(targetDeviceId);

            // The source tests are read before the target is cleared; a failed read throws and
            // leaves the target list as it was.
            List<TestData> sourceTests;
            using (IDbConnection readConn = Database.GetSqLiteConnection())
            {
                readConn.Open();
                // Uses the shared SelectAllColumns text, filtered to the source device and test
                // list.
                sourceTests = readConn.Query<TestData>(SelectAllColumns + " WHERE tests_data.device_id = @DeviceId AND tests_data.test_list_id = @TestListId",
                    new { DeviceId = sourceDeviceId, TestListId = sourceTestListId }).ToList();
            }

            // The target rows are removed only after the source list is in memory; this call also
            // clears the target device's cache entry again.
            DeleteTestsDataByDeviceAndTestList(targetDeviceId, targetTestListId);

            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                // Each insert commits on its own, so an exception partway through leaves the
                // target holding the tests copied so far.
                foreach (var test in sourceTests)
                {
                    // ID stays 0 so the insert assigns a fresh one, and the joined name fields are
                    // not copied since they aren't stored columns.
                    var newTest = new TestData
                    {
                        DeviceID = targetDeviceId,
                        TestListID = targetTestListId,
                        LISTestID = test.LISTestID,
                        Code = test.Code,
                        Name = test.Name,
                        Priority = test.Priority,
                        SampleType = test.SampleType,
                        SendToDevice = test.SendToDevice,
                        ReceiveFromDevice = test.ReceiveFromDevice,
                        Precision = test.Precision,
                        RoundUp = test.RoundUp,
                        ExtraOptions = test.ExtraOptions
                    };

                    string sqlInsert = @"INSERT INTO [tests_data]([device_id],[lis_test_id],[test_list_id],
                                 [name],[code],[priority],[sample_type],[SendToDevice],[ReceiveFromDevice],[precision],[round_up],[extra_options])
                                 VALUES(@DeviceID, @LISTestID, @TestListID, @Name, @Code, @Priority,
                                 @SampleType, @SendToDevice, @ReceiveFromDevice, @Precision, @RoundUp, @ExtraOptions); SELECT last_insert_rowid();";

                    // The new test's id, read back through last_insert_rowid(), is what the copied
                    // sub-tests attach to.
                    var newId = conn.QuerySingle<int>(sqlInsert, newTest);

                    // Sub-tests are looked up by the source test's id; each copy gets the new
                    // test's id plus its code, LIS code, name and precision, and is saved with
                    // SaveSubTest's second argument set to true.
                    var sourceSubTests = SubTest.GetSubTestsByTestID(test.ID);
                    foreach (var subTest in sourceSubTests)
                    {
                        var newSubTest = new SubTest
                        {
                            TestID = newId,
                            SubTestCode = subTest.SubTestCode,
                            LisSubTestCode = subTest.LisSubTestCode,
                            Name = subTest.Name,
                            Precision = subTest.Precision
                        };
                        SubTest.SaveSubTest(newSubTest, true);
                    }
                }
            }
        }

        /// <summary>
        /// Several rows can share one LIS test id within a device and test list, so a list is
        /// returned; an error gives an empty list.
        /// </summary>
        public static List<TestData> GetTestDataByLisTestId(int deviceId, int testListId, string lisTestId)
        {
            string sql = @"
            SELECT tests_data.ID,tests_data.device_id,lis_test_id,tests_data.test_list_id,tests_data.name,code,priority,sample_type,SendToDevice,
                   ReceiveFromDevice,precision,round_up,extra_options,
                   test_lists.name AS test_list_name, [supported_devices].[name] AS device_name
            FROM [tests_data] 
            LEFT JOIN test_lists ON [tests_data].[test_list_id] = test_lists.[ID]
            LEFT JOIN [supported_devices] ON [tests_data].[device_id] = [supported_devices].[ID]
            WHERE tests_data.lis_test_id = @LisTestId 
              AND tests_data.device_id = @DeviceId 
              AND tests_data.test_list_id = @TestListId";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    var rs = conn.Query<TestData>(sql, new { DeviceId = deviceId, TestListId = testListId, LisTestId = lisTestId }).ToList();
                    return rs;
                }
            }
            catch
            {
                return new List<TestData>();
            }
        }

        /// <summary>
        /// Every filter is optional: null, and for strings also empty, leaves it out, and with no
        /// filters at all every test is returned.
        /// </summary>
        public static List<TestData> SearchTestsData(int? deviceId = null, int? testListId = null, string lisTestId = null, 
            string hostNameContains = null, string hostCodeContains = null, string priority = null, string sampleType = null)
        {
            // WHERE 1=1 lets each filter below append " AND ..." without checking whether it is
            // the first condition.
            string sql = @"
            SELECT tests_data.ID,tests_data.device_id,lis_test_id,tests_data.test_list_id,tests_data.name,code,priority,sample_type,SendToDevice,
                   ReceiveFromDevice,precision,round_up,extra_options,
                   test_lists.name AS test_list_name, [supported_devices].[name] AS device_name
            FROM [tests_data] 
            LEFT JOIN test_lists ON [tests_data].[test_list_id] = test_lists.[ID]
            LEFT JOIN [supported_devices] ON [tests_data].[device_id] = [supported_devices].[ID] WHERE 1=1";

            // Each filter adds both SQL text and a matching named parameter, so every value is
            // bound rather than spliced into the SQL.
            var parameters = new DynamicParameters();

            if (deviceId.HasValue)
            {
                sql += " AND tests_data.device_id = @DeviceId";
                parameters.Add("DeviceId", deviceId.Value);
            }
            if (testListId.HasValue)
            {
                sql += " AND tests_data.test_list_id = @TestListId";
                parameters.Add("TestListId", testListId.Value);
            }
            if (!string.IsNullOrEmpty(lisTestId))
            {
                sql += " AND tests_data.lis_test_id = @LisTestId";
                parameters.Add("LisTestId", lisTestId);
            }
            if (!string.IsNullOrEmpty(hostNameContains))
            {
                sql += " AND tests_data.name LIKE @HostName";
                // Contains-match: "glu" becomes "%glu%"; a % or _ typed in the input still acts as
                // a LIKE wildcard.
                parameters.Add("HostName", "%" + hostNameContains + "%");
            }
            if (!string.IsNullOrEmpty(hostCodeContains))
            {
                sql += " AND tests_data.code LIKE @HostCode";
                parameters.Add("HostCode", "%" + hostCodeContains + "%");
            }
            if (!string.IsNullOrEmpty(priority))
            {
                // Priority and sample type must match exactly, unlike the name and code filters.
                sql += " AND tests_data.priority = @Priority";
                parameters.Add("Priority", priority);
            }
            if (!string.IsNullOrEmpty(sampleType))
            {
                sql += " AND tests_data.sample_type = @SampleType";
                parameters.Add("SampleType", sampleType);
            }

            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    var rs = conn.Query<TestData>(sql, parameters).ToList();
                    return rs;
                }
            }
            catch
            {
                return new List<TestData>();
            }
        }

        /// <summary>
        /// Returns all tests (for a device and test-list) that contain a sub-test with the
        /// given host sub-code.
        /// </summary>
        public static List<TestData> GetTestsWithSubTestCode(int deviceId, int testListId, string subTestCode)
        {
            // The INNER JOIN keeps only tests with at least one sub-test whose code matches, and
            // DISTINCT returns such a test once even when several of its sub-tests carry that
            // code.
            string sql = @"
            SELECT DISTINCT
                tests_data.ID,
                tests_data.device_id,
                tests_data.lis_test_id,
                tests_data.test_list_id,
                tests_data.name,
                tests_data.code,
                tests_data.priority,
                tests_data.sample_type,
                tests_data.SendToDevice,
                tests_data.ReceiveFromDevice,
                tests_data.precision,
                tests_data.round_up,
                tests_data.extra_options,
                test_lists.name AS test_list_name,
                supported_devices.name AS device_name
            FROM tests_data
            INNER JOIN sub_tests ON sub_tests.test_id = tests_data.ID
            LEFT JOIN test_lists ON tests_data.test_list_id = test_lists.ID
            LEFT JOIN supported_devices ON tests_data.device_id = supported_devices.ID
            WHERE tests_data.device_id = @DeviceId
              AND tests_data.test_list_id = @TestListId
              AND sub_tests.sub_test_code = @SubTestCode";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    var rs = conn.Query<TestData>(sql, new { DeviceId = deviceId, TestListId = testListId, SubTestCode = subTestCode }).ToList();
                    return rs;
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed and give an empty list, the same result as no match.
                return new List<TestData>();
            }
        }
    }
}
