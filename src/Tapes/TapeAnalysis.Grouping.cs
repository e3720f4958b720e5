/*
 * Turns the blocks read from a tape into files and answers questions about them. For the standard
 * loaders, Group pairs each block with its repeat (Pairs, Follows) and decides whether a pair is a
 * header (HeaderType). Make then fits both recordings to the expected length (Fit) and merges them
 * byte by byte under the checksum (Merge). GroupTurbo builds Turbo Tape files from a single block
 * or from a header and its data. KindsOf codes each wave by the nearest of its block's mean times,
 * and SecondsAt turns a wave index into time through a running sum built on first use.
 */
using MediaAnalyzer.Disks.Cbm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MediaAnalyzer.Tapes;

public sealed partial class TapeAnalysis
{
   /// <summary>Every block found, in the order it was read.</summary>
   public required IReadOnlyList<TapeBlock> Blocks { get; init; }

   /// <summary>The files on the tape, reassembled from their blocks.</summary>
   public required IReadOnlyList<TapeFile> Files { get; init; }

   public required byte[] Kinds { get; init; }

   /// <summary>
   /// Gives each wave one code: 1 to 3 for the nearest of the block's three mean times, 4 for a
   /// wave far from all of them or marked as a fault, and 0 for waves outside every block. Blocks
   /// are taken in list order, so where spans overlap the later block's codes stand.
   /// </summary>
   static byte[] KindsOf(Waves waves, List<TapeBlock> blocks)
   {
      var table = new byte[waves.Count];
      foreach (var b in blocks)
      {
         // The block's own means, not the loader's.
         var means = b.Means;
         for (int i = b.LeaderWave; i < b.TrailerEnd && i < table.Length; i++)
         {
            double m = waves.Micro[i];
            double best = double.MaxValue;
            byte kind = 0;
            for (int k = 0; k < 3; k++)
            {
               if (means[k] > 0 && Math.Abs(m - means[k]) < best)
               {
                  best = Math.Abs(m - means[k]);
                  kind = (byte)(k + 1);
               }
            }
            // A wave more than half the first mean away from its nearest mean gets 4. With means
            // 360, 520 and 680, a wave of 540 is 20 from 520 and gets 2; a wave of 900 is 220 from
            // 680, more than 180, and gets 4.
            if (means[0] > 0 && best > means[0] / 2)
               kind = 4;
            table[i] = kind;
         }
         // Waves the reader listed as faults are forced to 4, whatever mean they were nearest.
         foreach (int i in b.FaultWaves)
            if (i < table.Length) table[i] = 4;
      }
      return table;
   }

   /// <summary>What the tape contradicts in itself: the header names a machine
   /// that the one loader all its files were read by is not for.</summary>
   public string? WrongMachine
   {
      get
      {
         TapeMachine machine = Tape.Machine;
         List<TapeLoader> loaders = Files.Select(f => f.Loader).Distinct().ToList();
         // There is no answer unless the header names a machine and every file shares one loader
         // that is a ROM profile; an empty file list gives zero loaders and so null as well.
         if (machine == TapeMachine.Unknown || loaders.Count != 1
          || loaders[0] is not RomProfile profile) return null;
         // The TED profile fits only a C16 header; any other ROM profile fits the C64, VIC-20 and
         // PET.
         bool model = profile == RomProfile.Ted
            ? machine == TapeMachine.C16
            : machine is TapeMachine.C64 or TapeMachine.Vic20 or TapeMachine.Pet;
         if (model) return null;
         string target = profile == RomProfile.Ted ? "C16 and Plus4's" : "C64, VIC-20 and PET's";
         return $"The header names the {Machines.Name(machine)}, but the files were read by the {target} loader";
      }
   }

   /// <summary>The average recorded time of the wave with each code, over the
   /// blocks of one loader.</summary>
   public double[] MeansOf(TapeLoader loader)
   {
      // For each code this is the mean over the blocks whose own mean for it is positive, so
      // blocks lacking that wave don't pull it down; it is 0 when none has it. Blocks at 500, 520
      // and 0 give 510.
      var blocks = Blocks.Where(b => b.Loader == loader).ToList();
      return Enumerable.Range(0, 3).Select(t =>
         blocks.Where(b => b.Means[t] > 0).Select(b => b.Means[t]).DefaultIfEmpty(0).Average()).ToArray();
   }

   /// <summary>
   /// Running sums of wave times in microseconds, built on the first SecondsAt call and kept;
   /// prefix[i] is the time before wave i.
   /// </summary>
   double[]? prefix;

   /// <summary>The time into the recording at which a wave begins.</summary>
   public double SecondsAt(int wave)
   {
      prefix ??= Prefix();
      // The index is clamped to 0 through Waves.Count, so Count gives the whole recording's length
      // and a negative index gives 0. With waves of 400 and 600 microseconds the sums are 0, 400
      // and 1000, so wave 2 begins at 0.001 s.
      return prefix[Math.Clamp(wave, 0, prefix.Length - 1)] / 1_000_000;
   }

   double[] Prefix()
   {
      var p = new double[Waves.Count + 1];
      for (int i = 0; i < Waves.Count; i++)
         p[i + 1] = p[i] + Waves.Micro[i];
      return p;
   }

   /// <summary>
   /// The TED's screen is used for the TED ROM, for the listed turbo loaders, and for any non-ROM
   /// loader when the header names the C16; otherwise the named machine's screen is used, with the
   /// C64 for anything else.
   /// </summary>
   static ScreenMachine MachineOf(TapeFile f, TapeMachine named) => f.Loader == RomProfile.Ted
      || f.Loader == Anirog.Loader || f.Loader == Karate.Loader || f.Loader == Droid.Loader
      || f.Loader == Tomcat.Loader || f.Loader == Cooler.Loader || f.Loader == Molecule.Loader
      || (f.Loader is not RomProfile && named == TapeMachine.C16) ? ScreenMachine.Ted
      : named switch
      {
         TapeMachine.Vic20 => ScreenMachine.Vic20,
         TapeMachine.Pet => ScreenMachine.Pet,
         _ => ScreenMachine.C64,
      };

   /// <summary>The files of the standard loaders: a header and the data blocks
   /// its type calls for, each block with its repeat.</summary>
   static List<TapeFile> Group(List<TapeBlock> blocks, Waves waves)
   {
      var pairs = Pairs(blocks, waves);
      var files = new List<TapeFile>();
      int i = 0;
      while (i < pairs.Count)
      {
         var header = pairs[i++];
         var best = Best(header);
         // The pair after the header is passed in so that a short header can be judged by the data
         // length it promises.
         var type = HeaderType(header, i < pairs.Count ? pairs[i] : null);
         if (type is not TapeFileType t)
         {
            // A pair that is no header becomes a file of its own, with an empty header pair and
            // the pair itself as the data.
            files.Add(Make(best.Loader, TapeFileType.NoHeader, new TapeBlock[2], [header]));
            continue;
         }
         var data = new List<TapeBlock[]>();
         if (t is TapeFileType.Relocatable or TapeFileType.NonRelocatable)
         {
            // A program header takes at most one data pair, and only when that pair was read by
            // the same loader; otherwise the header stands with no data.
            if (i < pairs.Count && Best(pairs[i]).Loader == best.Loader)
               data.Add(pairs[i++]);
         }
         else if (t == TapeFileType.Seq)
         {
            // A Seq header takes each following pair of the same loader that would not itself pass
            // as a header and whose best recording begins with 2; the first pair failing any of
            // these tests ends the file.
            while (i < pairs.Count && Best(pairs[i]).Loader == best.Loader
             && HeaderType(pairs[i], i + 1 < pairs.Count ? pairs[i + 1] : null) == null
             && Best(pairs[i]).Bytes is [2, ..])
               data.Add(pairs[i++]);
         }
         // Header types other than program and Seq take no data pairs.
         files.Add(Make(best.Loader, t, header, data));
      }
      return files;
   }

   /// <summary>Each block with its repeat, where the repeat follows it; a block
   /// without one stands in its own slot of the pair.</summary>
   static List<TapeBlock[]> Pairs(List<TapeBlock> blocks, Waves waves)
   {
      var pairs = new List<TapeBlock[]>();
      for (int i = 0; i < blocks.Count; i++)
      {
         var b = blocks[i];
         // A first recording joins the block right after it when that block is a repeat by the
         // same loader with no long leader run between them.
         if (b.Copy == 1 && i + 1 < blocks.Count && blocks[i + 1].Copy == 2
          && blocks[i + 1].Loader == b.Loader && Follows(b, blocks[i + 1], waves))
            pairs.Add(new[] { b, blocks[++i] });
         else
            pairs.Add(b.Copy == 1 ? new[] { b, null } : new[] { null, b });
      }
      return pairs;
   }

   /// <summary>False when a run of a thousand leader waves lies between a block
   /// and its supposed repeat.</summary>
   static bool Follows(TapeBlock first, TapeBlock repeat, Waves waves)
   {
      double mean = first.Means[0];
      int run = 0;
      for (int i = first.EndWave; i < repeat.LeaderWave; i++)
      {
         // Waves within 20% of the first block's first mean extend the run and any other wave
         // resets it; with a mean of 500, waves from 400 to 600 count.
         run = Math.Abs(waves.Micro[i] - mean) <= mean * 0.2 ? run + 1 : 0;
         if (run >= 1000)
            return false;
      }
      return true;
   }

   /// <summary>
   /// Prefers a recording read as good, then the longer one. The pair must hold at least one block,
   /// because First throws when there are none.
   /// </summary>
   static TapeBlock Best(TapeBlock[] pair) => pair.Where(x => x is not null)
      .OrderByDescending(x => x.Good).ThenByDescending(x => x.Bytes.Length).First();

   static TapeFileType? HeaderType(TapeBlock[] pair, TapeBlock[]? next)
   {
      var best = Best(pair);
      // A block is rejected when it is empty, when its type byte was misread, or when it is longer
      // than 192 bytes.
      if (best.Bytes.Length == 0 || best.BadBytes.Contains(0) || best.Bytes.Length > 192)
         return null;
      if (best.Bytes[0] is not (1 or 3 or 4 or 5))
         return null;
      // A full 192-byte block, or one read with errors, is taken by its type byte alone.
      if (best.Bytes.Length == 192 || !best.Good)
         return (TapeFileType)best.Bytes[0];
      // A shorter good block counts only as a program header of at least 21 bytes whose next
      // pair's best recording is good and exactly end minus start long. Bytes 01 08 00 10 give
      // $0801 and $1000, so the data must be 2047 bytes.
      if (best.Bytes[0] is (1 or 3) && best.Bytes.Length >= 21 && next != null)
      {
         var data = Best(next);
         if (data is not null && data.Good
          && data.Bytes.Length == (best.Bytes[3] | best.Bytes[4] << 8) - (best.Bytes[1] | best.Bytes[2] << 8))
            return (TapeFileType)best.Bytes[0];
      }
      return null;
   }

   static TapeFile Make(TapeLoader loader, TapeFileType type, TapeBlock[] header, List<TapeBlock[]> data)
   {
      var notes = new List<string>();
      // The header recordings are fitted to 192 bytes first. If the merge fails, the better
      // recording still serves when its first 21 bytes, holding the type, the addresses and the
      // name, all read without error.
      header = Fit(header, 192);
      byte[]? head = Merge(header, "Header", notes);
      if (head == null && header.Any(x => x is not null))
      {
         var best = Best(header);
         if (best.Bytes.Length >= 21 && !best.BadBytes.Any(k => k < 21))
         {
            head = best.Bytes;
            notes.Add("Header read only in part; its addresses and name are from what was read");
         }
         else
            notes.Add("Header could not be read");
      }
      var name = Enumerable.Repeat((byte)32, 16).ToArray();
      int start = 0, end = 0;
      if (head != null && head.Length >= 21)
      {
         start = head[1] | head[2] << 8;
         end = head[3] | head[4] << 8;
         Array.Copy(head, 5, name, 0, 16);
      }
      // Merging again, with its notes thrown away, tells a merged header from one taken only in
      // part without repeating notes already added.
      bool headerGood = head != null && header.Any(x => x is not null)
         && Merge(header, "", new List<string>()) != null;
      if (headerGood && head!.Length < 192)
         notes.Add($"Header is {head.Length:N0} bytes, not 192: the KERNAL takes it by its first byte and keeps what the tape buffer held after it");
      byte[]? content = null;
      // A file without a header can still be good; a file with a header needs that header merged.
      bool good = headerGood || type == TapeFileType.NoHeader;
      if (type is TapeFileType.NoHeader or TapeFileType.Relocatable or TapeFileType.NonRelocatable)
      {
         if (data.Count == 0)
         {
            notes.Add("No data block follows the header");
            good = false;
         }
         else
         {
            // Data is fitted to the header's end minus start. With no header, the length comes
            // from a recording that ran to its end with every loss settled, if one exists.
            data[0] = Fit(data[0], type == TapeFileType.NoHeader || head == null ? null : end - start);
            content = Merge(data[0], "Data", notes);
            good &= content != null;
            // The check looks at the first recording after fitting, so it notes only a difference
            // that fitting could not remove.
            if (type != TapeFileType.NoHeader && head != null
             && data[0].FirstOrDefault(x => x is not null) is { } first && first.Bytes.Length != end - start)
               notes.Add($"Data is {first.Bytes.Length:N0} bytes; the header's addresses give {end - start:N0}");
         }
      }
      else if (type == TapeFileType.Seq)
      {
         var bytes = new List<byte>();
         for (int i = 0; i < data.Count; i++)
            data[i] = Fit(data[i], 192);
         foreach (var pair in data)
         {
            // Each Seq block is fitted to 192 bytes and merged on its own, and its first byte, the
            // 2 that Group checked for, is dropped. One failed block marks the file bad while the
            // rest are still joined.
            var block = Merge(pair, $"Block {data.IndexOf(pair) + 1}", notes);
            if (block == null)
               good = false;
            else
               bytes.AddRange(block.Skip(1));
         }
         content = bytes.ToArray();
      }
      // The wave span covers every recording of header and data; Group always passes at least one.
      var blocks = header.Concat(data.SelectMany(p => p)).Where(x => x is not null).ToList();
      return new TapeFile
      {
         Loader = loader,
         Type = type,
         Header = header,
         Data = data,
         NameBytes = name,
         HeaderBytes = headerGood ? head : null,
         FoundBytes = loader == RomProfile.Ted && head != null && head.Length >= 22 ? head[5..22] : null,
         Start = start,
         End = end,
         Content = content,
         ContentGood = good,
         Notes = notes,
         FirstWave = blocks.Min(x => x.LeaderWave),
         EndWave = blocks.Max(x => x.TrailerEnd),
      };
   }

   /// <summary>Both recordings of a pair fitted to the length given, or to that
   /// of a recording read to its end with no open losses.</summary>
   static TapeBlock[] Fit(TapeBlock[] pair, int? length)
   {
      // With no length given, the first recording that ran to its end with every loss settled sets
      // the length; without one, the pair is returned as it is.
      length ??= pair.FirstOrDefault(x => x is not null && x.RanToEnd
         && x.Losses.All(l => l.Count == l.Other))?.Bytes.Length;
      if (length is not int want)
         return pair;
      return pair.Select(x => x is null ? null : Fit(x, want)).ToArray();
   }

   /// <summary>A block brought to the length given by the fewest of its open
   /// losses taken the other way; left as it is when no choice, or more than
   /// one, gives that length.</summary>
   static TapeBlock Fit(TapeBlock b, int length)
   {
      // Only a recording that ran to its end and has the wrong length is refitted.
      if (!b.RanToEnd || b.Bytes.Length == length)
         return b;
      var open = b.Losses.Where(l => l.Count != l.Other).ToList();
      // Up to 10 open losses are tried, at most 1023 subsets; having none, or more than 10, leaves
      // the block as it is.
      if (open.Count is > 10 or 0)
         return b;
      int choice = -1, fewest = int.MaxValue;
      bool tie = false;
      // Each mask bit switches one open loss from its Count to its Other. For a block 2 short with
      // open losses of 1→3, 2→3 and 1→2, switching the first alone reaches the length with one
      // change and beats switching the other two together.
      for (int m = 1; m < 1 << open.Count; m++)
      {
         int n = b.Bytes.Length;
         for (int p = 0; p < open.Count; p++)
            if ((m >> p & 1) != 0)
               n += open[p].Other - open[p].Count;
         if (n != length)
            continue;
         int count = BitOperations.PopCount((uint)m);
         if (count < fewest)
         {
            fewest = count;
            choice = m;
            tie = false;
         }
         else if (count == fewest)
            tie = true;
      }
      // When no subset reaches the length, or two subsets tie at the fewest changes, the block is
      // left unchanged.
      if (choice < 0 || tie)
         return b;
      var cells = b.Bytes.Select((x, k) => (Byte: x, Bad: b.BadBytes.Contains(k))).ToList();
      var losses = new List<ByteLoss>();
      int shift = 0;
      // Every loss region, switched or not, is replaced by bad zero bytes in the count kept. shift
      // moves later losses by what earlier ones gained or lost, so At is read as a position in the
      // unfitted bytes.
      foreach (var loss in b.Losses)
      {
         int index = open.IndexOf(loss);
         int kept = index >= 0 && (choice >> index & 1) != 0 ? loss.Other : loss.Count;
         int at = loss.At + shift;
         cells.RemoveRange(at, loss.Count);
         cells.InsertRange(at, Enumerable.Repeat((Byte: (byte)0, Bad: true), kept));
         shift += kept - loss.Count;
         // The new loss keeps the chosen count and records the unchosen one as Other, so a
         // switched loss stays open the other way.
         losses.Add(new ByteLoss(at, kept, kept == loss.Count ? loss.Other : loss.Count));
      }
      return b with
      {
         Bytes = cells.Select(c => c.Byte).ToArray(),
         BadBytes = Enumerable.Range(0, cells.Count).Where(k => cells[k].Bad).ToHashSet(),
         Losses = losses,
      };
   }

   /// <summary>The bytes both recordings of a pair agree on, each taken from
   /// one that read it without error, or null when they can't be had or the
   /// checksum doesn't match.</summary>
   static byte[]? Merge(TapeBlock[] pair, string what, List<string> notes)
   {
      TapeBlock? first = pair[0], repeat = pair[1];
      if (first is null && repeat is null)
         return null;
      if (first is null)
         notes.Add(what + ": first recording not found");
      if (repeat is null)
         notes.Add(what + ": repeat not found");
      // Each recording that read badly adds up to four of its faults, a mismatched checksum
      // counted among them.
      foreach (var b in pair)
         if (b is not null && !b.Good)
            notes.Add(what + ", " + (b.Copy == 1 ? "first recording" : "repeat") + ": "
               + string.Join("; ", b.Faults.Concat(b.ChecksumBad
                  ? new[] { "checksum does not match" } : Array.Empty<string>()).Take(4)));
      foreach (var b in pair)
         if (b is not null && b.Joined > 0)
            notes.Add($"{what}, {(b.Copy == 1 ? "first recording" : "repeat")}: {b.Joined:N0} byte marker{(b.Joined == 1 ? "" : "s")} whose long wave a blip cut in two, read as one wave");
      if (first is not null && repeat is not null)
      {
         // Bytes both recordings read without error but disagree on are counted and noted; the
         // merge still takes them from the first recording.
         int differ = 0;
         for (int i = 0; i < first.Bytes.Length && i < repeat.Bytes.Length; i++)
            if (!first.BadBytes.Contains(i) && !repeat.BadBytes.Contains(i) && first.Bytes[i] != repeat.Bytes[i])
               differ++;
         if (differ > 0)
            notes.Add($"{what}: the two recordings differ in {differ:N0} byte{(differ == 1 ? "" : "s")} read without error");
      }
      var found = pair.Where(x => x is not null).ToList();
      var summed = found.Where(x => x.ChecksumRead).ToList();
      // Without a recording whose checksum was read there is nothing to check against, so no bytes
      // are given.
      if (summed.Count == 0)
         return null;
      // The length is that of the first recording with a read checksum. Each byte comes from the
      // first recording holding it without error, and a byte that no recording read well fails the
      // merge.
      var bytes = new byte[summed[0].Bytes.Length];
      for (int k = 0; k < bytes.Length; k++)
      {
         var source = found.FirstOrDefault(x => k < x.Bytes.Length && !x.BadBytes.Contains(k));
         if (source is null)
            return null;
         bytes[k] = source.Bytes[k];
      }
      // The bytes' exclusive or must equal the checksum of some recording; for example, 01 02 03
      // gives 00.
      byte xor = 0;
      foreach (byte t in bytes)
         xor ^= t;
      return summed.Any(x => x.Checksum == xor) ? bytes : null;
   }

   /// <summary>The files of the turbo loaders: a header block with the data
   /// block after it, or a block of its own.</summary>
   static List<TapeFile> GroupTurbo(List<TapeBlock> blocks, Waves waves)
   {
      var files = new List<TapeFile>();
      for (int i = 0; i < blocks.Count; i++)
      {
         var b = blocks[i];
         // A block holding its own addresses becomes a file alone. An Id of 1 or 2 marks a header,
         // which takes the next block when that block's Id is 0. Any other block is data with no
         // header.
         if (b.AddressesThenProgram)
            files.Add(MakeProgramBlock(b, files, waves));
         else if (b.Id is 1 or 2)
         {
            var data = i + 1 < blocks.Count && blocks[i + 1].Id == 0 ? blocks[++i] : null;
            files.Add(MakeTurbo(b, data));
         }
         else
            files.Add(MakeTurbo(null, b));
      }
      return files;
   }

   /// <summary>A block that holds its addresses and then its program, compared
   /// with an earlier one of the same addresses and length.</summary>
   static TapeFile MakeProgramBlock(TapeBlock b, List<TapeFile> before, Waves waves)
   {
      var notes = new List<string> { "One block: the addresses and the program, with no name and no checksum, so its bytes cannot be checked" };
      if (b.Faults.Count > 0)
         notes.Add(string.Join("; ", b.Faults.Take(4)));
      // The first four bytes are start and end, low byte first, so the block needs at least that
      // many.
      int start = b.Bytes[0] | b.Bytes[1] << 8;
      int end = b.Bytes[2] | b.Bytes[3] << 8;
      // The match is an earlier file of exactly one block of the same kind, with the same length
      // and addresses.
      var same = before.FirstOrDefault(f => f.Data is [[var p]] && p is not null && p.AddressesThenProgram
         && p.Bytes.Length == b.Bytes.Length && f.Start == start && f.End == end);
      var other = same?.Data[0][0];
      if (other is not null)
      {
         double seconds = 0;
         // The earlier file's time is the sum of the waves before its leader, shown as minutes and
         // seconds: 75.3 s shows as 1:15.3.
         for (int i = 0; i < other.LeaderWave; i++)
            seconds += waves.Micro[i] / 1_000_000;
         string at = $"{(int)(seconds / 60)}:{seconds % 60:00.0}";
         // Only bytes from 4 on are counted, and only where both blocks read without fault. Bytes
         // that differ only where a read failed still give the Differs note, with a count of 0.
         int differ = Enumerable.Range(4, b.Bytes.Length - 4).Count(k =>
            b.Bytes[k] != other.Bytes[k] && !b.BadBytes.Contains(k) && !other.BadBytes.Contains(k));
         notes.Add(differ != 0 || !b.Bytes.AsSpan().SequenceEqual(other.Bytes)
            ? $"Differs from the file at {at} in {differ:N0} byte{(differ == 1 ? "" : "s")} both read without a fault"
            : "Same bytes as the file at " + at);
      }
      // Content skips the four address bytes and is given only for a good block; an Id of 1 marks
      // the file relocatable, and any other Id non-relocatable.
      bool good = b.Good;
      return new TapeFile
      {
         Loader = TurboTape.Loader,
         Type = b.Id == 1 ? TapeFileType.Relocatable : TapeFileType.NonRelocatable,
         Header = Array.Empty<TapeBlock>(),
         Data = new List<TapeBlock[]> { new[] { b } },
         NameBytes = Enumerable.Repeat((byte)32, 16).ToArray(),
         Start = start,
         End = end,
         Content = good ? b.Bytes[4..] : null,
         ContentGood = good,
         Notes = notes,
         FirstWave = b.LeaderWave,
         EndWave = b.TrailerEnd,
      };
   }
}
