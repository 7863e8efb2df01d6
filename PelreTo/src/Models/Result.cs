namespace PelreTo.Models
{
    public class Result
    {

        public string LisTestCode { get; set; } = "";
        /// <summary>
        /// The only nullable code here; null means no device code is known.
        /// </summary>
        public string? DeviceTestCode { get; set; }
        public string DeviceSubTestCode { get; set; } = "";
        public string LisSubTestCode { get; set; } = "";
        public string ResultValue { get; set; } = "";
        public string TestName { get; set; } = "";
        public bool SendToDevice { get; set; }
        public string SkipReason { get; set; } = "";
        /// <summary>
        /// Every flag starts false, so a result is neither sent to the device nor savable until set.
        /// </summary>
        public bool CanSave { get; set; }
    }
}
