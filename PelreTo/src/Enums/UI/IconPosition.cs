/*
 * Icon placements. Left is zero, so an unset IconPosition reads as Left.
 */
namespace PelreTo.Enums.UI
{
    public enum IconPosition
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
