/*
 * Maps analyzer records between the database model and the shapes used by requests and responses.
 * FromModel copies a stored Analyzer into a read-only response, while ToAnalyzer builds a new
 * Analyzer from client input, taking the ID only from its argument because the input has none. The
 * response leaves out the serial framing and folder settings that the input supplies, and each
 * patch record carries one boolean for a single-field update.
 */
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.DTOs
{
    // ── Response DTO ──────────────────────────────────────────────────────────
    public record AnalyzerDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";

        public int SupportedDeviceId { get; init; }
        /// <summary>
        /// The device and test list names are copied from the model as stored; this record does no
        /// lookup of its own.
        /// </summary>
        public string SupportedDeviceName { get; init; } = "";

        public int TestListId { get; init; }
        public string TestListName { get; init; } = "";

        public bool Active { get; init; }
        public string ConnectionType { get; init; } = "";

        /// <summary>
        /// Connection settings are all text and pass through unchanged, so nothing here parses Port
        /// or BaudRate as numbers.
        /// </summary>
        public string TcpIPType { get; init; } = "";
        public string Port { get; init; } = "";
        public string IpAddress { get; init; } = "";
        public string BaudRate { get; init; } = "";

        public bool VerboseLogging { get; init; }
        public bool UseTestEnvironment { get; init; }
        public bool HasExtraOptions { get; init; }

        /// <summary>
        /// Properties are mapped by hand, and the casing differs between sides (Id from ID,
        /// IpAddress from IPAddress), so renaming on either side means editing this method.
        /// HasExtraOptions has no counterpart on Analyzer and comes from the caller, so it stays
        /// false unless passed.
        /// </summary>
        public static AnalyzerDto FromModel(Analyzer a, bool hasExtraOptions = false) => new()
        {
            Id = a.ID,
            Name = a.Name,
            SupportedDeviceId = a.SupportedDeviceID,
            SupportedDeviceName = a.SupportedDeviceName,
            TestListId = a.TestListID,
            TestListName = a.TestListName,
            Active = a.Active,
            ConnectionType = a.ConnectionType,
            TcpIPType = a.TcpIPType,
            Port = a.Port,
            IpAddress = a.IPAddress,
            BaudRate = a.BaudRate,
            VerboseLogging = a.VerboseLogging,
            UseTestEnvironment = a.UseTestEnvironment,
            HasExtraOptions = hasExtraOptions
        };
    }

    // ── Input DTO for create/update ───────────────────────────────────────────
    public record AnalyzerInputDto
    {
        public string Name { get; init; } = "";
        public int SupportedDeviceID { get; init; }
        public int TestListID { get; init; }

        public string ConnectionType { get; init; } = "";
        public string TcpIPType { get; init; } = "";
        public string IPAddress { get; init; } = "";
        public string Port { get; init; } = "";
        public string BaudRate { get; init; } = "";
        /// <summary>
        /// Serial framing settings exist only on input; AnalyzerDto does not return them.
        /// </summary>
        public string Parity { get; init; } = "";
        public string StopBits { get; init; } = "";
        public string DataBits { get; init; } = "";

        public bool Active { get; init; }
        public bool VerboseLogging { get; init; }
        public bool UseTestEnvironment { get; init; }

        /// <summary>
        /// Folder and order-file settings are likewise only written through these records, never
        /// returned.
        /// </summary>
        public string ResultFolder { get; init; } = "";
        public string OrderFolder { get; init; } = "";
        public string QueryFolder { get; init; } = "";
        public string OrderFileName { get; init; } = "";
        public string OrderFileExtension { get; init; } = "";

        /// <summary>
        /// Every field is copied as given, with no trimming or validation, so an omitted string
        /// reaches the model as an empty string. ID stays 0 unless the caller passes one.
        /// </summary>
        public Analyzer ToAnalyzer(int id = 0) => new()
        {
            ID = id,
            Name = Name,
            SupportedDeviceID = SupportedDeviceID,
            TestListID = TestListID,
            ConnectionType = ConnectionType,
            TcpIPType = TcpIPType,
            IPAddress = IPAddress,
            Port = Port,
            BaudRate = BaudRate,
            Parity = Parity,
            StopBits = StopBits,
            DataBits = DataBits,
            Active = Active,
            VerboseLogging = VerboseLogging,
            UseTestEnvironment = UseTestEnvironment,
            ResultFolder = ResultFolder,
            OrderFolder = OrderFolder,
            QueryFolder = QueryFolder,
            OrderFileName = OrderFileName,
            OrderFileExtension = OrderFileExtension
        };
    }

    // ── PATCH request DTOs ────────────────────────────────────────────────────
    public record AnalyzerPatchActiveRequest
    {
        /// <summary>
        /// Each patch record holds a single flag, so a request body changes only that one setting.
        /// </summary>
        public bool Active { get; init; }
    }

    public record AnalyzerPatchVerboseRequest
    {
        public bool VerboseLogging { get; init; }
    }
}
