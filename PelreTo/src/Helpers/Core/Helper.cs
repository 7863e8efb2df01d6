/*
 * Static string and list utilities, plus builders for session and connection ids. The builders
 * pass a barcode or device name through RemoveSpecialCharacters and then join it with Unix
 * seconds.
 */
using PelreTo.DatabaseLayer.Helpers;
using Newtonsoft.Json;

namespace PelreTo.Helpers.Core
{
    public class Helper
    {
        public static string GetApplicationVersion()
        {
            return ApplicationVersion.GetApplicationVersion();
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '.' and '_' and turns every other character into '_', so
        /// the length is preserved: "AB-12 x" becomes "AB_12_x".
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            System.Text.StringBuilder sb = new();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike RemoveSpecialCharacters, this drops other characters instead of replacing them:
        /// "1,234.5 mg" becomes "1234.5".
        /// </summary>
        public static string JustNumbers(string str)
        {
            System.Text.StringBuilder sb = new();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || c == '.')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static bool IsListEmpty<T>(List<T>? list)
        {
            if (list == null)
            {
                return true;
            }
            return list.Count == 0;
        }

        public static string GenerateSessionId(string barCode, DateTime sessionStartTime)
        {
            // A null or empty barcode yields "TEMP", so an id is still produced.
            var safeCode = string.IsNullOrEmpty(barCode) ? "TEMP" : RemoveSpecialCharacters(barCode);
            // The cast reads the DateTime's Kind and treats Unspecified as local time; the seconds
            // count is UTC-based.
            var timestamp = ((DateTimeOffset)sessionStartTime).ToUnixTimeSeconds();
            return $"{safeCode}_{timestamp}";
        }

        /// <summary>
        /// Builds a per-TCP-connection log id from the analyzer name plus the local connection time.
        /// Format matches GenerateSessionId (remove special chars + UTC unix seconds); four random
        /// hex chars are appended so two loopback connections in the same second stay unique.
        /// </summary>
        public static string GenerateConnectionId(string deviceName)
        {
            var safeName = RemoveSpecialCharacters(deviceName);
            var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            var suffix = Guid.NewGuid().ToString("N")[..4];
            return $"{safeName}_{timestamp}_{suffix}";
        }
    }
}
