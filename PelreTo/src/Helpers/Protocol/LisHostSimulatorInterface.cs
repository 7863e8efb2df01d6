/*
 * Contract for protocol host simulators that turn incoming bytes into reply bytes, with checksum
 * kinds.
 */
namespace PelreTo.Helpers.Protocol;

public enum ChecksumType { Null, XorAscii, SumAscii, XorHex, SumHex }

public interface ILisHostSimulator
{
    string ProtocolName { get; }
    int DefaultPort { get; }
    byte[] ProcessIncomingData(byte[] data, out string parsedInfo);
    void Reset();
    string GetCurrentState();
    int GetFrameCount();
}
