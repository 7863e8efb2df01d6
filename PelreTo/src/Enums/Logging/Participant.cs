namespace PelreTo.Enums.Logging
{
    /// <summary>
    /// PelreTo is 0, so an unset participant reads as PelreTo.
    /// </summary>
    public enum Participant
    {
        PelreTo,
        Device,
        LIS
    }
}
