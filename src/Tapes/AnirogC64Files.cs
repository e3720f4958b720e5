namespace MediaAnalyzer.Tapes;

/// <summary>Finds the Anirog 64 program files on a tape: the data block behind each header entry that carries the start and end addresses.</summary>
public static class AnirogC64Files
{
  /// <summary>The split between short and long waves, in cycles.</summary>
  private const int Limit = 384;
  /// <summary>A wave longer than this, in cycles, stops the loader.</summary>
  private const int Timeout = 640;
  /// <summary>The sync value the countdown starts at, and the bits taken for it.</summary>
  private const int Lead = 8;
  /// <summary>How often the sync search starts again after a broken countdown.</summary>
  private const int Tries = 8;

  /// <summary>The registered loader.</summary>
  public static readonly TapeLoader Loader = new("Anirog 64 files", "C64");

  /// <summary>One file on a tape: the header entry that carries the name and the start and end addresses, and the block read behind
  /// it.</summary>
  /// <param name="Header">The header entry.</param>
  /// <param name="Block">The data block.</param>
  public sealed record Read(TapeFile Header, TapeBlock Block);

  /// <summary>Reads the data blocks behind the header entries, each up to the next block another loader took.</summary>
  public static List<Read> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
    IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
  {
    var all = new List<Read>();
    var busy = taken.Select(b => b.LeaderWave).Order().ToList();

    foreach (TapeFile f in files.OrderBy(f => f.FirstWave))
    {
      token.ThrowIfCancellationRequested();

      // Only end-of-tape entries of the ROM loader with an address range.
      if (f.Loader != RomProfile.Cbm || f.Type != TapeFileType.EndOfTape || (f.Start == 0 && f.End == 0))
        continue;

      int from = f.EndWave;
      int limit = busy.Where(s => s >= from).DefaultIfEmpty(waves.Count).Min();
      TapeBlock? block = ReadFile(waves, from, limit, Limit / c64Clock, Timeout / c64Clock, f.Start, f.End, token);
      if (block != null)
        all.Add(new Read(f, block));
    }

    return all;
  }

  /// <summary>A byte as the loader reads it: the wave byte inverted, or -1 where none reads.</summary>
  private static int Byte(WaveBits r)
  {
    int b = r.Byte();
    return b < 0 ? -1 : b ^ 0xFF;
  }

  /// <summary>
  /// Reads one file behind its header: the sync, the countdown from eight to zero, the bytes of the address range and the check byte.
  /// A broken countdown starts the sync search again, at most <see cref="Tries"/> times.
  /// </summary>
  private static TapeBlock? ReadFile(Waves waves, int from, int limit, double loaderSplit, double timeout,
    int start, int end, CancellationToken token)
  {
    WaveBits? r = WaveBits.Of(waves, from, limit, loaderSplit);
    if (r == null)
      return null;
    double[] own = waves.Micro;

    for (int fail = 0; fail < Tries; fail++)
    {
      token.ThrowIfCancellationRequested();

      // The sync: eight bits that give the sync value, with waves that read as no bit skipped first.
      int ones = 0, shifted = r.At, skipped = 0;
      while (skipped < Lead || ones != Lead)
      {
        int b = r.Bit();
        if (b < 0)
        {
          if (r.AtEnd)
            return null;
          r.Skip();
          shifted = r.At;
          ones = skipped = 0;
        }
        else
        {
          ones = (ones << 1 | (1 - b)) & 0xFF;
          skipped++;
        }
      }

      // The countdown: each value may repeat, then the next lower one follows, down to zero.
      int value = Byte(r);
      int need = Lead;
      bool counted = true;
      while (true)
      {
        if (value == need)
        {
          value = Byte(r);
          continue;
        }
        need--;
        if (value != need)
        {
          counted = false;
          break;
        }
        if (need == 0)
          break;
        value = Byte(r);
      }

      if (!counted)
      {
        r.Marks.Clear();
        r.OtherWay = 0;

        if (r.AtEnd || value < 0)
          return null;
        continue;
      }

      int dataWave = r.At;
      int lag = r.Odd;

      // The bytes. The length is the address range.
      int count = ((end - start - 1) & 0xFFFF) + 1;
      var data = new List<byte>(count);
      var faults = new List<string>();
      var faultAt = new List<int>();
      int sum = 0;
      bool long_ = false;
      for (int b = 0; b < count; b++)
      {
        if ((b & 0xFF) == 0)
          token.ThrowIfCancellationRequested();
        int first = r.At;
        int v = Byte(r);
        if (v < 0)
          break;

        // A wave past the timeout stops the loader.
        for (int i = first; i < r.At; i++)
          if (own[i] > timeout)
          {
            faults.Add($"Byte {b:N0}: the wave at pulse {waves.Pulse[i]:N0} is longer than {Timeout} cycles, where the loader stops");
            faultAt.Add(i);
            long_ = true;
            break;
          }
        if (long_)
          break;
        data.Add((byte)v);
        sum += v;
        sum = (sum & 0xFF) + (sum >> 8);

        // Note where the bit lag changes, twenty captions at most.
        if (r.Odd != lag)
        {
          lag = r.Odd;
          faultAt.Add(r.Odd);
          if (faults.Count < 20)
            faults.Add(r.OddFault(b));
        }
      }

      bool ran = data.Count == count;
      int check = ran ? Byte(r) : -1;
      bool haveCheck = check >= 0;
      if (haveCheck)
      {
        sum += check;
        sum = (sum & 0xFF) + (sum >> 8);
      }

      if (!ran && !long_)
        faults.Add($"The data breaks off after {data.Count:N0} of {count:N0} bytes");
      else if (ran && !haveCheck)
        faults.Add($"The check byte after the data did not read");
      else if (haveCheck && sum > 1)
        faults.Add($"The bytes and the check byte ${check:X2} add up to ${sum:X2}, not $00 or $01");
      if (r.OtherWay > 0)
        faults.Add($"{r.OtherWay:N0} wave{(r.OtherWay == 1 ? "" : "s")} the loader's own limit of {Limit} cycles reads the other way");

      int end2 = r.At;
      return new TapeBlock
      {
        Loader = Loader,
        Copy = 0,
        LeaderWave = shifted,
        DataWave = dataWave,
        EndWave = end2,
        TrailerEnd = r.TrailerEnd(end2),
        ReadAs = r.Marks.Slice(shifted, r.TrailerEnd(end2)),
        LeaderWaves = dataWave - shifted,
        Bytes = data.ToArray(),
        BadBytes = [],
        Checksum = (byte)Math.Max(check, 0),
        ChecksumBad = !haveCheck || sum > 1,
        ChecksumRead = haveCheck,
        CountdownWhole = true,
        EndMarker = false,
        RanToEnd = ran,
        Faults = faults,
        FaultWaves = faultAt,
        Means = r.Means(dataWave, end2),
        Losses = [],
        Start = start,
        Limit = -1,
      };
    }

    return null;
  }
}
