/*
 * Input kinds. Int is zero, so an unset InputType reads as Int.
 */
namespace PelreTo.Enums.UI
{
    public enum InputType
    {
        Int,
        Float,
        Text
    }
}
