// A stand-in for the MediaInfo library's .NET wrapper (MediaInfoDLL.cs), which FormWorking.cs calls
// and which can't be had here: a thin P/Invoke over the native library, MediaInfo.dll, which must lie
// beside the program. Only the members that FormWorking.cs calls.
using System.Runtime.InteropServices;

namespace MediaAnalyzer;

/// <summary>The kinds of stream in a media file, numbered as the native library numbers them.</summary>
public enum StreamKind
{
    General,
    Video,
    Audio,
    Text,
    Other,
    Image,
    Menu,
}

/// <summary>One native MediaInfo handle: a file is opened, then its streams' fields are read by name.</summary>
public sealed class MediaInfo
{
    /// <summary>The native library's InfoKind values used here: a field's text, looked up by its name.</summary>
    const int InfoText = 1, InfoName = 0;

    [DllImport("MediaInfo.dll")]
    static extern nint MediaInfo_New();

    [DllImport("MediaInfo.dll")]
    static extern void MediaInfo_Delete(nint handle);

    [DllImport("MediaInfo.dll", CharSet = CharSet.Unicode)]
    static extern nuint MediaInfo_Open(nint handle, string fileName);

    [DllImport("MediaInfo.dll")]
    static extern void MediaInfo_Close(nint handle);

    [DllImport("MediaInfo.dll", CharSet = CharSet.Unicode)]
    static extern nint MediaInfo_Get(nint handle, int streamKind, nuint streamNumber, string parameter, int infoKind, int searchKind);

    readonly nint handle = MediaInfo_New();

    /// <summary>Frees the native handle; none was made when the library could not be loaded.</summary>
    ~MediaInfo()
    {
        if (handle != 0) MediaInfo_Delete(handle);
    }

    /// <summary>Opens a file, closing the one open before; 0 when it could not be read.</summary>
    public int Open(string fileName)
    {
        MediaInfo_Close(handle);
        return (int)MediaInfo_Open(handle, fileName);
    }

    /// <summary>A field of one stream, as text; empty when the stream or the field is not there.</summary>
    public string Get(StreamKind kind, int number, string parameter) =>
        Marshal.PtrToStringUni(MediaInfo_Get(handle, (int)kind, (nuint)number, parameter, InfoText, InfoName)) ?? "";
}
