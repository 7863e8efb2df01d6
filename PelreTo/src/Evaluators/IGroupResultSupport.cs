namespace PelreTo.Evaluators
{
    /// <summary>
    /// Marks an evaluator whose analyzer reports several results under one group (panel) code,
    /// resolved per sample through the LIS order; the devices API reports it as a capability.
    /// </summary>
    public interface IGroupResultSupport
    {
    }
}
