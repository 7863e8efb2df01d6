using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Models;

public class SubTest
{
    /// <summary>
    /// Cache keyed by test ID and never expired on its own; only SaveSubTest and DeleteSubTests
    /// clear an entry, so rows changed outside this class stay stale.
    /// </summary>
    private static readonly Dictionary<int, List<SubTest>> Caching = new();
    public int ID { get; set; }

    [Column("test_id")] public int TestID { get; set; }

    [Column("sub_test_code")] public string SubTestCode { get; set; } = "";

    [Column("lis_sub_test_code")] public string LisSubTestCode { get; set; } = "";

    [Column("sbuTestName")] public string Name { get; set; }

    [Column("precision")] public string Precision { get; set; }
    [Column("round_up")] public bool RoundUp { get; set; }


    public static List<SubTest> GetSubTestsByTestID(int testID)
    {
        // The cached list instance itself is returned, so a caller that changes it changes the
        // cache as well.
        if (Caching.TryGetValue(testID, out var tests) && tests != null) return tests;
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            var query =
                "SELECT [ID],[test_id],[sub_test_code],[lis_sub_test_code],[precision],[round_up],[sbuTestName] FROM [sub_tests] WHERE test_id =@testID";

            var subTests = connection.Query<SubTest>(query, new { testID = testID });

            // An empty result is cached too, so a test with no sub-tests is not queried again
            // until its entry is cleared.
            Caching[testID] = subTests.ToList();

            return Caching[testID];
        }
        catch (Exception)
        {
            // On a database error nothing is cached, so the next call tries again.
            return new List<SubTest>();
        }
    }

    public static SubTest GetSubTestsByID(int ID)
    {
        var query =
            "SELECT [ID],[test_id],[sub_test_code],[lis_sub_test_code],[precision],[round_up],[sbuTestName] FROM [sub_tests] WHERE ID =@ID";
        var test = new SubTest();
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            // QuerySingle throws when there is no row or more than one, and the catch then returns
            // an empty SubTest with ID 0.
            return connection.QuerySingle<SubTest>(query, new { ID = ID });
        }
        catch (Exception)
        {
            return test;
        }
    }

    /// <summary>
    /// Find sub-test with specific id for test with given id.
    /// Uses caching from GetSubTestsByTestID to avoid redundant database queries.
    /// </summary>
    /// <param name="testID"> id of test that belong to</param>
    /// <param name="subTestCode">sub test code to match in test</param>
    /// <returns></returns>
    public static SubTest GetSubTest(int testID, string subTestCode)
    {
        // Use GetSubTestsByTestID which has caching, then filter in memory
        var subTests = GetSubTestsByTestID(testID);
        // A code that does not match gives an empty SubTest with ID 0, never null.
        return subTests.Where(t => t.SubTestCode == subTestCode).FirstOrDefault() ?? new SubTest();
    }


    /// <summary>
    /// Save Test to database
    /// </summary>
    /// <param name="test">test to be save</param>
    /// <returns>saved test</returns>
    public static SubTest SaveSubTest(SubTest test, bool forceInsert = false)
    {
        // The cache is cleared before the write, so even a write that fails leaves no stale list
        // behind. If a sub-test's TestID is changed, only the new test's entry is cleared.
        Caching.Remove(test.TestID);
        using var connection = Database.GetSqLiteConnection();
        connection.Open();
        // if test id is not 0, it mean update  existing test

        if (test.ID != 0 && !forceInsert)
        {
            var query =
                "UPDATE [sub_tests] SET [test_id] =@TestID ,[sub_test_code] = @SubTestCode ,[lis_sub_test_code] =\r\n                       @LisSubTestCode,[precision] = @Precision ,[round_up] = @RoundUp ,[sbuTestName] = @Name WHERE ID=@ID";

            connection.Execute(query, test);
            return test;
        }

        // other wise , save new test
        var insertQuery =
            "INSERT INTO [sub_tests]([test_id],[sub_test_code],[lis_sub_test_code],[precision],[round_up],[sbuTestName]) VALUES (\r\n                       @TestID ,@SubTestCode,@LisSubTestCode ,@Precision ,@RoundUp ,@Name); SELECT last_insert_rowid();";

        var id = connection.QuerySingle<int>(insertQuery, test);
        // The row is re-read so the caller gets the ID that SQLite assigned.
        return GetSubTestsByID(id);
    }

    /// <summary>
    /// Delete test from database
    /// </summary>
    /// <param name="test">test to be deleted</param>
    public static void DeleteSubTests(SubTest test)
    {
        // The entry is cleared by the test's TestID, so that value must match the stored row for
        // the list to refresh.
        Caching.Remove(test.TestID);
        using var connection = Database.GetSqLiteConnection();
        connection.Open();
        var query = "DELETE FROM [sub_tests] WHERE ID = @ID";

        connection.Execute(query, test);
    }
}
