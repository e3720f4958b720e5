/*
 * Holds the function names of exec.library, dos.library, devices in general and timer.device as
 * arrays in vector-slot order, and turns an offset back into a name through Name. TimerDevice is
 * built from Device, so its first six names are a device's own and its own functions begin at −42
 * with AddTime. Name works the same way on any list laid out like these.
 */
namespace MediaAnalyzer.Amiga.Sandbox;

/// <summary>
/// The names of the library vector offsets, as the public function lists of the Amiga's libraries and
/// devices give them (V40). Entry i of each list names the function at offset −6·(i + 1); the length of
/// a list is the size of the jump table the sandbox builds.
/// </summary>
public static class Lvo
{
    /// <summary>exec.library, to ObtainQuickVector (−786).</summary>
    public static readonly string[] Exec =
    [
        "Open", "Close", "Expunge", "Reserved", "Supervisor",
        "execPrivate1", "execPrivate2", "execPrivate3", "execPrivate4", "execPrivate5", "execPrivate6",
        "InitCode", "InitStruct", "MakeLibrary", "MakeFunctions", "FindResident", "InitResident",
        "Alert", "Debug",
        "Disable", "Enable", "Forbid", "Permit", "SetSR", "SuperState", "UserState",
        "SetIntVector", "AddIntServer", "RemIntServer", "Cause",
        "Allocate", "Deallocate", "AllocMem", "AllocAbs", "FreeMem", "AvailMem", "AllocEntry", "FreeEntry",
        "Insert", "AddHead", "AddTail", "Remove", "RemHead", "RemTail", "Enqueue", "FindName",
        "AddTask", "RemTask", "FindTask", "SetTaskPri", "SetSignal", "SetExcept", "Wait", "Signal",
        "AllocSignal", "FreeSignal", "AllocTrap", "FreeTrap",
        "AddPort", "RemPort", "PutMsg", "GetMsg", "ReplyMsg", "WaitPort", "FindPort",
        "AddLibrary", "RemLibrary", "OldOpenLibrary", "CloseLibrary", "SetFunction", "SumLibrary",
        "AddDevice", "RemDevice", "OpenDevice", "CloseDevice", "DoIO", "SendIO", "CheckIO", "WaitIO", "AbortIO",
        "AddResource", "RemResource", "OpenResource",
        "execPrivate7", "execPrivate8", "execPrivate9",
        "RawDoFmt", "GetCC", "TypeOfMem", "Procure", "Vacate", "OpenLibrary",
        "InitSemaphore", "ObtainSemaphore", "ReleaseSemaphore", "AttemptSemaphore",
        "ObtainSemaphoreList", "ReleaseSemaphoreList", "FindSemaphore", "AddSemaphore", "RemSemaphore",
        "SumKickData", "AddMemList", "CopyMem", "CopyMemQuick",
        "CacheClearU", "CacheClearE", "CacheControl",
        "CreateIORequest", "DeleteIORequest", "CreateMsgPort", "DeleteMsgPort", "ObtainSemaphoreShared",
        "AllocVec", "FreeVec",
        "CreatePool", "DeletePool", "AllocPooled", "FreePooled",
        "AttemptSemaphoreShared", "ColdReboot", "StackSwap",
        "ChildFree", "ChildOrphan", "ChildStatus", "ChildWait",
        "CachePreDMA", "CachePostDMA", "AddMemHandler", "RemMemHandler", "ObtainQuickVector",
    ];

    /// <summary>dos.library, to SetOwner (−996).</summary>
    public static readonly string[] Dos =
    [
        "Open", "Close", "Expunge", "Reserved",
        "Open", "Close", "Read", "Write", "Input", "Output", "Seek", "DeleteFile", "Rename", "Lock", "UnLock",
        "DupLock", "Examine", "ExNext", "Info", "CreateDir", "CurrentDir", "IoErr", "CreateProc", "Exit",
        "LoadSeg", "UnLoadSeg", "dosPrivate1", "dosPrivate2", "DeviceProc", "SetComment", "SetProtection",
        "DateStamp", "Delay", "WaitForChar", "ParentDir", "IsInteractive", "Execute",
        "AllocDosObject", "FreeDosObject", "DoPkt", "SendPkt", "WaitPkt", "ReplyPkt", "AbortPkt",
        "LockRecord", "LockRecords", "UnLockRecord", "UnLockRecords", "SelectInput", "SelectOutput",
        "FGetC", "FPutC", "UnGetC", "FRead", "FWrite", "FGets", "FPuts", "VFWritef", "VFPrintf", "Flush",
        "SetVBuf", "DupLockFromFH", "OpenFromLock", "ParentOfFH", "ExamineFH", "SetFileDate", "NameFromLock",
        "NameFromFH", "SplitName", "SameLock", "SetMode", "ExAll", "ReadLink", "MakeLink", "ChangeMode",
        "SetFileSize", "SetIoErr", "Fault", "PrintFault", "ErrorReport", "dosPrivate3", "Cli", "CreateNewProc",
        "RunCommand", "GetConsoleTask", "SetConsoleTask", "GetFileSysTask", "SetFileSysTask", "GetArgStr",
        "SetArgStr", "FindCliProc", "MaxCli", "SetCurrentDirName", "GetCurrentDirName", "SetProgramName",
        "GetProgramName", "SetPrompt", "GetPrompt", "SetProgramDir", "GetProgramDir", "SystemTagList",
        "AssignLock", "AssignLate", "AssignPath", "AssignAdd", "RemAssignList", "GetDeviceProc",
        "FreeDeviceProc", "LockDosList", "UnLockDosList", "AttemptLockDosList", "RemDosEntry", "AddDosEntry",
        "FindDosEntry", "NextDosEntry", "MakeDosEntry", "FreeDosEntry", "IsFileSystem", "Format", "Relabel",
        "Inhibit", "AddBuffers", "CompareDates", "DateToStr", "StrToDate", "InternalLoadSeg",
        "InternalUnLoadSeg", "NewLoadSeg", "AddSegment", "FindSegment", "RemSegment", "CheckSignal",
        "ReadArgs", "FindArg", "ReadItem", "StrToLong", "MatchFirst", "MatchNext", "MatchEnd", "ParsePattern",
        "MatchPattern", "dosPrivate4", "FreeArgs", "dosPrivate5", "FilePart", "PathPart", "AddPart",
        "StartNotify", "EndNotify", "SetVar", "GetVar", "DeleteVar", "FindVar", "dosPrivate6",
        "CliInitNewcli", "CliInitRun", "WriteChars", "PutStr", "VPrintf", "dosPrivate7",
        "ParsePatternNoCase", "MatchPatternNoCase", "dosPrivate8", "SameDevice", "ExAllEnd", "SetOwner",
    ];

    /// <summary>The functions every device has: a library's four, then BeginIO and AbortIO.</summary>
    public static readonly string[] Device = ["Open", "Close", "Expunge", "Reserved", "BeginIO", "AbortIO"];

    /// <summary>timer.device: a device's functions, then its own to GetSysTime (−66).</summary>
    public static readonly string[] TimerDevice =
        [.. Device, "AddTime", "SubTime", "CmpTime", "ReadEClock", "GetSysTime"];

    /// <summary>The name of the function at an offset, or "LVO −n" where the list has none.</summary>
    public static string Name(string[] names, int offset)
    {
        // For −6 the index is 0 and for −42 it is 6. An offset that is not a negative multiple of
        // six can give an index of −1 or less, as 0, 6 and −1 all do, or a slot it does not name,
        // as −7 gives 0; the next test throws these out.
        int index = -offset / 6 - 1;

        // Once the offset is negative and a multiple of six, the index is at least 0, so the two
        // offset tests come first and names[index] is only read for a real slot. Offsets past the
        // list's end and empty entries get the "LVO n" text too. For example, Name(Lvo.Exec, −198)
        // reaches index 32, which is AllocMem.
        return offset < 0 && offset % 6 == 0 && index < names.Length && names[index] != ""
            ? names[index]
            : $"LVO {offset}";
    }
}
