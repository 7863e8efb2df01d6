/*
 * Decides whether two licenses differ in a way that matters by comparing key, server ID, expiry,
 * minimum version and device counts; SaveLicenseInfo uses it to raise its change event.
 */
namespace PelreTo.DatabaseLayer.Models
{
    public static class LicenseChangeDetector
    {
        public static bool IsMaterialChange(License oldLicense, License newLicense)
        {
            if (oldLicense.LicenseKey != newLicense.LicenseKey)
                return true;

            if (oldLicense.ServerID != newLicense.ServerID)
                return true;

            if (oldLicense.ExpirationDate != newLicense.ExpirationDate)
                return true;

            if (oldLicense.MinimumAllowedVersion != newLicense.MinimumAllowedVersion)
                return true;

            var oldDevices = oldLicense.Devices ?? [];
            var newDevices = newLicense.Devices ?? [];

            if (oldDevices.Count != newDevices.Count)
                return true;

            // Null device lists count as empty, and old counts are summed per ID, so merely
            // reordering entries is not a change, while a new ID or a different count is.
            var oldCounts = oldDevices.GroupBy(d => d.ID).ToDictionary(g => g.Key, g => g.Sum(d => d.Count));
            foreach (var newDevice in newDevices)
            {
                if (!oldCounts.TryGetValue(newDevice.ID, out var oldCount) || oldCount != newDevice.Count)
                    return true;
            }

            return false;
        }
    }
}
