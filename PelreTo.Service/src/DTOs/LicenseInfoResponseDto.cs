/*
 * Immutable records holding license details and a list of per-device entries, each with an id,
 * name and count.
 */
using System.Collections.Generic;

namespace PelreTo.DTOs
{
    public record LicenseInfoResponseDto
    {
        public string ServerID { get; init; } = "";
        public string LicenseKey { get; init; } = "";
        /// <summary>
        /// These three properties have no initializer, so they stay null unless set.
        /// </summary>
        public string ExpirationDate { get; init; }
        public List<DeviceInfoDto> Devices { get; init; }
        public string MinimumAllowedVersion { get; init; }
    }

    public record DeviceInfoDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public int Count { get; init; }
    }
}
