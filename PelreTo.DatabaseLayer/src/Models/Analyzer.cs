/*
 * Reads, searches, counts, saves and deletes analyzer rows in a SQLite database through Dapper,
 * mapping each row onto an Analyzer object. Each static method opens its own connection from
 * Database.GetSqLiteConnection and disposes it before returning, so no connection state is shared
 * between calls. Reads join the supported_devices and test_lists tables to add their display
 * names. The column names returned by SQL differ from the property names, and the ColumnAttribute
 * marks on the properties link the two; ColumnAttributeTypeMapper resolves those marks for Dapper
 * and falls back to plain name matching through FallbackTypeMapper.
 */
using System.Collections.Generic;
using Dapper;
using System.Linq;
using PelreTo.DatabaseLayer.Helpers;
using System;

namespace PelreTo.DatabaseLayer.Models
{
    /// <summary>
    /// One row of the analyzers table plus the names of its linked device and test list, with
    /// static methods that load and store such rows.
    /// </summary>
    public class Analyzer
    {
        /// <summary>
        /// Shared SELECT used by GetAllAnalyzers and SearchAnalyzers, which append a WHERE clause
        /// to it. The LEFT JOINs keep analyzers with no matching device or test list; their
        /// supported_device_name or test_list_name is then NULL. The aliases must match the Column
        /// names on SupportedDeviceName and TestListName for those values to reach the object.
        /// </summary>
        private const string SelectAllFromAnalyzers = @"SELECT analyzers.ID, supported_device_id, analyzers.name, test_list_id, connection_type, tcp_ip_type, ip_address,
                        port, analyzers.active, baud_rate, parity, stop_bits, data_bits,ResultFolder,OrderFolder,QueryFolder,OrderFileName,
                        OrderFileExtension,[supported_devices].name AS supported_device_name, [test_lists].name AS test_list_name, VerboseLogging, use_test_environment
                         FROM [analyzers] LEFT JOIN [supported_devices] ON [supported_device_id] = [supported_devices].ID LEFT JOIN [test_lists] ON [test_list_id] =
                        [test_lists].ID";

        public int ID { get; set; }
        /// <summary>
        /// Each Column name is the SQL column or alias read into this property, used when the type
        /// map looks properties up by ColumnAttribute.
        /// </summary>
        [Column("name")]
        public string Name { get; set; }
        [Column("supported_device_id")]
        public int SupportedDeviceID { get; set; }
        [Column("supported_device_name")]
        public string SupportedDeviceName { get; set; }
        [Column("connection_type")]
        public string ConnectionType { get; set; }
        [Column("tcp_ip_type")]
        public string TcpIPType { get; set; }
        [Column("ip_address")]
        public string IPAddress { get; set; } = "";
        [Column("test_list_id")]
        public int TestListID { get; set; }
        [Column("test_list_name")]
        public string TestListName { get; set; }
        [Column("port")]
        public string Port { get; set; }
        [Column("active")]
        public bool Active { get; set; }
        /// <summary>
        /// The serial settings default to empty strings, so a freshly built Analyzer binds ''
        /// rather than NULL for them when saved.
        /// </summary>
        [Column("baud_rate")]
        public string BaudRate { get; set; } = "";
        [Column("parity")]
        public string Parity { get; set; } = "";
        [Column("stop_bits")]
        public string StopBits { get; set; } = "";
        [Column("data_bits")]
        public string DataBits { get; set; } = "";
        [Column("VerboseLogging")]
        public bool VerboseLogging { get; set; }
        [Column("use_test_environment")]
        public bool UseTestEnvironment { get; set; }

        /// <summary>
        /// These folder and file properties carry no Column attribute because their names equal the
        /// column names, so the fallback name match maps them.
        /// </summary>
        public string ResultFolder { get; set; } = "";
        public string OrderFolder { get; set; } = "";
        public string QueryFolder { get; set; } = "";
        public string OrderFileName { get; set; } = "";
        public string OrderFileExtension { get; set; } = "";


        /// <summary>
        /// Counts analyzers linked to one supported device, returning 0 when none are.
        /// </summary>
        public static int GetAnalyzersCount(int supportedDeviceId)
        {
            string sqlQuery = $"SELECT COUNT(*) AS Count FROM [analyzers] WHERE supported_device_id =@supportedDeviceId";
            using (var connection = Database.GetSqLiteConnection())
            {

                connection.Open();

                // The interpolated string has no placeholders; the id is bound as the
                // @supportedDeviceId parameter by the anonymous object's member name.
                return connection.ExecuteScalar<int>(sqlQuery, new { supportedDeviceId });
            }
        }

        /// <summary>
        /// Loads one analyzer with its joined device and test-list names. SaveAnalyzer calls it
        /// after an insert to return the stored row.
        /// </summary>
        public static Analyzer GetAnalyzersByID(int ID)
        {
            // Repeats the column list of SelectAllFromAnalyzers with its own WHERE; a column added
            // to one must be added to the other to keep both reads matching.
            string sqlQuery = @"SELECT analyzers.ID, supported_device_id, analyzers.name, test_list_id, connection_type, tcp_ip_type, ip_address,
                        port, analyzers.active, baud_rate, parity, stop_bits, data_bits,ResultFolder,OrderFolder,QueryFolder,OrderFileName,
                        OrderFileExtension,[supported_devices].name AS supported_device_name, [test_lists].name AS test_list_name, VerboseLogging, use_test_environment
                        FROM [analyzers] LEFT JOIN [supported_devices] ON [supported_device_id] = [supported_devices].ID
                        LEFT JOIN [test_lists] ON [test_list_id] = [test_lists].ID WHERE analyzers.ID=@ID";

            using (var connection = Database.GetSqLiteConnection())
            {

                connection.Open();

                // QuerySingle throws when no row has this ID, so a missing analyzer surfaces as an
                // exception, not as null.
                return connection.QuerySingle<Analyzer>(sqlQuery, new { ID });
            }
        }

        /// <summary>
        /// Returns every analyzer, or an empty list when the table is empty.
        /// </summary>
        public static List<Analyzer> GetAllAnalyzers()
        {
            using (var connection = Database.GetSqLiteConnection())
            {
                connection.Open();

                return connection.Query<Analyzer>(SelectAllFromAnalyzers +" WHERE 1=1").ToList();
            }
        }
        /// <summary>
        /// Builds a filtered query in which every argument left null or empty is ignored and every
        /// supplied one narrows the result. Ids and the exact-match settings compare with =; the
        /// Contains arguments match anywhere in the column.
        /// </summary>
        public static List<Analyzer> SearchAnalyzers(
    int? supportedDeviceId = null,
    string nameContains = null,
    int? testListId = null,
    string connectionType = null,
    string portEquals = null,
    string portContains = null,
    string tcpIpType = null,
    string ipAddressContains = null,
    string baudRate = null,
    string parity = null,
    string stopBits = null,
    string dataBits = null,
    string resultFolderContains = null,
    string orderFolderContains = null,
    string queryFolderContains = null,
    string orderFileNameContains = null,
    string orderFileExtContains = null)

        {
            // WHERE 1=1 matches every row, so each filter below can always be appended as " AND
            // ..." whatever filters come before it; with no filters the whole table is returned.
            string query = SelectAllFromAnalyzers + " WHERE 1=1";

            var parameters = new DynamicParameters();

            if (supportedDeviceId.HasValue)
            {
                query += " AND supported_device_id = @SupportedDeviceId";
                parameters.Add("SupportedDeviceId", supportedDeviceId.Value);
            }

            // An empty string counts as not given, just like null, for all string filters.
            if (!string.IsNullOrEmpty(nameContains))
            {
                query += " AND [analyzers].name LIKE @Name";
                // The input is wrapped in % on both sides, so for example nameContains "cob"
                // becomes "%cob%" and matches any name containing "cob"; SQLite's LIKE ignores
                // ASCII case.
                parameters.Add("Name", $"%{nameContains}%");
            }

            if (testListId.HasValue)
            {
                query += " AND test_list_id = @TestListId";
                parameters.Add("TestListId", testListId.Value);
            }

            if (!string.IsNullOrEmpty(connectionType))
            {
                query += " AND connection_type = @ConnectionType";
                parameters.Add("ConnectionType", connectionType);
            }

            // Exact match on port (use portContains if partial match needed)
            if (!string.IsNullOrEmpty(portEquals))
            {
                query += " AND port = @PortEquals";
                parameters.Add("PortEquals", portEquals);
            }
            // When portEquals and portContains are both given, both clauses are ANDed and a row
            // must satisfy each.
            if (!string.IsNullOrEmpty(portContains))
            {
                query += " AND port LIKE @PortContains";
                parameters.Add("PortContains", $"%{portContains}%");
            }

            if (!string.IsNullOrEmpty(tcpIpType))
            {
                query += " AND tcp_ip_type = @TcpIpType";
                parameters.Add("TcpIpType", tcpIpType);
            }

            if (!string.IsNullOrEmpty(ipAddressContains))
            {
                query += " AND ip_address LIKE @IpAddress";
                parameters.Add("IpAddress", $"%{ipAddressContains}%");
            }

            if (!string.IsNullOrEmpty(baudRate))
            {
                query += " AND baud_rate = @BaudRate";
                parameters.Add("BaudRate", baudRate);
            }

            if (!string.IsNullOrEmpty(parity))
            {
                query += " AND parity = @Parity";
                parameters.Add("Parity", parity);
            }

            if (!string.IsNullOrEmpty(stopBits))
            {
                query += " AND stop_bits = @StopBits";
                parameters.Add("StopBits", stopBits);
            }

            if (!string.IsNullOrEmpty(dataBits))
            {
                query += " AND data_bits = @DataBits";
                parameters.Add("DataBits", dataBits);
            }

            if (!string.IsNullOrEmpty(resultFolderContains))
            {
                query += " AND ResultFolder LIKE @ResultFolder";
                parameters.Add("ResultFolder", $"%{resultFolderContains}%");
            }

            if (!string.IsNullOrEmpty(orderFolderContains))
            {
                query += " AND OrderFolder LIKE @OrderFolder";
                parameters.Add("OrderFolder", $"%{orderFolderContains}%");
            }

            if (!string.IsNullOrEmpty(queryFolderContains))
            {
                query += " AND QueryFolder LIKE @QueryFolder";
                parameters.Add("QueryFolder", $"%{queryFolderContains}%");
            }

            if (!string.IsNullOrEmpty(orderFileNameContains))
            {
                query += " AND OrderFileName LIKE @OrderFileName";
                parameters.Add("OrderFileName", $"%{orderFileNameContains}%");
            }

            if (!string.IsNullOrEmpty(orderFileExtContains))
            {
                query += " AND OrderFileExtension LIKE @OrderFileExt";
                parameters.Add("OrderFileExt", $"%{orderFileExtContains}%");
            }

            using (var connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                // Values travel only as named parameters in the DynamicParameters bag; the query
                // text holds just the fixed clause strings.
                return connection.Query<Analyzer>(query, parameters).ToList();
            }
        }

        //Used to either create or update
        public static Analyzer SaveAnalyzer(Analyzer analyzer, bool forceInsert=false)
        {
            // Chooses between three writes: ID 0 inserts with a database-assigned ID; a nonzero ID
            // updates that row; forceInsert with a nonzero ID inserts a row carrying that exact
            // ID.
            using (var connection = Database.GetSqLiteConnection())
            {
                // For example ID 7 without forceInsert updates row 7, while ID 0 always inserts,
                // whatever forceInsert is.
                if (analyzer.ID != 0 && !forceInsert)
                {
                    //Update or overwrite

                    string sqlQuery2 = @"UPDATE [analyzers] SET [supported_device_id] =@SupportedDeviceID, [name] =@Name ,[test_list_id] =@TestListID ,[connection_type] =@ConnectionType
                    ,[tcp_ip_type] =@TcpIPType ,[ip_address] =@IPAddress ,[port] = @Port ,[baud_rate] =@BaudRate ,[parity] =@Parity ,[stop_bits] =@StopBits,
                    [data_bits] =@DataBits, [active] =@Active,ResultFolder=@ResultFolder,OrderFolder=@OrderFolder,QueryFolder=@QueryFolder,OrderFileName=@OrderFileName
                    ,OrderFileExtension=@OrderFileExtension,VerboseLogging=@VerboseLogging,use_test_environment=@UseTestEnvironment WHERE ID=@ID";

                    // The update returns the same object it was given without rereading it, so
                    // SupportedDeviceName and TestListName keep whatever values the caller set. An
                    // ID with no row updates nothing and raises no error.
                    connection.Open();
                    connection.Execute(sqlQuery2, analyzer);
                    return analyzer;

                }
                else
                {
                    string sqlQuery = @"INSERT INTO [analyzers]([supported_device_id],[name],[test_list_id],[connection_type],[tcp_ip_type],[ip_address],[port],[baud_rate],[parity]
                        ,[stop_bits],[data_bits],[active],ResultFolder,OrderFolder,QueryFolder,OrderFileName,OrderFileExtension,VerboseLogging,use_test_environment) VALUES( @SupportedDeviceID, @Name,@TestListID ,
                        @ConnectionType ,@TcpIPType ,@IPAddress ,@Port ,@BaudRate ,@Parity ,@StopBits ,@DataBits ,@Active,@ResultFolder,@OrderFolder,@QueryFolder,
                        @OrderFileName,@OrderFileExtension,@VerboseLogging,@UseTestEnvironment) ; SELECT last_insert_rowid();";

                    // Only the explicit-ID variant lists the ID column; with ID 0 the first
                    // statement lets SQLite assign the key.
                    if (forceInsert && analyzer.ID != 0)
                    {
                        sqlQuery = @"INSERT INTO [analyzers](ID,[supported_device_id],[name],[test_list_id],[connection_type],[tcp_ip_type],[ip_address],[port],[baud_rate],[parity]
                        ,[stop_bits],[data_bits],[active],ResultFolder,OrderFolder,QueryFolder,OrderFileName,OrderFileExtension,VerboseLogging,use_test_environment) VALUES(@ID,@SupportedDeviceID,
                        @Name,@TestListID ,@ConnectionType ,@TcpIPType ,@IPAddress ,@Port ,@BaudRate ,@Parity ,@StopBits ,@DataBits ,@Active,@ResultFolder,@OrderFolder,@QueryFolder,
                        @OrderFileName,@OrderFileExtension,@VerboseLogging,@UseTestEnvironment) ; SELECT last_insert_rowid();";

                    }

                    // The insert is never preceded by Open; Dapper opens a closed connection for
                    // the call and closes it again. The trailing SELECT last_insert_rowid()
                    // returns the rowid of the new row on this connection.
                    var insertedId=connection.QuerySingle<int>(sqlQuery, analyzer);

                    // Rereads the row on a fresh connection so the returned object includes the
                    // joined device and test-list names.
                    return GetAnalyzersByID(insertedId);
                }
            }
        }

        /// <summary>
        /// Deletes the row whose ID equals analyzer.ID; no other property is used, and a missing ID
        /// deletes nothing without error.
        /// </summary>
        public static void DeleteAnalyzer(Analyzer analyzer)
        {
            using (var connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                string sqlQuery = "DELETE FROM [analyzers] WHERE ID =@ID";
                connection.Execute(sqlQuery, analyzer);
            }
        }

    }



    /// <summary>
    /// Dapper type map for T that first matches a result column to a property carrying a
    /// ColumnAttribute with that exact name, then falls back to Dapper's default name-based
    /// mapping.
    /// </summary>
    public class ColumnAttributeTypeMapper<T> : FallbackTypeMapper
    {
        /// <summary>
        /// The order of the array sets priority: when no property carries a matching attribute, the
        /// selector returns null and FallbackTypeMapper moves on to DefaultTypeMap.
        /// </summary>
        public ColumnAttributeTypeMapper() : base(new SqlMapper.ITypeMap[]
        {
            new CustomPropertyTypeMap(
                typeof(T),
                (type, columnName) =>
                    type.GetProperties().FirstOrDefault(prop =>
                        prop.GetCustomAttributes(false)
                            .OfType<ColumnAttribute>()
                            .Any(attr => attr.Name == columnName))),
            new DefaultTypeMap(typeof(T))
        })
        {
        }
    }

    /// <summary>
    /// AllowMultiple lets one property carry several names; the mapper's Any check accepts a column
    /// equal to any of them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ColumnAttribute : Attribute
    {
        public string Name { get; set; }
        public ColumnAttribute(string name)
        {
            // Null, empty or whitespace-only names are rejected when the attribute is constructed,
            // so every ColumnAttribute holds a usable name.
            if (String.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Attribute should not be empty");
            }
            Name = name;
        }
    }

    // Custom FallbackTypeMapper to skip non-implemented TypeMaps
    public class FallbackTypeMapper : SqlMapper.ITypeMap
    {
        /// <summary>
        /// Maps tried in order; each lookup walks the sequence from its first item again.
        /// </summary>
        private readonly IEnumerable<SqlMapper.ITypeMap> _mappers;

        public FallbackTypeMapper(IEnumerable<SqlMapper.ITypeMap> mappers)
        {
            _mappers = mappers;
        }

        /// <summary>
        /// Returns the first non-null constructor from the maps, or null when every map returns
        /// null or throws NotImplementedException.
        /// </summary>
        public System.Reflection.ConstructorInfo FindConstructor(string[] names, Type[] types)
        {
            foreach (var mapper in _mappers)
            {
                // Only NotImplementedException is swallowed; any other exception from a map leaves
                // the method.
                try
                {
                    var result = mapper.FindConstructor(names, types);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (NotImplementedException)
                {
                    // Ignore exceptions and try the next mapper
                }
            }
            // Null tells Dapper that no map found a match.
            return null;
        }

        public SqlMapper.IMemberMap GetConstructorParameter(System.Reflection.ConstructorInfo constructor, string columnName)
        {
            foreach (var mapper in _mappers)
            {
                try
                {
                    var result = mapper.GetConstructorParameter(constructor, columnName);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (NotImplementedException)
                {
                    // Ignore exceptions and try the next mapper
                }
            }
            return null;
        }

        public SqlMapper.IMemberMap GetMember(string columnName)
        {
            foreach (var mapper in _mappers)
            {
                try
                {
                    var result = mapper.GetMember(columnName);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (NotImplementedException)
                {
                    // Ignore exceptions and try the next mapper
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the other lookups this one has no try block, so an exception from any map
        /// propagates. Select is lazy, so maps after the first non-null result are not called.
        /// </summary>
        public System.Reflection.ConstructorInfo FindExplicitConstructor()
        {
            return _mappers
                .Select(mapper => mapper.FindExplicitConstructor())
                .FirstOrDefault(result => result != null);
        }
    }
}
