namespace PelreTo.Enums.Logging
{
    /// <summary>
    /// Plain is 0, so an unset style reads as uncoloured.
    /// </summary>
    public enum FormatStyle
    {
        Plain,      // No Color Leaves Color to display
        Rich,       // Color spans as below
        Compact,    // Abbreviated Colored
        Raw
    }
}
