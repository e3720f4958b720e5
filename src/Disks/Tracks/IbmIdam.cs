namespace MediaAnalyzer.Disks.Tracks;

/// <summary>One 4-byte ID Address Mark (C,H,R,N) with the CRC recorded right after it.</summary>
public struct IbmIdam
{
    public byte Cyl, Head, Sec, No;

    /// <summary>CRC exactly as recorded after the IDAM.</summary>
    public ushort Crc;
}
