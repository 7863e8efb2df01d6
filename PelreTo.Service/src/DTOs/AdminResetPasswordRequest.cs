/*
 * Immutable init-only record that pairs a user id with a new password.
 */
namespace PelreTo.DTOs;

public record AdminResetPasswordRequest
{
    public int UserId { get; init; }
    public string NewPassword { get; init; } = "";
}
