/*
 * Immutable records that carry request bodies and response items for API endpoints; they hold no
 * behavior and share no state. Init-only properties fix each value when the object is created, and
 * record equality compares every member with its own Equals.
 */
namespace PelreTo.DTOs;

/// <summary>POST /api/user-management/samples/{n}/set-processed</summary>
public record SetProcessedRequest
{
    /// <summary>
    /// When not set, these strings and the Tests list start as empty values rather than null.
    /// </summary>
    public string SampleNumber      { get; init; } = "";
    /// <summary>
    /// Equality compares this list by reference, so two requests holding distinct lists with the
    /// same tests are unequal.
    /// </summary>
    public List<string> Tests       { get; init; } = [];
    public string DeviceName        { get; init; } = "";
    public string SessionId         { get; init; } = "";
}

/// <summary>GET /api/system/network-info response DTO.</summary>
public record NetworkInterfaceAddressDto
{
    public string InterfaceName { get; init; } = "";
    public string Status        { get; init; } = "";
    public string AddressFamily { get; init; } = "";
    public string IPAddress     { get; init; } = "";
}

/// <summary>POST /api/lab/device/send-message</summary>
public record SendMessageRequest
{
    public int      Device       { get; init; }
    /// <summary>
    /// Arrays also compare by reference in record equality; an unset value is an empty array, not
    /// null.
    /// </summary>
    public string[] SampleNumber { get; init; } = [];
}

/// <summary>GET /api/system/runtime-health response DTO.</summary>
public record RuntimeHealthDto
{
    public long LastAliveTimestamp { get; init; }
    public int  DeviceCount        { get; init; }
    public bool IsHealthy          { get; init; }
    public int  UptimeSeconds      { get; init; }
}

/// <summary>GET /api/system/all-tests response item.</summary>
public record TestDataDto
{
    public int    Id         { get; init; }
    public int    DeviceId   { get; init; }
    public int    TestListId { get; init; }
    /// <summary>
    /// Unlike the other string members here, these three have no initializer and stay null until
    /// set.
    /// </summary>
    public string LisTestId  { get; init; }
    public string HostName   { get; init; }
    public string HostCode   { get; init; }
}

/// <summary>GET /api/user-management/users response item.</summary>
public record UserDto
{
    public int    Id          { get; init; }
    public string UserName    { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Role        { get; init; } = "";
}

/// <summary>PATCH /api/user-management/users/{id}/active request body.</summary>
public record UserPatchActiveRequest
{
    /// <summary>
    /// An unset value is false.
    /// </summary>
    public bool Active { get; init; }
}

/// <summary>GET /api/user-management/permissions/modules response item.</summary>
public record PermissionItemDto
{
    public string Key         { get; init; } = "";
    public string Label       { get; init; } = "";
    public bool   IsMandatory { get; init; }
}
