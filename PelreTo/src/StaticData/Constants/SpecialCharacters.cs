namespace PelreTo.StaticData.Constants
{
    /// <summary>
    /// Delimiters and control characters of the ASTM and HL7 frames.
    /// </summary>
    public static class SpecialCharacters
    {
        public const char PipeSym = '|';
        public const char CaretSym = '^';
        public const char BackSlashSym = '\\';

        public const string cr = "\r";
        public const string lf = "\n";
        public const string stx = "\x02";

        public const int etxDec = 3;
        public const int etbDec = 23;
    }
}
