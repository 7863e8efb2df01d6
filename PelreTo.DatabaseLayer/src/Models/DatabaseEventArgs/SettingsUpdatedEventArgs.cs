/*
 * Event arguments that hand subscribers the updated Setting in NewSetting.
 */
using System;

namespace PelreTo.DatabaseLayer.Models.DatabaseEventArgs
{
    public class SettingsUpdatedEventArgs : EventArgs
    {
        public Setting NewSetting { get; set; }
    }
}
