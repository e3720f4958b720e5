/*
 * Holds one track's decode result: its handler, sector geometry, data buffer, per-sector validity
 * flags and warnings. Init copies the handler's name, sector size and count, and derives Len from
 * them. Validity lives in a fixed table that ValidSectors counts over the first NrSectors entries.
 */
namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// This track's decode: the data, the valid sectors, the warnings gathered while looking.
/// </summary>
public sealed class TrackInfo {
    public const uint Weak = 0xFFFFFFFF;

    /// <summary>The track's handler.</summary>
    public TrackHandler Type { get; set; } = null!;
    public int BytesPerSector { get; set; }
    public int NrSectors { get; set; }
    public int Len { get; set; }
    public byte[] Dat { get; set; } = null!;
    public uint DataBitOff { get; set; }
    public uint TotalBits { get; set; }
    public bool OnAmigaDos { get; set; }

    public bool Unchecked { get; set; }

    /// <summary>
    /// Holds 160 flags. IsValidSector returns false outside that range, while the setters index
    /// directly and throw for such sectors.
    /// </summary>
    readonly bool[] valid = new bool[160];
    public bool IsValidSector(int sector) => sector >= 0 && sector < valid.Length && valid[sector];
    public void SetSectorValid(int sector) => valid[sector] = true;
    public void SetSectorInvalid(int sector) => valid[sector] = false;
    /// <summary>
    /// Marks only sectors 0 to NrSectors-1, so NrSectors must already be set; higher flags keep
    /// their old value.
    /// </summary>
    public void SetAllSectorsValid() { for (var i = 0; i < NrSectors; i++) valid[i] = true; }
    public void SetAllSectorsInvalid() => Array.Clear(valid);
    public int ValidSectors => Enumerable.Range(0, NrSectors).Count(IsValidSector);

    public List<string> Warnings { get; } = [];
    public void Warn(string text) => Warnings.Add(text);
    /// <summary>The handler's display name, taken at initialisation.</summary>
    public string TypeName { get; set; } = "";

    public void Init(TrackHandler type) {
        Type = type;
        TypeName = type.Name;
        BytesPerSector = type.BytesPerSector;
        NrSectors = type.NrSectors;
        // For example, 512 bytes per sector by 11 sectors gives a Len of 5632.
        Len = BytesPerSector * NrSectors;
    }
}
