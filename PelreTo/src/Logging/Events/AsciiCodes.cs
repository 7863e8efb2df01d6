/*
 * Names the ASCII control characters by their standard code values as int constants, so framing
 * and parsing code can compare bytes or chars against them.
 */
namespace PelreTo.Logging.Events
{
    /// <summary>
    /// ASCII control codes used by the analyzer protocols.
    /// </summary>
    public static class AsciiCodes
    {
        public const int STX = 2;
        public const int ETX = 3;
        public const int ENQ = 5;
        public const int ACK = 6;
        public const int HT = 9;
        public const int LineFeed = 10;
        public const int CarriageReturn = 13;
        public const int NAK = 21;
        /// <summary>
        /// FS, GS and RS are the ASCII file, group and record separators, codes 28 to 30.
        /// </summary>
        public const int FS = 28;
        public const int GS = 29;
        public const int RS = 30;
    }
}
