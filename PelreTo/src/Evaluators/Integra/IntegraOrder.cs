namespace PelreTo.Evaluators.Integra
{
    /// <summary>
    /// Represents an Integra sample order.
    /// </summary>
    public class IntegraOrder
    {
        /// <summary>
        /// Defaults to empty so the property is never null unless set to null.
        /// </summary>
        public string SampleNumber { get; set; } = "";
        public string SampleType { get; set; } = "";
    }
}
