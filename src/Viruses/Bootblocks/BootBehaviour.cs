using System.Buffers.Binary;
using MediaAnalyzer.Emulation.M68k;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Amiga.Sandbox;

namespace MediaAnalyzer.Viruses.Bootblocks;

/// <summary>
/// What running a bootblock was seen to do. It says which code scored, not whether it is a virus.
/// </summary>
public sealed class BootBehaviour
{
    public const string Help = "The bootblock is run in a sealed 68000 sandbox the way Kickstart starts it, with a copy of the disk in the drive; the image itself is never written. Then a clean disk is put in, the machine is reset the way Kickstart 1.3's exec resets it, and a clean disk is put in again. What the code was seen to do is listed, with where in the bootblock it did it. This never says whether it is a virus.";

    /// <summary>Why the bootblock was not run, when it was not run. Null when it was.</summary>
    public string? NotRun { get; private init; }

    /// <summary>The bootblock as the boot left it in memory.</summary>
    public byte[]? AfterBoot { get; private init; }

    /// <summary>How the sandbox on the emulator stopped: "Starts DOS", "Returns to Kickstart", or what stopped it.</summary>
    public string Ended { get; private init; } = "";

    public IReadOnlyList<BootFinding> Findings { get; private init; } = [];

    public IReadOnlySet<int> Ran { get; private init; } = new HashSet<int>();

    /// <summary>
    /// The library functions called from each place in the bootblock.
    /// </summary>
    public IReadOnlyDictionary<int, string> Calls { get; private init; } = new Dictionary<int, string>();

    public BootBehaviour() { }

    public bool Suspicious => Findings.Any(f => f.Kind is not BootBehaviourKind.UsesHardware);

    /// <summary>The sandbox could not run the bootblock.</summary>
    public static BootBehaviour Failed(string why) => new BootBehaviour { NotRun = "the sandbox failed: " + why };

    /// <summary>The findings headline.</summary>
    public string Summary => NotRun is not null ? "not run: " + NotRun
        : Suspicious
            ? string.Join(", ", Findings.Where(f => f.Kind is not BootBehaviourKind.UsesHardware)
                .Select(f => f.Kind).Distinct().OrderBy(k => k).Select(k => KindName(k).ToLowerInvariant()))
            : Ended == "Starts DOS"
                ? "nothing suspicious: starts DOS as a standard bootblock does"
                : "nothing suspicious";

    /// <summary>What it was seen to do with the hardware.</summary>
    public IEnumerable<string> Hardware => Findings.Where(
            f => f.Kind == BootBehaviourKind.UsesHardware).Select(f => f.Text);

    public static string KindName(BootBehaviourKind kind) => kind switch
    {
        BootBehaviourKind.StaysInMemory => "Stays in memory",
        BootBehaviourKind.SurvivesReset => "Survives a reset",
        BootBehaviourKind.TakesOverFunctions => "Takes over system functions",
        BootBehaviourKind.TakesOverInterrupts => "Takes over interrupts or vectors",
        BootBehaviourKind.WritesToDisk => "Writes to the disk",
        BootBehaviourKind.CopiesItself => "Copies itself to another disk",
        _ => "Uses the hardware"
    };

    /// <summary>Runs a bootblock, when Kickstart would run it.</summary>
    public static BootBehaviour Of(byte[] bootblock, byte[] disk, int tracks)
    {
        if (bootblock.Length < 1024 || !bootblock.AsSpan(0, 3).SequenceEqual("DOS"u8))
            return new BootBehaviour { NotRun = "not an AmigaDOS bootblock, so Kickstart would not run it" };
        if (AmigaVolume.BootChecksum(bootblock) != BinaryPrimitives.ReadUInt32BigEndian(bootblock.AsSpan(4)))
            return new BootBehaviour { NotRun = "its checksum is wrong, so Kickstart would not run it" };
        return new Run(bootblock, disk, tracks).Go();
    }

    /// <summary>
    /// An empty AmigaDOS disk named "Empty", with a bootblock that finds dos.library and starts DOS.
    /// </summary>
    public static byte[] CleanDisk()
    {
        var disk = new byte[901120];
        "DOS\0"u8.CopyTo(disk);
        BinaryPrimitives.WriteUInt32BigEndian(disk.AsSpan(8), 880);
        byte[] code =
        [
            0x43, 0xFA, 0x00, 0x18, 0x4E, 0xAE, 0xFF, 0xA0, 0x4A, 0x80, 0x67, 0x0A, 0x20, 0x40,
            0x20, 0x68, 0x00, 0x16, 0x70, 0x00, 0x4E, 0x75, 0x70, 0xFF, 0x4E, 0x75
        ];
        code.CopyTo(disk, 12);
        "dos.library\0"u8.CopyTo(disk.AsSpan(12 + code.Length));
        BinaryPrimitives.WriteUInt32BigEndian(disk.AsSpan(4), AmigaVolume.BootChecksum(disk));

        // The root block at 880.
        var root = disk.AsSpan(450560, 512);
        BinaryPrimitives.WriteUInt32BigEndian(root, 2);
        BinaryPrimitives.WriteUInt32BigEndian(root[12..], 72);
        BinaryPrimitives.WriteUInt32BigEndian(root[312..], uint.MaxValue);
        BinaryPrimitives.WriteUInt32BigEndian(root[316..], 881);
        foreach (var at in new[] { 420, 472, 484 }) BinaryPrimitives.WriteUInt32BigEndian(root[at..], 5000);
        root[432] = 5;
        "Empty"u8.CopyTo(root[433..]);
        BinaryPrimitives.WriteUInt32BigEndian(root[508..], 1);
        BinaryPrimitives.WriteUInt32BigEndian(root[20..], NegatedSum(root));

        // The bitmap at 881: every block free but the root and the bitmap.
        var bitmap = disk.AsSpan(451072, 512);
        for (var block = 2; block < 1760; block++)
        {
            if (block is 880 or 881) continue;
            var bit = block - 2;
            var at = 4 + bit / 32 * 4;
            BinaryPrimitives.WriteUInt32BigEndian(bitmap[at..], BinaryPrimitives.ReadUInt32BigEndian(bitmap[at..]) | 1u << bit % 32);
        }
        BinaryPrimitives.WriteUInt32BigEndian(bitmap, NegatedSum(bitmap));
        return disk;
    }

    private static uint NegatedSum(ReadOnlySpan<byte> block)
    {
        uint sum = 0;
        for (var i = 0; i < 512; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
        return 0u - sum;
    }

    /// <summary>The run itself.</summary>
    private sealed class Run
    {
        // The system variables this follows across a reset, written as exec defines them.
        private const uint SysStkUpper = 0x36, SysStkLower = 0x3A, MaxLocMem = 0x3E, MaxExtMem = 0x4E;
        private const uint IntVects = 0x54, IntVectsEnd = 0x114;
        // An InterruptNode's code and its data.
        private const uint InterruptCode = 0x12, InterruptData = 0x0E;
        // A Task's stack pointer, as exec keeps it.
        private const uint TaskSpLower = 0x3A;
        // A Resident. The ROM version is 34, and Kickstart 1.3's residents and the priorities they
        // are made with are the ROM's word for word.
        private const uint ResidentFlags = 0x0a, ResidentVersion = 0x0b, ResidentPri = 0x0d,
            ResidentName = 0x0e, ResidentInit = 0x16;
        private const byte RtfColdStart = 0x01;
        private const byte Kickstart13Version = 34;
        private static readonly Dictionary<string, sbyte> Kickstart13Residents = new()
        {
            ["exec.library"] = 120, ["expansion.library"] = 110, ["potgo.resource"] = 100,
            ["keymap.resource"] = 100, ["cia.resource"] = 80, ["disk.resource"] = 70,
            ["misc.resource"] = 70, ["ramlib.library"] = 70, ["graphics.library"] = 65,
            ["keyboard.device"] = 60, ["gameport.device"] = 60, ["timer.device"] = 50,
            ["audio.device"] = 40, ["input.device"] = 40, ["layers.library"] = 31,
            ["console.device"] = 20, ["trackdisk.device"] = 20, ["intuition.library"] = 10,
            ["alert.hook"] = 5, ["mathffp.library"] = 0, ["workbench.task"] = 0,
            ["dos.library"] = 0, ["romboot.library"] = -40, ["strap"] = -60
        };
        private const int StrapPriority = -60;           // strap boots the disk and DOS's start does not return
        // The ExecBase data exec keeps at a reset: its static copy of KickMemPtr and KickTagPtr,
        // and the two sums in the first words of ExecBase.
        private const uint LibVersion = 0x14, LibPosSize = 0x12, ExecStatic = 0x22;
        private const uint KickFields = 0x222, KickFieldsEnd = 0x22e;
        private const uint ExecBaseEnd = 0x278;
        // Where the ROM starts; the sandbox's own routines are at and above it.
        private const uint HostStart = 0x00F80000;
        private const long BootBudget = 20_000_000;
        private const long HookBudget = 5_000_000;
        private const int Frames = 50;
        // trackdisk.device's read, write and format commands.
        private const ushort CommandRead = 2, CommandWrite = 3, CommandFormat = 11;
        // Where the custom chips' registers start, which an interrupt is given in A0.
        private const uint CustomChips = 0xDFF000;

        private sealed record Fields(uint Cold, uint Cool, uint Warm, uint KickMem, uint Tags, uint MaxLoc, uint MaxExt);

        /// <summary>A resident on KickTagPtr, and whether exec would start it at a reset.</summary>
        private sealed class KickResident(uint tag)
        {
            public uint Tag { get; } = tag;
            public string? Why { get; set; } = "the reset never got to it";
            /// <summary>The Kickstart 1.3 resident of the same name it takes the place of, when it does.</summary>
            public string? Replaces { get; set; }
        }
        private sealed record ResetOutcome(bool Warm, string? Afresh, bool ColdRan, string? KickIgnored);

        private readonly byte[] original;
        private readonly byte[] disk;
        private readonly int tracks;
        private readonly AmigaMachine m = new();
        private readonly Chipset chips;
        private readonly List<BootFinding> findings = new();
        private readonly HashSet<int> ranAt = new();
        private readonly Dictionary<int, SortedSet<string>> calls = new();
        private readonly Dictionary<uint, uint> writers = new();
        private readonly List<(uint Low, uint High)> watched = new();

        private bool booting;
        private uint buffer, lastCaller, watchLow, watchHigh;
        private uint execVersion, chipTop;
        // The bootblock as the boot left it, once the reset has happened; null before.
        private byte[]? ran;
        private string phase = "";
        private byte[] cleanVectors = [], cleanIntVects = [], before = [];
        // Each library's and device's jump table as Kickstart left it.
        private List<(string Name, uint Base, uint Back, byte[] Clean)> cleanTables = [];
        // The memory the system had allocated before the bootblock ran, bar the bootblock's buffer.
        private HashSet<(uint Address, uint Length)> systemBlocks = [];
        private byte[] ranBootblock = [];
        // A clean Kickstart exec: the base a reset starts from, the dynamic data after the chip
        // counts, and the bases of every resident but exec's own, which are all Kickstart's.
        private byte[] cleanExecNode = [], cleanExecDynamic = [];
        private List<(uint Address, byte[] Clean)> cleanBases = [];

        // How the later runs stopped, and the writes made while a clean disk was in.
        private readonly List<string> runEnds = new();
        private readonly List<(uint Offset, uint Length, uint Caller)> insertWrites = new();

        public Run(byte[] bootblock, byte[] disk, int tracks)
        {
            original = bootblock[..1024];
            this.disk = disk;
            this.tracks = tracks;
            chips = new Chipset(() => m.Cpu.InstructionsExecuted);
        }

        public BootBehaviour Go()
        {
            m.PrepareForBoot(disk, tracks);
            var (strap, io) = m.OpenStrapRequest();

            // The bootblock goes in a buffer of its own, as exec prepares it, and the designed entry
            // point is run with A1 on the open disk request, A5 on strap and A6 on ExecBase.
            buffer = m.Allocate(1024, chip: true);
            m.WriteBytes(buffer, original);
            var exec = m.ExecBase;
            cleanVectors = m.ReadBytes(0, 0x400);
            cleanIntVects = m.ReadBytes(exec + IntVects, 12 * 16);
            cleanTables = m.Modules().Select(x => (x.Name, x.Base, x.Back, Clean: m.ReadBytes(x.Base - x.Back, (int)x.Back)))
                .ToList();
            // What exec owns at a reset: the vectors, ExecBase's data, and Kickstart's own library
            // and device jump tables.
            watched.Add((0, 0x400));
            watched.Add((exec, exec + ExecBaseEnd));
            foreach (var t in cleanTables) watched.Add((t.Base - t.Back, t.Base));
            watchLow = watched.Skip(1).Min(w => w.Low);
            watchHigh = watched.Skip(1).Max(w => w.High);
            systemBlocks = m.UsedBlocks.Where(b => b.Address != (buffer & ~7u)).ToHashSet();
            before = m.Memory.ToArray();

            // What a reset keeps is not restored at the reset.
            var keptAtReset = new HashSet<(uint, uint)?>
            {
                m.BlockOf(exec), m.BlockOf(m.Read32(exec + SysStkLower)), m.BlockOf(m.Read32(m.ThisTask + TaskSpLower))
            };
            cleanSystem = systemBlocks.Where(b => !keptAtReset.Contains(b)).Select(b => (b.Address, m.ReadBytes(b.Address, (int)b.Length))).ToList();
            var was = ResetFields(exec);
            execVersion = m.Read32(exec + LibVersion);
            chipTop = m.Read32(exec + MaxLocMem);
            cleanExecNode = m.ReadBytes(exec, (int)ExecStatic);
            cleanExecDynamic = m.ReadBytes(exec + IntVects, (int)(ExecBaseEnd - IntVects));
            cleanBases = m.Modules().Where(x => x.Base != exec).Select(x => (x.Base, m.ReadBytes(x.Base, m.Read16(x.Base + LibPosSize)))).ToList();
            m.Chipset = chips;
            m.CodeWrite = OnCodeWrite;
            m.HostCalled = OnHostCalled;
            m.SystemNotes = OnSystemNote;
            m.FloppyAccess = OnFloppy;
            m.InstructionBudget = BootBudget;

            string ended;
            var startsDos = false;
            booting = true;
            m.Cpu.Executing = pc => { if (pc - buffer < 1024) ranAt.Add((int)(pc - buffer)); };
            try
            {
                var result = m.Call(buffer + 12, cpu =>
                {
                    cpu.D[0] = 0;
                    cpu.A[0] = buffer + 1024;
                    cpu.A[1] = io;
                    cpu.A[4] = buffer;
                    cpu.A[5] = strap;
                    cpu.A[6] = exec;
                });
                if (result.D[0] != 0) ended = $"Returns failure to Kickstart (D0 = ${result.D[0]:X8})";
                else if (result.A[0] == m.DosInit) { ended = "Starts DOS"; startsDos = true; }
                else
                {
                    // Kickstart 1.3 runs what it returns in A0 with A6 on exec.
                    var again = result.A[0];
                    m.Call(again, cpu => cpu.A[6] = exec);
                    ended = $"Returns to Kickstart with A0 = {Where(again)}, and that routine returns";
                }
            }
            catch (SandboxException ex) { (ended, startsDos) = Stopped(ex); }
            booting = false;
            m.Cpu.Executing = null;

            Compare("", toDos: startsDos);

            // Then a clean disk is put in, the machine is reset the way Kickstart 1.3's exec resets
            // it, and, when the reset is a warm one, a clean disk is put in again.
            var newFields = ResetFields(exec);
            // The bootblock as the boot left it, which addresses are matched against after the reset.
            ranBootblock = m.ReadBytes(buffer, 1024);
            // The residents KickTagPtr lists.
            var residents = Residents(newFields.Tags).Select(t => new KickResident(t)).ToList();
            var alreadyFound = findings.Count;
            if (chips.DiskDmaWrite) Add(BootBehaviourKind.WritesToDisk,
                "Starts the disk DMA in write mode (DSKLEN); the sandbox writes nothing");
            foreach (var line in chips.Used) Add(BootBehaviourKind.UsesHardware, line);
            phase = "While a disk is put in, it ";
            var copies = findings.Count(f => f.Kind == BootBehaviourKind.CopiesItself);
            InsertCleanDisk(afterReset: false);
            var copied = findings.Count(f => f.Kind == BootBehaviourKind.CopiesItself) > copies;
            phase = "At a reset, it ";
            var reset = Reset(exec, residents);
            findings.InsertRange(alreadyFound, ResetLines(exec, was, newFields, residents, reset));
            if (reset.Warm)
            {
                Compare("After a reset, ", toDos: true, afterReset: true);
                phase = "After a reset, while a disk is put in, it ";
                // A bootblock whose routine reads the disk again copies itself every time; another
                // only once, and that is the same answer.
                if (!copied) InsertCleanDisk(afterReset: true);
            }

            return new BootBehaviour
            {
                Ended = string.Join("; ", runEnds.Prepend(ended)),
                Findings = findings,
                Ran = ranAt,
                Calls = calls.ToDictionary(c => c.Key, c => string.Join(", ", c.Value)),
                AfterBoot = ranBootblock
            };
        }

        private Fields ResetFields(uint exec) => new(m.Read32(exec + 0x2A), m.Read32(exec + 0x2E),
            m.Read32(exec + 0x32), m.Read32(exec + KickFields), m.Read32(exec + 0x226),
            m.Read32(exec + MaxLocMem), m.Read32(exec + MaxExtMem));

        /// <summary>What the reset does to exec's state and to the machine behind it.</summary>
        private List<BootFinding> ResetLines(uint exec, Fields was, Fields now,
            List<KickResident> residents, ResetOutcome reset)
        {
            var lines = new List<BootFinding>();
            void Line(BootBehaviourKind kind, string text) => lines.Add(new BootFinding(kind, text));
            string by(uint field) => By(exec + field);

            // ColdCapture counts when the reset ran it or got through.
            if (now.Cold != was.Cold && now.Cold != 0 && (reset.Warm || reset.ColdRan))
                Line(BootBehaviourKind.SurvivesReset,
                    $"Sets ColdCapture, which exec runs once at the next reset, to {Where(now.Cold)}{by(0x2A)}");
            if (!reset.Warm && reset.Afresh is null) return lines;
            if (!reset.Warm)
            {
                var fields = new List<string>();
                if (now.Cold != was.Cold && !reset.ColdRan) fields.Add("ColdCapture");
                if (now.Cool != was.Cool) fields.Add("CoolCapture");
                if (now.Warm != was.Warm) fields.Add("WarmCapture");
                if (now.KickMem != was.KickMem) fields.Add("KickMemPtr");
                if (now.Tags != was.Tags) fields.Add("KickTagPtr");
                if (now.MaxLoc != was.MaxLoc) fields.Add("MaxLocMem");
                if (now.MaxExt != was.MaxExt) fields.Add("MaxExtMem");
                var set = fields.Count == 0 ? "" : Words(fields) + " set; ";
                // A write between ExecBase's static data and the int-vectors table is named first,
                // else one of address 4.
                var at = By(exec + ExecStatic, exec + IntVects) is { Length: > 0 } s ? s : By(4, 8);
                Line(BootBehaviourKind.TakesOverFunctions, $"Writes over exec's base ({set}{reset.Afresh}), so a reset starts the Amiga afresh{at}");
                return lines;
            }

            if (now.Cool != was.Cool && now.Cool != 0)
                Line(BootBehaviourKind.SurvivesReset,
                    $"Sets CoolCapture, which exec runs at a reset, to {Where(now.Cool)}{by(0x2E)}");
            if (now.Warm != was.Warm && now.Warm != 0)
                Line(BootBehaviourKind.TakesOverInterrupts,
                    $"Sets WarmCapture to {Where(now.Warm)}{by(0x32)}; a Kickstart 1.3 reset does not reach it, as DOS's start does not return");
            if (now.KickMem != was.KickMem && now.KickMem != 0)
                Line(reset.KickIgnored is null ? BootBehaviourKind.SurvivesReset : BootBehaviourKind.StaysInMemory,
                    $"Sets KickMemPtr, the memory exec reserves at a reset, to ${now.KickMem:X6}{by(KickFields)}" +
                    (reset.KickIgnored is null ? "" : ", but a reset ignores it: " + reset.KickIgnored));
            if (now.Tags != was.Tags)
                foreach (var r in residents)
                    Line(r.Why is null ? BootBehaviourKind.SurvivesReset : BootBehaviourKind.StaysInMemory,
                        $"Adds the resident \"{m.ReadString(m.Read32(r.Tag + 14), 64)}\" to KickTagPtr, at {Where(r.Tag)}{by(0x226)}" +
                        (r.Why is null ? "; exec starts it at a reset" + (r.Replaces is not null ? $", in place of Kickstart's own {r.Replaces}" : "") : ", but a reset does not start it: " + r.Why));
            if (now.MaxLoc < was.MaxLoc)
                Line(BootBehaviourKind.StaysInMemory, $"Lowers MaxLocMem, the top of chip memory after a reset, from ${was.MaxLoc:X6} to ${now.MaxLoc:X6}{by(MaxLocMem)}");
            if (now.MaxExt != was.MaxExt)
                Line(BootBehaviourKind.StaysInMemory, $"Sets MaxExtMem, the top of expansion memory after a reset, to ${now.MaxExt:X6}{by(MaxExtMem)}");
            return lines;
        }

        private static string Words(List<string> items) => items.Count == 1 ? items[0]
            : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];

        private (string Text, bool DosStarted) Stopped(SandboxException e) => e.Reason switch
        {
            SandboxStop.Ended when e.Message == "DOS started" => ("Starts DOS", true),
            SandboxStop.Ended => (char.ToUpperInvariant(e.Message[0]) + e.Message[1..], true),
            SandboxStop.Timeout => ($"Still running after {m.InstructionBudget:N0} instructions, at {Where(e.Pc)}" +
                (chips.LastUsed is { } used ? "; the last chip register it used was " + used : ""), false),
            SandboxStop.UnsupportedCall => ($"Stops: it calls {e.Function}, which the sandbox does not " +
                $"provide, from {Caller(e.Pc)}", false),
            SandboxStop.Fault when e.Pc != 0 => ($"Stops at {Where(e.Pc)}: {e.Message}", false),
            _ => ($"Stops: {e.Message}", false)
        };

        private static string Lower(string text) => char.ToLowerInvariant(text[0]) + text[1..];

        /// <summary>A finding, led by the phase it was seen in.</summary>
        private string Phrase(string text) => Join(phase, text);

        private static string Join(string lead, string text) => lead == ""
            ? char.ToUpperInvariant(text[0]) + text[1..] : lead + text;

        private void Add(BootBehaviourKind kind, string text)
        {
            if (!findings.Any(f => f.Kind == kind && f.Text == text)) findings.Add(new BootFinding(kind, text));
        }

        /// <summary>
        /// A write to the vectors, to ExecBase or to a library's or device's jump table, and the
        /// instruction that made it.
        /// </summary>
        private void OnCodeWrite(uint address)
        {
            if (address >= 1024 && (address < watchLow || address >= watchHigh)) return;
            foreach (var (low, high) in watched) if (address >= low && address < high)
            {
                writers[address] = m.Cpu.InstructionPc;
                return;
            }
        }

        private void OnHostCalled(string name, uint returnAddress)
        {
            if (returnAddress < HostStart) lastCaller = returnAddress;
            // The calls made from the bootblock itself while it boots.
            if (booting && returnAddress - buffer <= 1024)
            {
                if (!calls.TryGetValue((int)(returnAddress - buffer), out var names)) calls[(int)(returnAddress - buffer)] = names = new SortedSet<string>();
                names.Add(name);
            }
            if (name == "exec.library SetFunction")
            {
                var library = m.Cpu.A[1];
                var lvo = (int)(short)m.Cpu.A[0];
                setBy[(library, lvo)] = returnAddress;
                return;
            }
            if (name == "exec.library AllocAbs")
            {
                Add(BootBehaviourKind.StaysInMemory, Phrase($"reserves {m.Cpu.D[0]:N0} bytes at ${m.Cpu.A[1]:X6} with AllocAbs, from {Caller(returnAddress)}"));
                return;
            }
            if (name == "exec.library AddLibrary")
            {
                Add(BootBehaviourKind.StaysInMemory, Phrase(
                    $"adds a library \"{m.ReadString(m.Read32(m.Cpu.A[1] + 0x0a), 64)}\", from {Caller(returnAddress)}"));
            }
        }

        private readonly Dictionary<(uint Library, int Lvo), uint> setBy = new();

        /// <summary>What the bootblock has exec add at a reset without calling a function to, and what it calls to.</summary>
        private void OnSystemNote(SystemNote note)
        {
            var text = note.Text;
            var first = note.Function is "AddTask" or "AddPort" or "AddDevice" or "AddResource"
                ? BootBehaviourKind.StaysInMemory : BootBehaviourKind.TakesOverInterrupts;
            var placed = note.Code != 0 && note.Function is not ("AddDevice" or "AddResource")
                ? ", code at " + Where(note.Code) : "";
            Add(first, Phrase($"{text}{placed}, from {Caller(lastCaller)}"));
        }

        private void OnFloppy(FloppyRequest r)
        {
            if ((ushort)(r.Command & 0x7fff) == CommandRead && r.Error == 0)
                reads.Add((r.Data, (uint)r.Offset, (uint)r.Length));
            if ((ushort)(r.Command & 0x7fff) is not (CommandWrite or CommandFormat) || r.Error != 0) return;
            // A write while a clean disk is in is said of that disk, after it has been read back.
            if (phase.StartsWith("While") || phase.StartsWith("After"))
            {
                insertWrites.Add(((uint)r.Offset, (uint)r.Length, lastCaller));
                return;
            }
            var what = (ushort)(r.Command & 0x7fff) == CommandFormat ? "formats" : "writes";
            Add(BootBehaviourKind.WritesToDisk,
                Phrase($"{what} {r.Length:N0} bytes at block {r.Offset / 512} of its own disk, from {Caller(lastCaller)}"));
        }

        // Each place the bootblock read from the disk, and what it put there.
        private readonly List<(uint Address, uint Offset, uint Length)> reads = new();
        private List<(uint Address, byte[] Clean)> cleanSystem = [];

        private void Compare(string prefix, bool toDos, bool afterReset = false)
        {
            foreach (var (name, lib, back, clean) in cleanTables)
            {
                // A library's functions run backwards from its base.
                var names = name switch { "exec.library" => Lvo.Exec, "dos.library" => Lvo.Dos,
                    "timer.device" => Lvo.TimerDevice, _ => name.EndsWith(".device") ? Lvo.Device : Array.Empty<string>() };
                var kind = afterReset ? BootBehaviourKind.SurvivesReset : BootBehaviourKind.TakesOverFunctions;
                var changed = new List<uint>();
                for (uint at = 6; at <= back; at += 6)
                    if (!m.ReadBytes(lib - at, 6).SequenceEqual(clean.AsSpan((int)(back - at), 6))) changed.Add(at);
                if (changed.Count > 8 || changed.Any(at => m.Read16(lib - at) != 0x4ef9))
                    Add(kind, Join(prefix, $"overwrites {name}'s jump table ({changed.Count} of its {back / 6} functions changed){By(lib - back, lib)}"));
                else
                    foreach (var at in changed)
                    {
                        var slot = lib - at;
                        var lvo = -(int)at;
                        // A slot changed through SetFunction is said with the call that did it.
                        var who = setBy.TryGetValue((lib, lvo), out var setter) ? ", with SetFunction from " + Caller(setter) : By(slot, slot + 6);
                        Add(kind, Join(prefix, $"{Lvo.Name(names, lvo)} in {name} now runs {Where(m.Read32(slot + 2))}{who}"));
                    }
            }

            // The 68000's own vectors.
            var vectorKind = afterReset ? BootBehaviourKind.SurvivesReset : BootBehaviourKind.TakesOverInterrupts;
            // The first longword is not a vector; what is at address 4 is ExecBase itself.
            var changedVectors = new List<uint>();
            for (uint vector = 1; vector < 64; vector++)
                if (m.Read32(vector * 4) != BinaryPrimitives.ReadUInt32BigEndian(cleanVectors.AsSpan((int)vector * 4, 4)))
                    changedVectors.Add(vector);
            if (changedVectors.Count > 8)
                Add(vectorKind, Join(prefix, $"overwrites the 68000's vector table ({changedVectors.Count} of its 63 vectors changed){By(4, 0x100)}"));
            else
                foreach (var vector in changedVectors)
                {
                    var what = vector == 1 ? "the ExecBase pointer at address 4" : $"the 68000's {VectorName((int)vector)} vector (${vector * 4:X3})";
                    Add(vectorKind, Join(prefix, $"changes {what} to {Where(m.Read32(vector * 4))}{By(vector * 4, vector * 4 + 4)}"));
                }

            // exec's own interrupt vectors, which a reset starts from.
            var execBase = m.ExecBase;
            var intKind = afterReset ? BootBehaviourKind.SurvivesReset : BootBehaviourKind.TakesOverInterrupts;
            var changedInt = new List<uint>();
            for (uint level = 0; level < 16; level++)
            {
                var entry = m.ReadBytes(execBase + IntVects + level * 4 * 3, 12);
                if (!(m.IntVectorsSet.TryGetValue((int)level, out var set) && entry.SequenceEqual(set))
                    && !entry.SequenceEqual(cleanIntVects.AsSpan((int)level * 12, 12)))
                    changedInt.Add(level);
            }
            if (changedInt.Count > 8)
                Add(intKind, Join(prefix, $"overwrites exec's interrupt vectors ({changedInt.Count} of its 16 changed){By(execBase + IntVects, execBase + IntVectsEnd)}"));
            else
                foreach (var level in changedInt)
                {
                    var at = (uint)(execBase + IntVects + level * 4 * 3);
                    Add(intKind, Join(prefix, $"changes exec's vector for interrupt {level} to code at {Where(m.Read32(at + 4))}{By(at, at + 12)}"));
                }

            if (!afterReset) Copies(toDos);
        }

        /// <summary>
        /// The copies of the bootblock's code that appeared in memory while it ran, and whether each
        /// was read from the disk again.
        /// </summary>
        private void Copies(bool toDos)
        {
            if (!toDos) return;
            ReadOnlySpan<byte> memory = m.Memory;
            // The bootblock as the disk first gave it, and as the boot left it: a copy of either,
            // at whatever length, is this bootblock back out of memory.
            var after = m.ReadBytes(buffer, 1024);
            var whole = new Dictionary<ulong, int>();
            foreach (var copy in new[] { original, after }) for (var offset = 12; offset + 8 <= 1024; offset++)
            {
                var word = BinaryPrimitives.ReadUInt64BigEndian(copy.AsSpan(offset));
                if (word != 0 && !whole.ContainsKey(word)) whole[word] = offset;
            }
            var skip = buffer & ~7u;
            var appeared = new List<(int At, int From, int Length)>();
            // Compare memory against what it was before the boot, 256 bytes at a time, and look
            // for the bootblock's code only in the runs that changed.
            for (var at = 256; at < HostStart; at += 256)
            {
                if (memory.Slice(at, 256).SequenceEqual(before.AsSpan(at, 256))) continue;
                var end = at + 256;
                for (; end < HostStart && !memory.Slice(end, 256).SequenceEqual(before.AsSpan(end, 256)); end += 256) ;
                for (var i = at; i + 8 <= end; i++)
                {
                    if (!whole.TryGetValue(BinaryPrimitives.ReadUInt64BigEndian(memory.Slice(i)), out var from)) continue;
                    if ((uint)i >= skip && (uint)i < skip + 1024) continue;
                    var source = memory.Slice(i, 8).SequenceEqual(original.AsSpan(from, 8)) ? original : after;
                    var copied = 0;
                    while (from + copied < 1024 && i + copied < end && memory[i + copied] == source[from + copied]) copied++;
                    if (appeared.Count > 0 && appeared[^1].At + appeared[^1].Length == i && appeared[^1].From + appeared[^1].Length == from)
                        appeared[^1] = (appeared[^1].At, appeared[^1].From, appeared[^1].Length + copied);
                    else appeared.Add((i, from, copied));
                    i += Math.Max(copied, 1) - 1;
                }
                at = end - 256;
            }
            foreach (var (copyTo, copyFrom, copiedLength) in appeared.Where(f => f.Length >= 32))
            {
                // A copy on the system stack is told apart from one in memory the system or the
                // bootblock allocated, and from one in memory nobody allocated.
                var (stackBottom, stackTop) = (m.Read32(m.ExecBase + SysStkLower), m.Read32(m.ExecBase + SysStkUpper));
                var place = (uint)copyTo >= stackBottom && (uint)copyTo < stackTop ? "the bottom of the system stack"
                    : InSystemBlock((uint)copyTo) ? "memory the system had allocated"
                    : m.BlockOf((uint)copyTo) is not null ? "memory it allocated" : "memory it did not allocate";
                var read = reads.Any(r => (uint)copyTo >= r.Address && (uint)copyTo < r.Address + r.Length);
                var moves = $"+${copyFrom:X3}–+${copyFrom + copiedLength - 1:X3}";
                Add(BootBehaviourKind.StaysInMemory, !read
                    ? $"Copies {copiedLength:N0} bytes of itself ({moves}) to ${copyTo:X6}, {place}"
                    : $"Reads {copiedLength:N0} bytes of its bootblock ({moves}) from the disk again, into ${copyTo:X6}, {place}");
            }
        }

        /// <summary>Whether an address is where exec put something when the sandbox started.</summary>
        private bool InSystemBlock(uint address)
        {
            var block = m.BlockOf(address);
            return block is not null && systemBlocks.Contains(block.Value);
        }

        /// <summary>
        /// The residents a KickTagPtr table lists, following the links from one table to the next.
        /// </summary>
        private IEnumerable<uint> Residents(uint table)
        {
            for (var guard = 0; table != 0 && guard < 1000; guard++)
            {
                var entry = m.Read32(table);
                if (entry == 0) yield break;
                if ((entry & 0x80000000u) != 0) { table = entry & 0x7fffffffu; continue; }
                yield return entry;
                table += 4;
            }
        }

        /// <summary>
        /// What a reset does: the base at address 4 is checked, ColdCapture runs, ExecBase is
        /// checked again, Kickstart's state is put back, the kick lists are checked, and then
        /// CoolCapture and the residents exec would start are run.
        /// </summary>
        private ResetOutcome Reset(uint exec, List<KickResident> residents)
        {
            m.ChangeInterrupts.Clear();
            m.InstructionBudget = HookBudget;
            void Hook(string what, Action run)
            {
                try { run(); }
                catch (SandboxException e) { Add(BootBehaviourKind.SurvivesReset,
                    "At a reset, " + what + " runs and " + Lower(Stopped(e).Text)); }
            }
            var at = m.Read32(4) & 0xFFFFFF;
            var be = BaseDamage(at);
            // A base that no longer checks out makes the reset start the machine afresh.
            if (be is not null) return new ResetOutcome(false, be, false, null);
            if (at != exec) { runEnds.Add($"at a reset, exec would take ${at:X6} as its base, which the sandbox cannot follow"); return new ResetOutcome(false, null, false, null); }
            // ColdCapture runs once, and is cleared before it does.
            var cold = m.Read32(exec + 0x2A);
            var coldRan = cold != 0;
            if (coldRan)
            {
                m.Write32(exec + 0x2A, 0);
                Hook("ColdCapture", () => m.CallReturningThroughA5(cold, cpu =>
                { cpu.SR |= 0x2000; cpu.A[6] = exec; }));
            }
            if (TopsDamage(exec) is { } tops) return new ResetOutcome(false, coldRan ? "after ColdCapture runs, " + tops : tops, coldRan, null);

            // The system's memory, the vectors and ExecBase are put back as Kickstart left them,
            // keeping the kick fields the bootblock set.
            foreach (var (block, clean) in cleanSystem) m.WriteBytes(block, clean);
            m.WriteBytes(0, cleanVectors);
            m.WriteBytes(exec, cleanExecNode);
            var oldTable = m.ReadBytes(exec + KickFields, 12);
            m.WriteBytes(exec + IntVects, cleanExecDynamic);
            m.WriteBytes(exec + KickFields, oldTable);
            m.ResetServerChains();
            // The libraries' and devices' jump tables and bases are Kickstart's again.
            foreach (var (name, lib, back, clean) in cleanTables) m.WriteBytes(lib - back, clean);
            foreach (var (address, clean) in cleanBases) m.WriteBytes(address, clean);
            m.RebuildMemory(systemBlocks);

            // From here on the bootblock's code is found by its bytes rather than by the buffer.
            ran = ranBootblock;
            m.SumExecBase();

            // Exec checks the kick lists' sum before it starts the residents, and reserves the
            // memory KickMemPtr asks for; when either fails, none is started.
            var whyNone = m.SumKickData() != m.Read32(exec + 0x22A) ? "KickCheckSum does not match exec's sum of the kick lists"
                : !m.ReserveKickMemory() ? $"the memory KickMemPtr asks for cannot all be reserved" : null;
            var run = new List<KickResident>();
            if (whyNone is not null) foreach (var r in residents) r.Why = whyNone;
            else
            {
            var kept = new Dictionary<string, KickResident>();
            foreach (var r in residents)
            {
                // Of two of the same name, the higher version, then the higher priority, stays; one
                // of Kickstart 1.3's own names has to beat Kickstart's version and priority.
                var name = m.ReadString(m.Read32(r.Tag + ResidentName), 64) ?? "";
                var version = m.Read8(r.Tag + ResidentVersion);
                var priority = (sbyte)m.Read8(r.Tag + ResidentPri);
                if (kept.TryGetValue(name, out var already))
                {
                    var keptVersion = m.Read8(already.Tag + ResidentVersion);
                    var keptPri = (sbyte)m.Read8(already.Tag + ResidentPri);
                    if (version < keptVersion || version == keptVersion && priority < keptPri)
                    { r.Why = "another resident of the same name takes its place"; continue; }
                    already.Why = "another resident of the same name takes its place";
                    run.Remove(already);
                }
                else if (Kickstart13Residents.TryGetValue(name, out var standard)
                    && (version < Kickstart13Version || version == Kickstart13Version && priority < standard))
                { r.Why = $"Kickstart's own {name} has a higher version or priority and stays"; continue; }
                kept[name] = r;
                r.Replaces = Kickstart13Residents.ContainsKey(name) ? name : null;
                r.Why = (m.Read8(r.Tag + ResidentFlags) & RtfColdStart) == 0 ? "it has no cold-start flag (RTF_COLDSTART), so exec does not start it"
                    : (sbyte)version < 0 ? $"its version byte, {version}, is negative to exec's InitCode, so exec does not start it"
                    : priority <= StrapPriority ? $"its priority, {priority}, puts it after strap, which boots the disk, and DOS's start does not return" : null;
                if (r.Why is null) run.Add(r);
            }
            }

            var cool = m.Read32(exec + 0x2E);
            if (cool != 0) Hook("CoolCapture", () => m.Call(cool, cpu =>
            { cpu.SR |= 0x2000; cpu.A[6] = exec; }));

            // Residents are started from the highest priority down.
            foreach (var r in run.OrderByDescending(r => (sbyte)m.Read8(r.Tag + ResidentPri)))
                Hook("its KickTag resident \"" + m.ReadString(m.Read32(r.Tag + ResidentName), 64) + "\"",
                    () => m.InitResidentAtReset(r.Tag));
            return new ResetOutcome(true, null, coldRan, whyNone);
        }

        private string? BaseDamage(uint at)
        {
            if ((at & 1) != 0) return "address 4 holds an odd address";
            if (at + ExecBaseEnd > HostStart) return "address 4 holds no address exec's base can be at";
            if (at + m.Read32(at + 0x26) != uint.MaxValue) return "ChkBase no longer matches";
            ushort sum = 0;
            for (var i = ExecStatic; i <= ExecStatic + 8 * 6; i += 2) sum += m.Read16((uint)at + i);
            return sum == 0xFFFF ? null : "its ChkSum no longer adds up";
        }

        private string? TopsDamage(uint exec)
        {
            if (m.Read32(exec + LibVersion) != execVersion) return "its version is no longer the ROM's";
            var maxLoc = m.Read32(exec + MaxLocMem);
            if (maxLoc < 0x40000 || maxLoc > chipTop) return "MaxLocMem is outside chip memory";
            var maxExt = m.Read32(exec + MaxExtMem);
            if (maxExt != 0 && (maxExt > 0xDC0000 || maxExt < 0xC40000 || (maxExt & 0x3FFFF) != 0))
                return "MaxExtMem is not where expansion memory can end";
            return null;
        }

        /// <summary>
        /// Puts a clean disk in through trackdisk.device, at the block 0 read exec makes of one,
        /// and the block 880 read it makes of an AmigaDOS one, with the disk-change interrupts and
        /// Kickstart's vertical blank interrupt running before them. What the bootblock put on the
        /// disk, or any block of it that comes back different, is read off it afterwards.
        /// </summary>
        private void InsertCleanDisk(bool afterReset)
        {
            var prefix = afterReset ? "After a reset, it " : "";
            insertWrites.Clear();
            var cleanDisk = CleanDisk();
            m.InsertDisk(cleanDisk, 160);
            m.InstructionBudget = HookBudget;
            var execBase = m.ExecBase;
            var moved = false;
            // Each read goes through exec's DoIO.
            try
            {
            foreach (var interrupt in m.ChangeInterrupts.ToList()) RunInterrupt(interrupt);
            for (var i = 0; i < Frames; i++) RunVerticalBlank();
            var io = m.OpenFloppyRequest();
            var buffer = m.Allocate(1024, chip: true);
            foreach (var (offset, expects) in afterReset
                ? new (uint Offset, uint Expects)[] { (0, 1024), (0, 512), (450560, 512) }
                : new (uint Offset, uint Expects)[] { (0, 512), (450560, 512) })
            {
                m.Write16(io + 0x1C, CommandRead);
                m.Write32(io + 0x24, expects);
                m.Write32(io + 0x28, buffer);
                m.Write32(io + 0x2C, offset);
                m.CallLibrary(execBase, -456, cpu => cpu.A[1] = io);
                // A read of block 0 that gives something other than what is on the disk.
                if (offset == 0 && m.Floppy is { } back
                    && !m.ReadBytes(buffer, (int)expects).SequenceEqual(back.AsSpan(0, (int)expects))) moved = true;
            }
            }
            catch (SandboxException e) { runEnds.Add((afterReset ? "after a reset, " : "") +
                "while a disk is put in, it " + Lower(Stopped(e).Text)); }
            var disk = m.Floppy ?? cleanDisk;

            // What the write of it put there, against what trackdisk was given.
            if (!disk.AsSpan(0, 1024).SequenceEqual(cleanDisk.AsSpan(0, 1024)))
            {
                var same = 0;
                for (var i = 12; i < 1024; i++) if (disk[i] == original[i]) same++;
                var strays = insertWrites.FirstOrDefault(x => x.Offset < 1024);
                var from = strays.Length > 0 ? ", from " + Caller(strays.Caller) : "";
                Add(BootBehaviourKind.CopiesItself, same == 1012
                    ? Join(prefix, "writes its own bootblock onto a clean disk put in the drive" + from)
                    : Join(prefix, $"writes a bootblock onto a clean disk put in the drive, not byte for byte its own ({same:N0} of its 1,012 code bytes the same){from}"));
                if (moved) Add(BootBehaviourKind.CopiesItself, Join(afterReset ? "After a reset, " : "", "reading that disk's bootblock then gives something other than what is on the disk"));
            }
            // Writes elsewhere on the clean disk.
            foreach (var (offset, length, caller) in insertWrites.Where(w => w.Offset >= 1024))
                Add(BootBehaviourKind.CopiesItself, Join(prefix, $"also writes {length:N0} bytes at block {offset / 512} of the clean disk, from {Caller(caller)}"));
        }

        /// <summary>
        /// Runs exec's vertical blank interrupt, entry 5 of its interrupt vectors, with the entry's
        /// data in A1, 32 in D1 and the custom chips in A0.
        /// </summary>
        private void RunVerticalBlank()
        {
            var vector = m.ExecBase + IntVects + 12 * 5;
            var code = m.Read32(vector + 4);
            m.Call(code, cpu =>
            {
                cpu.SR |= 0x2000;
                cpu.D[1] = 32;
                cpu.A[0] = CustomChips;
                cpu.A[1] = m.Read32(vector);
                cpu.A[5] = code;
                cpu.A[6] = m.ExecBase;
            });
        }

        /// <summary>What a handler a bootblock put in the interrupt vectors does at an interrupt.</summary>
        private void RunInterrupt(uint interrupt)
        {
            var code = m.Read32(interrupt + InterruptCode);
            if (code == 0) return;
            m.Call(code, cpu =>
            {
                cpu.SR |= 0x2000;
                cpu.A[0] = CustomChips;
                cpu.A[1] = m.Read32(interrupt + InterruptData);
                cpu.A[5] = code;
                cpu.A[6] = m.ExecBase;
            });
        }

        /// <summary>Where an address is in the bootblock, or else where it is.</summary>
        private string Where(uint address)
        {
            address &= 0xFFFFFF;
            uint buffer = this.buffer;
            // Until the reset, an address in the buffer is the bootblock's own.
            if (ran is null && address >= buffer && address < buffer + 1024) return $"bootblock +${address - buffer:X3}";
            if (m.HostRoutineName(address) is { } routine) return "the system's own " + routine;
            if (address + 8 <= HostStart)
            {
                // Elsewhere, eight bytes that match the bootblock's code are a copy of it.
                var word = m.ReadBytes(address, 8);
                foreach (var code in new[] { original, ran ?? m.ReadBytes(buffer, 1024) })
                {
                    var at = code.AsSpan(12).IndexOf(word);
                    if (at >= 0 && word.Any(b => b != 0)) return $"bootblock +${at + 12:X3} (its copy at ${address:X6})";
                }
                foreach (var r in reads) if (address >= r.Address && address < r.Address + r.Length) return $"code read from the disk (disk byte ${r.Offset + (address - r.Address):X})";
            }
            return $"${address:X6}";
        }

        /// <summary>
        /// Where the call that returns to an address was made, read off the instruction before it:
        /// a jsr or bsr of two, four or six bytes.
        /// </summary>
        private string Caller(uint ret)
        {
            ret &= 0xFFFFFF;
            if (ret < 6 || ret >= HostStart) return Where(ret);
            var last = m.Read16(ret - 2);       // jsr (an), bsr.s
            var before = m.Read16(ret - 4);     // jsr d16(an), jsr abs.w, bsr.w
            var further = m.Read16(ret - 6);    // jsr abs.l
            var at = (before & 0xFFF8) == 0x4EA8 || before == 0x4EB8 || before == 0x6100 ? ret - 4
                   : (last & 0xFFF8) == 0x4E90 || (last & 0xFF00) == 0x6100 && (last & 0xFF) != 0 ? ret - 2
                   : further == 0x4EB9 ? ret - 6 : 0;
            return at == 0 ? "the code returning to " + Where(ret) : Where(at);
        }

        /// <summary>The name of a 68000 exception vector.</summary>
        private static string VectorName(int vector) => vector switch
        {
            2 => "bus error", 3 => "address error", 4 => "illegal instruction",
            5 => "division by zero", 6 => "CHK", 7 => "TRAPV", 8 => "privilege violation",
            9 => "trace", 10 => "line 1010", 11 => "line 1111", 24 => "spurious interrupt",
            >= 25 and <= 31 => $"level {vector - 24} interrupt",
            >= 32 and <= 47 => $"TRAP #{vector - 32}",
            _ => $"exception {vector}"
        };

        private string By(uint start, uint end)
        {
            for (var at = start; at < end; at++)
                if (writers.TryGetValue(at, out var writer)) return ", by the instruction at " + Where(writer);
            return "";
        }

        private string By(uint field) => By(field, field + 4);
    }
}
