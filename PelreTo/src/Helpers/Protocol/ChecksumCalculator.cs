namespace PelreTo.Helpers.Protocol;

/// <summary>
/// Frame checksums: the XOR or the sum (mod 256) of the bytes, written as two characters. Hex
/// gives the two upper-case hex digits; ASCII gives each nibble added to '0' ('0'..'?').
/// </summary>
public static class ChecksumCalculator
{
    public static string Calculate(byte[] domain, ChecksumType checksumType)
    {
        if (checksumType == ChecksumType.Null) return "";
        bool xor = checksumType is ChecksumType.XorAscii or ChecksumType.XorHex;
        byte value = 0;
        foreach (var b in domain)
            value = xor ? (byte)(value ^ b) : (byte)(value + b);

        return checksumType is ChecksumType.XorHex or ChecksumType.SumHex
            ? value.ToString("X2")
            : new string(new[] { (char)('0' + (value >> 4)), (char)('0' + (value & 0x0F)) });
    }
}
