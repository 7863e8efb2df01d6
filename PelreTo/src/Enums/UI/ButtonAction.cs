/*
 * Button action styles. Default is zero, so an unset ButtonAction reads as Default.
 */
namespace PelreTo.Enums.UI
{
    public enum ButtonAction
    {
        Default,
        Create,
        Save,
        Success,
        Restore,
        Warning,
        Delete,
        Danger,
        Neutral
    }
}
