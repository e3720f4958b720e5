namespace MediaAnalyzer.Tapes;

public static class Blockbusters
{
   const int LeadWaves = 64;

   const double LeadSpread = 0.15;

   const int Margin = 33,
             After = 12;

   public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
      IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
   {
      Result result = new([], []);

      // Boot files read good by the ROM loader, in tape order.
      List<TapeFile> entries = [.. files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood
                                            && f.Content is { Length: > 0 })
                                       .OrderBy(f => f.FirstWave)];

      List<(Code code, TapeFile boot)> codes = [];
      for(int i = 0; i + 1 < entries.Count; i++)
      {
         if(CodeIn(entries[i], entries[i + 1]) is { } code)
            codes.Add((code, entries[i + 1]));
      }

      if(codes.Count == 0)
         return result;

      LoaderReading reading = new(waves, c64Clock, taken, Loader);
      double[] waveData = waves.Micro;
      List<(TapeBlock block, int number, Code code)> found = [];

      for(int start = codes[0].boot.EndWave; start + LeadWaves < reading.Count;)
      {
         if((start & 0xFFFF) == 0)
            token.ThrowIfCancellationRequested();

         if(reading.Skip(ref start))
            continue;

         // The loader of the last boot that ended before this wave.
         Code code = codes.Last(c => c.boot.EndWave <= start).code;

         if(!LeadIn(waveData, start))
         {
            ++start;
            continue;
         }

         (TapeBlock? block, int number, int next) = Read(reading, code, start, reading.Limit(start), token);

         if(block is null)
         {
            start = Math.Max(start + 1, next);
            continue;
         }

         found.Add((block, number, code));
         start = Math.Max(block.TrailerEnd, start + 1);
      }

      // The game's own copy of the loader, from the first good block that holds it.
      foreach(IGrouping<Code, (TapeBlock block, int number, Code code)> group in found.GroupBy(x => x.code))
      {
         Code code = group.Key;

         int copy = -1;

         foreach((TapeBlock block, _, _) in group)
         {
            if(!block.Good)
               continue;

            int at = CopyIn(block.Bytes, code);

            if(at >= 0)
            {
               copy = block.Start + at & 0xFFFF;

               break;
            }
         }

         int n = 0;

         foreach((TapeBlock block, int number, _) in group)
         {
            ++n;

            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, number, n, code, copy));
         }
      }

      return result;
   }

   /// <summary>What the boot file and the loader file after it say about the loader, or nothing if they are not its.</summary>
   static Code? CodeIn(TapeFile boot, TapeFile next)
   {
      byte[] b = boot.Content;

      if(boot.Start + b.Length > 0x10000)
         return null;

      // Find takes an image, so the boot block is put at its own addresses.
      byte[] d = new byte[0x10000];
      b.CopyTo(d, boot.Start);

      int at = Cyberload.Find(d, boot.Start, boot.Start + b.Length, Boot);

      if(at < 0)
         return null;

      int lo = d[at + 1] | d[at + 5] << 8, hi = d[at + 9] | d[at + 13] << 8, start = d[at + 26] | d[at + 27] << 8;

      // The loader, read from the file the boot block loads.
      byte[] l = next.Content;

      if(next.Type != default || l.Length != hi - lo || start < lo || start >= hi)
         return null;

      byte[] c = new byte[0x10000];
      l.CopyTo(c, lo);

      int bits = Cyberload.Find(c, lo, hi, BitRoutine),
          timer = Cyberload.Find(c, lo, hi, OwnTimer);

      if(bits < 0 || timer < 0)
         return null;

      // The byte routine: eight bits rotated into a byte.
      int swap = Cyberload.Find(c, lo, hi, $"A0 08 20 {bits & 0xFF:X2} {bits >> 8:X2} 2E ?? ?? 88 D0 F7 AD ?? ?? 60");

      if(swap < 0)
         return null;

      // The sync search: a count of ones, a zero, and the sync byte.
      int block = Cyberload.Find(c, lo, hi,
         $"A2 ?? 8E ?? ?? 20 {bits & 0xFF:X2} {bits >> 8:X2} 90 F6 CA D0 F8 20 {bits & 0xFF:X2} {bits >> 8:X2} B0 FB 20 {swap & 0xFF:X2} {swap >> 8:X2} C9 ?? D0");

      if(block < 0)
         return null;

      // The check byte, an exclusive or kept where the count of ones was.
      int delay = c[block + 3] | c[block + 4] << 8;

      string missed = $"20 {swap & 0xFF:X2} {swap >> 8:X2} 8D ?? ?? 4D {delay & 0xFF:X2} {delay >> 8:X2} " +
                      $"8D {delay & 0xFF:X2} {delay >> 8:X2} AD ?? ?? CD ?? ?? D0 ?? AD ?? ?? CD ?? ?? D0";

      if(Cyberload.Find(c, block, hi, missed) < 0)
         return null;

      // The loader starts with a call to its block reader for each block it loads.
      int blocks = 0, place = c[lo + 1] | c[lo + 2] << 8;

      while(lo + blocks * 3 + 2 < hi && c[lo + blocks * 3] == 32
         && (c[lo + blocks * 3 + 1] | c[lo + blocks * 3 + 2] << 8) == place)
      {
         ++blocks;
      }

      if(blocks == 0 || place > block || place < lo)
         return null;

      int sync = c[block + 1] != 0 ? c[block + 1] : 0x100;

      int go = Cyberload.Find(c, lo, hi, "A9 37 85 01 58 4C ?? ??");

      if(go < 0)
         return null;

      return new(c[timer + 1] | c[timer + 6] << 8, sync, c[block + 22], blocks, start,
         c[go + 6] | c[go + 7] << 8, boot);
   }

   /// <summary>The offset of the game's own copy of the loader's bit routine in the block's bytes.</summary>
   static int CopyIn(byte[] d, Code code)
   {
      int at = Cyberload.Find(d, 0, d.Length, BitRoutine);

      int loop = Cyberload.Find(d, 0, d.Length, $"A9 {code.Timer & 0xFF:X2} 8D 04 DD A9 {code.Timer >> 8:X2} 8D 05 DD A9 19 8D 0E DD");

      if(at < 0 || loop < 0)
         return -1;

      return Cyberload.Find(d, loop, d.Length,
         $"A2 ?? 8E ?? ?? 20 ?? ?? 90 F6 CA D0 F8 20 ?? ?? B0 FB 20 ?? ?? C9 {code.Sync:X2} D0 ?? 20 ?? ?? C9 00 F0") < 0 ? -1 : at;
   }

   /// <summary>Whether a lead-in of even waves starts at the wave.</summary>
   static bool LeadIn(double[] w, int k)
   {
      double a = 0;

      for(int j = 0; j < LeadWaves; j++)
         a += w[k + j];

      double period = a / LeadWaves;

      if(period >= 6720)
         return false;

      for(int j = 0; j < LeadWaves; j++)
      {
         if(Math.Abs(w[k + j] - period) > period * LeadSpread)
            return false;
      }

      return true;
   }

   /// <summary>The block read from its leader, or nothing and the wave a lead-in following the leader was left at.</summary>
   static (TapeBlock? block, int number, int next) Read(LoaderReading reading, Code code, int leader, int limit,
      CancellationToken token)
   {
      double[] w = reading.Waves.Micro;

      // The leader's wave length.
      double carrier = 0;

      for(int i = leader; i < leader + LeadWaves; i++)
         carrier += w[i];

      carrier /= LeadWaves;

      int z = leader + LeadWaves;

      while(z < limit && Math.Abs(w[z] - carrier) <= carrier * LeadSpread)
         ++z;

      // The zero bit: the mean of the short waves after the leader.
      double zeroBit = 0;
      int zeroes = 0;

      for(int i = z; i < limit && i < z + LeadWaves && w[i] < 6720; i++)
      {
         if(w[i] < carrier * 0.75)
         {
            zeroBit += w[i];

            ++zeroes;
         }
      }

      // No short waves: not a block's leader.
      if(zeroes == 0)
         return (null, -1, z);

      zeroBit /= zeroes;

      // The leader's wave is between 1.3 and 3 zero bits long.
      if(carrier < zeroBit * 1.3 || carrier > zeroBit * 3)
         return (null, -1, z);

      LoaderReading.Bits read = new(WaveBits.With(reading.Waves, leader, limit, 0, zeroBit, carrier));

      // At least its own count of ones, and a zero after.
      int ones = 0;

      for(;;)
      {
         int bit = read.R.Bit();

         if(bit < 0)
            return (null, -1, read.At);

         if(bit == 1)
            ++ones;
         else if(ones >= code.Ones)
            break;
         else
            ones = 0;

         // Well past the lead-in, and still not into the block.
         if(read.At > z + 8)
            return (null, -1, z);
      }

      // The sync: the block's own mark in its leading byte.
      read.Forget();

      if(read.Byte() != code.Sync)
         return (null, -1, Math.Max(read.At, z));

      int beside = read.At;

      // Number, load address and end address, then the data and a check byte.
      read.Forget();

      int[] h = new int[5];

      for(int j = 0; j < 5; j++)
      {
         if((h[j] = read.Byte()) < 0)
            return (null, -1, Math.Max(read.At, z));
      }

      int number = h[0], start = h[1] | h[2] << 8, n = ((h[3] | h[4] << 8) - start & 0xFFFF) + 1;

      List<byte> data = new(n);
      int sum = 0;

      for(int i = 0; i < n; i++)
      {
         if((i & 4095) == 0) token.ThrowIfCancellationRequested();

         int b = read.Byte();

         if(b < 0)
            break;

         data.Add((byte)b);

         sum ^= b;
      }

      bool whole = data.Count == n;

      int check = whole ? read.Byte() : -1;

      List<string> notes = [];

      if(!whole)
         notes.Add($"The block ends after {data.Count:N0} of its {n:N0} bytes");
      else if(check < 0)
         notes.Add("The block ends before its check byte");
      else if(check != sum)
         notes.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${sum:X2}");

      int timer = code.Timer;

      TapeBlock block = reading.Block(read, leader, beside, read.At, data.ToArray(), notes, check >= 0,
            check >= 0 && check != sum, (byte)Math.Max(check, 0), start, whole && check >= 0,
            cycles => cycles >= timer + After ? 1 : 0, Margin, $"started from ${timer:X4}", int.MaxValue) with { Id = number };

      // The trailer ends where the next lead-in starts.
      int end = block.EndWave;

      while(end < block.TrailerEnd && (end + LeadWaves >= w.Length || !LeadIn(w, end)))
         ++end;

      if(end < block.TrailerEnd)
         block = block with { TrailerEnd = end, ReadAs = block.ReadAs[..(end - leader)] };

      return (block, number, block.TrailerEnd);
   }

   static TapeFile Make(Waves waves, TapeBlock b, int number, int place, Code code, int copy)
   {
      string boot = code.Boot.PlainName.TrimEnd();

      string loader = place <= code.Blocks
         ? $"block {place} of the {code.Blocks} the loader reads before it starts the game at ${code.Go:X4}"
         : number == 0 ? "number 0, which the game's copy of the loader passes over"
         : copy >= 0 ? $"read by the game's own copy of the loader, its bit routine at ${copy:X4}"
         : "the game's own copy of the loader, which reads it, is not in a block read good";

      List<string> notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
         $"Blockbusters, from {boot} at {Cyberload.Clock(waves, code.Boot.FirstWave)}, run at ${code.Origin:X4}: " +
         $"timer ${code.Timer:X4}, {code.Ones} 1s and more up to a 0, sync ${code.Sync:X2}; number ${number:X2}, " +
         $"{loader}; the check byte is the bytes' exclusive or");

      string full = boot.Length > 13 ? boot[..13] : boot;

      return new()
      {
         Loader = Loader,
         Type = TapeFileType.NonRelocatable,
         Header = [],
         Data = [[b]],
         NameBytes = LoaderReading.Name($"{full} {place}"),
         Start = b.Start,
         End = b.Start + b.Bytes.Length,
         Content = b.Good ? b.Bytes : null,
         ContentGood = b.Good,
         Notes = notes,
         FirstWave = b.LeaderWave,
         EndWave = b.TrailerEnd
      };
   }

   public static readonly TapeLoader Loader = new("Blockbusters", "C64");

   public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

   /// <summary>What a game's boot block says about a game's own copy of its loader, and where its blocks go.</summary>
   sealed record Code(int Timer, int Ones, int Sync, int Blocks, int Origin, int Go, TapeFile Boot);

   /// The boot block's load of the loader: its start in bytes 1 and 5, its end in 9 and 13, its entry in 26 and 27.
   const string Boot =
      "A9 ?? 85 C1 A9 ?? 85 C2 A9 ?? 85 AE A9 ?? 85 AF A9 00 85 90 85 93 20 4A F8 4C ?? ??";

   const string BitRoutine =
      "AD 0D DC 29 10 F0 F9 AD 0D DD 6A A9 19 8D 0E DD";

   const string OwnTimer = "A9 ?? 8D 04 DD A9 ?? 8D 05 DD A9 19 8D 0E DD";
}
