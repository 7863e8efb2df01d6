/*
 * Gives view models one instance-based entry point to the static data methods on Analyzer,
 * TestData, TestList, SubTest and SupportedDevice, plus database migrations and a connectivity
 * probe. Almost every member forwards its arguments unchanged and returns the model method's
 * result, so null and empty handling comes from those methods. The only logic of its own is in
 * CheckDatabaseConnectivity, which turns any failure to get or open a SQLite connection into
 * false.
 */
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Facades.Implementations;

public sealed class DataAccessFacade : IDataAccessFacade
{
    public List<Analyzer> GetAllAnalyzers() => Analyzer.GetAllAnalyzers();
    /// <summary>
    /// All 17 filters are optional and are passed positionally in the same order that
    /// Analyzer.SearchAnalyzers takes them. Because most are strings, reordering either signature
    /// would still compile but would silently send values to the wrong filter, so both must change
    /// together.
    /// </summary>
    public List<Analyzer>? SearchAnalyzers(int? supportedDeviceId = null, string? nameContains = null, int? testListId = null, string? connectionType = null, string? portEquals = null, string? portContains = null, string? tcpIpType = null, string? ipAddressContains = null, string? baudRate = null, string? parity = null, string? stopBits = null, string? dataBits = null, string? resultFolderContains = null, string? orderFolderContains = null, string? queryFolderContains = null, string? orderFileNameContains = null, string? orderFileExtContains = null)
        => Analyzer.SearchAnalyzers(supportedDeviceId, nameContains, testListId, connectionType, portEquals, portContains, tcpIpType, ipAddressContains, baudRate, parity, stopBits, dataBits, resultFolderContains, orderFolderContains, queryFolderContains, orderFileNameContains, orderFileExtContains);
    public Analyzer? GetAnalyzersByID(int id) => Analyzer.GetAnalyzersByID(id);
    /// <summary>
    /// forceInsert defaults to false and is forwarded as given; the same flag appears on the
    /// TestData, TestList and SubTest save methods.
    /// </summary>
    public Analyzer? SaveAnalyzer(Analyzer analyzer, bool forceInsert = false) => Analyzer.SaveAnalyzer(analyzer, forceInsert);
    public void DeleteAnalyzer(Analyzer analyzer) => Analyzer.DeleteAnalyzer(analyzer);
    public int GetAnalyzersCount(int supportedDeviceId) => Analyzer.GetAnalyzersCount(supportedDeviceId);

    public List<TestData>? SearchTestsData(int? deviceId = null, int? testListId = null, string? lisTestId = null, string? hostNameContains = null, string? hostCodeContains = null, string? priority = null, string? sampleType = null)
        => TestData.SearchTestsData(deviceId, testListId, lisTestId, hostNameContains, hostCodeContains, priority, sampleType);
    public TestData? SaveTestsData(TestData test, bool forceInsert = false) => TestData.SaveTestsData(test, forceInsert);
    public void DeleteTestsData(TestData test) => TestData.DeleteTestsData(test);
    public List<TestData> GetTestsDataByDeviceID(int deviceId) => TestData.GetTestsDataByDeviceID(deviceId);
    public TestData? GetTestsDataByID(int id) => TestData.GetTestsDataByID(id);
    /// <summary>
    /// Forwards a device and test-list pair of ints. CopyTestsData below takes a source pair and
    /// then a target pair, all four as ints, so the compiler cannot catch swapped arguments.
    /// </summary>
    public void DeleteTestsDataByDeviceAndTestList(int deviceId, int testListId) => TestData.DeleteTestsDataByDeviceAndTestList(deviceId, testListId);
    public void CopyTestsData(int sourceDeviceId, int sourceTestListId, int targetDeviceId, int targetTestListId) => TestData.CopyTestsData(sourceDeviceId, sourceTestListId, targetDeviceId, targetTestListId);
    public List<TestData> GetTestDataByLisTestId(int deviceId, int testListId, string lisTestId) => TestData.GetTestDataByLisTestId(deviceId, testListId, lisTestId);

    public List<TestList> GetAllTestList() => TestList.GetAllTestList();
    public TestList? SaveTestList(TestList testList, bool forceInsert = false) => TestList.SaveTestList(testList, forceInsert);
    public void DeleteList(TestList list) => TestList.DeleteList(list);
    public List<TestList> GetTestListByDeviceID(int deviceId) => TestList.GetTestListByDeviceID(deviceId);
    public TestList? GetTestListByID(int id) => TestList.GetTestListByID(id);
    public TestList? GetTestListByName(string name) => TestList.GetTestListByName(name);

    public List<SubTest> GetSubTestsByTestID(int testId) => SubTest.GetSubTestsByTestID(testId);
    public SubTest? GetSubTestsByID(int id) => SubTest.GetSubTestsByID(id);
    public SubTest? GetSubTest(int testId, string code) => SubTest.GetSubTest(testId, code);
    public SubTest? SaveSubTest(SubTest test, bool forceInsert = false) => SubTest.SaveSubTest(test, forceInsert);
    public void DeleteSubTests(SubTest test) => SubTest.DeleteSubTests(test);

    public List<SupportedDevice> GetAllAvailableDevices() => SupportedDevice.GetAllAvailableDevices();
    public List<SupportedDevice> GetAllDevices() => SupportedDevice.GetAllDevices();
    public SupportedDevice? GetDeviceByID(int id) => SupportedDevice.GetDeviceByID(id);
    public SupportedDevice? GetDeviceByName(string name) => SupportedDevice.GetDeviceByName(name);
    public SupportedDevice? SaveDevice(SupportedDevice device) => SupportedDevice.SaveDevice(device);
    /// <summary>
    /// Unlike the other delete methods here, which return void, this one passes the model's
    /// SupportedDevice? result back to the caller.
    /// </summary>
    public SupportedDevice? DeleteDevice(SupportedDevice device) => SupportedDevice.DeleteDevice(device);
    public Type? ResolveEvaluatorType(string? className) => SupportedDevice.ResolveEvaluatorType(className);

    public void DoMigrations(Version version) => DatabaseLayer.Helpers.Migration.DoMigrations(version);
    /// <summary>
    /// Returns true only when a connection is obtained and opened. The using declaration disposes
    /// the connection on return, and the bare catch maps every exception from either step to false
    /// instead of propagating it.
    /// </summary>
    public bool CheckDatabaseConnectivity()
    {
        try
        {
            using var connection = DatabaseLayer.Helpers.Database.GetSqLiteConnection();
            connection.Open();
            return true;
        }
        catch { return false; }
    }
}
