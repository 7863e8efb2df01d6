namespace PelreTo.LisLayer.Models.LIS;

/// <summary>
/// Sex and AgeUnit default to '\0' when unset.
/// </summary>
public class Patient
{
    public string ID { get; set; } = "";
    private string name = "";
    /// <summary>
    /// A null name from the LIS is kept as "", so the patient records built from it don't throw.
    /// </summary>
    public string Name { get => name; set => name = value ?? ""; }
    public string DateOfBirth { get; set; } = "";
    public char Sex { get; set; }
    /// <summary>
    /// Age counts in the unit given by AgeUnit.
    /// </summary>
    public int Age { get; set; } = 0;
    public char AgeUnit { get; set; }
}
