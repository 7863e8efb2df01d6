/*
 * Immutable record pairing a status string with a message, compared by value.
 */
namespace PelreTo.Operations;

public record ComponentHealth(string Status, string Message);
