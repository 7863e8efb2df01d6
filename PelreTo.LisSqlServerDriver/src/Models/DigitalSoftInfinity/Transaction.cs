/*
 * Receives one visitMaster row in GetOrderDataAsync. Dapper fills the properties by matching the
 * column aliases in that query.
 */
namespace PelreTo.LisSqlServerDriver.Models.DigitalSoftInfinity
{
    public class Transaction
    {
        public string SampleNumber { get; set; }
        public DateTime TransactionDate { get; set; }
        public string PatientName { get; set; } = "";
        public string PatientId { get; set; } = "";
        public DateTime DateOfBirth { get; set; }
        public string Sex { get; set; } = "";
    }
}
