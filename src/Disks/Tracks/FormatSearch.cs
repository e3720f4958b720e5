namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// The current state of a format search: the committed tracks, shared handler results and the
/// decoder's errors. Thread-safe, as tracks are decoded on several threads at once.
/// </summary>
public sealed class FormatSearch {
    readonly Dictionary<int, TrackInfo> tracks = [];
    readonly Dictionary<string, object?> tags = [];
    readonly List<string> errors = [];

    public TrackInfo Committed(int tracknr) {
        lock (tracks) if (tracks.TryGetValue(tracknr, out TrackInfo? committed)) return committed;
        var unassigned = new TrackInfo();
        unassigned.Init(FormatDisk.Handler("unformatted"));
        return unassigned;
    }

    public void Commit(int tracknr, TrackInfo ti) {
        lock (tracks) tracks[tracknr] = ti;
    }

    /// <summary>How many committed tracks carry id's type, counting suffixed variants with their type.</summary>
    public int CommittedCount(string id) {
        string family = Family(id);
        lock (tracks) return tracks.Values.Count(t => Family(t.Type.Id) == family);
    }

    /// <summary>Strips a "_x" suffix (one lowercase letter) from a type id.</summary>
    private static string Family(string id) {
        if (id.Length > 2 && id[^2] == '_' && char.IsAsciiLetterLower(id[^1])) id = id[..^2];
        return id;
    }

    /// <summary>A running handler result, shared by the decoding threads.</summary>
    public object? GetTag(string id) {
        lock (tags) return tags.GetValueOrDefault(id);
    }

    public void SetTag(string id, object? value) {
        lock (tags) tags[id] = value;
    }

    /// <summary>The decoder's errors, in the order they were raised.</summary>
    public IReadOnlyList<string> DecoderErrors {
        get { lock (errors) return [.. errors]; }
    }

    public void AddError(string text) { lock (errors) errors.Add(text); }
}
