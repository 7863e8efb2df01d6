namespace PelreTo.Models
{
    /// <summary>
    /// One finished LIS API call, built from the driver's request and response log events. Holds
    /// no credentials and no bodies.
    /// </summary>
    public class ApiCallDetails
    {
        public string Method { get; set; } = "";
        public string Url { get; set; } = "";
        public int? StatusCode { get; set; }
        public string StatusText { get; set; } = "";
        public bool IsSuccess { get; set; }
        public ApiErrorCategory ErrorCategory { get; set; }
        public string ErrorMessage { get; set; } = "";
        public DateTime RequestTimestamp { get; set; }
        public DateTime? ResponseTimestamp { get; set; }
        public TimeSpan? Duration { get; set; }
    }

    public class ApiCallDetailsEventArgs : EventArgs
    {
        public required ApiCallDetails Details { get; init; }
    }
}
