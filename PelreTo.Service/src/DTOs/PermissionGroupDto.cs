/*
 * Groups permission items under a title and icon, with defaults so no property starts out null.
 */
using System.Collections.Generic;

namespace PelreTo.DTOs
{
    public record PermissionGroupDto
    {
        public string Title { get; init; } = "";
        public string Icon { get; init; } = "";
        public List<PermissionItemDto> Permissions { get; init; } = new();
    }
}
