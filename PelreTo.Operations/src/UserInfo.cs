using System.Collections.Generic;

namespace PelreTo.Operations;

/// <summary>
/// Represents a user account on the local machine.
/// </summary>
public record class UserInfo(
    string Name,
    bool Enabled,
    List<string> Groups
);
