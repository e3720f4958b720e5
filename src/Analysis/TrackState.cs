namespace MediaAnalyzer.Analysis;

/// <summary>Health of one raw track.</summary>
public enum TrackState
{
    /// <summary>Read without complaint.</summary>
    Good,

    /// <summary>Decoder ran out of bits - the stream was recorded short.</summary>
    NotRecorded,

    /// <summary>The recording itself is bad (no sync, unparseable sectors).</summary>
    Error,

    /// <summary>Some sector failed its checksum.</summary>
    BlockChecksum,

    /// <summary>Several reads disagreed (an SCP has passes to compare).</summary>
    Unstable,

    Virus,

    /// <summary>Unrecognised geometry - not a DOS track.</summary>
    NonDos,

    /// <summary>Requested cylinder does not exist in the image.</summary>
    NotInImage,
}
