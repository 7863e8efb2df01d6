/*
 * Process phases. Idle is zero, so an unset ProcessPhase reads as Idle.
 */
namespace PelreTo.Enums.Protocol
{
    public enum ProcessPhase
    {
        Idle,
        Establishment,
        Transfer,
        Termination,
        KeepAlive
    }
}
