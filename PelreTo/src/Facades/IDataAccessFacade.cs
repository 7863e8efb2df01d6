/*
 * Declares the data-access contract for analyzers, test data, test lists, sub-tests and supported
 * devices, along with schema migrations and a connectivity check. Lookups by id or name return
 * nullable results, so callers must handle a missing record, while list and search methods return
 * lists. Each Save method returns an entity of the type it takes, and most of them take an
 * optional forceInsert flag that defaults to false.
 */
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for all database / data access operations.
    /// </summary>
    public interface IDataAccessFacade
    {
        List<Analyzer> GetAllAnalyzers();
        /// <summary>
        /// Every filter is optional and defaults to null, so callers pass by name only the criteria
        /// they need; port has both an exact and a contains form.
        /// </summary>
        List<Analyzer> SearchAnalyzers(
            int? supportedDeviceId = null,
            string? nameContains = null,
            int? testListId = null,
            string? connectionType = null,
            string? portEquals = null,
            string? portContains = null,
            string? tcpIpType = null,
            string? ipAddressContains = null,
            string? baudRate = null,
            string? parity = null,
            string? stopBits = null,
            string? dataBits = null,
            string? resultFolderContains = null,
            string? orderFolderContains = null,
            string? queryFolderContains = null,
            string? orderFileNameContains = null,
            string? orderFileExtContains = null);
        Analyzer? GetAnalyzersByID(int id);
        Analyzer SaveAnalyzer(Analyzer analyzer, bool forceInsert = false);
        void DeleteAnalyzer(Analyzer analyzer);
        /// <summary>
        /// Counts analyzers for one supported device id rather than across all devices.
        /// </summary>
        int GetAnalyzersCount(int supportedDeviceId);

        // TestData
        List<TestData> SearchTestsData(
            int? deviceId = null,
            int? testListId = null,
            string? lisTestId = null,
            string? hostNameContains = null,
            string? hostCodeContains = null,
            string? priority = null,
            string? sampleType = null);
        TestData SaveTestsData(TestData test, bool forceInsert = false);
        void DeleteTestsData(TestData test);
        List<TestData> GetTestsDataByDeviceID(int deviceId);
        TestData? GetTestsDataByID(int id);
        /// <summary>
        /// Picks the records to remove by the pair of device id and test list id.
        /// </summary>
        void DeleteTestsDataByDeviceAndTestList(int deviceId, int testListId);
        /// <summary>
        /// Takes a source pair and a target pair of device id and test list id, so test data can
        /// move between devices or lists.
        /// </summary>
        void CopyTestsData(int sourceDeviceId, int sourceTestListId, int targetDeviceId, int targetTestListId);

        /// <summary>
        /// Gets test data by LIS test ID from a specific test list.
        /// </summary>
        /// <param name="deviceId">Device ID.</param>
        /// <param name="testListId">Test list ID.</param>
        /// <param name="lisTestId">LIS test ID to search for.</param>
        /// <returns>List of matching test data records.</returns>
        List<TestData> GetTestDataByLisTestId(int deviceId, int testListId, string lisTestId);

        // TestList
        List<TestList> GetAllTestList();
        TestList SaveTestList(TestList testList, bool forceInsert = false);
        void DeleteList(TestList list);
        List<TestList> GetTestListByDeviceID(int deviceId);
        TestList? GetTestListByID(int id);
        TestList? GetTestListByName(string name);

        // SubTest
        List<SubTest> GetSubTestsByTestID(int testId);
        SubTest? GetSubTestsByID(int id);
        /// <summary>
        /// Finds a sub-test by its parent test id together with its code string.
        /// </summary>
        SubTest? GetSubTest(int testId, string code);
        SubTest SaveSubTest(SubTest test, bool forceInsert = false);
        void DeleteSubTests(SubTest test);
        List<SupportedDevice> GetAllAvailableDevices();
        List<SupportedDevice> GetAllDevices();
        SupportedDevice? GetDeviceByID(int id);
        SupportedDevice? GetDeviceByName(string name);
        SupportedDevice SaveDevice(SupportedDevice device);
        /// <summary>
        /// Unlike the other delete methods, this one returns the device rather than void.
        /// </summary>
        SupportedDevice DeleteDevice(SupportedDevice device);
        /// <summary>
        /// Resolves a class name to a Type; the result is nullable.
        /// </summary>
        Type? ResolveEvaluatorType(string className);

        /// <summary>
        /// Executes migrations for the given target version against the user database.
        /// </summary>
        /// <param name="version">Target data format version to migrate to</param>
        void DoMigrations(Version version);
        bool CheckDatabaseConnectivity();
    }
}
