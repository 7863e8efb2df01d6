using PelreTo.Helpers.Protocol;
using System;
using System.Text;

namespace PelreTo.Evaluators.Beckman.LabPro;

/// <summary>
/// Represents a framed LabPro record as decoded from the byte stream.
/// </summary>
public class LabProFrame
{
    /// <summary>
    /// Gets or initializes the raw record content between the STX byte and the ETX byte (excluding checksum bytes when present).
    /// </summary>
    public string RecordContent { get; init; } = "";

    /// <summary>
    /// Gets or initializes whether the checksum validated successfully; always <c>true</c> when no checksum was used.
    /// </summary>
    public bool ChecksumValid { get; init; }

    /// <summary>
    /// Gets or initializes the total number of bytes consumed from the source buffer, including STX, CRLF, ETX, and any checksum bytes.
    /// </summary>
    public int FrameLength { get; init; }
}

/// <summary>
/// Provides static methods for building and parsing LabPro binary frames
/// with the format STX + record(s) + CR + LF + [checksum] + ETX.
/// </summary>
public static class LabProFraming
{
    /// <summary>
    /// Maximum number of bytes allowed in a single LabPro frame.
    /// </summary>
    public const int MaxFrameLength = 255;

    private static readonly byte Stx = 2;
    private static readonly byte Etx = 3;
    private static readonly byte Cr = 13;
    private static readonly byte Lf = 10;

    /// <summary>
    /// Builds a complete LabPro frame from a framed record string, optionally appending checksum bytes
    /// computed by the specified checksum algorithm. The frame structure is STX + record + CR + LF + [checksum as 2 hex chars] + ETX.
    /// </summary>
    /// <param name="record">The record content to place inside the frame (without trailing CR+LF).</param>
    /// <param name="checksumType">The checksum algorithm to apply over the frame contents.</param>
    /// <returns>The fully assembled frame as a byte array ready for transmission.</returns>
    public static byte[] CreateFrame(string record, ChecksumType checksumType)
    {
        // Encoding.ASCII turns any character outside 0–127 into '?', so non-ASCII record text is
        // not kept in the frame.
        byte[] recordBytes = Encoding.ASCII.GetBytes(record);
        bool hasChecksum = checksumType != ChecksumType.Null;
        int checksumLength = hasChecksum ? 2 : 0;
        // Example: a 3-character record with a checksum gives 1 + 3 + 2 + 2 + 1 = 9 bytes. Without
        // a checksum it gives 7.
        int frameLength = 1 + recordBytes.Length + 2 + checksumLength + 1; // STX + record + CR + LF + checksum + ETX
        byte[] frame = new byte[frameLength];

        frame[0] = Stx;
        Array.Copy(recordBytes, 0, frame, 1, recordBytes.Length);
        frame[1 + recordBytes.Length] = Cr;
        frame[2 + recordBytes.Length] = Lf;

        if (hasChecksum)
        {
            // checksum and ETX bytes are still zero at this point
            int checksumDomain = frameLength - 1;
            // endIndex is inclusive, so frameLength - 1 passes the whole array to the calculator,
            // including the zero-filled checksum and ETX slots.
            string checksumHex = ChecksumCalculator.Calculate(GetChecksumDomainRaw(frame, checksumDomain), checksumType);
            byte[] checksumHexBytes = Encoding.ASCII.GetBytes(checksumHex);
            // Only the first two characters of the calculated string are written, so the
            // calculator must return at least two.
            frame[3 + recordBytes.Length] = checksumHexBytes[0];
            frame[4 + recordBytes.Length] = checksumHexBytes[1];
            frame[5 + recordBytes.Length] = Etx;
        }
        else
        {
            frame[3 + recordBytes.Length] = Etx;
        }

        return frame;
    }

    /// <summary>
    /// Attempts to parse a LabPro frame starting at the given offset in the buffer.
    /// The offset is advanced past the ETX byte on a successful parse.
    /// </summary>
    /// <param name="buffer">The byte buffer containing the incoming data.</param>
    /// <param name="offset">The starting index of the potential frame; updated to the byte after ETX on success.</param>
    /// <param name="checksumType">The checksum algorithm used to validate the frame (use <see cref="ChecksumType.Null"/> to skip checksum verification).</param>
    /// <returns>A populated <see cref="LabProFrame"/> when a complete, structurally valid frame is found, or <c>null</c> when insufficient data is available.</returns>
    public static LabProFrame? TryParseFrame(byte[] buffer, ref int offset, ChecksumType checksumType)
    {
        // Every null return leaves offset unchanged. A null means either too little data or a
        // frame whose layout does not fit.
        if (!HasCompleteFrame(buffer, offset))
            return null;

        bool hasChecksum = checksumType != ChecksumType.Null;
        // The first ETX after STX ends the frame, so a byte of value 3 inside the record text cuts
        // the frame short.
        int etxPosition = FindEtx(buffer, offset);

        if (etxPosition < 0)
            return null;

        // checksum bytes sit immediately before ETX when checksum is enabled
        int checksumBytesLength = hasChecksum ? 2 : 0;
        // Example with a checksum: STX at 0 and ETX at 8 give contentEnd 4. The record is then
        // bytes 1–3, CR and LF are at 4–5, and the checksum is at 6–7. The CR and LF bytes
        // themselves are not checked.
        int contentEnd = etxPosition - checksumBytesLength - 2; // for CR+LF

        // Rejects frames too short to hold STX plus CR+LF, and the checksum when enabled, before
        // ETX.
        if (contentEnd <= offset)
            return null;

        // verify the start byte
        if (buffer[offset] != Stx)
            return null;

        int contentLength = contentEnd - offset - 1; // exclude STX
        string recordContent = Encoding.ASCII.GetString(buffer, offset + 1, contentLength);

        bool checksumValid = true;

        if (hasChecksum)
        {
            // With ETX at 8 and a checksum, this covers the 6 bytes at 0–5.
            int checksumDomain = contentEnd + 2 - offset; // STX through LF inclusive
            byte[] domainBytes = new byte[checksumDomain];
            Array.Copy(buffer, offset, domainBytes, 0, checksumDomain);

            string calculated = ChecksumCalculator.Calculate(domainBytes, checksumType);
            char actualHi = (char)buffer[etxPosition - 2];
            char actualLo = (char)buffer[etxPosition - 1];
            string actualHex = $"{actualHi}{actualLo}";
            // Hex case is ignored. A mismatch does not reject the frame: it is still returned and
            // offset still advances, and ChecksumValid is false for the caller to act on.
            checksumValid = string.Equals(calculated, actualHex, StringComparison.OrdinalIgnoreCase);
        }

        LabProFrame result = new()
        {
            RecordContent = recordContent,
            ChecksumValid = checksumValid,
            FrameLength = etxPosition - offset + 1
        };

        offset = etxPosition + 1;
        return result;
    }

    /// <summary>
    /// Copies the bytes from the start of a frame up to and including the given index for checksum calculation.
    /// </summary>
    /// <param name="framePartial">The full byte array of the frame.</param>
    /// <param name="endIndex">The last index to include (inclusive).</param>
    /// <returns>A new byte array containing the checksum domain.</returns>
    public static byte[] GetChecksumDomainRaw(byte[] framePartial, int endIndex)
    {
        // endIndex is inclusive. An endIndex at or past the array length makes Array.Copy throw.
        int length = endIndex + 1;
        byte[] domain = new byte[length];
        Array.Copy(framePartial, 0, domain, 0, length);
        return domain;
    }

    /// <summary>
    /// Determines whether the buffer contains at least one complete LabPro frame starting at the given offset.
    /// </summary>
    public static bool HasCompleteFrame(byte[] buffer, int offset = 0)
    {
        // Fewer than five bytes from offset is never treated as a complete frame.
        if (buffer.Length - offset < 5)
            return false;

        if (buffer[offset] != Stx)
            return false;

        int etxPosition = FindEtx(buffer, offset);
        return etxPosition >= 0;
    }

    /// <summary>
    /// Finds the position of the ETX byte starting from the given offset.
    /// </summary>
    private static int FindEtx(byte[] buffer, int offset)
    {
        for (int i = offset + 1; i < buffer.Length; i++)
        {
            if (buffer[i] == Etx)
                return i;
        }

        return -1;
    }
}
