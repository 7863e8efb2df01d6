/*
 * Shared names for the app and its connection-string keys, plus the log folder, a "logs" subfolder
 * of the folder returned by Database.GetAppDataFolder.
 */
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.Helpers.Core
{
    public class Constants
    {
        public const string APP_NAME = "PelreTo";

        //connections
        public const string DB_CONNECTION = "DbConn";
        public const string LAB_TRANS_CONNECTION = "LabTransDbConn";
        public const string LAB_RESULT_CONNECTION = "LabResultDbConn";

        public static string LOG_FOLDER = System.IO.Path.Combine(Database.GetAppDataFolder(), "logs");
    }
}
