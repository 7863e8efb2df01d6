/*
 * Display choices. Readable is zero and so is the default value.
 */
namespace PelreTo.Enums.Protocol
{
    public enum ViewMode
    {
        Readable,
        Raw,
        Both
    }
}
