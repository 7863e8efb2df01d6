/*
 * Result kinds. Sample is zero, so an unset ResultType reads as Sample.
 */
namespace PelreTo.Enums.Protocol
{
    public enum ResultType
    {
        Sample,
        Calibration,
        QC
    }

}
