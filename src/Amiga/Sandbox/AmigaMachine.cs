using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using MediaAnalyzer.Amiga.Hunks;
using MediaAnalyzer.Emulation.M68k;

namespace MediaAnalyzer.Amiga.Sandbox
{
    // The machine. Everything the CPU reads or writes is here.
    public sealed class AmigaMachine : IBus
    {
        // trackdisk.device requests (IOExtTD) and their commands.
        /// <summary>The end of chip memory: exec's MaxLocMem.</summary>
        private const uint ChipEnd = 0x200000;
        /// <summary>
        /// Byte offsets into a trackdisk request: IotdCount holds the disk-change count the request
        /// was opened with, and IoExtTdSize is the whole request, which OpenFloppyRequest also
        /// writes into the request's header.
        /// </summary>
        private const uint IoActual = 32;
        private const uint IoLength = 36;
        private const uint IoData = 40;
        private const uint IoOffset = 44;
        private const uint IotdCount = 48;
        private const uint IoExtTdSize = 56;

        /// <summary>
        /// Command numbers as read from the request's IoCommand word; TrackdiskBeginIO masks off
        /// TdfExtCom before matching them, so an extended command is served by the same case as its
        /// plain form.
        /// </summary>
        private const ushort CmdReset = 1;
        private const ushort CmdRead = 2;
        private const ushort CmdWrite = 3;
        private const ushort CmdUpdate = 4;
        private const ushort CmdClear = 5;
        private const ushort CmdStop = 6;
        private const ushort CmdStart = 7;
        private const ushort CmdFlush = 8;
        private const ushort TdMotor = 9;
        private const ushort TdSeek = 10;
        private const ushort TdFormat = 11;
        private const ushort TdRemove = 12;
        private const ushort TdChangeNum = 13;
        private const ushort TdChangeState = 14;
        private const ushort TdProtStatus = 15;
        private const ushort TdRawRead = 16;
        private const ushort TdRawWrite = 17;
        private const ushort TdGetDriveType = 18;
        private const ushort TdGetNumTracks = 19;
        private const ushort TdAddChangeInt = 20;
        private const ushort TdRemChangeInt = 21;
        /// <summary>
        /// Bit 15 of a command: when it is set, BeginIO first refuses the request with
        /// TdErrDiskChanged if the request's IotdCount is below changeCount, that is, if a disk was
        /// inserted after the request was opened.
        /// </summary>
        private const ushort TdfExtCom = 0x8000;

        /// <summary>
        /// These codes are stored in the request's IoError byte as signed bytes; DoIO, WaitIO and
        /// OpenDevice sign-extend them back, so -4 reaches the caller as $FFFFFFFC.
        /// </summary>
        private const sbyte IoErrBadLength = -4;
        private const sbyte IoErrBadAddress = -5;
        private const sbyte TdErrDiskChanged = 29;
        /// <summary>
        /// The drive type that TD_GETDRIVETYPE answers.
        /// </summary>
        private const uint Drive3_5 = 1;

        /// <summary>
        /// Offsets into exec's base, public so that callers can read or patch the same fields.
        /// ChkBase and ChkSum take part in SumExecBase, and KickMemPtr and KickTagPtr hold the
        /// lists that SumKickData and ReserveKickMemory walk.
        /// </summary>
        public const uint ExecChkBase = 38;
        public const uint ExecColdCapture = 42;
        public const uint ExecCoolCapture = 46;
        public const uint ExecWarmCapture = 50;
        public const uint ExecMaxExtMem = 78;
        public const uint ExecChkSum = 82;
        public const uint ExecResModules = 300;
        public const uint ExecKickMemPtr = 546;
        public const uint ExecKickTagPtr = 550;
        public const uint ExecKickCheckSum = 554;

        // MemList and MemHeader.
        private const uint MlNumEntries = 14;
        /// <summary>
        /// A MemList's entries start at MlMe and are MemEntrySize bytes each: an address long, then
        /// a length long.
        /// </summary>
        private const uint MlMe = 16;
        private const uint MemEntrySize = 8;
        /// <summary>
        /// MemHeader offsets, used only for the one header that PrepareForBoot adds to exec's
        /// memory list.
        /// </summary>
        private const uint MhAttributes = 14;
        private const uint MhLower = 20;
        private const uint MhUpper = 24;
        private const uint MhFree = 28;
        private const uint MemHeaderSize = 32;
        private const byte NtMemory = 10;
        private const uint MemfChip = 2;

        // The resident structure (RomTag).
        private const uint ResidentMatchTag = 2;
        /// <summary>
        /// Resident offsets. ResidentMatchTag must hold the structure's own address before
        /// FindResidentInSegments accepts a match word as a resident.
        /// </summary>
        private const uint ResidentEndSkip = 6;
        private const uint ResidentVersion = 11;
        private const uint ResidentName = 14;
        private const uint ResidentIdString = 18;
        private const uint ResidentSize = 26;
        private const ushort RtcMatchWord = 0x4afc;

        /// <summary>
        /// A private copy of the inserted disk. Writes and formats through trackdisk.device change
        /// this copy and never the array the caller passed in.
        /// </summary>
        private byte[]? floppy;
        /// <summary>
        /// The unit structure that trackdisk.device hands out. It is allocated on the first
        /// successful open and shared by every later open.
        /// </summary>
        private uint trackdiskUnit;
        private const uint TdUnitSize = 256;
        /// <summary>
        /// The answer to TD_GETNUMTRACKS, taken as given and not checked against the disk's size.
        /// </summary>
        private int floppyTracks;
        /// <summary>
        /// Raised by each InsertDisk. Requests record it when they are opened, extended commands
        /// compare against it, and TD_CHANGENUM reports it.
        /// </summary>
        private int changeCount;
        /// <summary>
        /// Only reported and replaced by TD_MOTOR; nothing else reads it.
        /// </summary>
        private bool motorOn;

        /// <summary>
        /// The interrupt vectors start at this offset in exec's base, IntVectorSize bytes each:
        /// vector n sits at ExecBase + 84 + n*12, so vector 5 is at ExecBase + 144.
        /// </summary>
        public const uint ExecIntVects = 84;
        private const uint IntVectorSize = 12;
        private const uint IvData = 0;
        private const uint IvCode = 4;
        private const uint IvNode = 8;

        // Where each chain's list heads and the chain runner live, as
        // BuildInterrupts makes them.
        private const uint ServerListSize = 22;
        /// <summary>
        /// One block holding a ServerListSize-byte list for each ServerChains entry, in the same
        /// order. BuildInterrupts allocates it once and ResetServerChains rewrites it.
        /// </summary>
        private uint serverLists;
        private uint serverChainRunner;

        /// <summary>
        /// OpenStrapRequest's block holds ExecBase in its first long, the trackdisk request at
        /// StrapRequest and the message port at StrapPort.
        /// </summary>
        private const uint StrapBlockSize = 126; // MP_SIZEOF + IOSTD_SIZE
        private const uint StrapRequest = 44; // MP_SIZEOF
        private const uint StrapPort = 92; // inside it

        /// <summary>
        /// Read8, Read16 and Write8 mask addresses to 24 bits, so every address indexes this 16 MB.
        /// Allocations come from HeapStart to HeapEnd, host routines are numbered from HostStart,
        /// and addresses from SentinelBase up are the return addresses that Call plants.
        /// </summary>
        private const uint MemorySize = 0x1000000;
        private const uint HeapStart = 0x1000;
        private const uint HeapEnd = 0xf00000;
        private const uint HostStart = 0xf80000;
        private const uint HostEnd = 0xffff00;
        private const uint SentinelBase = 0xffff00;

        /// <summary>
        /// Set by a host routine that has moved PC itself (Exception, Supervisor, SuperState,
        /// UserState). RunHostRoutine clears it before each routine and does the rts-style return
        /// only when it stays clear.
        /// </summary>
        private bool flowChanged;

        /// <summary>
        /// The number of Calls under way. Each Call takes its own sentinel, SentinelBase + depth*2,
        /// so an inner call's loop does not stop on an outer call's return address.
        /// </summary>
        private int callDepth;

        // Where the code is running, for a write into a program's code to be
        // reported as the program rewriting code — rather than as the host
        // setting up memory.
        private bool executingCode;

        // Messages, IO requests and ports.
        private const uint MnReplyPort = 14;
        /// <summary>
        /// IsData and IsCode are where an Interrupt structure holds the value passed in a1 and the
        /// address its code is called at.
        /// </summary>
        private const uint IoDevice = 20;
        private const uint IoUnit = 24;
        private const uint IoCommand = 28;
        private const uint IoFlags = 30;
        private const uint IoError = 31;
        private const uint TrTime = 32;
        private const uint MpFlags = 14;
        private const uint MpSigBit = 15;
        private const uint MpSigTask = 16;
        private const uint MpMsgList = 20;
        private const uint IsData = 14;
        private const uint IsCode = 18;
        /// <summary>
        /// IOF_QUICK in IoFlags. If it is still set after BeginIO, the request finished without a
        /// reply; if it is cleared, the request is replied to. CheckIO, DoIO and WaitIO read it
        /// that way.
        /// </summary>
        private const byte IofQuick = 1;
        private const byte NtMessage = 5;
        private const byte NtReplyMsg = 7;
        /// <summary>
        /// The low two bits of a port's MpFlags choose what ReplyMsg does after queueing a reply.
        /// PaSignal signals the port's task; PaSoftInt calls the Interrupt whose address the port
        /// keeps in MpSigTask.
        /// </summary>
        private const byte PaSignal = 0;
        private const byte PaSoftInt = 1;
        private const sbyte IoErrOpenFail = -1;
        private const sbyte IoErrAborted = -2;
        private const sbyte IoErrNoCmd = -3;

        // timer.device.
        private const ushort TrAddRequest = 9;
        private const ushort TrGetSysTime = 10;
        private const ushort TrSetSysTime = 11;
        /// <summary>
        /// Added to the instruction-driven clock. TR_SETSYSTIME shifts it so the clock reads the
        /// time asked for, and WaitIO grows it so that a timer request has come due by the time the
        /// wait returns.
        /// </summary>
        private long clockOffsetMicroseconds;
        /// <summary>
        /// The clock advances one microsecond per executed instruction, whatever the instruction.
        /// ReadEClock turns the same count into EClockFrequency ticks per second.
        /// </summary>
        private const double InstructionsPerSecond = 1e6;
        private const uint EClockFrequency = 709379;

        // dos.library.
        private uint ioErr;
        /// <summary>
        /// The current directory as a lock BPTR, or 0 for none. CurrentDir swaps it, and Resolve
        /// turns it back into a path by shifting it left two bits.
        /// </summary>
        private uint currentDir;
        /// <summary>
        /// DOSTRUE has all bits set. The dos functions here return it for success and 0 for
        /// failure, except Read, Write and Seek, which fail with -1.
        /// </summary>
        private const uint DosTrue = 0xffffffff;
        /// <summary>
        /// Every open mode other than ModeNewFile opens a file for reading. The seek modes are -1,
        /// 0 and 1.
        /// </summary>
        private const int ModeNewFile = 1006;
        private const int OffsetBeginning = -1;
        private const int OffsetCurrent = 0;
        private const int OffsetEnd = 1;
        private const uint ErrorFileNotObject = 121;
        private const uint ErrorObjectNotFound = 205;
        private const uint ErrorInvalidLock = 211;
        private const uint ErrorObjectWrongType = 212;
        private const uint ErrorWriteProtected = 214;
        private const uint ErrorSeekError = 219;
        private const uint ErrorNoMoreEntries = 232;
        /// <summary>
        /// Sizes of the blocks that DosLock, DosOpen and FillFileInfo use. A handle's memory stays
        /// zeroed, because its state lives in the handles dictionary.
        /// </summary>
        private const uint FileLockSize = 20;
        private const uint FileHandleSize = 44;
        private const uint FileInfoBlockSize = 260;
        /// <summary>
        /// The DirEntryType values FillFileInfo writes: positive for a directory, negative for a
        /// file.
        /// </summary>
        private const int StUserDir = 2;
        private const int StFile = -3;

        // exec's nodes, lists, libraries and tasks.
        private const uint NodeSucc = 0;
        private const uint NodePred = 4;
        private const uint NodeType = 8;
        private const uint NodePri = 9;
        private const uint NodeName = 10;
        private const uint ListHead = 0;
        private const uint ListTail = 4;
        private const uint ListTailPred = 8;
        private const uint LibFlags = 14;
        private const uint LibNegSize = 16;
        private const uint LibPosSize = 18;
        private const uint LibVersion = 20;
        private const uint LibRevision = 22;
        private const uint LibIdString = 24;
        private const uint LibSum = 28;
        private const uint LibOpenCnt = 32;
        private const uint ExecSoftVer = 34;
        private const uint ExecSysStkUpper = 54;
        private const uint ExecSysStkLower = 58;
        private const uint ExecMaxLocMem = 62;
        private const uint ExecThisTask = 276;
        private const uint ExecIdNestCnt = 294;
        private const uint ExecTdNestCnt = 295;
        private const uint ExecAttnFlags = 296;
        private const uint ExecMemList = 322;
        private const uint ExecResourceList = 336;
        private const uint ExecDeviceList = 350;
        private const uint ExecIntrList = 364;
        private const uint ExecLibList = 378;
        private const uint ExecPortList = 392;
        private const uint ExecTaskReady = 406;
        private const uint ExecTaskWait = 420;
        private const uint ExecVBlankFrequency = 530;
        private const uint ExecPowerSupplyFrequency = 531;
        private const uint ExecSemaphoreList = 532;
        private const uint ExecEClockFrequency = 568;
        private const uint ExecBaseSize = 632;
        private const uint TaskState = 15;
        private const uint TaskSigAlloc = 18;
        private const uint TaskSigRecvd = 26;
        private const uint TaskTrapAlloc = 34;
        private const uint TaskTrapCode = 50;
        private const uint TaskSpReg = 54;
        private const uint TaskSpLower = 58;
        private const uint TaskSpUpper = 62;
        private const uint TaskMemEntry = 74;
        private const uint ProcessMsgPort = 92;
        private const uint ProcessSize = 228;
        private const uint ResidentFlags = 10;
        private const uint ResidentType = 12;
        private const uint ResidentInit = 22;
        private const byte NtDevice = 3;
        private const byte NtMsgPort = 4;
        private const byte NtFreeMsg = 6;
        private const byte NtLibrary = 9;
        private const byte NtProcess = 13;
        /// <summary>
        /// LibfChanged makes SumLibrary store a new checksum instead of checking it; LibfSumUsed
        /// makes a mismatch an alert.
        /// </summary>
        private const byte LibfSumUsed = 4;
        private const byte LibfChanged = 2;
        /// <summary>
        /// RTF_AUTOINIT: the resident's init points at a table that InitResident hands to
        /// MakeLibrary, instead of at code to call.
        /// </summary>
        private const byte RtfAutoInit = 128;
        /// <summary>
        /// AllocMem honours only MemfClear among these. AvailMem reads MemfLargest and MemfTotal,
        /// and TypeOfMem reports MemfPublic | MemfFast for heap memory.
        /// </summary>
        private const uint MemfClear = 0x10000;
        private const uint MemfLargest = 0x20000;
        private const uint MemfTotal = 0x80000;
        private const uint MemfPublic = 1;
        private const uint MemfFast = 4;

        /// <summary>
        /// The host routine every task gets as its trap handler. Exception also falls back to it
        /// when the task's trap code is 0.
        /// </summary>
        private uint defaultTrapCode;

        /// <summary>
        /// The bound on the list and table walks that check it. Reaching it is reported as a list
        /// that never ends; the kick-data walks and FindResident simply stop instead.
        /// </summary>
        private const int MaxSteps = 10000;

        /// <summary>
        /// Told of every trackdisk BeginIO after it has been served, with the bytes written for
        /// writes and formats. TD_ADDCHANGEINT is reported while it is left pending.
        /// </summary>
        public Action<FloppyRequest>? FloppyAccess { get; set; }

        /// <summary>
        /// Receives a note for each system call worth reporting, such as an interrupt server, port,
        /// device or task being added, with the code address involved or 0.
        /// </summary>
        public Action<SystemNote>? SystemNotes { get; set; }

        // The entry point of dos.library's resident, which boot code reaches
        // through exec.
        public uint DosInit { get; private set; }

        /// <summary>
        /// Turns the system the constructor built into the one a boot block meets. It has to run
        /// before OpenStrapRequest or OpenFloppyRequest, because until then trackdisk.device's Open
        /// refuses every unit; tracks is what TD_GETNUMTRACKS will answer.
        /// </summary>
        public void PrepareForBoot(byte[] disk, int tracks)
        {
            floppy = (byte[])disk.Clone();
            floppyTracks = tracks;

            // trackdisk.device serves the inserted disk from now on; dos.library
            // is taken off the library list, so boot code has to find it as a
            // resident and start it.
            uint device = FindName(ExecBase + ExecDeviceList, "trackdisk.device");

            // Replacing these slots changes the jump table's longs, so its stored checksum no
            // longer matches. Resum stores a new checksum once all three are in place.
            Provide(device, -6, "trackdisk.device OpenLib", TrackdiskOpen);
            Provide(device, -30, "trackdisk.device BeginIO", TrackdiskBeginIO);
            Provide(device, -36, "trackdisk.device AbortIO", TrackdiskAbortIO);
            Resum(device);

            // Unlinking dos.library means FindName on the library list no longer finds it, so boot
            // code has to reach it through FindResident, whose resident's init is DosInit.
            Remove(DosBase);

            // Kickstart's chip memory, for anything asking what memory there is.
            uint first = Allocate(MemHeaderSize);
            Write8(first + NodeType, NtMemory);
            Write32(first + NodeName, AllocString("chip memory"));
            Write16(first + MhAttributes, (ushort)(MemfChip | MemfPublic));
            Write32(first + MhLower, HeapStart);
            Write32(first + MhUpper, HeapEnd);
            // MhFree is the heap's free total at this moment; it is not kept up to date as memory
            // is allocated later.
            Write32(first + MhFree, heap.TotalFree);
            Enqueue(ExecBase + ExecMemList, first);

            // Kickstart's libraries beyond the ones the boot code starts on.
            AddRomModule("expansion.library", NtLibrary,
                ExecLibList, RomVectors, [], posSize: 128);
            // Both of these modules get RomVectors tables. Open and Close work, Expunge and the
            // reserved slot return 0, and calling any other slot stops the run as unsupported.
            AddRomModule("graphics.library", NtLibrary,
                ExecLibList, RomVectors, [], posSize: 512);

            // Starting dos.library is where a boot ends: everything the boot
            // code did is done by then.
            DosInit = HostRoutine("dos.library init", () =>
            {
                // Reaching dos.library's init throws an Ended stop, which unwinds the Calls in
                // progress and ends the boot run.
                throw new SandboxException(SandboxStop.Ended,
                    "DOS started");
            });

            // dos.library's resident structure, the way Kickstart holds it.
            uint residentTag = Allocate(ResidentSize);

            // The match tag points at the structure itself and EndSkip points just past it. The
            // flags byte stays 0 from the cleared allocation, so InitResident calls Init, here
            // DosInit, as code rather than as an auto-init table.
            Write16(residentTag, RtcMatchWord);
            Write32(residentTag + ResidentMatchTag, residentTag);
            Write32(residentTag + ResidentEndSkip, residentTag + ResidentSize);
            Write8(residentTag + ResidentVersion, 40);
            Write8(residentTag + ResidentType, NtLibrary);
            Write32(residentTag + ResidentName, AllocString("dos.library"));
            Write32(residentTag + ResidentIdString, AllocString("dos 40.3 (sandbox)\r\n"));
            Write32(residentTag + ResidentInit, DosInit);

            // A resident list of one entry followed by the zero that ends it. FindResident also
            // follows entries with bit 31 set as links to another list.
            uint resList = Allocate(8);
            Write32(resList, residentTag); // the resident, then none
            Write32(resList + 4, 0);

            Write32(ExecBase + ExecResModules, resList);

            // Replaces the FindResident slot that BuildSystem filled with a routine returning 0,
            // so lookups now go through the list written above.
            Provide(ExecBase, -96, "exec.library FindResident", () =>
            {
                Cpu.D[0] = FindResident(
                    ReadString(Cpu.A[1]) ?? "");
            });
            // Has to come before SetIntVector and AddIntServer are used, because those rely on the
            // vectors' IvData, which BuildInterrupts points at each chain's list.
            BuildInterrupts();

            Provide(ExecBase, -162, "exec.library SetIntVector", () =>
            {
                // Only the low word of d0 counts as the interrupt number.
                int number = (int)Cpu.D[0] & 0xffff;
                uint vector = ExecBase + ExecIntVects + (uint)number * IntVectorSize;
                uint newServer = Cpu.A[1];
                uint previous = Read32(vector + IvNode);

                Write32(vector + IvNode, newServer);
                // Clearing a vector (a1 = 0) stores -1 as both its data and its code.
                Write32(vector + IvData, newServer != 0 ?
                    Read32(newServer + IsData) : 0xffffffff);
                Write32(vector + IvCode, newServer != 0 ?
                    Read32(newServer + IsCode) : 0xffffffff);

                // The vector's twelve bytes as they now stand are kept for the report;
                // ResetServerChains clears these records.
                IntVectorsSet[number] = ReadBytes(vector, (int)IntVectorSize);
                // The previous Interrupt pointer is returned in d0.
                Cpu.D[0] = previous;

                Note("SetIntVector",
                    "sets the handler for " + InterruptName(number),
                    newServer != 0 ? Read32(newServer + IsCode) : 0);
            });
            Provide(ExecBase, -168, "exec.library AddIntServer", () =>
            {
                int number = (int)Cpu.D[0] & 0xffff;

                // The vector's IvData holds the chain's list, so the server is enqueued by its
                // node priority onto the list that RunServerChain walks; this holds for the
                // numbers listed in ServerChains.
                Enqueue(Read32(ExecBase + ExecIntVects + (uint)number * IntVectorSize), Cpu.A[1]);

                Note("AddIntServer",
                    "adds an interrupt server for " + InterruptName(number),
                    Read32(Cpu.A[1] + IsCode));
            });
            // Unlinks the node from whatever list it is on; the list itself is not checked.
            Provide(ExecBase, -174, "exec.library RemIntServer", () => Remove(Cpu.A[1]));
            // Cause is only noted: the interrupt's code is never called here.
            Provide(ExecBase, -180, "exec.library Cause", () =>
            {
                Note("Cause",
                    "causes a software interrupt (not run here)",
                    Read32(Cpu.A[1] + IsCode));
            });

            // The task is noted but never run or put on a task list, and d0 returns the task
            // pointer.
            Provide(ExecBase, -282, "exec.library AddTask", () =>
            {
                Note("AddTask",
                    "starts a task \"" + ReadString(Read32(Cpu.A[1] + NodeName)) + "\" (not run here)",
                    Cpu.A[2]);

                Cpu.D[0] = Cpu.A[1];
            });

            // The port's message list is reset before the port is enqueued, so any messages it
            // held are forgotten; FindPort can then find the port by name.
            Provide(ExecBase, -354, "exec.library AddPort", () =>
            {
                NewList(Cpu.A[1] + MpMsgList);
                Enqueue(ExecBase + ExecPortList, Cpu.A[1]);

                Note("AddPort", "adds a public message port \"" +
                    ReadString(Read32(Cpu.A[1] + NodeName)) + "\"", 0);
            });
            Provide(ExecBase, -360, "exec.library RemPort", () => Remove(Cpu.A[1]));
            Provide(ExecBase, -390, "exec.library FindPort", () =>
            {
                Cpu.D[0] = FindName(ExecBase + ExecPortList, ReadString(Cpu.A[1]) ?? "");
            });

            // AddDevice and AddResource only enqueue the node. No Open or init routine of the
            // device is called.
            Provide(ExecBase, -432, "exec.library AddDevice", () =>
            {
                Enqueue(ExecBase + ExecDeviceList, Cpu.A[1]);

                Note("AddDevice", "adds a device \"" +
                    ReadString(Read32(Cpu.A[1] + NodeName)) + "\"", Cpu.A[1]);
            });

            Provide(ExecBase, -486, "exec.library AddResource", () =>
            {
                Enqueue(ExecBase + ExecResourceList, Cpu.A[1]);

                Note("AddResource", "adds a resource \"" +
                    ReadString(Read32(Cpu.A[1] + NodeName)) + "\"", Cpu.A[1]);
            });

            Provide(ExecBase, -612, "exec.library SumKickData", () =>
            {
                Cpu.D[0] = SumKickData();
            });
            // A reboot ends the run the same way DosInit does, as an Ended stop.
            Provide(ExecBase, -726, "exec.library ColdReboot", () =>
            {
                throw new SandboxException(SandboxStop.Ended,
                    "reboots the machine (ColdReboot)");
            });

            // Resum follows all the Provide calls above so that one new checksum covers every
            // replaced slot. SumExecBase then rewrites ChkBase and ChkSum over the finished base.
            Resum(ExecBase);
            SumExecBase();
        }

        /// <summary>
        /// Sets up the chained interrupts' lists and vectors once; ResetServerChains holds the part
        /// that can be repeated. Vector 2's code is pointed at a host routine that does nothing.
        /// </summary>
        private void BuildInterrupts()
        {
            // The chain runner installed for each chained interrupt.
            serverChainRunner = HostRoutine("interrupt server chain",
                RunServerChain);

            // Software interrupts are dispatched by a routine that does nothing.
            uint softDispatch = HostRoutine("software interrupt dispatcher", () => { });

            // 22 bytes per chain, a list at the start and three words at offsets 14, 16 and 18, so
            // 110 bytes for the five chains.
            serverLists = Allocate(ServerListSize * (uint)ServerChains.Length);

            ResetServerChains();

            Write32(ExecBase + ExecIntVects + 2 * IntVectorSize + IvCode, softDispatch);
        }

        // Starts the interrupt servers again: empty lists, the chain runner at
        // each chained vector, and no SetIntVector handler recorded.
        public void ResetServerChains()
        {
            for (int i = 0; i < ServerChains.Length; i++)
            {
                (int number, ushort mask) = ServerChains[i];
                uint list = serverLists + (uint)i * ServerListSize;

                // The list itself, written empty.
                WriteBytes(list, new byte[ServerListSize]);
                // The block was zeroed just before, and NewList relinks it as empty. Servers added
                // before a reset drop off the chain but are not freed.
                NewList(list);

                // Three words follow the list: the interrupt's bit (1 << number), the same bit
                // with bit 15 set, and the chain's mask. For number 5 these are $0020, $8020 and
                // $0020.
                Write16(list + 14, (ushort)(1 << number));
                Write16(list + 16, (ushort)(1 << number | 0x8000));
                Write16(list + 18, mask);

                uint vector = ExecBase + ExecIntVects + (uint)number * IntVectorSize;

                // RunServerChain takes its list from a1, so it relies on being called with this
                // data in a1.
                Write32(vector + IvData, list);
                Write32(vector + IvCode, serverChainRunner);
            }

            // After clearing, only vectors set after this reset are reported.
            IntVectorsSet.Clear();
        }

        // Runs one chain's servers, in the order they are on it: each is
        // called in turn, stopping at the first that returns with the zero
        // flag clear.
        private void RunServerChain()
        {
            // The list comes from a1, where the vector's data puts it.
            uint list = Cpu.A[1];
            int steps = 0;

            // The walk starts at the list's first node and ends at the tail, whose successor is 0.
            // An empty list's head points straight at the tail, so no server is called.
            for (uint node = Read32(list); Read32(node) != 0; node = Read32(node))
            {
                if (steps++ == MaxSteps)
                {
                    throw Endless("the interrupt server chain at $" + list.ToString("X6"));
                }

                // A server is called with its data in a1 and its code in a5.
                uint data = Read32(node + IsData);
                uint code = Read32(node + IsCode);

                // Each server runs as a nested Call, so its register changes are discarded apart
                // from the returned copy.
                Registers result = Call(code, c =>
                {
                    c.A[1] = data;
                    c.A[5] = code;
                });

                // The SR tested is the copy that Call returned, because Call restores the caller's
                // own SR; bit 2 is the Z flag.
                if ((result.Sr & 4) == 0)
                {
                    break;
                }
            }
        }

        // Kickstart's check over exec's own base: ChkBase holds the complement
        // of ExecBase, and ChkSum makes the words from SoftVer on sum to zero.
        public void SumExecBase()
        {
            // ChkBase sits at offset 38, inside the range summed below (34 up to 82), so it has to
            // be written before the sum is taken.
            Write32(ExecBase + ExecChkBase, ~ExecBase);

            // A 16-bit wrapping sum over the words from SoftVer up to, but not including, ChkSum;
            // the word stored is its complement, so words summing to $1234 store $EDCB.
            ushort sum = 0;

            for (uint i = ExecSoftVer; i < ExecChkSum; i += 2)
            {
                sum += Read16(ExecBase + i);
            }

            Write16(ExecBase + ExecChkSum, (ushort)~sum);
        }

        // exec's SumKickData: the sum over the KickMemPtr lists and the
        // KickTagPtr entries, taken as if neither pointer had been set.
        public uint SumKickData()
        {
            // Both pointers are read first, zeroed while the sum is taken and written back before
            // returning, so exec's base ends up unchanged.
            uint memPtr = Read32(ExecBase + ExecKickMemPtr);
            uint tagPtr = Read32(ExecBase + ExecKickTagPtr);

            Write32(ExecBase + ExecKickMemPtr, 0);
            Write32(ExecBase + ExecKickTagPtr, 0);

            // The sum starts at $FFFFFFFF and adds 32-bit longs, wrapping.
            uint check = 0xffffffff;

            // Each MemList's first long links to the next one; 0 ends the chain.
            for (uint cluster = memPtr, steps = 0; cluster != 0 && steps < MaxSteps;
                cluster = Read32(cluster), steps++)
            {
                // A MemList counts as its 16-byte header (a node, then the entry count) plus two
                // longs per entry, so a list with 3 entries adds 10 longs.
                uint longs = (uint)Read16(cluster + MlNumEntries) * 2 + 4;

                for (uint i = 0; i < longs; i++)
                {
                    check += Read32(cluster + i * 4);
                }
            }

            // The tag list holds resident pointers. 0 ends it, and an entry with bit 31 set is a
            // link whose low 31 bits give the next place to read; links are not added to the sum.
            for (uint p = tagPtr, steps = 0; p != 0 && steps < MaxSteps; steps++)
            {
                uint entry = Read32(p);

                if (entry == 0)
                {
                    break;
                }

                if ((entry & 0x80000000) != 0) // a branch to another point on the list
                {
                    p = entry & 0x7fffffff;
                }
                else
                {
                    check += entry;
                    p += 4;
                }
            }

            Write32(ExecBase + ExecKickMemPtr, memPtr);
            Write32(ExecBase + ExecKickTagPtr, tagPtr);

            return check;
        }

        // Keeps only the given blocks of memory allocated.
        public void RebuildMemory(IReadOnlySet<(uint address, uint size)> system)
        {
            heap.KeepOnly(system);
        }

        // Claims the memory the KickMemPtr lists name; false when one of the
        // claims cannot be honoured.
        public bool ReserveKickMemory()
        {
            // Each entry holds a location long, then a length long, which are passed to AllocAbs
            // as length then location. The first failed claim stops the walk, and claims already
            // made stay allocated.
            for (uint cluster = Read32(ExecBase + ExecKickMemPtr), steps = 0; cluster != 0 && steps < MaxSteps;
                cluster = Read32(cluster), steps++)
            {
                int count = Read16(cluster + MlNumEntries);

                for (int i = 0; i < count; i++)
                {
                    uint claim = cluster + MlMe + (uint)i * MemEntrySize;

                    if (AllocAbs(Read32(claim + 4), Read32(claim)) == 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        // Starts a resident the way a reset does, without checking its match word.
        public void InitResidentAtReset(uint resident)
        {
            // The match word is not checked, and the resident's init gets a seglist of 0.
            InitResident(resident, 0, matchWord: false);
        }

        /// <summary>
        /// Counts as a disk change: requests opened before it fail their extended commands with
        /// TdErrDiskChanged, while requests opened after it record the new count. The interrupts in
        /// ChangeInterrupts are not called.
        /// </summary>
        public void InsertDisk(byte[] disk, int tracks)
        {
            floppy = (byte[])disk.Clone();
            floppyTracks = tracks;
            changeCount++;
        }

        // What is in the disk drive now, if anything.
        public byte[]? Floppy => floppy;

        // The boot block's parameters, the way a disk's boot code is given them:
        // a block holding ExecBase, with a message port and the trackdisk.device
        // request it reads the disk with.
        public (uint block, uint request) OpenStrapRequest()
        {
            // The block is cleared on allocation and ExecBase is stored in its first long; the
            // request and the port live inside the same block at StrapRequest and StrapPort.
            uint block = Allocate(StrapBlockSize);

            Write32(block, ExecBase);

            return (block, OpenFloppyRequest(block + StrapPort, block + StrapRequest));
        }

        // An open trackdisk.device request, for the boot code's own checks and
        // reads of the inserted disk.
        public uint OpenFloppyRequest()
        {
            // A separate 34-byte port and a full-size request, each allocated cleared; neither is
            // freed here.
            return OpenFloppyRequest(Allocate(34), Allocate(IoExtTdSize));
        }

        private uint OpenFloppyRequest(uint port, uint io)
        {
            // The port signals the running task with signal 31, and its flags stay 0 (PaSignal),
            // so a reply to the request sets bit 31 in ThisTask's received signals.
            Write8(port + NodeType, NtMsgPort);
            Write8(port + MpSigBit, 31);
            Write32(port + MpSigTask, ThisTask);
            NewList(port + MpMsgList);

            Write8(io + NodeType, NtMessage);
            Write32(io + MnReplyPort, port);
            // The request's size is stored at offset 18 before the device is opened.
            Write16(io + 18, (ushort)IoExtTdSize);

            uint name = AllocString("trackdisk.device");

            // OpenDevice finds trackdisk.device by name and calls its Open. That succeeds only for
            // unit 0, with a disk in the drive, after PrepareForBoot has put TrackdiskOpen in the
            // table; otherwise this throws.
            if (OpenDevice(name, 0, io, 0) != 0)
            {
                throw new SandboxException(SandboxStop.Fault,
                    "trackdisk.device unit 0 did not open");
            }

            // Recording the current change count lets extended commands on this request work until
            // the next InsertDisk.
            Write32(io + IotdCount, (uint)changeCount);

            return io;
        }

        public uint FindModule(string name)
        {
            // Libraries are searched first, so a library and a device with the same name resolve
            // to the library.
            uint found = FindName(ExecBase + ExecLibList, name);

            return found != 0 ? found : FindName(ExecBase + ExecDeviceList, name);
        }

        /// <summary>
        /// Walks the library list, then the device list, yielding each node's name, address and
        /// LibNegSize. A list longer than MaxSteps nodes stops with a fault.
        /// </summary>
        public IEnumerable<(string Name, uint Base, uint Back)> Modules()
        {
            foreach (uint list in new[] { ExecLibList, ExecDeviceList })
            {
                int steps = 0;

                // The node != 0 test covers a list whose head long is 0.
                for (uint node = Read32(ExecBase + list); node != 0 && Read32(node) != 0; node = Read32(node))
                {
                    if (steps++ == MaxSteps)
                    {
                        throw Endless(ListName(ExecBase + list));
                    }

                    // Back is the jump table's size in bytes, so the table spans from Base - Back
                    // up to Base.
                    yield return (ReadString(Read32(node + NodeName)) ?? "", node, Read16(node + LibNegSize));
                }
            }
        }

        // The block of allocated memory holding an address, if it is in any.
        public (uint Address, uint Length)? BlockOf(uint address) => heap.BlockOf(address);

        // Every block of allocated memory.
        public IEnumerable<(uint Address, uint Length)> UsedBlocks => heap.UsedBlocks;

        // Whether a jump to this address would run a piece of host code rather
        // than read machine code.
        public bool IsHostRoutine(uint address) => hostRoutines.ContainsKey(address & 0xffffff);

        // What the host call at this address runs, named for a report the way a
        // library function is ("AddPort" rather than its address).
        public string? HostRoutineName(uint address)
        {
            // The address is masked to 24 bits first, as the CPU's addresses are, so $00F80000 and
            // $FFF80000 name the same routine.
            return hostRoutines.TryGetValue(address & 0xffffff, out var routine)
                ? routine.Name : null;
        }

        /// <summary>
        /// Points a jump table slot at a new host routine. The old routine stays registered but is
        /// no longer reached through the table, and the caller has to Resum the library afterwards.
        /// </summary>
        private void Provide(uint lib, int offset, string name, Action run)
        {
            WriteJump(lib + (uint)offset, HostRoutine(name, run));
        }

        // Takes a library's checksum again after its jump table has changed.
        private void Resum(uint lib)
        {
            // Setting LibfChanged makes SumLibrary store the new sum instead of comparing it.
            Write8(lib + LibFlags, (byte)(Read8(lib + LibFlags) | LibfChanged));
            SumLibrary(lib);
        }

        private void Note(string function, string text, uint code)
        {
            SystemNotes?.Invoke(new SystemNote(function, text, code));
        }

        /// <summary>
        /// Names the interrupt numbers that SetIntVector and AddIntServer are given, for notes; any
        /// other number is named by its value.
        /// </summary>
        private static string InterruptName(int number) => number switch
        {
            0 => "the serial port's transmit buffer",
            1 => "disk DMA done",
            2 => "software interrupts",
            3 => "CIA-A and the expansion ports (PORTS)",
            4 => "the copper",
            5 => "the vertical blank",
            6 => "the blitter",
            >= 7 and <= 10 => $"audio channel {number - 7}",
            11 => "the serial port's receive buffer",
            12 => "the disk sync",
            13 => "CIA-B and the expansion ports (EXTER)",
            14 => "the master interrupt",
            _ => $"interrupt {number}"
        };

        /// <summary>
        /// Walks exec's resident list: 0 ends it, bit 31 marks a link, and other entries are
        /// residents compared by their exact name. Returns 0 when no name matches or after MaxSteps
        /// entries.
        /// </summary>
        private uint FindResident(string name)
        {
            uint residentList = Read32(ExecBase + ExecResModules);

            for (int steps = 0; residentList != 0 && steps < MaxSteps; steps++)
            {
                uint resident = Read32(residentList);

                if (resident == 0)
                {
                    return 0;
                }

                if ((resident & 0x80000000) != 0)
                {
                    residentList = resident & 0x7fffffff;
                }
                else
                {
                    if (ReadString(Read32(resident + ResidentName)) == name)
                    {
                        return resident;
                    }

                    residentList += 4;
                }
            }

            return 0;
        }

        /// <summary>
        /// trackdisk.device's Open, reached through CallLibrary with the device base in a6, the
        /// unit in d0 and the request in a1.
        /// </summary>
        private void TrackdiskOpen()
        {
            uint io = Cpu.A[1];

            // Only unit 0, and only with a disk in it.
            if (Cpu.D[0] != 0 || floppy == null)
            {
                // On failure IoDevice is cleared, so a later CloseDevice on this request does
                // nothing.
                Write8(io + IoError, unchecked((byte)IoErrOpenFail));
                Write32(io + IoDevice, 0);
                return;
            }

            // The open count lives in the device's own base, which is in a6.
            Write16(Cpu.A[6] + LibOpenCnt, (ushort)(Read16(Cpu.A[6] + LibOpenCnt) + 1));
            trackdiskUnit = trackdiskUnit != 0 ? trackdiskUnit : Allocate(TdUnitSize);
            Write32(io + IoUnit, trackdiskUnit);
            Write8(io + IoError, 0);
        }

        private void TrackdiskAbortIO()
        {
            uint io = Cpu.A[1];

            // Only a change-interrupt registration can be aborted. The request's IoData, which for
            // TD_ADDCHANGEINT is the Interrupt, is looked up in ChangeInterrupts; if found, the
            // request is marked aborted and replied. Any other request is left alone.
            if (ChangeInterrupts.Remove(Read32(io + IoData)))
            {
                Write8(io + IoError, unchecked((byte)IoErrAborted));
                ReplyMsg(io);
            }

            Cpu.D[0] = 0;
        }

        /// <summary>
        /// Serves a request on the spot against the floppy copy, then either replies or leaves the
        /// request quick. Every command completes before returning, except a plain TD_ADDCHANGEINT.
        /// </summary>
        private void TrackdiskBeginIO()
        {
            uint io = Cpu.A[1];
            ushort command = Read16(io + IoCommand);
            uint offset = Read32(io + IoOffset);
            uint length = Read32(io + IoLength);
            uint data = Read32(io + IoData);

            // IoError is cleared first and then rewritten with the final error after the switch.
            Write8(io + IoError, 0);

            byte[]? written = null;
            sbyte error = 0;

            // An extended command on a request opened before the last InsertDisk is refused
            // without running: a request opened at count 0 gets error 29 once one disk has been
            // inserted (count 1).
            if ((command & TdfExtCom) != 0 && Read32(io + IotdCount) < (uint)changeCount)
            {
                error = TdErrDiskChanged;
            }
            else
            {
                switch ((ushort)(command & ~TdfExtCom))
                {
                    case CmdReset:
                    case CmdUpdate:
                    case CmdClear:
                    case CmdStop:
                    case CmdStart:
                    case CmdFlush:
                    case TdSeek:
                        break;

                    case CmdRead:
                    case CmdWrite:
                    case TdFormat:
                        // The address test comes before the length test. On a 901120-byte image,
                        // offset 1024 with length 1024 passes, offset 100 gives IoErrBadAddress,
                        // and offset 0 with length 100 gives IoErrBadLength.
                        if (floppy == null || offset % 512 != 0 || (ulong)offset + length > (ulong)floppy.Length)
                        {
                            error = IoErrBadAddress;
                            break;
                        }

                        if (length % 512 != 0)
                        {
                            error = IoErrBadLength;
                            break;
                        }

                        if ((command & ~TdfExtCom) == CmdRead)
                        {
                            // A read copies straight into RAM through WriteBytes, so it is not
                            // reported to CodeWrite and never reaches the chipset. It stops the
                            // run if it would run into the host's addresses.
                            WriteBytes(data, floppy.AsSpan((int)offset, (int)length));
                            Write32(io + IoActual, length);
                            break;
                        }

                        // Writes and formats take the bytes from memory and overwrite the floppy
                        // copy; the same array is passed to FloppyAccess.
                        written = ReadBytes(data, (int)length);
                        written.CopyTo(floppy, (int)offset);
                        Write32(io + IoActual, length);
                        break;

                    case TdMotor:
                        // TD_MOTOR answers with the previous motor state, then turns the motor on
                        // for a nonzero length and off for zero.
                        Write32(io + IoActual, motorOn ? 1u : 0u);
                        motorOn = length != 0;
                        break;

                    case TdChangeNum:
                        Write32(io + IoActual, (uint)changeCount);
                        break;

                    case TdChangeState:
                        // 0 means a disk is in the drive.
                        Write32(io + IoActual, floppy == null ? 1u : 0u);
                        break;

                    // TD_PROTSTATUS answers 0.
                    case TdProtStatus:
                        Write32(io + IoActual, 0);
                        break;

                    case TdGetDriveType:
                        Write32(io + IoActual, Drive3_5);
                        break;

                    case TdGetNumTracks:
                        Write32(io + IoActual, (uint)floppyTracks);
                        break;

                    // TD_REMOVE and TD_ADDCHANGEINT both record the Interrupt in IoData. This
                    // class never calls it, and InsertDisk does not either.
                    case TdRemove:
                    case TdAddChangeInt:
                        ChangeInterrupts.Add(data);

                        Note(command == TdRemove ? "TD_REMOVE" : "TD_ADDCHANGEINT",
                            "adds a disk-change interrupt", Read32(data + IsCode));

                        if (command != TdAddChangeInt)
                        {
                            break;
                        }

                        // TD_ADDCHANGEINT stays pending until it is aborted.
                        Write8(io + IoFlags, (byte)(Read8(io + IoFlags) & ~IofQuick));
                        // With IOF_QUICK cleared and the node left a plain message, CheckIO
                        // returns 0 for this request until TrackdiskAbortIO replies to it.
                        Write8(io + NodeType, NtMessage);

                        FloppyAccess?.Invoke(new FloppyRequest(command, offset, length, data, null, 0));
                        return;

                    // Removes the entry by the Interrupt pointer in IoData, not by the request.
                    case TdRemChangeInt:
                        ChangeInterrupts.Remove(data);
                        break;

                    // Raw track access is not served; these and unknown commands end with
                    // IoErrNoCmd.
                    case TdRawRead:
                    case TdRawWrite:
                    default:
                        error = IoErrNoCmd;
                        break;
                }
            }

            // The signed error is stored as a byte: 29 stays 29 and -4 becomes $FC.
            Write8(io + IoError, (byte)error);

            FloppyAccess?.Invoke(new FloppyRequest(command, offset, length, data, written, error));

            ushort plain = (ushort)(command & ~TdfExtCom);

            // The status queries may complete quickly; everything else replies.
            if (!(plain is TdChangeNum or TdChangeState or TdProtStatus or TdGetDriveType or TdGetNumTracks))
            {
                // Clearing IOF_QUICK makes CompleteIO reply to the port, where DoIO's WaitIO then
                // finds the reply. A status query keeps the caller's flag, so a DoIO of one
                // finishes with no reply.
                Write8(io + IoFlags, (byte)(Read8(io + IoFlags) & ~IofQuick));
            }

            // Replies only when IOF_QUICK is clear.
            CompleteIO(io);
        }

        /// <summary>
        /// Created in the constructor with this machine as its bus.
        /// </summary>
        public Cpu68000 Cpu { get; }

        /// <summary>
        /// Receives a line per host routine call, with its arguments and d0 on return, plus the
        /// indented notes from TraceNote. No line is built while it is null.
        /// </summary>
        public Action<string>? Trace { get; set; }

        // Every write into memory made while machine code runs, by address.
        public Action<uint>? CodeWrite { get; set; }

        // Every call of a routine of the host, by name and the return address
        // it was called with.
        public Action<string, uint>? HostCalled { get; set; }

        // The custom chips, when one has been attached.
        public IChipset? Chipset { get; set; }

        // The interrupt vectors a program has set with SetIntVector, by number.
        public Dictionary<int, byte[]> IntVectorsSet { get; } = [];

        // The disk-change interrupts that the program has asked trackdisk.device
        // to tell it about.
        public List<uint> ChangeInterrupts { get; } = [];

        /// <summary>
        /// The whole 24-bit address space as one array, so a masked address indexes it directly;
        /// chip registers are diverted only while a Chipset is attached.
        /// </summary>
        private readonly byte[] ram = new byte[MemorySize];
        /// <summary>
        /// Hands out memory between HeapStart and HeapEnd, both for the host's own structures
        /// through Allocate and for programs through AllocMem and AllocAbs.
        /// </summary>
        private readonly Heap heap = new(HeapStart, HeapEnd);
        /// <summary>
        /// Host routines by address, with the name used for counting, tracing and reports.
        /// </summary>
        private readonly Dictionary<uint, (string Name, Action Run)> hostRoutines = [];
        /// <summary>
        /// The next free host address; each routine takes two bytes.
        /// </summary>
        private uint nextHostAddress = HostStart;

        // Loading a program does not count against this: only what it does
        // once it is running.
        public long InstructionBudget { get; set; } = 200_000_000;

        // How many times each host routine was called, by name.
        public Dictionary<string, int> SystemCalls { get; } = [];

        // The recoverable alerts a program raised.
        public List<uint> Alerts { get; } = [];

        // FreeMem calls given a size that is not the block's, or an address
        // that is not one of the allocations.
        public List<string> MemoryWarnings { get; } = [];

        // The outstanding timer requests, by address, with the clock time each
        // one is set to complete at, in microseconds.
        private readonly Dictionary<uint, long> timerRequests = [];

        /// <summary>
        /// The host's time when the machine was built. The Amiga clock is this plus the
        /// instructions executed, so it does not follow the host's clock afterwards.
        /// </summary>
        private readonly DateTime clockStart = DateTime.Now;

        // The files dos.library serves, by Amiga path.
        private readonly Dictionary<string, (byte[] Contents, DateTime Date)> files =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Open locks by byte address (the BPTR shifted left two bits), with the path each one
        /// names.
        /// </summary>
        private readonly Dictionary<uint, string> locks = [];

        /// <summary>
        /// Open file handles by byte address, with the path and the read position.
        /// </summary>
        private readonly Dictionary<uint, (string Path, int Position)> handles = [];

        /// <summary>
        /// The CPU treats any address from HostStart up as host code and hands it to
        /// RunHostRoutine. BuildSystem then lays out exec and the rest, so code can be run through
        /// Call as soon as the constructor returns.
        /// </summary>
        public AmigaMachine()
        {
            Cpu = new Cpu68000(this)
            {
                IsHostAddress = a => a >= HostStart
            };

            Cpu.HostCall = RunHostRoutine;

            BuildSystem();
        }

        // Memory as the CPU sees it: the chip registers go to the custom chips
        // when one has been attached, everything else to plain RAM.
        public byte Read8(uint address)
        {
            // The mask drops the top byte of a 32-bit pointer.
            address &= 0xffffff;

            IChipset? chipset = Chipset;

            return chipset != null && IsChipset(address) ?
                chipset.Read8(address)
            :
                ram[address];
        }

        public ushort Read16(uint address)
        {
            address &= 0xffffff;

            if (Chipset != null && IsChipset(address))
            {
                // Through the chipset a word is read as two byte accesses, high byte first.
                return (ushort)(Read8(address) << 8 | Read8(address + 1));
            }

            // The second byte's address wraps to 0 after $FFFFFF.
            return (ushort)((ram[address] << 8) | ram[address + 1 & 0xffffff]);
        }

        // The CIAs and the custom chip registers.
        public static bool IsChipset(uint address) =>
            address is >= 0xbfd000 and < 0xbff000 or >= 0xdff000 and < 0xe00000;

        /// <summary>
        /// Big-endian: the word at the lower address is the high half.
        /// </summary>
        public uint Read32(uint address) => (uint)(Read16(address) << 16) | Read16(address + 2);

        public void Write8(uint address, byte value)
        {
            address &= 0xffffff;

            // Any write into the host area, whether routines or sentinels, stops the run, so code
            // cannot overwrite what jumps into the host lead to.
            if (address >= HostStart)
            {
                throw new SandboxException(SandboxStop.Fault,
                    $"write to the host's address ${address:X6} at ${Cpu.InstructionPc:X6}");
            }

            // Writes are reported only while machine code runs under Call; host routines clear
            // executingCode, so their writes are not reported.
            if (executingCode)
            {
                CodeWrite?.Invoke(address);
            }

            IChipset? chipset = Chipset;

            if (chipset != null && IsChipset(address))
            {
                chipset.Write8(address, value);
            }
            else
            {
                ram[address] = value;
            }
        }

        // Big-endian, two byte writes.
        public void Write16(uint address, ushort value)
        {
            Write8(address, (byte)(value >> 8));
            Write8(address + 1, (byte)value);
        }

        public void Write32(uint address, uint value)
        {
            Write16(address, (ushort)(value >> 16));
            Write16(address + 2, (ushort)value);
        }

        // For copying things in, which never touches the chipset.
        public void WriteBytes(uint address, ReadOnlySpan<byte> bytes)
        {
            // Copies straight into RAM, bypassing Write8: no chipset, no CodeWrite report and no
            // address masking. Only the upper bound is checked, and a block ending exactly at
            // HostStart is allowed.
            if (address + (ulong)bytes.Length > HostStart)
            {
                throw new SandboxException(SandboxStop.Fault,
                    $"block of {bytes.Length} bytes at ${address:X6} reaches the host's addresses");
            }

            bytes.CopyTo(ram.AsSpan((int)address));
        }

        // All of memory, for searching for something.
        public ReadOnlySpan<byte> Memory => ram;

        /// <summary>
        /// The start is masked but the count is not, so a span running past the end of RAM throws
        /// from AsSpan.
        /// </summary>
        public byte[] ReadBytes(uint address, int count) => ram.AsSpan((int)address & 0xffffff, count).ToArray();

        /// <summary>
        /// Reads bytes until a zero or until max bytes, each byte taken as one character. It
        /// returns null only for address 0, and an empty string when the first byte is zero.
        /// </summary>
        public string? ReadString(uint address, int max = 4096)
        {
            if (address == 0)
            {
                return null;
            }

            StringBuilder text = new();

            for (int i = 0; i < max; i++)
            {
                byte b = Read8(address + (uint)i);

                if (b == 0)
                {
                    break;
                }

                text.Append((char)b);
            }

            return text.ToString();
        }

        // Copies the string into memory and returns its address, with a zero byte
        // on the end the way the strings exec stores are.
        public uint AllocString(string text)
        {
            // Latin-1 keeps one byte per character; the block is not cleared, because every byte
            // is written.
            byte[] bytes = Encoding.Latin1.GetBytes(text + "\0");

            uint address = Allocate((uint)bytes.Length, clear: false);
            WriteBytes(address, bytes);
            return address;
        }

        /// <summary>Allocates a block, below the end of chip memory (MaxLocMem) when <paramref name="chip"/> is set.</summary>
        public uint Allocate(uint size, bool clear = true, bool chip = false)
        {
            // With chip set, the heap is asked for a block below ChipEnd; otherwise any free block
            // will do.
            uint address = heap.Allocate(size, chip ? ChipEnd : uint.MaxValue);

            if (address == 0)
            {
                throw new SandboxException(SandboxStop.OutOfMemory, $"no free block of {size} bytes");
            }

            if (clear)
            {
                // The cleared length is rounded up to a multiple of 8, so a 13-byte block clears
                // 16 bytes.
                Array.Clear(ram, (int)address, (int)((size + 7) & ~7u));
            }

            return address;
        }

        /// <summary>
        /// A mismatch is recorded in MemoryWarnings rather than stopping the run.
        /// </summary>
        public void Free(uint address, uint size)
        {
            if (!heap.Free(address, size))
            {
                MemoryWarnings.Add($"FreeMem(${address:X6}, {size}) does not match an allocation");
            }
        }

        // A block of host code, at an address no memory block has, so that a jump
        // into it calls the routine rather than failing.
        private uint HostRoutine(string name, Action run)
        {
            // An address is refused once the next one would reach SentinelBase, so routines never
            // overlap the sentinels that Call uses.
            uint address = nextHostAddress;
            nextHostAddress += 2;

            if (nextHostAddress >= SentinelBase)
            {
                throw new InvalidOperationException("out of host routine addresses");
            }

            hostRoutines[address] = (name, run);

            return address;
        }

        /// <summary>
        /// Runs the routine registered at pc. Unless the routine moved PC itself, it then returns
        /// to the address on top of the stack with flags set from d0, as a jsr to a subroutine
        /// ending in rts would.
        /// </summary>
        private bool RunHostRoutine(uint pc)
        {
            // A host address with no routine lies where an Amiga keeps its ROM, so the jump is
            // reported as a fault at that PC.
            if (!hostRoutines.TryGetValue(pc, out var routine))
            {
                throw new SandboxException(SandboxStop.Fault,
                    $"jump to ${pc:X6}, where an Amiga has its Kickstart ROM, which the sandbox does not have")
                {
                    Pc = pc
                };
            }

            CountCall(routine.Name);

            // The return address is read before the routine runs, because some routines pop it.
            HostCalled?.Invoke(routine.Name, Read32(Cpu.A[7]));

            flowChanged = false;

            var trace = Trace;
            string? offered = trace == null ? null
                : $"{routine.Name}(D0=${Cpu.D[0]:X8} D1=${Cpu.D[1]:X8}{AsName(Cpu.D[1])} D2=${Cpu.D[2]:X8} " +
                  $"A0=${Cpu.A[0]:X8}{AsName(Cpu.A[0])} A1=${Cpu.A[1]:X8}{AsName(Cpu.A[1])}) " +
                  $"return ${Read32(Cpu.A[7]):X6}";

            // The routine's own writes are made as the host, so CodeWrite is silenced for them;
            // finally restores the flag even when the routine throws.
            bool wasExecuting = executingCode;

            executingCode = false;

            try
            {
                routine.Run();
            }
            finally
            {
                executingCode = wasExecuting;
            }

            if (trace != null)
            {
                trace(offered + $" -> D0=${Cpu.D[0]:X8}");
            }

            if (!flowChanged)
            {
                // Return the way a jsr-ed subroutine returns, with the flags
                // set from d0.
                uint d0 = Cpu.D[0];

                // X is kept, N follows bit 31 of d0, Z is set when d0 is 0, and V and C are
                // cleared. For example, d0 = 0 sets Z, so a following beq branches, while d0 =
                // $80000000 sets N.
                Cpu.Ccr =
                (byte)((Cpu.Ccr & 0x10) |
                    (d0 >= 0x80000000 ? 8 : 0) |
                    (d0 == 0 ? 4 : 0));

                // Pops the return address that the jsr pushed.
                Cpu.PC = Cpu.Pop32();
            }

            return true;
        }

        private void CountCall(string name)
        {
            SystemCalls[name] = SystemCalls.TryGetValue(name, out int count) ? count + 1 : 1;
        }

        private void TraceNote(string note)
        {
            Trace?.Invoke("    " + note);
        }

        private void FlowChanged() => flowChanged = true;

        public Registers Call(uint address, Action<Cpu68000> setup) => Call(address, setup, false);

        // For routines that return by jumping to the address in a5 rather
        // than by rts.
        public Registers CallReturningThroughA5(uint address, Action<Cpu68000> setup)
            => Call(address, setup, true);

        // Runs machine code until it returns to a sentinel address, then puts
        // the CPU back the way it was.
        private Registers Call(uint address, Action<Cpu68000> setup, bool returnInA5)
        {
            // Saves every register, runs the code as a subroutine whose return address is a
            // sentinel, and restores the registers in finally whatever happens. Changes to memory
            // are kept.
            Cpu68000 cpu = Cpu;

            uint[] savedD = (uint[])cpu.D.Clone();
            uint[] savedA = (uint[])cpu.A.Clone();
            uint savedPc = cpu.PC;
            uint savedUsp = cpu.Usp;
            uint savedSsp = cpu.Ssp;
            ushort savedSr = cpu.SR;

            // Depth 0 returns to SentinelBase, depth 1 to SentinelBase + 2, and so on; the loop
            // below ends as soon as PC equals this call's sentinel.
            uint sentinel = SentinelBase + (uint)(callDepth * 2);
            callDepth++;

            bool wasExecuting = executingCode;
            executingCode = true;

            try
            {
                // setup runs first, so the sentinel is pushed on whatever stack setup left in a7.
                setup(cpu);

                if (returnInA5)
                {
                    // Routines that return with a jump through a5 get the sentinel in a5 instead
                    // of on the stack.
                    cpu.A[5] = sentinel;
                }
                else
                {
                    cpu.Push32(sentinel);
                }

                cpu.PC = address;

                // The budget is counted from this call's start. A nested call gets its own limit,
                // and its instructions also count against the outer call's limit.
                long limit = cpu.InstructionsExecuted + InstructionBudget;

                while (cpu.PC != sentinel)
                {
                    try
                    {
                        cpu.Step();
                    }
                    catch (CpuFaultException fault)
                    {
                        // CPU faults become Fault stops carrying the address of the faulting
                        // instruction.
                        throw new SandboxException(SandboxStop.Fault, fault.Message)
                        {
                            Pc = cpu.InstructionPc
                        };
                    }

                    if (cpu.InstructionsExecuted > limit)
                    {
                        throw new SandboxException(SandboxStop.Timeout,
                            $"no return after {InstructionBudget:N0} instructions, at ${cpu.PC:X6}")
                        {
                            Pc = cpu.PC
                        };
                    }
                }

                // Copies of d0-d7, a0-a7 and SR are taken before the registers are put back.
                return new Registers((uint[])cpu.D.Clone(), (uint[])cpu.A.Clone(), cpu.SR);
            }
            finally
            {
                executingCode = wasExecuting;
                callDepth--;

                cpu.SR = savedSr;
                cpu.Usp = savedUsp;
                cpu.Ssp = savedSsp;
                Array.Copy(savedD, cpu.D, 8);
                Array.Copy(savedA, cpu.A, 8);
                cpu.PC = savedPc;
            }
        }

        // Calls a library function through its jump table, with the base in a6.
        public Registers CallLibrary(uint libraryBase, int offset, Action<Cpu68000> setup)
        {
            // a6 is set after setup, so setup cannot change the base the function sees. The offset
            // is the slot's negative distance below the base; -6 is Open.
            return Call(libraryBase + (uint)offset, cpu =>
            {
                setup(cpu);
                cpu.A[6] = libraryBase;
            });
        }

        private uint OpenDevice(uint name, uint unit, uint ioRequest, uint flags)
        {
            // Finds the device by name, stores it in the request, then calls the device's own Open
            // at -6 with the unit in d0, the flags in d1 and the request in a1. The result is the
            // sign-extended IoError: 0 for success, $FFFFFFFF for no such device or a refused
            // open.
            uint device = FindName(ExecBase + ExecDeviceList, ReadString(name) ?? "");

            if (device == 0)
            {
                Write8(ioRequest + IoError, unchecked((byte)IoErrOpenFail));
                return unchecked((uint)IoErrOpenFail);
            }

            // IoDevice is set before Open is called; an Open that refuses clears it again.
            Write32(ioRequest + IoDevice, device);

            CallLibrary(device, -6, c =>
            {
                c.D[0] = unit;
                c.D[1] = flags;
                c.A[1] = ioRequest;
            });

            return (uint)(sbyte)Read8(ioRequest + IoError);
        }

        private void CloseDevice(uint ioRequest)
        {
            uint device = Read32(ioRequest + IoDevice);

            if (device != 0)
            {
                // Close is the slot at -12, called with the request in a1.
                CallLibrary(device, -12, c =>
                {
                    c.A[1] = ioRequest;
                });
            }
        }

        /// <summary>
        /// Builds an Open for a device. Refusing sets IoErrOpenFail and clears IoDevice; accepting
        /// counts the open in the device base and stores d0 as the unit without checking it.
        /// </summary>
        private Action DeviceOpen(bool accept)
        {
            return () =>
            {
                uint io = Cpu.A[1];

                if (!accept)
                {
                    Write8(io + IoError, unchecked((byte)IoErrOpenFail));
                    Write32(io + IoDevice, 0);
                    return;
                }

                Write16(Cpu.A[6] + LibOpenCnt, (ushort)(Read16(Cpu.A[6] + LibOpenCnt) + 1));
                Write32(io + IoUnit, Cpu.D[0]);
                Write8(io + IoError, 0);
            };
        }

        /// <summary>
        /// Decrements the open count, leaves IoDevice as -1 and returns 0.
        /// </summary>
        private Action DeviceClose()
        {
            return () =>
            {
                Write16(Cpu.A[6] + LibOpenCnt, (ushort)(Read16(Cpu.A[6] + LibOpenCnt) - 1));
                Write32(Cpu.A[1] + IoDevice, 0xffffffff);
                Cpu.D[0] = 0;
            };
        }

        /// <summary>
        /// trackdisk.device starts out refusing every open; PrepareForBoot replaces its Open,
        /// BeginIO and AbortIO.
        /// </summary>
        private Dictionary<int, Action> TrackdiskFunctions()
        {
            return new Dictionary<int, Action>
            {
                [-6] = DeviceOpen(false),
                [-12] = DeviceClose()
            };
        }

        /// <summary>
        /// timer.device opens any unit. Its time functions work on timevals in memory, going
        /// through microseconds with ReadTimeval and WriteTimeval.
        /// </summary>
        private Dictionary<int, Action> TimerFunctions()
        {
            return new Dictionary<int, Action>
            {
                [-6] = DeviceOpen(true),
                [-12] = DeviceClose(),
                [-30] = TimerBeginIO,
                [-36] = TimerAbortIO,
                [-42] = () => WriteTimeval(Cpu.A[0], ReadTimeval(Cpu.A[0]) + ReadTimeval(Cpu.A[1])), // AddTime
                [-48] = () => WriteTimeval(Cpu.A[0], ReadTimeval(Cpu.A[0]) - ReadTimeval(Cpu.A[1])), // SubTime
                [-54] = () => Cpu.D[0] = (uint)CompareTime(Cpu.A[0], Cpu.A[1]), // CmpTime
                [-60] = ReadEClock,
                [-66] = () => WriteTimeval(Cpu.A[0], SystemTime()) // GetSysTime
            };
        }

        // The time on the Amiga's clock, in microseconds since 1978, running
        // with the instructions executed.
        private long SystemTime()
        {
            // DateTime ticks are 100 ns, hence the division by 10. After 3,500,000 instructions
            // the clock reads clockStart plus 3.5 seconds, measured from the epoch fixed here,
            // plus the offset.
            return (clockStart.AddSeconds(Cpu.InstructionsExecuted / InstructionsPerSecond)
                - new DateTime(1978, 1, 1)).Ticks / 10 + clockOffsetMicroseconds;
        }

        /// <summary>
        /// Sets IOF_QUICK, starts the request through the device's BeginIO and waits only if the
        /// device cleared the flag; returns the sign-extended IoError. A trackdisk read clears the
        /// flag and replies, and WaitIO then takes the reply off the port's list.
        /// </summary>
        private uint DoIO(uint io)
        {
            Write8(io + IoFlags, IofQuick);
            BeginIO(io);

            if ((Read8(io + IoFlags) & IofQuick) == 0)
            {
                WaitIO(io);
            }

            return (uint)(sbyte)Read8(io + IoError);
        }

        /// <summary>
        /// Starts a request with IOF_QUICK clear, so the device replies instead of finishing
        /// quietly; the caller follows up with CheckIO or WaitIO.
        /// </summary>
        private void SendIO(uint io)
        {
            Write8(io + IoFlags, 0);
            BeginIO(io);
        }

        private void BeginIO(uint io)
        {
            // A request with no device is a fault, not an error code.
            uint device = Read32(io + IoDevice);

            if (device == 0)
            {
                throw new SandboxException(SandboxStop.Fault, $"IO request ${io:X6} has no device");
            }

            CallLibrary(device, -30, c =>
            {
                c.A[1] = io;
            });
        }

        /// <summary>
        /// A request is done when it is still marked quick or has been replied (node type
        /// NtReplyMsg). A done request is returned; an outstanding one gives 0.
        /// </summary>
        private uint CheckIO(uint io)
        {
            if ((Read8(io + IoFlags) & IofQuick) == 0 && Read8(io + NodeType) != NtReplyMsg)
            {
                return 0;
            }

            return io;
        }

        // Waiting for a timer request moves the clock on to when it completes.
        private uint WaitIO(uint io)
        {
            // Only outstanding timer requests can be finished here: the clock jumps to the due
            // time if that is still ahead, and the request is replied as if it had come due. Any
            // other outstanding request stops the run, because nothing would complete it.
            if (CheckIO(io) == 0)
            {
                if (!timerRequests.TryGetValue(io, out long due))
                {
                    throw new SandboxException(SandboxStop.Fault,
                        $"WaitIO on request ${io:X6}, which nothing will complete");
                }

                long now = SystemTime();

                if (due > now)
                {
                    clockOffsetMicroseconds += due - now;
                }

                timerRequests.Remove(io);
                Write8(io + IoError, 0);
                ReplyMsg(io);
            }

            // A replied request that went to a port without IOF_QUICK was appended to the port's
            // message list by ReplyMsg, so it is unlinked from there.
            if (Read8(io + NodeType) == NtReplyMsg && Read32(io + MnReplyPort) != 0 &&
                (Read8(io + IoFlags) & IofQuick) == 0)
            {
                Remove(io);
            }

            // The sign-extended error byte.
            return (uint)(sbyte)Read8(io + IoError);
        }

        /// <summary>
        /// Calls the device's AbortIO at -36 when the request has a device.
        /// </summary>
        private void AbortIO(uint io)
        {
            uint device = Read32(io + IoDevice);

            if (device != 0)
            {
                CallLibrary(device, -36, c =>
                {
                    c.A[1] = io;
                });
            }
        }

        private void ReplyMsg(uint message)
        {
            uint port = Read32(message + MnReplyPort);

            // A message with no reply port is only marked free.
            if (port == 0)
            {
                Write8(message + NodeType, NtFreeMsg);
                return;
            }

            Write8(message + NodeType, NtReplyMsg);
            // The reply is queued before the port's action runs, so a software interrupt called
            // below finds it on the list.
            AddTail(port + MpMsgList, message);

            // Any other action only queues the message.
            switch (Read8(port + MpFlags) & 3)
            {
                case PaSignal:
                    // The signal is the bit numbered by MpSigBit: 31 sets $80000000.
                    Signal(Read32(port + MpSigTask), 1u << Read8(port + MpSigBit));
                    return;

                case PaSoftInt:
                    uint interrupt = Read32(port + MpSigTask);

                    TraceNote($"software interrupt ${interrupt:X6} caused by a reply to port ${port:X6}");

                    // The software interrupt runs at once as a nested Call, with its data in a1,
                    // its code in a5 and exec in a6.
                    Call(Read32(interrupt + IsCode), c =>
                    {
                        c.A[1] = Read32(interrupt + IsData);
                        c.A[5] = Read32(interrupt + IsCode);
                        c.A[6] = ExecBase;
                    });
                    return;
            }
        }

        /// <summary>
        /// Only ORs the bits into the task's received signals; no task is woken, since nothing here
        /// schedules tasks.
        /// </summary>
        private void Signal(uint task, uint signals)
        {
            if (task == 0)
            {
                return;
            }

            Write32(task + TaskSigRecvd, Read32(task + TaskSigRecvd) | signals);
        }

        /// <summary>
        /// GETSYSTIME and SETSYSTIME complete at once, ADDREQUEST is left outstanding with its due
        /// time recorded, and unknown commands end with IoErrNoCmd.
        /// </summary>
        private void TimerBeginIO()
        {
            uint io = Cpu.A[1];
            ushort command = Read16(io + IoCommand);

            Write8(io + IoError, 0);

            switch (command)
            {
                case TrGetSysTime:
                    WriteTimeval(io + TrTime, SystemTime());
                    CompleteIO(io);
                    return;

                case TrSetSysTime:
                    // Shifting the offset by the difference makes the clock read the requested
                    // time now and run on from there: setting 100 seconds while it reads 40 adds
                    // 60,000,000 microseconds.
                    clockOffsetMicroseconds += ReadTimeval(io + TrTime) - SystemTime();
                    CompleteIO(io);
                    return;

                case TrAddRequest:
                    // TrTime is read as a delay from now, whatever the unit.
                    long delay = ReadTimeval(io + TrTime);

                    TraceNote($"timer request ${io:X6}: unit {Read32(io + IoUnit)}, {delay} microseconds, " +
                        $"reply port ${Read32(io + MnReplyPort):X6}");

                    Write8(io + IoFlags, (byte)(Read8(io + IoFlags) & ~IofQuick));
                    Write8(io + NodeType, NtMessage);

                    // Reusing a request before it completes overwrites its earlier due time.
                    timerRequests[io] = SystemTime() + delay;
                    return;

                default:
                    Write8(io + IoError, unchecked((byte)IoErrNoCmd));
                    CompleteIO(io);
                    return;
            }
        }

        private void TimerAbortIO()
        {
            uint io = Cpu.A[1];

            // Only a timer request that is still outstanding is aborted and replied; a finished or
            // unknown one is left alone.
            if (timerRequests.Remove(io))
            {
                Write8(io + IoError, unchecked((byte)IoErrAborted));
                ReplyMsg(io);
            }

            Cpu.D[0] = 0;
        }

        private void CompleteIO(uint io)
        {
            if ((Read8(io + IoFlags) & IofQuick) == 0)
            {
                ReplyMsg(io);
            }
        }

        /// <summary>
        /// 2 seconds and 250000 microseconds read as 2,250,000; WriteTimeval splits the value back
        /// the same way.
        /// </summary>
        private long ReadTimeval(uint at) => Read32(at) * 1_000_000L + Read32(at + 4);

        private void WriteTimeval(uint at, long microseconds)
        {
            Write32(at, (uint)(microseconds / 1_000_000));
            Write32(at + 4, (uint)(microseconds % 1_000_000));
        }

        /// <summary>
        /// With dest at 1 s and src at 2 s the result is 1; with dest at 2 s and src at 1 s it is
        /// -1; equal times give 0.
        /// </summary>
        private int CompareTime(uint dest, uint src)
        {
            long destTime = ReadTimeval(dest);
            long srcTime = ReadTimeval(src);

            if (destTime == srcTime)
            {
                return 0;
            }

            return destTime <= srcTime ? 1 : -1;
        }

        /// <summary>
        /// 1,000,000 instructions make 709379 ticks. The count goes to the structure at a0, upper
        /// long first, and d0 returns the frequency.
        /// </summary>
        private void ReadEClock()
        {
            ulong ticks = (ulong)(Cpu.InstructionsExecuted / InstructionsPerSecond * EClockFrequency);

            Write32(Cpu.A[0], (uint)(ticks >> 32));
            Write32(Cpu.A[0] + 4, (uint)ticks);

            Cpu.D[0] = EClockFrequency;
        }

        // A file dos.library can open, lock and load.
        public void AddFile(string amigaPath, byte[] contents, DateTime date)
        {
            // Adding the same path again replaces the file, and paths compare without regard to
            // case. A directory exists only through the files under it.
            files[amigaPath] = (contents, date);
        }

        /// <summary>
        /// Arguments come in d1 to d3 and results go back in d0. Lock and LoadSeg resolve the name
        /// against the current directory; Open uses it as given.
        /// </summary>
        private Dictionary<int, Action> DosFunctions()
        {
            return new Dictionary<int, Action>
            {
                [-30] = () => Cpu.D[0] = DosOpen(ReadString(Cpu.D[1]) ?? "", (int)Cpu.D[2]),
                [-36] = () => Cpu.D[0] = DosClose(Cpu.D[1]),
                [-42] = () => Cpu.D[0] = DosRead(Cpu.D[1], Cpu.D[2], (int)Cpu.D[3]),
                [-48] = () =>
                {
                    // Write: the disk is write-protected.
                    ioErr = ErrorWriteProtected;
                    // Nothing is written: Write returns -1 with IoErr set.
                    Cpu.D[0] = 0xffffffff;
                },
                [-66] = () => Cpu.D[0] = DosSeek(Cpu.D[1], (int)Cpu.D[2], (int)Cpu.D[3]),
                [-84] = () => Cpu.D[0] = DosLock(Resolve(ReadString(Cpu.D[1]) ?? "")),
                [-90] = () => DosUnLock(Cpu.D[1]),
                [-96] = () => Cpu.D[0] = Cpu.D[1] == 0 ? 0 : DosLock(locks.GetValueOrDefault(Cpu.D[1] << 2, "")),
                [-102] = () => Cpu.D[0] = DosExamine(Cpu.D[1], Cpu.D[2]),
                [-108] = () => Cpu.D[0] = DosExNext(Cpu.D[1], Cpu.D[2]),
                [-126] = () =>
                {
                    // CurrentDir
                    Cpu.D[0] = currentDir;
                    // Returns the old lock and keeps the new one without checking it.
                    currentDir = Cpu.D[1];
                },
                [-132] = () => Cpu.D[0] = ioErr,
                [-150] = () => Cpu.D[0] = DosLoadSeg(Resolve(ReadString(Cpu.D[1]) ?? "")),
                [-156] = () =>
                {
                    // Frees every segment of the list and reports success.
                    UnLoadSeg(Cpu.D[1]);
                    Cpu.D[0] = DosTrue;
                }
            };
        }

        // A name relative to the current directory, as a whole path.
        private string Resolve(string name)
        {
            // A name with a colon, or any name when there is no current directory, is used as it
            // stands. Otherwise the directory's path goes in front: "DF0:" with "c/dir" gives
            // "DF0:c/dir", and "DF0:s" with "startup" gives "DF0:s/startup".
            if (name.Contains(':') || currentDir == 0 || !locks.TryGetValue(currentDir << 2, out string? directory))
            {
                return name;
            }

            if (name.Length == 0)
            {
                return directory;
            }

            return directory.EndsWith(':') ? directory + name : directory + "/" + name;
        }

        private bool IsDirectory(string path)
        {
            // A volume name such as "DF0:" is a directory; a bare ":" is not.
            if (path.EndsWith(':'))
            {
                return path.Length > 1;
            }

            string inside = path + "/";

            // Any other path is a directory when some file lies under it, so "DF0:s" is one once
            // "DF0:s/startup" has been added.
            return files.Keys.Any(f => f.StartsWith(inside, StringComparison.OrdinalIgnoreCase));
        }

        private List<string> DirectoryEntries(string path)
        {
            // Lists the first path part below the directory for each file under it, once each,
            // sorted without regard to case: files "DF0:c/dir", "DF0:c/list" and "DF0:readme" give
            // "c" and "readme" for "DF0:".
            string inside = path.EndsWith(':') ? path : path + "/";

            return files.Keys
                .Where(f => f.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                .Select(f => f.Substring(inside.Length))
                .Select(rest =>
                {
                    int slash = rest.IndexOf('/');
                    return slash < 0 ? rest : rest.Substring(0, slash);
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private uint DosLoadSeg(string path)
        {
            // A missing file sets ObjectNotFound and one that does not parse as hunks sets
            // FileNotObject, both returning 0; otherwise LoadSeg's seglist BPTR is returned.
            if (!files.TryGetValue(path, out var file))
            {
                ioErr = ErrorObjectNotFound;
                return 0;
            }

            HunkFile hunks;

            try
            {
                hunks = HunkFile.Parse(file.Contents);
            }
            catch (HunkFormatException)
            {
                ioErr = ErrorFileNotObject;
                return 0;
            }

            return LoadSeg(hunks);
        }

        private uint DosLock(string path)
        {
            // A path can be locked when it is a file or when IsDirectory accepts it.
            if (!files.ContainsKey(path) && !IsDirectory(path))
            {
                ioErr = ErrorObjectNotFound;
                return 0;
            }

            uint fileLock = Allocate(FileLockSize);

            Write32(fileLock + 8, 0xfffffffe); // shared access
            // The lock's task field points at the process's message port.
            Write32(fileLock + 12, ThisTask + ProcessMsgPort);

            locks[fileLock] = path;

            // The lock is returned as a BPTR, so a lock at $2010 returns $804.
            return fileLock >> 2;
        }

        private void DosUnLock(uint lockBptr)
        {
            uint fileLock = lockBptr << 2;

            // Zero and unknown locks are ignored.
            if (lockBptr != 0 && locks.Remove(fileLock))
            {
                Free(fileLock, FileLockSize);
            }
        }

        private uint DosExamine(uint lockBptr, uint fib)
        {
            if (!locks.TryGetValue(lockBptr << 2, out string? path))
            {
                ioErr = ErrorInvalidLock;
                return 0;
            }

            // Names the object by its last path part: "DF0:" gives "DF0", and "DF0:c/dir" gives
            // "dir".
            string name = path.EndsWith(':')
                ? path[..^1]
                : path.Substring(path.LastIndexOfAny([':', '/']) + 1);

            FillFileInfo(fib, path, name);

            return DosTrue;
        }

        private uint DosExNext(uint lockBptr, uint fib)
        {
            if (!locks.TryGetValue(lockBptr << 2, out string? path))
            {
                ioErr = ErrorInvalidLock;
                return 0;
            }

            if (!IsDirectory(path))
            {
                ioErr = ErrorObjectWrongType;
                return 0;
            }

            // fib_DiskKey counts the entries handed out so far.
            uint index = Read32(fib);
            List<string> entries = DirectoryEntries(path);

            if (index >= entries.Count)
            {
                ioErr = ErrorNoMoreEntries;
                return 0;
            }

            // Examine leaves fib_DiskKey at 0 through FillFileInfo's clearing, so a scan starts at
            // the first entry.
            string entry = entries[(int)index];

            FillFileInfo(fib, (path.EndsWith(':') ? path : path + "/") + entry, entry);
            // The index has to be written after FillFileInfo, which clears the whole block, so the
            // next ExNext continues from here.
            Write32(fib, index + 1);

            return DosTrue;
        }

        private void FillFileInfo(uint fib, string path, string name)
        {
            // The block has to end at or below HostStart, because it is cleared directly in RAM.
            if ((ulong)fib + FileInfoBlockSize > HostStart)
            {
                throw new SandboxException(SandboxStop.Fault, $"Examine into ${fib:X6} runs off memory");
            }

            Array.Clear(ram, (int)fib, (int)FileInfoBlockSize);

            bool isFile = files.TryGetValue(path, out var file);
            uint type = (uint)(isFile ? StFile : StUserDir);
            int size = isFile ? file.Contents.Length : 0;

            Write32(fib + 4, type);
            // The name is cut to 106 bytes and written without a length byte; the clearing above
            // leaves a zero after it.
            WriteBytes(fib + 8, Encoding.Latin1.GetBytes(name.Length > 106 ? name.Substring(0, 106) : name));
            Write32(fib + 116, 0);
            Write32(fib + 120, type);
            Write32(fib + 124, (uint)size);
            // Sizes are counted in 488-byte blocks, rounded up: 1000 bytes gives 3 and an empty
            // file 0.
            Write32(fib + 128, (uint)((size + 487) / 488));
            // Directories get the earliest date the stamp can hold.
            WriteDateStamp(fib + 132, isFile ? file.Date : new DateTime(1978, 1, 1));
        }

        // days, minutes and ticks since 1978
        private void WriteDateStamp(uint at, DateTime date)
        {
            // Days, minutes into the day, and ticks of a fiftieth of a second: 2 days, 3 h 4 min
            // 5.5 s after the epoch gives 2, 184 and 275. Earlier dates are written as zero.
            TimeSpan since = date - new DateTime(1978, 1, 1);

            if (since < TimeSpan.Zero)
            {
                since = TimeSpan.Zero;
            }

            Write32(at, (uint)since.Days);
            Write32(at + 4, (uint)(since.Hours * 60 + since.Minutes));
            Write32(at + 8, (uint)(since.Seconds * 50 + since.Milliseconds / 20));
        }

        private uint DosOpen(string path, int mode)
        {
            // Opening a new file is refused as write-protected; any other mode opens an existing
            // file for reading from its start.
            if (mode == ModeNewFile)
            {
                ioErr = ErrorWriteProtected;
                return 0;
            }

            if (!files.ContainsKey(path))
            {
                ioErr = ErrorObjectNotFound;
                return 0;
            }

            // The handle's memory is only a token: path and position live in handles under its
            // byte address, and the program gets the BPTR.
            uint handle = Allocate(FileHandleSize);

            handles[handle] = (path, 0);

            return handle >> 2;
        }

        private uint DosClose(uint fhBptr)
        {
            uint handle = fhBptr << 2;

            // Closing a zero or unknown handle still returns DOSTRUE.
            if (fhBptr != 0 && handles.Remove(handle))
            {
                Free(handle, FileHandleSize);
            }

            return DosTrue;
        }

        private uint DosRead(uint fhBptr, uint buffer, int length)
        {
            if (!handles.TryGetValue(fhBptr << 2, out var handle))
            {
                ioErr = ErrorInvalidLock;
                return 0xffffffff;
            }

            // Reads at most what is left: with a 100-byte file at position 90, a 50-byte read
            // returns 10 bytes, and a read at the end returns 0.
            byte[] contents = files[handle.Path].Contents;
            int count = Math.Max(0, Math.Min(length, contents.Length - handle.Position));

            WriteBytes(buffer, contents.AsSpan(handle.Position, count));

            // The position moves on by what was read.
            handles[fhBptr << 2] = (handle.Path, handle.Position + count);

            return (uint)count;
        }

        // Returns the position before the seek.
        private uint DosSeek(uint fhBptr, int position, int mode)
        {
            if (!handles.TryGetValue(fhBptr << 2, out var handle))
            {
                ioErr = ErrorInvalidLock;
                return 0xffffffff;
            }

            int size = files[handle.Path].Contents.Length;

            // A 100-byte file at position 40 with Seek(-10, OffsetEnd) moves to 90 and returns 40.
            // A target below 0 or past the end, or an unknown mode, fails with -1 and
            // ErrorSeekError and leaves the position unchanged.
            long target = mode switch
            {
                OffsetBeginning => position,
                OffsetCurrent => (long)handle.Position + position,
                OffsetEnd => (long)size + position,
                _ => -1
            };

            if (target < 0 || target > size)
            {
                ioErr = ErrorSeekError;
                return 0xffffffff;
            }

            handles[fhBptr << 2] = (handle.Path, (int)target);

            return (uint)handle.Position;
        }

        /// <summary>
        /// Set by BuildSystem and also stored at address 4.
        /// </summary>
        public uint ExecBase { get; private set; }

        public uint DosBase { get; private set; }

        /// <summary>
        /// The single process all code runs as; FindTask(0) and the process's port lead here.
        /// </summary>
        public uint ThisTask { get; private set; }

        // Supplies a library's file by name when a program opens one that is
        // not in memory.
        public Func<string, byte[]>? LibraryFiles { get; set; }

        // What Kickstart does once the Amiga starts: builds exec's structures, by
        // which libraries are findable, and which memory is free.
        private void BuildSystem()
        {
            // Finds the vector number that Exception pushed on top of the stack and stops the run
            // with its name.
            defaultTrapCode = HostRoutine("default trap handler", () =>
            {
                throw new SandboxException(SandboxStop.Fault,
                    VectorName((int)Cpu.Pop32()) + " with no trap handler, from $" +
                    Read32(Cpu.A[7] + 2).ToString("X6"));
            });

            // The exception vectors, each reaching the task's trap handler.
            for (int v = 2; v < 256; v++)
            {
                // Vectors from 2 up each get a host routine, with its address written at v*4.
                // Vectors 0 and 1 are left alone, which keeps address 4 free for the exec base;
                // copying v gives each closure its own number.
                int vector = v;

                Write32((uint)(v * 4), HostRoutine("exception " + v,
                    () => Exception(vector)));
            }

            // exec.library: the base a program finds at address 4, holding the
            // jump table every library call goes through.
            ExecBase = BuildLibrary("exec.library", 40, 68, "exec 40.68 (sandbox)",
                Lvo.Exec, ExecBaseSize, ExecFunctions());

            // Programs find exec by reading the long at address 4.
            Write32(4, ExecBase);

            Write16(ExecBase + ExecSoftVer, 40);
            Write32(ExecBase + ExecMaxLocMem, ChipEnd);

            Write16(ExecBase + ExecAttnFlags, 0);
            // The nesting counts start at $FF, -1 as a signed byte; Disable and Forbid raise them,
            // Enable and Permit lower them.
            Write8(ExecBase + ExecIdNestCnt, 0xff);
            Write8(ExecBase + ExecTdNestCnt, 0xff);
            Write8(ExecBase + ExecVBlankFrequency, 50);
            Write8(ExecBase + ExecPowerSupplyFrequency, 50);
            Write32(ExecBase + ExecEClockFrequency, EClockFrequency);

            foreach (uint list in new[]
            {
                ExecMemList, ExecResourceList, ExecDeviceList, ExecIntrList,
                ExecLibList, ExecPortList, ExecTaskReady, ExecTaskWait, ExecSemaphoreList
            })
            {
                // exec's lists have to be empty and linked before anything is enqueued, starting
                // with exec itself on the next line.
                NewList(ExecBase + list);
            }

            AddLibraryAt(ExecBase);

            // The supervisor stack and the user stack programs begin on.
            uint ssp = Allocate(16384) + 16384;
            // A 16 KB supervisor stack whose two ends are recorded in exec's base; SSP starts at
            // its top.
            Write32(ExecBase + ExecSysStkUpper, ssp);
            Write32(ExecBase + ExecSysStkLower, ssp - 16384);

            // A 256 KB user stack. SR 0 puts the CPU in user mode, starting at the top of this
            // stack.
            uint usp = Allocate(262144);

            Cpu.SR = 0; // user mode
            Cpu.Ssp = ssp;
            Cpu.Usp = usp + 262144;

            // The process programs run as.
            ThisTask = Allocate(ProcessSize);

            // The process is marked running and named, which lets FindTask by name return it.
            Write8(ThisTask + NodeType, NtProcess);
            Write32(ThisTask + NodeName, AllocString("MediaAnalyzer"));
            Write8(ThisTask + TaskState, 2); // running
            // The lower 16 signals and the top trap are marked allocated, and traps go to the
            // default handler.
            Write32(ThisTask + TaskSigAlloc, 0xffff);
            Write16(ThisTask + TaskTrapAlloc, 0x8000);
            Write32(ThisTask + TaskTrapCode, defaultTrapCode);
            Write32(ThisTask + TaskSpLower, usp);
            Write32(ThisTask + TaskSpUpper, usp + 262144);
            Write32(ThisTask + TaskSpReg, usp + 262144);

            NewList(ThisTask + TaskMemEntry);

            Write8(ThisTask + ProcessMsgPort + NodeType, NtMsgPort);
            // The process's port signals the process itself with signal 8.
            Write8(ThisTask + ProcessMsgPort + MpSigBit, 8);
            Write32(ThisTask + ProcessMsgPort + MpSigTask, ThisTask);
            NewList(ThisTask + ProcessMsgPort + MpMsgList);

            Write32(ExecBase + ExecThisTask, ThisTask);

            // The dos.library jump table.
            DosBase = BuildLibrary("dos.library", 40, 3, "dos 40.3 (sandbox)",
                Lvo.Dos, 70, DosFunctions());

            // dos.library stays on the library list until PrepareForBoot removes it.
            AddLibraryAt(DosBase);

            // Libraries that are there only to be found get RomVectors jump tables.
            foreach (string library in RomLibraries)
            {
                AddRomModule(library, NtLibrary, ExecLibList, RomVectors, []);
            }

            // The devices Kickstart has.
            AddRomModule("trackdisk.device", NtDevice, ExecDeviceList,
                Lvo.Device, TrackdiskFunctions());

            // timer.device's Open accepts any unit.
            AddRomModule("timer.device", NtDevice, ExecDeviceList,
                Lvo.TimerDevice, TimerFunctions());
        }

        // A module in the ROM: a library or device with its jump table, its
        // checksum taken, on its exec list.
        private uint AddRomModule(string name, byte type, uint list,
            string[] vectors, Dictionary<int, Action> functions,
            uint posSize = 34)
        {
            // The id string uses the part of the name before its first dot, so "timer.device"
            // gives "timer 40.1 (sandbox)"; the name must contain a dot.
            string idName = name[..name.IndexOf('.')];

            uint library = BuildLibrary(name, 40, 1, idName + " 40.1 (sandbox)",
                vectors, posSize, functions);

            Write8(library + NodeType, type);
            // The changed flag makes SumLibrary store the first checksum instead of checking one.
            Write8(library + LibFlags, (byte)(Read8(library + LibFlags) | LibfChanged));
            SumLibrary(library);

            Enqueue(ExecBase + list, library);

            return library;
        }

        // Builds a library: its jump table and its base. Functions not given
        // are Open, Close, Expunge and the reserved slot done the standard way,
        // and otherwise a stop that says what was called.
        private uint BuildLibrary(string name, ushort version, ushort revision,
            string idString, string[] names, uint posSize, Dictionary<int, Action> functions)
        {
            // Six bytes per function, rounded up to a multiple of 4, with the base just after the
            // table in the same allocation: 5 functions give 32 bytes, so slot -30 starts 2 bytes
            // into the allocation.
            int count = names.Length;
            uint tableSize = (uint)((count * 6 + 3) & ~3);

            uint lib = Allocate(tableSize + posSize) + tableSize;

            for (int i = 0; i < count; i++)
            {
                // Slot i sits at -6*(i+1), so the first name gets -6 and the fourth -24.
                int offset = -6 * (i + 1);
                string function = Lvo.Name(names, offset);

                // The default Open adds one to LibOpenCnt in the a6 base and returns that base;
                // Close takes one off and returns 0 without expunging; slots -18 and -24 return 0;
                // any other missing slot stops only when it is called.
                if (!functions.TryGetValue(offset, out Action? run))
                {
                    run = offset switch
                    {
                        -6 => () =>
                        {
                            Write16(Cpu.A[6] + LibOpenCnt, (ushort)(Read16(Cpu.A[6] + LibOpenCnt) + 1));
                            Cpu.D[0] = Cpu.A[6];
                        },
                        -12 => () =>
                        {
                            Write16(Cpu.A[6] + LibOpenCnt, (ushort)(Read16(Cpu.A[6] + LibOpenCnt) - 1));
                            Cpu.D[0] = 0;
                        },
                        -18 or -24 => () => Cpu.D[0] = 0,
                        _ => Unsupported(name, function, offset)
                    };
                }

                // Each slot gets its own host routine named after the library and function, the
                // name SystemCalls counts and HostCalled reports.
                WriteJump(lib + (uint)offset, HostRoutine(name + " " + function, run));
            }

            Write8(lib + NodeType, NtLibrary);
            Write32(lib + NodeName, AllocString(name));
            // OpenLibrary's version test and SumLibrary read these fields; the checksum is left
            // for AddLibraryAt or AddRomModule to take.
            Write16(lib + LibNegSize, (ushort)tableSize);
            Write16(lib + LibPosSize, (ushort)posSize);
            Write16(lib + LibVersion, version);
            Write16(lib + LibRevision, revision);
            Write32(lib + LibIdString, AllocString(idString + "\r\n"));

            return lib;
        }

        // One jump table entry: a JMP to the absolute address.
        private void WriteJump(uint at, uint target)
        {
            // Six bytes, the opcode word and then the 32-bit target, which is why slots are 6
            // bytes apart and SetFunction reads the old target at entry + 2.
            Write16(at, 0x4ef9);
            Write32(at + 2, target);
        }

        // A jump table entry for a function that has not been implemented: the
        // run stops there, saying what was called and with what.
        private Action Unsupported(string library, string function, int offset)
        {
            // The stop happens only when the slot is called. Its Pc is the caller's return address
            // rather than the host address, so it points at the code that made the call.
            return () => throw new SandboxException(SandboxStop.UnsupportedCall,
                $"{library} {function} ({offset}) is not provided (return address ${Read32(Cpu.A[7]):X6}; " +
                $"D0=${Cpu.D[0]:X8} D1=${Cpu.D[1]:X8}{AsName(Cpu.D[1])} D2=${Cpu.D[2]:X8} A0=${Cpu.A[0]:X8}{AsName(Cpu.A[0])} A1=${Cpu.A[1]:X8}{AsName(Cpu.A[1])})")
                {
                    Function = library + " " + function,
                    Pc = Read32(Cpu.A[7])
                };
        }

        private string AsName(uint address)
        {
            // Addresses in the host area are never read as names.
            if (address == 0 || address >= HostStart)
            {
                return "";
            }

            string? text = ReadString(address, 256);

            // Only a nonempty run of printable ASCII, at most 256 bytes, is shown as a name, so
            // pointers to binary data show nothing.
            if (text == null || text.Length == 0 || !text.All(ch => ch >= ' ' && ch < 127))
            {
                return "";
            }

            return " \"" + text + "\"";
        }

        private static string VectorName(int vector) => vector switch
        {
            2 => "bus error",
            3 => "address error",
            4 => "illegal instruction",
            5 => "division by zero",
            6 => "CHK out of bounds",
            7 => "TRAPV overflow",
            8 => "privilege violation",
            9 => "trace",
            10 => "line 1010 emulator",
            11 => "line 1111 emulator",
            >= 32 and < 48 => $"TRAP #{vector - 32}",
            _ => $"exception vector {vector}"
        };

        private void Exception(int vector)
        {
            // Pushes the vector number and passes control to the task's trap code, or to the
            // default handler when that is 0; FlowChanged stops RunHostRoutine from returning as
            // well.
            uint handler = Read32(ThisTask + TaskTrapCode);

            Cpu.Push32((uint)vector);
            Cpu.PC = handler != 0 ? handler : defaultTrapCode;

            FlowChanged();
        }

        private Dictionary<int, Action> ExecFunctions()
        {
            // Offsets left out here fall to BuildLibrary's defaults, or stop as unsupported when
            // they are called.
            return new Dictionary<int, Action>
            {
                [-30] = Supervisor,
                [-78] = () => InitStruct(Cpu.A[1], Cpu.A[2], Cpu.D[0]),
                [-84] = () => Cpu.D[0] = MakeLibrary(Cpu.A[0], Cpu.A[1], Cpu.A[2], Cpu.D[0], Cpu.D[1]),
                [-90] = () => Cpu.D[0] = MakeFunctions(Cpu.A[0], Cpu.A[1], Cpu.A[2]),
                [-96] = () => Cpu.D[0] = 0,
                [-102] = () => Cpu.D[0] = InitResident(Cpu.A[1], Cpu.D[1]),
                [-108] = Alert,
                [-120] = () => Write8(ExecBase + ExecIdNestCnt, (byte)(Read8(ExecBase + ExecIdNestCnt) + 1)), // Disable
                [-126] = () => Write8(ExecBase + ExecIdNestCnt, (byte)(Read8(ExecBase + ExecIdNestCnt) - 1)), // Enable
                [-132] = () => Write8(ExecBase + ExecTdNestCnt, (byte)(Read8(ExecBase + ExecTdNestCnt) + 1)), // Forbid
                [-138] = () => Write8(ExecBase + ExecTdNestCnt, (byte)(Read8(ExecBase + ExecTdNestCnt) - 1)), // Permit
                [-144] = SetSR,
                [-150] = SuperState,
                [-156] = UserState,
                [-198] = () => Cpu.D[0] = AllocMem(Cpu.D[0], Cpu.D[1]),
                [-204] = () => Cpu.D[0] = AllocAbs(Cpu.D[0], Cpu.A[1]),
                [-210] = () => FreeMem(Cpu.A[1], Cpu.D[0]),
                [-216] = () => Cpu.D[0] = AvailMem(Cpu.D[1]),
                [-234] = () => Insert(Cpu.A[0], Cpu.A[1], Cpu.A[2]),
                [-240] = () => AddHead(Cpu.A[0], Cpu.A[1]),
                [-246] = () => AddTail(Cpu.A[0], Cpu.A[1]),
                [-252] = () => Remove(Cpu.A[1]),
                [-258] = () => Cpu.D[0] = RemHead(Cpu.A[0]),
                [-264] = () => Cpu.D[0] = RemTail(Cpu.A[0]),
                [-270] = () => Enqueue(Cpu.A[0], Cpu.A[1]),
                [-276] = () => Cpu.D[0] = FindName(Cpu.A[0], ReadString(Cpu.A[1]) ?? ""),
                [-294] = () => Cpu.D[0] = FindTask(Cpu.A[1]),
                [-306] = SetSignal,
                [-396] = () => AddLibraryAt(Cpu.A[1]),
                [-408] = () => Cpu.D[0] = OpenLibrary(Cpu.A[1], 0), // OldOpenLibrary
                [-414] = () => CloseLibrary(Cpu.A[1]),
                [-420] = () => Cpu.D[0] = SetFunction(Cpu.A[1], (int)Cpu.A[0], Cpu.D[0]),
                [-426] = () => SumLibrary(Cpu.A[1]),
                [-534] = () => Cpu.D[0] = heap.Contains(Cpu.A[1]) ? MemfPublic | MemfFast : 0, // TypeOfMem
                [-324] = () => Signal(Cpu.A[1], Cpu.D[0]),
                [-378] = () => ReplyMsg(Cpu.A[1]),
                [-444] = () => Cpu.D[0] = OpenDevice(Cpu.A[0], Cpu.D[0], Cpu.A[1], Cpu.D[1]),
                [-450] = () => CloseDevice(Cpu.A[1]),
                [-456] = () => Cpu.D[0] = DoIO(Cpu.A[1]),
                [-462] = () => SendIO(Cpu.A[1]),
                [-468] = () => Cpu.D[0] = CheckIO(Cpu.A[1]),
                [-474] = () => Cpu.D[0] = WaitIO(Cpu.A[1]),
                [-480] = () => AbortIO(Cpu.A[1]),
                [-552] = () => Cpu.D[0] = OpenLibrary(Cpu.A[1], Cpu.D[0]),
                [-624] = () => CopyMem(Cpu.A[0], Cpu.A[1], Cpu.D[0]),
                [-630] = () => CopyMem(Cpu.A[0], Cpu.A[1], Cpu.D[0]), // CopyMemQuick
                [-636] = () => { }, // CacheClearU
                [-642] = () => { }, // CacheClearE
                [-648] = () => Cpu.D[0] = 0, // CacheControl
                [-684] = () => Cpu.D[0] = AllocVec(Cpu.D[0], Cpu.D[1]),
                [-690] = () => FreeVec(Cpu.A[1])
            };
        }

        // Runs the routine in a5 in supervisor mode, returning through rte.
        private void Supervisor()
        {
            // The jsr's return address comes off the stack, supervisor mode is set, and a frame of
            // the return address then the old SR is pushed, so the routine at a5 can end with rte
            // and land after the call in the caller's mode.
            uint returnAddress = Cpu.Pop32();
            ushort sr = Cpu.SR;

            Cpu.SR = (ushort)(sr | 0x2000);
            Cpu.Push32(returnAddress);
            Cpu.Push16(sr);
            Cpu.PC = Cpu.A[5];

            FlowChanged();
        }

        private void SetSR()
        {
            // Bits in the d1 mask take d0's values and the rest keep theirs; the old SR is
            // returned. With SR $0000, d0 $2000 and d1 $2000, SR becomes $2000 and 0 is returned.
            ushort old = Cpu.SR;
            uint mask = Cpu.D[1];

            Cpu.SR = (ushort)((old & ~mask) | (Cpu.D[0] & mask));
            Cpu.D[0] = old;
        }

        private void SuperState()
        {
            // Already in supervisor mode, it returns 0 and changes nothing.
            if (Cpu.Supervisor)
            {
                Cpu.D[0] = 0;
                return;
            }

            // Otherwise the return address is popped, supervisor mode is set, and the routine
            // returns to the caller itself, with d0 holding a stack pointer for UserState.
            uint returnAddress = Cpu.Pop32();
            uint userStack = Cpu.A[7];

            Cpu.SR = (ushort)(Cpu.SR | 0x2000);
            Cpu.D[0] = Cpu.A[7];
            Cpu.A[7] = userStack;
            Cpu.PC = returnAddress;

            FlowChanged();
        }

        private void UserState()
        {
            // Pops the return address, drops back to user mode and returns by setting PC itself.
            uint returnAddress = Cpu.Pop32();
            uint stack = Cpu.A[7];

            Cpu.A[7] = Cpu.D[0];
            Cpu.SR = (ushort)(Cpu.SR & ~0x2000);
            Cpu.A[7] = stack;
            Cpu.PC = returnAddress;

            FlowChanged();
        }

        // A dead-end alert stops the run; a recoverable one is recorded.
        private void Alert()
        {
            // The alert number comes in d7. Bit 31 marks a dead end, which stops the run as an
            // Alert naming the caller's return address.
            uint number = Cpu.D[7];

            if ((number & 0x80000000) != 0)
            {
                throw new SandboxException(SandboxStop.Alert,
                    $"Guru Meditation #{number:X8} (return address ${Read32(Cpu.A[7]):X6})");
            }

            Alerts.Add(number);
        }

        private uint AllocMem(uint size, uint attributes)
        {
            // A zero size gives 0 without touching the heap. Unlike Allocate, a failure returns 0
            // for the program to handle, and attributes other than MemfClear, chip among them, are
            // ignored.
            if (size == 0)
            {
                return 0;
            }

            uint address = heap.Allocate(size);

            if (address != 0 && (attributes & MemfClear) != 0)
            {
                // Rounded up to a multiple of 8, the same way as in Allocate.
                Array.Clear(ram, (int)address, (int)((size + 7) & ~7u));
            }

            return address;
        }

        private uint AllocAbs(uint size, uint location)
        {
            // The heap's answer is returned as it is; ReserveKickMemory treats 0 as a failed
            // claim.
            return heap.AllocateAt(location, size);
        }

        private void FreeMem(uint address, uint size)
        {
            // A zero address or zero size does nothing.
            if (address == 0 || size == 0)
            {
                return;
            }

            Free(address, size);
        }

        private uint AvailMem(uint attributes)
        {
            // MemfTotal gives the whole heap's size, HeapEnd - HeapStart. Otherwise MemfLargest
            // gives the largest free block, and no flag gives all free memory.
            if ((attributes & MemfTotal) == 0)
            {
                return (attributes & MemfLargest) == 0
                    ? heap.TotalFree
                    : heap.LargestFree;
            }

            return HeapEnd - HeapStart;
        }

        // AllocVec keeps the size of the block in the long before it.
        private uint AllocVec(uint size, uint attributes)
        {
            // A 100-byte request takes a 104-byte block, stores 104 in its first long and returns
            // the address four bytes in; FreeVec reads that long back to free the whole block.
            uint address = AllocMem(size + 4u, attributes);

            if (address == 0)
            {
                return 0;
            }

            Write32(address, size + 4u);

            return address + 4u;
        }

        private void FreeVec(uint address)
        {
            if (address == 0)
            {
                return;
            }

            FreeMem(address - 4u, Read32(address - 4u));
        }

        private void CopyMem(uint source, uint destination, uint size)
        {
            if (size == 0)
            {
                return;
            }

            // The destination must stay below the host area and the source inside memory. Span
            // copying handles overlapping ranges, so this acts as a move.
            if ((ulong)destination + size > HostStart || (ulong)source + size > MemorySize)
            {
                throw new SandboxException(SandboxStop.Fault,
                    $"CopyMem of {size} bytes from ${source:X6} to ${destination:X6} runs off memory");
            }

            ram.AsSpan((int)source, (int)size).
                CopyTo(ram.AsSpan((int)destination, (int)size));
        }

        /// <summary>
        /// An empty list: the head points at the list's own tail field, the tail is 0, and the tail
        /// predecessor points back at the list, so a walk's first node already has a successor of
        /// 0.
        /// </summary>
        private void NewList(uint list)
        {
            Write32(list + ListHead, list + ListTail);
            Write32(list + ListTail, 0);
            Write32(list + ListTailPred, list);
        }

        private void AddHead(uint list, uint node)
        {
            // Works on an empty list too: the first "node" is then the tail field, whose
            // predecessor long is the list's TailPred.
            uint first = Read32(list + ListHead);

            Write32(node + NodeSucc, first);
            Write32(node + NodePred, list);
            Write32(first + NodePred, node);
            Write32(list + ListHead, node);
        }

        private void AddTail(uint list, uint node)
        {
            // On an empty list TailPred is the list itself, whose successor long is the head, so
            // the head ends up pointing at the node.
            uint last = Read32(list + ListTailPred);

            Write32(node + NodeSucc, list + ListTail);
            Write32(node + NodePred, last);
            Write32(last + NodeSucc, node);
            Write32(list + ListTailPred, node);
        }

        /// <summary>
        /// Unlinks the node through its own links. Its fields are left as they were, and nothing
        /// checks that it is on a list.
        /// </summary>
        private void Remove(uint node)
        {
            uint next = Read32(node + NodeSucc);
            uint previous = Read32(node + NodePred);

            Write32(previous + NodeSucc, next);
            Write32(next + NodePred, previous);
        }

        private uint RemHead(uint list)
        {
            uint first = Read32(list + ListHead);

            // On an empty list the head is the tail field, whose successor long is 0.
            if (Read32(first + NodeSucc) == 0)
            {
                return 0;
            }

            Remove(first);
            return first;
        }

        private uint RemTail(uint list)
        {
            uint last = Read32(list + ListTailPred);

            // On an empty list TailPred is the list itself, whose predecessor long is the tail,
            // which is 0.
            if (Read32(last + NodePred) == 0)
            {
                return 0;
            }

            Remove(last);
            return last;
        }

        private void Insert(uint list, uint node, uint pred)
        {
            // A pred of 0 inserts at the head, and a pred whose successor is 0 appends at the
            // tail.
            if (pred == 0)
            {
                AddHead(list, node);
                return;
            }

            uint next = Read32(pred + NodeSucc);

            if (next == 0)
            {
                AddTail(list, node);
                return;
            }

            Write32(node + NodeSucc, next);
            Write32(node + NodePred, pred);
            Write32(next + NodePred, node);
            Write32(pred + NodeSucc, node);
        }

        private static SandboxException Endless(string what)
        {
            return new SandboxException(SandboxStop.Fault, what + " never ends");
        }

        /// <summary>
        /// Names a list for error messages by its offset from ExecBase; any other list is given by
        /// its address in hex.
        /// </summary>
        private string ListName(uint list) => (list - ExecBase) switch
        {
            ExecMemList => "exec's memory list",
            ExecResourceList => "exec's resource list",
            ExecDeviceList => "exec's device list",
            ExecIntrList => "exec's interrupt list",
            ExecLibList => "exec's library list",
            ExecPortList => "exec's port list",
            ExecTaskReady => "exec's list of ready tasks",
            ExecTaskWait => "exec's list of waiting tasks",
            ExecSemaphoreList => "exec's semaphore list",
            _ => $"the list at ${list:X6}"
        };

        // Inserts a node after the ones of its priority or higher.
        private void Enqueue(uint list, uint node)
        {
            // Skips every node of equal or higher priority, so equal priorities keep their arrival
            // order: with priorities 5, 0, 0, a new 0 goes last and a new 3 goes between the 5 and
            // the first 0. Bytes $80-$FF count as -128 to -1.
            sbyte priority = (sbyte)Read8(node + NodePri);
            uint next = Read32(list + ListHead);
            int steps = 0;

            while (Read32(next + NodeSucc) != 0 && (sbyte)Read8(next + NodePri) >= priority)
            {
                if (steps == MaxSteps)
                {
                    throw Endless(ListName(list));
                }

                next = Read32(next + NodeSucc);
                steps++;
            }

            // The node goes before next, which is the list's tail field when the node goes last.
            uint previous = Read32(next + NodePred);

            Write32(node + NodeSucc, next);
            Write32(node + NodePred, previous);
            Write32(previous + NodeSucc, node);
            Write32(next + NodePred, node);
        }

        /// <summary>
        /// Takes the list header's address, walks from its first node and compares names exactly,
        /// case included; returns the first match, or 0.
        /// </summary>
        private uint FindName(uint start, string name)
        {
            int steps = 0;

            for (uint node = Read32(start); node != 0 && Read32(node) != 0; node = Read32(node))
            {
                if (steps++ == MaxSteps)
                {
                    throw Endless(ListName(start));
                }

                if (ReadString(Read32(node + NodeName)) == name)
                {
                    return node;
                }
            }

            return 0;
        }

        /// <summary>
        /// Without a name, or with the process's own name, the answer is the process; otherwise the
        /// ready list and then the waiting list are searched.
        /// </summary>
        private uint FindTask(uint name)
        {
            if (name == 0)
            {
                return ThisTask;
            }

            string text = ReadString(name) ?? "";

            if (ReadString(Read32(ThisTask + NodeName)) == text)
            {
                return ThisTask;
            }

            uint task = FindName(ExecBase + ExecTaskReady, text);

            return task != 0 ? task : FindName(ExecBase + ExecTaskWait, text);
        }

        private void SetSignal()
        {
            // d1 selects which received signals take d0's bits, and the old set is returned, so
            // SetSignal(0, 0) only reads them.
            uint old = Read32(ThisTask + TaskSigRecvd);
            uint mask = Cpu.D[1];

            Write32(ThisTask + TaskSigRecvd, (old & ~mask) | (Cpu.D[0] & mask));
            Cpu.D[0] = old;
        }

        // exec's InitStruct: clears the memory, then runs the table's commands
        // for copying, repeating and placing longs, words and bytes.
        private void InitStruct(uint table, uint memory, uint size)
        {
            // Only the low 16 bits of size are used, and that much memory is cleared before the
            // table is applied; MakeLibrary passes 0, so nothing is cleared there.
            size &= 0xffff;

            if ((ulong)memory + size > HostStart)
            {
                throw new SandboxException(SandboxStop.Fault,
                    $"InitStruct of {size} bytes at ${memory:X6} runs off memory");
            }

            Array.Clear(ram, (int)memory, (int)size);

            uint from = table;
            uint to = memory;

            // Each command byte holds the kind in bits 7-6, the size in bits 5-4 (0 long, 1 word,
            // 2 byte) and in bits 3-0 a count meaning count+1 items. The table pointer is rounded
            // up to an even address after each command, and a zero byte ends the table.
            for (; Read8(from) != 0; from = (from + 1) & ~1u)
            {
                byte command = Read8(from);
                int kind = command >> 6 & 3;
                int sizeCode = command >> 4 & 3;
                int count = command & 15;

                switch (kind)
                {
                    // Kinds 0 and 1 continue at the current destination. Kind 2 sets it from the
                    // next byte as an offset into memory, and kind 3 from the low three bytes of
                    // the long that starts at the command byte.
                    case 0:
                    case 1:
                        from++;
                        break;

                    case 2:
                        from++;
                        to = memory + Read8(from++);
                        break;

                    default:
                        to = memory + (Read32(from) & 0xffffff);
                        from += 4;
                        break;
                }

                // Size code 3 has no meaning and stops the run.
                uint unit = sizeCode switch
                {
                    0 => 4,
                    1 => 2,
                    2 => 1,
                    _ => throw new SandboxException(SandboxStop.Fault,
                        $"InitStruct command ${command:X2} with no size")
                };

                // Words and longs are aligned to even addresses in both the table and the
                // destination.
                if (unit > 1)
                {
                    from = (from + 1) & ~1u;
                    to = (to + 1) & ~1u;
                }

                // Kind 1 repeats one value count+1 times, so $43 writes the long after it four
                // times. The other kinds copy count+1 values from the table, so $21 copies two
                // bytes.
                if (kind == 1)
                {
                    uint value = unit == 4 ? Read32(from) : unit == 2 ? Read16(from) : Read8(from);

                    from += unit;

                    for (int i = 0; i <= count; i++, to += unit)
                    {
                        WriteUnit(to, unit, value);
                    }
                }
                else
                {
                    for (int i = 0; i <= count; i++, to += unit, from += unit)
                    {
                        WriteUnit(to, unit, unit == 4 ? Read32(from) : unit == 2 ? Read16(from) : Read8(from));
                    }
                }
            }
        }

        private void WriteUnit(uint at, uint unit, uint value)
        {
            if (unit == 4)
            {
                Write32(at, value);
                return;
            }

            if (unit == 2)
            {
                Write16(at, (ushort)value);
                return;
            }

            Write8(at, (byte)value);
        }

        // exec's MakeFunctions: a jump table below target, from a list of
        // addresses or of word offsets from dispatchBase, ended by -1.
        private uint MakeFunctions(uint target, uint array, uint dispatchBase)
        {
            // Entries are written downward, the first at target - 6 and the second at target - 12.
            // With a dispatch base each entry is a signed word added to it, otherwise a long
            // address; -1 ends either form. Three functions return 18.
            uint count = 0;

            while (true)
            {
                if (count == MaxSteps)
                {
                    throw Endless($"the function table at ${array:X6}");
                }

                uint function;

                if (dispatchBase != 0)
                {
                    short offset = (short)Read16(array + count * 2);

                    if (offset == -1)
                    {
                        break;
                    }

                    function = dispatchBase + (uint)offset;
                }
                else
                {
                    function = Read32(array + count * 4);

                    if (function == 0xffffffff)
                    {
                        break;
                    }
                }

                count++;
                WriteJump(target - count * 6, function);
            }

            return count * 6;
        }

        /// <summary>
        /// Counts the same way MakeFunctions reads: in relative mode the word at each two-byte step
        /// is the top half of the long read there.
        /// </summary>
        private static int CountFunctions(Func<uint, uint> read, uint array, bool relative)
        {
            int count = 0;

            while (relative
                ? read(array + (uint)(count * 2)) >> 16 != 0xffff
                : read(array + (uint)(count * 4)) != 0xffffffff)
            {
                if (++count == MaxSteps)
                {
                    throw Endless($"the function table at ${array:X6}");
                }
            }

            return count;
        }

        /// <summary>
        /// A vectors array starting with $FFFF holds relative words after that marker, with the
        /// array's own address as the dispatch base; any other array is a list of addresses.
        /// </summary>
        private uint MakeLibrary(uint vectors, uint structure, uint init, uint dataSize, uint segList)
        {
            bool relative = Read16(vectors) == 0xffff;
            uint table = relative ? vectors + 2 : vectors;
            // The table is rounded up to a multiple of 4 bytes, so 5 functions give 32.
            uint negSize = (uint)((CountFunctions(Read32, table, relative) * 6 + 3) & ~3);

            // If the allocation fails, 0 is returned before anything is built.
            uint memory = AllocMem(negSize + dataSize, MemfPublic | MemfClear);

            if (memory == 0)
            {
                return 0;
            }

            uint lib = memory + negSize;

            MakeFunctions(lib, table, relative ? vectors : 0);

            if (structure != 0)
            {
                // The structure table is applied with size 0, so the allocation, already cleared,
                // is not cleared again.
                InitStruct(structure, lib, 0);
            }

            Write16(lib + LibNegSize, (ushort)negSize);
            Write16(lib + LibPosSize, (ushort)dataSize);

            if (init != 0)
            {
                // The init routine gets the base in d0 and the seglist in a0, and whatever it
                // returns in d0, 0 included, becomes the result.
                lib = Call(init, c =>
                {
                    c.D[0] = lib;
                    c.A[0] = segList;
                    c.A[6] = ExecBase;
                }).D[0];
            }

            return lib;
        }

        /// <summary>
        /// With the match word checked, a pointer that is not a resident returns 0.
        /// </summary>
        private uint InitResident(uint resident, uint segList, bool matchWord = true)
        {
            if (matchWord && Read16(resident) != RtcMatchWord)
            {
                return 0;
            }

            uint init = Read32(resident + ResidentInit);

            if ((Read8(resident + ResidentFlags) & RtfAutoInit) != 0)
            {
                // The init table: data size, vectors, structure, init routine.
                uint lib = MakeLibrary(Read32(init + 4), Read32(init + 8), Read32(init + 12), Read32(init), segList);

                // Only a library is put on exec's list here; a device built this way is returned
                // but not added.
                if (lib != 0 && Read8(resident + ResidentType) == NtLibrary)
                {
                    AddLibraryAt(lib);
                }

                return lib;
            }

            if (init == 0)
            {
                return 0;
            }

            // A plain resident's init is called with 0 in d0, the seglist in a0 and exec in a6,
            // and its d0 is the result.
            return Call(init, c =>
            {
                c.D[0] = 0;
                c.A[0] = segList;
                c.A[6] = ExecBase;
            }).D[0];
        }

        /// <summary>
        /// Marks the node a library, forces a new checksum and enqueues it by priority.
        /// </summary>
        private void AddLibraryAt(uint lib)
        {
            Write8(lib + NodeType, NtLibrary);
            Write8(lib + LibFlags, (byte)(Read8(lib + LibFlags) | LibfChanged));
            SumLibrary(lib);
            Enqueue(ExecBase + ExecLibList, lib);
        }

        // exec's SumLibrary: a changed jump table gets a new checksum; an
        // unchanged one that no longer matches is an alert.
        private void SumLibrary(uint lib)
        {
            // Sums the jump table as wrapping 32-bit longs from lib - negSize up to the base; the
            // tables built here are all a multiple of 4 bytes.
            uint negSize = Read16(lib + LibNegSize);
            uint sum = 0;

            for (uint at = lib - negSize; at < lib; at += 4)
            {
                sum += Read32(at);
            }

            byte flags = Read8(lib + LibFlags);

            if ((flags & LibfChanged) != 0)
            {
                Write32(lib + LibSum, sum);
                Write8(lib + LibFlags, (byte)(flags & ~LibfChanged));
                return;
            }

            // With neither flag set, nothing is checked or stored.
            if ((flags & LibfSumUsed) != 0 && Read32(lib + LibSum) != sum)
            {
                throw new SandboxException(SandboxStop.Alert,
                    "library checksum alert for " + ReadString(Read32(lib + NodeName)));
            }
        }

        /// <summary>
        /// The offset comes in a0 as a signed value. The old target is read from the slot's JMP
        /// operand before the new JMP is written, and the sum is taken again so no checksum alert
        /// follows.
        /// </summary>
        private uint SetFunction(uint lib, int offset, uint function)
        {
            uint entry = lib + (uint)offset;
            uint old = Read32(entry + 2);

            WriteJump(entry, function);

            Write8(lib + LibFlags, (byte)(Read8(lib + LibFlags) | LibfChanged));
            SumLibrary(lib);

            return old;
        }

        public uint OpenLibrary(string name, uint version)
        {
            // The name is copied into memory so the same path as a program's call is taken; the
            // string is not freed.
            return OpenLibrary(AllocString(name), version);
        }

        // A library not in memory is loaded from LibraryFiles, if it has it.
        private uint OpenLibrary(uint namePointer, uint version)
        {
            // The name has to match exactly on exec's library list. When LibraryFiles supplies a
            // file, it is loaded, its resident is initialised and the list is searched again, so
            // the library is found only if its init added it there.
            string name = ReadString(namePointer) ?? "";
            uint lib = FindName(ExecBase + ExecLibList, name);

            if (lib == 0)
            {
                byte[]? file = LibraryFiles?.Invoke(name);

                if (file != null)
                {
                    LoadLibrary(file);
                    lib = FindName(ExecBase + ExecLibList, name);
                }
            }

            // Asking for a newer version than LibVersion fails even when the library is present:
            // version 41 from a version-40 library returns 0.
            if (lib == 0 || Read16(lib + LibVersion) < version)
            {
                return 0;
            }

            // The library's own Open decides the result; BuildLibrary's default Open returns the
            // base.
            return CallLibrary(lib, -6, c =>
            {
                c.D[0] = version;
            }).D[0];
        }

        public void CloseLibrary(uint lib)
        {
            if (lib != 0)
            {
                CallLibrary(lib, -12, _ => { });
            }
        }

        public ushort LibraryVersion(uint lib) => Read16(lib + LibVersion);

        public ushort LibraryRevision(uint lib) => Read16(lib + LibRevision);

        /// <summary>
        /// The stored id strings end in CR LF, which is trimmed off.
        /// </summary>
        public string? LibraryIdString(uint lib) => ReadString(Read32(lib + LibIdString))?.TrimEnd('\r', '\n');

        // Loads the hunks into memory as a segment list: each segment is its
        // allocation size, the BPTR to the next segment, then the hunk.
        public uint LoadSeg(HunkFile file)
        {
            // Every hunk is allocated and filled before any relocation is applied, because
            // relocations can refer to later hunks' addresses.
            uint[] segments = new uint[file.Hunks.Count];

            for (int i = 0; i < segments.Length; i++)
            {
                var hunk = file.Hunks[i];
                // Each segment is 8 bytes longer than its hunk: the size long, the link long, then
                // the data.
                uint segment = AllocMem(hunk.AllocSize + 8, MemfPublic | MemfClear);

                if (segment == 0)
                {
                    throw new SandboxException(SandboxStop.OutOfMemory,
                        $"no room for hunk {i} of {hunk.AllocSize} bytes");
                }

                // The stored size includes the 8 header bytes, which is what UnLoadSeg frees.
                Write32(segment, hunk.AllocSize + 8);
                WriteBytes(segment + 8, hunk.Data);

                segments[i] = segment;
            }

            for (int i = 0; i < segments.Length; i++)
            {
                // Links are BPTRs to the next segment's link long: a segment at $2000 is linked as
                // ($2004 >> 2) = $801, and the last link is 0.
                Write32(segments[i] + 4, i + 1 < segments.Length ? (segments[i + 1] + 4) >> 2 : 0);

                foreach (var relocation in file.Hunks[i].Relocations)
                {
                    // A relocated long has to lie wholly inside its hunk's allocation.
                    if (relocation.Offset + 4 > file.Hunks[i].AllocSize)
                    {
                        throw new SandboxException(SandboxStop.Fault,
                            $"relocation at {relocation.Offset} lies outside hunk {i}");
                    }

                    uint at = segments[i] + 8 + relocation.Offset;

                    // Relocation adds the target hunk's data address to the long already there.
                    Write32(at, Read32(at) + segments[relocation.TargetHunk] + 8);
                }
            }

            // The seglist is the BPTR of the first link long; a file with no hunks gives 0.
            return segments.Length != 0 ? (segments[0] + 4) >> 2 : 0;
        }

        public void UnLoadSeg(uint segList)
        {
            uint next;

            for (uint segment = segList; segment != 0; segment = next)
            {
                // Shifting the BPTR left gives the link long; the allocation starts 4 bytes before
                // it, at the size long.
                uint block = (segment << 2) - 4;

                next = Read32(segment << 2);
                FreeMem(block, Read32(block));
            }
        }

        // The first resident structure in a segment list, if there is one.
        public uint FindResidentInSegments(uint segList)
        {
            // Scans each segment's data at even addresses for a match word whose next long points
            // back at it; a structure that would run past the segment's end is not considered.
            for (uint segment = segList; segment != 0; segment = Read32(segment << 2))
            {
                uint start = (segment << 2) + 4;
                uint size = Read32((segment << 2) - 4) - 8;

                for (uint at = start; at + ResidentSize <= start + size; at += 2)
                {
                    if (Read16(at) == RtcMatchWord && Read32(at + ResidentMatchTag) == at)
                    {
                        return at;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Loads the file as a seglist, finds its first resident and initialises it with the match
        /// word checked, returning what InitResident returns. Parse errors and files without a
        /// resident stop the run as faults.
        /// </summary>
        public uint LoadLibrary(byte[] file)
        {
            HunkFile hunks;

            try
            {
                hunks = HunkFile.Parse(file);
            }
            catch (HunkFormatException e)
            {
                throw new SandboxException(SandboxStop.Fault, "not a loadable library: " + e.Message);
            }

            uint segList = LoadSeg(hunks);
            uint resident = FindResidentInSegments(segList);

            if (resident == 0)
            {
                throw new SandboxException(SandboxStop.Fault, "the file holds no resident structure");
            }

            return InitResident(resident, segList);
        }

        // One server chain per interrupt served that way, with its interrupt
        // bit: the expansion ports (PORTS), the vertical blank, the copper,
        // CIA-B (EXTER) and interrupt 15.
        private static readonly (int number, ushort mask)[] ServerChains =
        [
            (3, 8),
            (5, 32),
            (4, 16),
            (13, 8192),
            (15, 0)
        ];

        /// <summary>
        /// Libraries besides exec and dos that BuildSystem adds, each with a RomVectors table.
        /// </summary>
        private static readonly string[] RomLibraries = ["intuition.library"];

        // The jump table of a ROM module that is only there to be found: the
        // four standard functions, then empty slots.
        private static readonly string[] RomVectors = Enumerable.Range(1, 200)
            .Select(i => i <= 4 ? Lvo.Device[i - 1] : "")
            .ToArray();

        // The registers a call returned with.
        public readonly record struct Registers(uint[] D, uint[] A, ushort Sr);
    }
}
