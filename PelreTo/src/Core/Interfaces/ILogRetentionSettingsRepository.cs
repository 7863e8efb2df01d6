/*
 * Contract for loading, saving, resetting and checking for stored LogRetentionSettings.
 */
using PelreTo.Core.Models;

namespace PelreTo.Core.Interfaces
{
    public interface ILogRetentionSettingsRepository
    {
        LogRetentionSettings LoadSettings();
        LogRetentionSettings SaveSettings(LogRetentionSettings settings);
        void ResetToDefaults();
        bool SettingsExist();
    }
}
