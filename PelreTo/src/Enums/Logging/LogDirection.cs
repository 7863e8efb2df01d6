/*
 * Two directions, In and Out. In is zero and so is the default.
 */
namespace PelreTo.Enums.Logging
{
    public enum LogDirection
    {
        In,
        Out
    }
}
