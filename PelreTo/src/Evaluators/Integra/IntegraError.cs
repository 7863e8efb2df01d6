/*
 * Holds the line code and error number from a reply's first data line.
 */
namespace PelreTo.Evaluators.Integra
{
   public class IntegraError
    {
        public string LineCode { get; set; }
        public string ErrorCode { get; set; }
    }
}
