namespace PelreTo.LisHttpDriver.Models.Responses
{
    /// <summary>
    /// The LIS error body: { "message": "..." }.
    /// </summary>
    public class ErrorResponse
    {
        public string message { get; set; } = "";
    }
}
