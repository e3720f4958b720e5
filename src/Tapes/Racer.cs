using MediaAnalyzer.Emulation.C64;

namespace MediaAnalyzer.Tapes;

/// <summary>Finds the loader of BMX Racers. It plays the boot file on an emulated C64 until the loader's bit routine runs, takes the loader's constants from memory and reads its blocks off
/// the pulses.</summary>
public static class Racer
{
   public static readonly TapeLoader Loader = new("Racer", "C64");

   private const double KeysAt = 3.0, KeysFor = 0.2, After = 15.0;
   private const int MinLeadIn = 8, Margin = 31, Turn = 12;
   private const string Bit = "A9 10 2C 0D DC F0 FB AD 0D DD 4A A9 ?? 8D 0E DD 60",
                        Byte = "A2 08 20 ?? ?? 66 ?? EE 20 D0 CA D0 F5 A5 ?? 60",
                        Sync = "20 ?? ?? 66 ?? A5 ?? C9 ?? D0 F5 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EA 60",
                        Store = "20 ?? ?? 91 ?? E6 ?? D0 02 E6 ?? A5 ?? C5 ?? A5 ?? E5 ?? 90 EB",
                        Timer = "A9 ?? 8D 04 DD A9 ?? 8D 05 DD";

   public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files, List<string> Notes);

   public static Result Find(TapeImage tape, Waves waves, IReadOnlyList<TapeFile> files,
      C64Roms? roms, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
   {
      Result result = new([], [], []);
      List<TapeFile> expand = [.. files.Where(IsBoot).OrderBy(f => f.FirstWave)];

      if (expand.Count == 0 || roms == null || tape.Video is VideoStandard.Ntsc or VideoStandard.OldNtsc or VideoStandard.PalN)
         return result;

      LoaderReading reading = new(waves, c64Clock, taken, Loader);

      for (int index = 0; index < expand.Count; index++)
      {
         TapeFile boot = expand[index];
         int UpTo = Math.Min(reading.Count, index + 1 < expand.Count ? expand[index + 1].FirstWave : waves.Count);
         Values? values = Play(tape, waves, boot, roms, token);

         if (values != null)
            Read(reading, waves, boot, values, UpTo, result, token);
      }

      return result;
   }

   private static bool IsBoot(TapeFile f)
      => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { } c && f.Start <= 770 && f.Start + c.Length >= 772
         && (c[770 - f.Start] | (c[771 - f.Start] << 8)) is var load && load >= f.Start && load < f.Start + c.Length;

   private static Values? Play(TapeImage tape, Waves waves, TapeFile boot, C64Roms roms, CancellationToken token)
   {
      C64Machine Machine = new(roms, tape.Video == VideoStandard.Ntsc, tape.MachineClock, waves.Micro, boot.FirstWave);
      double Clock = Machine.Clock;
      long Steps = 0, Done = -1, Limit = (long)((tape.Seconds + 120.0) * Clock);

      do
      {
         if ((++Steps & 0x3FFFF) == 0)
            token.ThrowIfCancellationRequested();

         double Time = Machine.Time / Clock;
         bool Scroll = Time is >= KeysAt and < KeysAt + KeysFor;

         Machine.Key(1, 7, Scroll);
         Machine.Key(7, 7, Scroll);

         ushort PC = Machine.Cpu.PC;

         // The bit routine is LDA #$10 / BIT $DC0D / BEQ -5 / LDA $DD0D / LSR / LDA #n / STA $DD0E / RTS. Once the machine runs it outside ROM, the loader is at work.
         if (Machine.Ram[PC] == 0xA9 && Machine.Ram[(PC + 1) & 0xFFFF] == 0x10 && !Machine.InRom(PC) && Cyberload.Find(Machine.Ram, PC, PC, Bit) == PC)
            return ValuesOf(Machine.Ram, PC, "played from the boot file at " + Cyberload.Clock(waves, boot.FirstWave));

         if (!Machine.Step())
            return null;

         if (Done < 0 && Machine.Deck.Wave >= boot.EndWave)
            Done = Machine.Time;

         if (Done >= 0 && Machine.Time - Done > After * Clock)
            break;
      }
      while (!Machine.Deck.AtEnd && Machine.Time <= Limit);

      return null;
   }

   /// <summary>Takes the loader's constants from memory: the byte routine that calls the bit routine, the sync routine, the four header reads, the store loop and CIA 2's timer set-up.</summary>
   private static Values? ValuesOf(byte[] m, int bit, string @where)
   {
      int Word(int a) => m[a & 0xFFFF] | (m[(a + 1) & 0xFFFF] << 8);

      if ((m[bit + Turn] & 0x19) != 0x19)
         return null;

      int B = -1, S = -1;

      for (int a = Cyberload.Find(m, 0, 0xFFFF, Byte); a >= 0 && B < 0; a = Cyberload.Find(m, a + 1, 0xFFFF, Byte))
         if (Word(a + 3) == bit)
            B = a;

      if (B < 0)
         return null;

      int Lead = m[B + 6];

      if (m[B + 14] != Lead)
         return null;

      for (int a = Cyberload.Find(m, 0, 0xFFFF, Sync); a >= 0 && S < 0; a = Cyberload.Find(m, a + 1, 0xFFFF, Sync))
         if (Word(a + 1) == bit && Word(a + Turn) == B && m[a + 4] == Lead && m[a + 6] == Lead && m[a + 8] == m[a + 15])
            S = a;

      if (S < 0)
         return null;

      int Routine = Cyberload.Find(m, 0, 0xFFFF, $"20 {S & 0xFF:X2} {S >> 8:X2}");

      if (Routine < 0)
         return null;

      // Four JSRs to the byte routine, each followed by the zero page stores of the byte it read.
      int P = Routine + 3;
      List<HashSet<int>> Stored = [];

      for (int i = 0; i < 4; i++)
      {
         if (m[P] != 0x20 || Word(P + 1) != B)
            return null;

         P += 3;

         HashSet<int> Store = [];

         // A run of $85 instructions: STA to zero page.
         for (; m[P] == 0x85; P += 2)
            Store.Add(m[P + 1]);

         if (Store.Count == 0)
            return null;

         Stored.Add(Store);
      }

      // Then the store loop, which fills memory from the start address up to the end address.
      int Go = Cyberload.Find(m, P, P, Store);

      if (Go != P || Word(Go + 1) != B)
         return null;

      int Low = m[Go + 4];

      if (m[Go + 6] != Low || m[Go + 10] != Low + 1 || m[Go + 12] != Low || m[Go + 14] != Low + 2 || m[Go + 16] != Low + 1 || m[Go + 18] != Low + 3)
         return null;

      if (!Stored[0].Contains(Low) || !Stored[1].Contains(Low + 1) || !Stored[2].Contains(Low + 2) || !Stored[3].Contains(Low + 3))
         return null;

      int After = Go + 21;
      int Back = After + 5 + (sbyte)m[After + 4];

      if (Back > Routine || Back < Routine - 64)
         return null;

      int Length;

      if (m[After] == 0x20 && Word(After + 1) == B && m[After + 3] == 0xD0)
         Length = 0;
      else if (m[After] == 0xCE && m[After + 3] == 0xD0 && m[Word(After + 1)] is var n && n > 0)
         Length = n;
      else
         return null;

      // CIA 2's timer A, set up within 64 bytes before the routine.
      int Set = Cyberload.Find(m, Math.Max(0, Routine - 64), Routine, Timer);

      return Set < 0 ? null : new Values(m[Set + 1] | (m[Set + 6] << 8), m[S + 8], m[S + 19], Length, bit, @where);
   }

   private sealed record Values(int Timer, int Lead, int Sync, int Blocks, int At, string Where);

   /// <summary>Reads the loader's blocks off the pulses. Each is a lead-in of the lead byte, the sync byte, the start and the end address, low byte first, and the data.</summary>
   private static void Read(LoaderReading reading, Waves waves, TapeFile boot, Values v, int to, Result result, CancellationToken token)
   {
      int Timer = v.Timer, Streaming = 0;
      Func<double, int> Compares = cycles => cycles >= Timer + Turn ? 1 : 0;
      int At = boot.EndWave;
      bool Worked = false;

      while (!Worked && At + 64 < to)
      {
         if ((At & 0xFFFF) == 0)
            token.ThrowIfCancellationRequested();

         if (reading.Skip(ref At))
            continue;

         if (reading.LeadIn(At, Reverse(v.Lead), MinLeadIn) is not (double before, double after))
         {
            At++;
            continue;
         }

         LoaderReading.Bits Bits = new(WaveBits.With(waves, At, reading.Limit(At), 0, before, after));

         // Count the lead bytes up to the sync.
         int Pilot = 0, Mark;

         while ((Mark = Bits.LowFirst()) == v.Lead)
            Pilot++;

         if (Pilot < MinLeadIn || Mark != v.Sync)
         {
            At = Math.Max(At + 1, Bits.At);
            continue;
         }

         int Reading = Bits.At;

         Bits.Forget();

         int[] Header = new int[4];

         for (int i = 0; i < 4; i++)
            if ((Header[i] = Bits.LowFirst()) < 0)
               break;

         if (Header.Any(x => x < 0))
         {
            At = Math.Max(At + 1, Bits.At);
            continue;
         }

         int From = Header[0] | (Header[1] << 8), To = Header[2] | (Header[3] << 8);
         int Length = To > From ? To - From : 1;
         List<byte> Bytes = new(Length);

         // Read as much as there is, and keep it.
         for (int i = 0; i < Length; i++)
         {
            if ((i & 0xFFF) == 0)
               token.ThrowIfCancellationRequested();

            int b = Bits.LowFirst();

            if (b < 0)
               break;

            Bytes.Add((byte)b);
         }

         bool Complete = Bytes.Count == Length;
         List<string> Notes = [];

         Streaming++;

         if (!Complete)
            Notes.Add($"The block ends after {Bytes.Count:N0} of its {Length:N0} bytes");

         string What;

         // Without a block count, a byte after the data says whether another block follows; zero ends the load and is followed by the address the program goes on at.
         if (v.Blocks == 0)
         {
            int Type = Complete ? Bits.LowFirst() : -1;
            int Lo = Type == 0 ? Bits.LowFirst() : -1, Hi = Lo >= 0 ? Bits.LowFirst() : -1;

            if (Complete && Type < 0)
               Notes.Add("The block ends before the byte that says whether another follows");
            else if (Type == 0 && Hi < 0)
               Notes.Add("The load ends before the address the program goes on at");

            (What, Worked) = Type < 0 ? ("", false)
               : Type == 0 ? (Hi >= 0 ? $"the last block: the program goes on at ${Lo | (Hi << 8):X4}" : "the last block", true)
               : ($"another block follows (${Type:X2})", false);

            Complete = Complete && Type >= 0 && (Type != 0 || Hi >= 0);
         }
         else
            (What, Worked) = ($"block {Streaming} of {v.Blocks}", Streaming == v.Blocks);

         TapeBlock Block = reading.Block(Bits, At, Reading, Bits.At, [.. Bytes], Notes, false, false, 0, From, Complete,
            Compares, Margin, $"CIA 2's timer A from ${Timer:X4}", Bits.At);

         result.Blocks.Add(Block);
         result.Files.Add(Make(waves, Block, boot, v, Streaming, What));
         At = Math.Max(Block.TrailerEnd, At + 1);
      }
   }

   private static int Reverse(int b)
   {
      int r = 0;

      for (int i = 0; i < 8; i++)
         r |= ((b >> i) & 1) << 7 - i;

      return r;
   }

   /// <summary>Names a block's file after the boot file with the block's number at the end, cut to fit in 16 characters.</summary>
   private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int number, string what)
   {
      string Base = boot.PlainName.TrimEnd(), Suffix = $"{number}", Name = $"{Base} {Suffix}";

      if (Name.Length > 16)
         Name = Base[..Math.Max(0, 15 - Suffix.Length)].TrimEnd() + " " + Suffix;

      List<string> Notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The loader of BMX Racers, its bit routine at ${v.At:X4}, {v.Where}: CIA 2's timer A from ${v.Timer:X4}, a lead-in of ${v.Lead:X2}, sync ${v.Sync:X2}, " +
            $"the start and the end, low byte first; no check byte{(what.Length > 0 ? "; " + what : "")}");

      return new()
      {
         Loader = Loader,
         Type = TapeFileType.NonRelocatable,
         Header = [],
         Data = [[b]],
         NameBytes = LoaderReading.Name(Name),
         Start = b.Start,
         End = b.Start + b.Bytes.Length,
         Content = b.Good ? b.Bytes : null,
         ContentGood = b.Good,
         Notes = Notes,
         FirstWave = b.LeaderWave,
         EndWave = b.TrailerEnd
      };
   }
}
