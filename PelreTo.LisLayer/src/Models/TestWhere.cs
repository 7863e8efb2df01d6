/*
 * Turns a test filter (name and code) into the JSON request object for an LIS test search, using
 * the tests section of the lab data structure to choose the key names.
 */
using PelreTo.LisLayer.Models.LabDataStructure;
using Newtonsoft.Json.Linq;

namespace PelreTo.LisLayer.Models;

public class TestWhere
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";

    public JObject BuildRequestStructure(LabDataStructure.LabDataStructure? structure)
    {
        if (structure == null)
        {
            throw new ArgumentNullException(nameof(structure), "Lab data structure cannot be null");
        }

        // The tests section and its Columns are both required even when UseStructure is false,
        // because these checks run first.
        var testsStructure = structure.Tests ?? throw new InvalidOperationException("Tests structure is not defined in lab data structure");

        if (testsStructure.Columns == null)
        {
            throw new InvalidOperationException("Columns definition is missing in tests structure");
        }

        // Handle case where structure is not used - return simple [Name] & [Code] structure
        if (testsStructure.UseStructure == false)
        {
            return new JObject
            {
                ["Name"] = Name ?? "",
                ["Code"] = Code ?? ""
            };
        }

        // For example, with Columns.Name "TestName", an empty Columns.Code and Name "Glucose", the
        // result is {"TestName":"Glucose"}. If both column strings are empty, the result is {}.
        var result = new JObject();

        // Add Name if configured
        if (!string.IsNullOrEmpty(testsStructure.Columns.Name))
        {
            result[testsStructure.Columns.Name] = Name ?? "";
        }

        // Add Code if configured
        if (!string.IsNullOrEmpty(testsStructure.Columns.Code))
        {
            // If both column strings are the same, this assignment overwrites the Name value under
            // that key.
            result[testsStructure.Columns.Code] = Code ?? "";
        }

        return result;
    }
}
