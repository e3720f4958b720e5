namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// A decode of one track: the search it belongs to and the current track's result being filled
/// in. Other tracks are read from the search's committed tracks.
/// </summary>
public sealed class FormatDisk(FormatSearch search, int tracknr, TrackHandler type) {
    public FormatSearch Search => search;
    private int tracknr = tracknr;
    private readonly TrackInfo current = New(type);

    static TrackInfo New(TrackHandler type) {
        var ti = new TrackInfo();
        ti.Init(type);
        return ti;
    }

    /// <summary>A track's result: the current one, or the committed track.</summary>
    public TrackInfo Track(int t) => t == tracknr ? current : Search.Committed(t);
    public T? GetTag<T>(string id) where T : class => Search.GetTag(id) as T;
    public T SetTag<T>(string id, T value) where T : class {
        Search.SetTag(id, value);
        return value;
    }
    public bool TryGetTag<T>(string id, out T value) where T : struct {
        if (Search.GetTag(id) is T v) { value = v; return true; }
        value = default;
        return false;
    }
    public void SetTagValue<T>(string id, T value) where T : struct => Search.SetTag(id, value);
    public static TrackHandler Handler(string id) => TrackFormats.ById[id];
}
